// Stand-in for the outside servers the app's clients call, which can't be had here: the SOLNERA guild server
// (tools.guild-host.example, craft.example, manager.sync.example, guild-portal.example) with its Discord sign-in
// (bot.portal.example -> craft.portal.example, or build.portal.example for the builds site; one local test account, no real Discord), AODP (prices on
// {europe,west,east}.albion-online-data.com, order sharing on pow.*) and the public killboard (gameinfo*.albiononline.com).
// It keeps its state in the folder it is given (state.json, backups/): what one call stores, the next reads back.
// Machine setup (hosts -> 127.0.0.2, certificate): stubs/setup.sh. Run with mono:
//   serve DIR              HTTPS, port 443 of the address tools.guild-host.example resolves to.
//   add DIR LIST JSON      the Discord/game side: adds (or replaces, same id) one entry of a list of the state
//                          (calls, demands, guilds, accounts, subscriptions, kills, recipes), e.g. a call the bot posted.
//   expire DIR             ends every session (their cookies then get 401).
//   discord DIR ID         the Discord account signed in on this PC's browser: the one the next sign-in gives (first account by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class Account { public int id, revision = 1; public string discord_id, name, reason, albion_name, level; public bool @operator, blocked; public long created_at; public Dictionary<string, int> specs = new Dictionary<string, int>(); }
    public class Session { public string token, csrf, actor; public long expires; }
    public class Channel { public string id, name; }
    public class Guild { public string id, name; public List<Channel> channels = new List<Channel>(); public Dictionary<string, List<string>> members = new Dictionary<string, List<string>>(); }
    public class Slot { public string id, weapon, role, branch; public int size = 1; }
    public class Weapon { public string weapon, branch; }
    public class Member { public string role, weapon, branch, choice_id; public bool ready, waiting; }
    public class Call { public string id, guild_id, channel_id, message_id, title, start, status = "Ouvert", text, image; public List<Slot> slots = new List<Slot>(); public List<Weapon> weapons = new List<Weapon>(); public List<string> roles = new List<string>(); public Dictionary<string, Member> members = new Dictionary<string, Member>(); public List<Dictionary<string, object>> reports = new List<Dictionary<string, object>>(); }
    public class Person { public string name, level; public int quantity, received; }
    public class Demand { public string id, guild_id, channel_id, message_id, owner_id, status = "open", created_at; public Dictionary<string, object> data = new Dictionary<string, object>(); public Dictionary<string, Person> people = new Dictionary<string, Person>(); }
    public class Operation { public string actor, operation_id, status, message, id, url; }
    public class Backup { public string actor, id, created, digest; public int size, omitted; public long received; }
    public class SyncDoc { public string actor, key, body, digest, device, operation; public int revision; public long updated; }
    public class Subscription { public string owner_type = "account", owner_id, plan, status; public long? current_period_end, updated_at; }
    public class WireOrder { public long Id, UnitPriceSilver, Amount; public string ItemTypeId, ItemGroupTypeId, LocationId, AuctionType, Expires, region, identifier; public int QualityLevel, EnchantmentLevel; public long recorded; }
    public class Challenge { public string key, wanted, region; public long issued; }
    public class Kill { public string server = "Europe", killer, victim, at; public long eventId, fame; }
    public class Material { public string id; public int count; public bool returnable = true, enchantable = true; }
    public class Recipe { public string id, fr, en; public int output = 1; public List<Material> materials = new List<Material>(); }
    public class Category { public string name; public List<string> items = new List<string>(); }
    public class State
    {
        public string discord_user; public List<Account> accounts = new List<Account>(); public List<Session> sessions = new List<Session>(), codes = new List<Session>();
        public List<Guild> guilds = new List<Guild>(); public List<Call> calls = new List<Call>(); public List<Demand> demands = new List<Demand>();
        public List<Operation> operations = new List<Operation>(); public List<Backup> backups = new List<Backup>(); public List<SyncDoc> sync = new List<SyncDoc>();
        public Dictionary<string, bool> backup_consent = new Dictionary<string, bool>(), sync_consent = new Dictionary<string, bool>();
        public List<Subscription> subscriptions = new List<Subscription>(); public List<Dictionary<string, object>> site_orders = new List<Dictionary<string, object>>();
        public List<WireOrder> orders = new List<WireOrder>(); public List<Challenge> challenges = new List<Challenge>(); public List<Kill> kills = new List<Kill>();
        public List<Recipe> recipes = new List<Recipe>(); public List<Category> categories = new List<Category>(); public List<string> cities = new List<string>(), materials = new List<string>(), qualities = new List<string>();
    }

    public class Request { public string Method, Host, Path, Target; public byte[] Body = new byte[0]; public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), Query = new Dictionary<string, string>();
        public string Header(string name) { string v; return Headers.TryGetValue(name, out v) ? v : null; } public string Q(string name) { string v; return Query.TryGetValue(name, out v) ? v : null; } }
    public class Reply { public int Status = 200; public string Type = "application/json; charset=utf-8"; public byte[] Body = new byte[0]; public List<string> Headers = new List<string>(); }

    public static class GuildServer
    {
        const string Tls = "/usr/local/share/zalvivan-stubs";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly object Gate = new object();
        static readonly string[] Manager = { "tools.guild-host.example", "craft.example", "manager.sync.example", "guild-portal.example" };
        static readonly Dictionary<string, string> Aodp = new Dictionary<string, string> { { "europe.albion-online-data.com", "europe" }, { "west.albion-online-data.com", "americas" }, { "east.albion-online-data.com", "asia" } };
        static readonly Dictionary<string, string> Killboards = new Dictionary<string, string> { { "gameinfo-ams.albiononline.com", "Europe" }, { "gameinfo.albiononline.com", "Americas" }, { "gameinfo-sgp.albiononline.com", "Asia" } };
        static readonly Dictionary<string, string> Cities = new Dictionary<string, string> { { "4", "Swamp Cross" }, { "7", "Thetford" }, { "1002", "Lymhurst" }, { "1006", "Forest Cross" }, { "2002", "Steppe Cross" }, { "2004", "Bridgewatch" }, { "3002", "Highland Cross" }, { "3003", "Black Market" }, { "3005", "Caerleon" }, { "3008", "Martlock" }, { "4002", "Fort Sterling" }, { "4006", "Mountain Cross" }, { "5003", "Brecilien" } };
        static readonly string[] Network = "8 307 320 321 341 344 349 353 1012 1312 1323 1339 1342 1343 1348 1359 2308 2310 2311 2333 2336 2342 2344 2347 2348 3306 3344 3345 3351 3355 3357 4300 4313 4318 4322 4345 4351 4357".Split(' ');
        static readonly string[] SyncKeys = { "interface", "prices", "reminders", "projects" };
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "serve") { Serve(args[1]); return 0; }
            if (args.Length == 4 && args[0] == "add") { Change(args[1], s => Add(s, args[2], args[3])); return 0; }
            if (args.Length == 2 && args[0] == "expire") { Change(args[1], s => s.sessions.ForEach(x => x.expires = Now - 1)); return 0; }
            if (args.Length == 3 && args[0] == "discord") { Change(args[1], s => s.discord_user = args[2]); return 0; }
            Console.Error.WriteLine("usage: GuildServer.exe serve DIR | add DIR LIST JSON | expire DIR | discord DIR ID"); return 2;
        }

        // ---- state: DIR/state.json (made with the test account, two guilds and a small craft catalogue), DIR/backups/<id>
        static State Fresh()
        {
            const string me = "100000000000000001";
            var s = new State { cities = { "Bridgewatch", "Caerleon", "Fort Sterling", "Lymhurst", "Martlock", "Thetford", "Brecilien" }, materials = { "Ressource", "Matériau" }, qualities = { "Normale", "Bonne", "Exceptionnelle", "Exemplaire", "Chef-d’œuvre" } };
            s.accounts.Add(new Account { id = 1, discord_id = me, name = "Joueur test", @operator = true, created_at = Now });
            s.guilds.Add(new Guild { id = "200000000000000001", name = "Guilde test", channels = { new Channel { id = "300000000000000001", name = "calls" }, new Channel { id = "300000000000000002", name = "demandes" } }, members = { { me, new List<string> { "Officier" } } } });
            s.guilds.Add(new Guild { id = "200000000000000002", name = "Alliance test", channels = { new Channel { id = "300000000000000003", name = "general" } }, members = { { me, new List<string> { "Membre" } } } });
            s.categories.Add(new Category { name = "Sacs", items = { "Sac" } }); s.categories.Add(new Category { name = "Armes", items = { "Épée large" } });
            s.recipes.Add(new Recipe { id = "T4_BAG", fr = "Sac de l’adepte", en = "Adept's Bag", materials = { new Material { id = "T4_CLOTH", count = 8 }, new Material { id = "T4_LEATHER", count = 8 } } });
            s.recipes.Add(new Recipe { id = "T5_BAG", fr = "Sac de l’expert", en = "Expert's Bag", materials = { new Material { id = "T5_CLOTH", count = 8 }, new Material { id = "T5_LEATHER", count = 8 } } });
            s.recipes.Add(new Recipe { id = "T4_MAIN_SWORD", fr = "Épée large de l’adepte", en = "Adept's Broadsword", materials = { new Material { id = "T4_METALBAR", count = 16 }, new Material { id = "T4_LEATHER", count = 8 } } });
            return s;
        }
        static void Change(string dir, Action<State> change)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.Combine(dir, "backups")); var file = Path.Combine(dir, "state.json");
                string before = File.Exists(file) ? File.ReadAllText(file) : ""; var s = before == "" ? Fresh() : Json.Deserialize<State>(before);
                change(s); s.sessions.RemoveAll(x => x.expires < Now - 86400); s.codes.RemoveAll(x => x.expires < Now);
                var after = Json.Serialize(s); if (after != before) { File.WriteAllText(file + ".tmp", after); if (File.Exists(file)) File.Delete(file); File.Move(file + ".tmp", file); }
            }
        }
        static void Add(State s, string list, string json)
        {
            var field = typeof(State).GetField(list); if (field == null || !field.FieldType.IsGenericType || field.FieldType.GetGenericTypeDefinition() != typeof(List<>)) throw new ArgumentException("unknown list " + list);
            var type = field.FieldType.GetGenericArguments()[0]; var item = Json.Deserialize(json, type); var items = (System.Collections.IList)field.GetValue(s);
            var call = item as Call; var demand = item as Demand; var kill = item as Kill;
            if (call != null) { call.id = call.id ?? Hex(4).ToUpperInvariant(); call.message_id = call.message_id ?? Snowflake(); call.channel_id = call.channel_id ?? s.guilds.First(g => g.id == call.guild_id).channels[0].id; foreach (var slot in call.slots) slot.id = slot.id ?? Hex(4); }
            if (demand != null) { demand.id = demand.id ?? Hex(4).ToUpperInvariant(); demand.message_id = demand.message_id ?? Snowflake(); demand.channel_id = demand.channel_id ?? s.guilds.First(g => g.id == demand.guild_id).channels[0].id; demand.created_at = demand.created_at ?? DateTime.UtcNow.ToString("o"); }
            if (kill != null && kill.eventId == 0) kill.eventId = s.kills.Select(k => k.eventId).DefaultIfEmpty(1000).Max() + 1;
            var key = type.GetField("id") ?? type.GetField("eventId") ?? type.GetField("owner_id"); var value = key == null ? null : key.GetValue(item);
            int at = -1; for (int i = 0; i < items.Count && value != null; i++) if (value.Equals(key.GetValue(items[i]))) at = i;
            if (at >= 0) items[at] = item; else items.Add(item);
        }

        // ---- HTTPS, as stubs/update-feed does it
        static void Serve(string dir)
        {
            Change(dir, s => { });
            var certificate = new X509Certificate2(Path.Combine(Tls, "server.pfx"), "");
            var address = Dns.GetHostAddresses("tools.guild-host.example").First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var listener = new TcpListener(address, 443); listener.Start();
            Console.WriteLine("ready https://tools.guild-host.example/ (guild server, sign-in, AODP, killboard) on " + address + ", state in " + dir); Console.Out.Flush();
            while (true) { var client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(delegate { Answer(client, dir, certificate); }); }
        }

        static void Answer(TcpClient client, string dir, X509Certificate2 certificate)
        {
            try
            {
                client.ReceiveTimeout = client.SendTimeout = 60000;
                using (client) using (var tls = new SslStream(client.GetStream()))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var head = new List<byte>(); int b;
                    while (head.Count < 16384 && (b = tls.ReadByte()) >= 0) { head.Add((byte)b); if (head.Count >= 4 && Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) == "\r\n\r\n") break; }
                    var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None); var first = lines[0].Split(' ');
                    if (first.Length != 3) return;
                    var r = new Request { Method = first[0], Target = first[1] };
                    foreach (var line in lines.Skip(1)) { int c = line.IndexOf(':'); if (c > 0) r.Headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim(); }
                    r.Host = (r.Header("Host") ?? "").Split(':')[0].ToLowerInvariant(); int q = r.Target.IndexOf('?'); r.Path = q < 0 ? r.Target : r.Target.Substring(0, q);
                    if (q >= 0) r.Query = Form(r.Target.Substring(q + 1));
                    // Only Content-Length sets how much body is read, so a request sent with
                    // chunked transfer encoding reaches the routes with an empty body and its
                    // chunks are left unread on the connection. The real servers decode chunked
                    // bodies as HTTP/1.1 requires.
                    long length; long.TryParse(r.Header("Content-Length") ?? "0", out length); Reply reply;
                    if (length < 0 || length > 33000000) reply = Error(413, "Requête trop volumineuse.");
                    else
                    {
                        if (length > 0 && string.Equals(r.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase)) { var continueReply = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"); tls.Write(continueReply, 0, continueReply.Length); tls.Flush(); }
                        r.Body = new byte[length]; for (int read = 0, n; read < length; read += n) if ((n = tls.Read(r.Body, read, (int)length - read)) <= 0) throw new EndOfStreamException();
                        reply = null; try { Change(dir, s => reply = Route(s, r, dir)); } catch (Exception error) { reply = Error(500, error.GetType().Name + ": " + error.Message); }
                    }
                    Console.WriteLine(r.Method + " https://" + r.Host + r.Path + " -> " + reply.Status); Console.Out.Flush();
                    // Each connection gets one answer and is then closed with Connection: close,
                    // where the real hosts keep connections open for further requests, so a client
                    // must open a new TLS connection for every call.
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + reply.Status + " " + ((HttpStatusCode)reply.Status) + "\r\nContent-Type: " + reply.Type + "\r\nContent-Length: " + reply.Body.Length + "\r\n" + string.Concat(reply.Headers.Select(h => h + "\r\n")) + "Connection: close\r\n\r\n");
                    tls.Write(answer, 0, answer.Length); tls.Write(reply.Body, 0, reply.Body.Length); tls.Flush();
                }
            }
            catch (Exception error) { Console.Error.WriteLine(error.GetType().Name + ": " + error.Message); }
        }

        static Dictionary<string, string> Form(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (var part in text.Split('&')) { int e = part.IndexOf('='); if (e > 0) d[Uri.UnescapeDataString(part.Substring(0, e).Replace('+', ' '))] = Uri.UnescapeDataString(part.Substring(e + 1).Replace('+', ' ')); }
            return d;
        }
        static Reply Send(object value, int status = 200) { return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(Json.Serialize(value)) }; }
        static Reply Error(int status, string message) { return Send(new { error = message }, status); }
        static Reply Text(int status, string text, params string[] headers) { var r = new Reply { Status = status, Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>SOLNERA</title><p>" + WebUtility.HtmlEncode(text) + "</p>") }; r.Headers.AddRange(headers); return r; }
        static byte[] Bytes(int count) { var b = new byte[count]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(b); return b; }
        static string Hex(int bytes) { return BitConverter.ToString(Bytes(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Message ids here are a 1 followed by 18 random digits, unlike Discord's snowflakes,
        /// which carry the creation time in their high bits. The ids made here therefore say
        /// nothing about when a message was posted, and they don't sort by time.
        /// </summary>
        static string Snowflake() { return "1" + string.Concat(Hex(9).Select(c => (char)('0' + c % 10))); }
        static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        static string Sha(string text) { return Sha(Encoding.UTF8.GetBytes(text)); }
        static string Str(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null; }
        static long Num(Dictionary<string, object> d, string key) { long n; return long.TryParse(Str(d, key), out n) ? n : -1; }
        static DateTime Utc(string text) { return DateTimeOffset.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime; }

        // ---- routes: each host answers only its own paths
        static Reply Route(State s, Request r, string dir)
        {
            string h = r.Host, p = r.Path, server; bool get = r.Method == "GET", post = r.Method == "POST";
            if (h == "bot.portal.example" && p == "/auth/discord" && get) return SignIn(s, r);
            if (h == "craft.portal.example" && p == "/auth/callback" && get) return Callback(s, r);
            if (h == "build.portal.example" && p == "/atelier/auth/start" && get) return Text(302, "Connexion Discord…", "Location: https://bot.portal.example/auth/discord?site=build");
            if (h == "build.portal.example" && p == "/atelier/auth/callback" && get) return Callback(s, r);
            if (h == "craft.portal.example" && p == "/manager/" && get) { var me = Signed(s, r); return Text(200, me == null ? "Non connecté." : "Connecté avec Discord : " + me.name + "."); }
            if (get && (h == "craft.portal.example" && (p == "/" || p == "/island") || h == "build.portal.example" && p.StartsWith("/atelier/"))) { var me = Signed(s, r); return Text(200, "Page " + h + p + (me == null ? " · non connecté." : " · connecté avec Discord : " + me.name + ".")); }
            if (h == "craft.portal.example" && p == "/auth/logout") { s.sessions.RemoveAll(x => x.token == Cookie(r)); return Text(200, "Déconnecté.", "Set-Cookie: craft_session=; Path=/; Secure; HttpOnly; Max-Age=0"); }
            if (Aodp.TryGetValue(h, out server) && get && p.StartsWith("/api/v2/stats/prices/")) return Prices(s, r, server);
            if (h.StartsWith("pow.") && Aodp.TryGetValue(h.Substring(4), out server)) { if (get && p == "/pow") return Pow(s, server); if (post && p == "/pow/marketorders.ingest") return Ingest(s, r, server); }
            if (Killboards.TryGetValue(h, out server) && get) { var m = Regex.Match(p, @"\A/api/gameinfo/players/([A-Za-z0-9_-]{22})/kills\z"); if (p == "/api/gameinfo/search") return Search(s, server, r.Q("q") ?? ""); if (m.Success) return Kills(s, server, m.Groups[1].Value); }
            if (!Manager.Contains(h) || !p.StartsWith("/api/manager/")) return Error(404, "Introuvable.");
            // The manager API: the craft_session cookie, then for a change the same-site Origin and the session's CSRF token.
            var session = s.sessions.FirstOrDefault(x => x.token == Cookie(r) && x.expires > Now); if (session == null) return Error(401, "Session absente ou expirée.");
            var a = s.accounts.FirstOrDefault(x => x.discord_id == session.actor); if (a == null) return Error(401, "Compte inconnu."); if (a.blocked) return Error(403, "Compte suspendu.");
            Dictionary<string, object> body = null;
            if (post)
            {
                if (r.Header("Origin") != "https://" + h || r.Header("X-Manager-CSRF") != session.csrf) return Error(403, "Confirmation de connexion (CSRF) refusée.");
                bool blob = h == "craft.example" && p == "/api/manager/backups/upload";
                if (!(r.Header("Content-Type") ?? "").StartsWith(blob ? "application/octet-stream" : "application/json")) return Error(415, "Type de contenu refusé.");
                if (!blob) { try { body = Json.DeserializeObject(Encoding.UTF8.GetString(r.Body)) as Dictionary<string, object>; } catch { } if (body == null) return Error(400, "JSON invalide."); }
            }
            string actor = a.discord_id, route = r.Method + " " + h + p; Match id;
            switch (route)
            {
                case "GET tools.guild-host.example/api/manager/session": return Send(new { actor, a.name, session.csrf, @operator = a.@operator, checked_at = Now });
                case "GET tools.guild-host.example/api/manager/my-calls": return MyCalls(s, a, r);
                case "GET tools.guild-host.example/api/manager/hub": return Hub(s, a, r);
                case "POST tools.guild-host.example/api/manager/hub/action": return HubAction(s, a, body);
                case "GET tools.guild-host.example/api/manager/craft-catalog": return Send(new { items = s.recipes.Select(x => new { x.id, x.fr, x.en }) });
                case "GET tools.guild-host.example/api/manager/craft-recipe": return RecipeFor(s, r);
                case "GET tools.guild-host.example/api/manager/backups": return Send(new { actor, checked_at = Now, enabled = Consent(s.backup_consent, actor), backups = s.backups.Where(x => x.actor == actor).OrderByDescending(x => x.received).Select(x => new { x.id, x.created, x.digest, x.size, x.omitted, x.received }) });
                case "POST tools.guild-host.example/api/manager/backup-consent": s.backup_consent[actor] = Str(body, "enabled") == "True"; return Send(new { actor, checked_at = Now, enabled = s.backup_consent[actor], saved = true });
                case "POST tools.guild-host.example/api/manager/backups/delete": { var gone = s.backups.FirstOrDefault(x => x.actor == actor && x.id == Str(body, "id")); if (gone == null) return Error(404, "Copie introuvable."); s.backups.Remove(gone); File.Delete(Path.Combine(dir, "backups", gone.id)); return Send(new { actor, checked_at = Now, gone.id, deleted = true }); }
                case "POST craft.example/api/manager/backups/upload": return Upload(s, actor, r.Body, dir);
                case "GET tools.guild-host.example/api/manager/native-admin": return a.@operator ? Admin(s, actor, r) : Error(403, "Espace administrateur réservé.");
                case "POST tools.guild-host.example/api/manager/native-admin/action": return a.@operator ? AdminAction(s, actor, body) : Error(403, "Espace administrateur réservé.");
                case "POST tools.guild-host.example/api/manager/market-observations": return Observations(s, actor, body);
                case "GET manager.sync.example/api/manager/sync": return SyncRead(s, actor, r.Q("key"));
                case "POST manager.sync.example/api/manager/sync": return SyncWrite(s, actor, session, body);
                case "POST manager.sync.example/api/manager/sync-consent": s.sync_consent[actor] = Str(body, "enabled") == "True"; return Send(new { actor, checked_at = Now, enabled = s.sync_consent[actor], conflict = false });
                case "GET guild-portal.example/api/manager/register-access": return Registers(s, actor, null);
            }
            if (get && h == "tools.guild-host.example" && (id = Regex.Match(p, @"\A/api/manager/hub/operation/([a-f0-9]{32})\z")).Success) { var op = s.operations.FirstOrDefault(x => x.actor == actor && x.operation_id == id.Groups[1].Value); return op == null ? Error(404, "Opération inconnue.") : Receipt(op); }
            if (get && h == "craft.example" && (id = Regex.Match(p, @"\A/api/manager/backups/([a-f0-9]{32})\z")).Success) { var copy = s.backups.FirstOrDefault(x => x.actor == actor && x.id == id.Groups[1].Value); return copy == null ? Error(404, "Copie introuvable.") : new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(Path.Combine(dir, "backups", copy.id)) }; }
            if (get && h == "guild-portal.example" && (id = Regex.Match(p, @"\A/api/manager/register-access/([1-9][0-9]{0,29})\z")).Success) return Registers(s, actor, id.Groups[1].Value);
            return Error(404, "Route inconnue.");
        }

        // ---- sign-in: the stand-in for Discord signs in the account of discord_user, else the test account (or ?account=DISCORD_ID of an account in the state)
        // The builds site (build.portal.example) keeps a session cookie of its own, build_session; every other host reads craft_session.
        static string Cookie(Request r) { string name = (r.Host == "build.portal.example" ? "build" : "craft") + "_session="; return (r.Header("Cookie") ?? "").Split(';').Select(c => c.Trim()).Where(c => c.StartsWith(name)).Select(c => c.Substring(name.Length)).FirstOrDefault(); }
        static Account Signed(State s, Request r) { var x = s.sessions.FirstOrDefault(y => y.token == Cookie(r) && y.expires > Now); return x == null ? null : s.accounts.FirstOrDefault(y => y.discord_id == x.actor); }
        static Reply SignIn(State s, Request r)
        {
            var a = s.accounts.FirstOrDefault(x => x.discord_id == (r.Q("account") ?? s.discord_user ?? s.accounts[0].discord_id));
            if (a == null || a.blocked) return Text(403, "Compte Discord refusé.");
            var code = Hex(16); s.codes.Add(new Session { token = code, actor = a.discord_id, expires = Now + 120 });
            return Text(302, "Connexion Discord…", "Location: " + (r.Q("site") == "build" ? "https://build.portal.example/atelier" : "https://craft.portal.example") + "/auth/callback?code=" + code);
        }
        static Reply Callback(State s, Request r)
        {
            var code = s.codes.FirstOrDefault(x => x.token == r.Q("code") && x.expires > Now); if (code == null) return Text(400, "Code de connexion inconnu ou expiré.");
            s.codes.Remove(code); var token = Convert.ToBase64String(Bytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            s.sessions.Add(new Session { token = token, csrf = Hex(32), actor = code.actor, expires = Now + 12 * 3600 });
            bool build = r.Host == "build.portal.example";
            return Text(302, "Connecté.", "Location: https://" + r.Host + (build ? "/atelier/" : "/manager/"), "Set-Cookie: " + (build ? "build" : "craft") + "_session=" + token + "; Path=/; Secure; HttpOnly; SameSite=Lax");
        }

        // ---- calls and demands (the Discord bot's side)
        static bool Consent(Dictionary<string, bool> d, string actor) { bool v; return d.TryGetValue(actor, out v) && v; }
        static bool InGuild(State s, string actor, string guild) { return s.guilds.Any(g => g.id == guild && g.members.ContainsKey(actor)); }
        static int Taken(Call c, Slot slot) { return c.members.Values.Count(m => m.choice_id == slot.id); }
        static string[] Roles(Call c) { return c.roles.Concat(c.slots.Select(x => x.role)).Distinct().ToArray(); }
        static string Revision(object value) { return Sha(Json.Serialize(value)); }
        static string Link(string guild, string channel, string message) { return "https://discord.com/channels/" + guild + "/" + channel + "/" + message; }
        static Reply MyCalls(State s, Account a, Request r)
        {
            string view = r.Q("view") ?? "all"; int offset; int.TryParse(r.Q("offset"), out offset);
            var rows = s.calls.Where(c => InGuild(s, a.discord_id, c.guild_id) && (view == "all" || (view == "active" ? c.status == "Ouvert" : c.status == "Terminée" || c.status == "Annulée")));
            var list = (view == "active" ? rows.OrderBy(c => c.start) : rows.OrderByDescending(c => c.start)).ToList();
            return Send(new { actor = a.discord_id, view, checked_at = Now, @partial = false, next_offset = offset + 30 < list.Count ? offset + 30 : (int?)null, calls = list.Skip(offset).Take(30).Select(c => CallView(s, c, a.discord_id)) });
        }
        static object CallView(State s, Call c, string actor)
        {
            var g = s.guilds.First(x => x.id == c.guild_id); var channel = g.channels.FirstOrDefault(x => x.id == c.channel_id); string text = (c.text ?? "").Length > 2000 ? c.text.Substring(0, 2000) : c.text;
            var fields = c.slots.Take(25).Select(x => new { name = x.weapon + " · " + x.role, value = Taken(c, x) + "/" + x.size, inline = true });
            return new { c.id, c.guild_id, guild = g.name, channel = channel == null ? null : channel.name, c.title, c.start, c.status, reason = c.members.ContainsKey(actor) ? "Inscrit à ce call" : "Membre de " + g.name, c.text, c.image, url = Link(c.guild_id, c.channel_id, c.message_id),
                message = new { author = "SOLNERA", raw_content = text, content = text, embeds = new[] { new { title = c.title, description = text, footer = "Départ : " + c.start, colour = 0, fields } } } };
        }
        static object DemandView(State s, Demand d, string actor) { return new { d.data, d.people, d.guild_id, d.id, d.owner_id, d.channel_id, d.message_id, d.status, d.created_at, guild = s.guilds.First(g => g.id == d.guild_id).name, revision = Revision(new { d.data, d.people, d.status }), mine = d.owner_id == actor || d.people.ContainsKey(actor) }; }
        static Reply Hub(State s, Account a, Request r)
        {
            string actor = a.discord_id, kind = r.Q("kind"), guild = r.Q("guild_id"), id = r.Q("id");
            if (kind == "context") return Send(new { actor, guilds = s.guilds.Where(g => g.members.ContainsKey(actor)).Select(g => new { g.id, g.name, g.channels }), s.categories, s.cities, s.materials, s.qualities, checked_at = Now, @partial = false });
            if (!InGuild(s, actor, guild)) return Error(403, "Guilde Discord non partagée.");
            if (kind == "demands") return Send(new { actor, requests = s.demands.Where(d => d.guild_id == guild).OrderByDescending(d => d.created_at).Take(100).Select(d => DemandView(s, d, actor)), checked_at = Now, @partial = false });
            if (kind == "demand") { var d = s.demands.FirstOrDefault(x => x.guild_id == guild && x.id == id); if (d == null) return Error(404, "Demande introuvable."); return Send(new { actor, kind, id, revision = Revision(new { d.data, d.people, d.status }), name = a.albion_name, a.level, request = DemandView(s, d, actor), checked_at = Now }); }
            var c = s.calls.FirstOrDefault(x => x.guild_id == guild && x.id == id); if (kind != "call" || c == null) return Error(404, "Call introuvable.");
            Member m; c.members.TryGetValue(actor, out m);
            return Send(new { actor, id, kind, revision = Revision(c), c.status, joined = m != null, ready = m != null && m.ready, waiting = m != null && m.waiting, checked_at = Now,
                choices = c.slots.Select(x => new { x.id, x.weapon, x.role, x.branch, remaining = x.size - Taken(c, x) }), roles = Roles(c), c.weapons,
                profiles = c.weapons.Select(w => w.branch).Concat(c.slots.Select(x => x.branch)).Where(b => b != null).Distinct().Select(b => new { branch = b, name = a.albion_name, needs_name = a.albion_name == null, specialization = a.specs.ContainsKey(b) ? a.specs[b] : (int?)null }) });
        }
        static Reply Receipt(Operation o) { return Send(new { o.actor, o.operation_id, o.status, o.message, o.url, o.id, synced = o.status == "done", checked_at = Now }); }
        static Operation Done(string message, string id = null, string url = null) { return new Operation { status = "done", message = message, id = id, url = url }; }
        static Operation No(string message) { return new Operation { status = "rejected", message = message }; }
        static Reply HubAction(State s, Account a, Dictionary<string, object> b)
        {
            string key = Str(b, "idempotency_key"); if (key == null || !Regex.IsMatch(key, @"\A[a-f0-9]{32}\z")) return Error(400, "Clé d’opération invalide.");
            var op = s.operations.FirstOrDefault(x => x.actor == a.discord_id && x.operation_id == key); // the same operation sent twice is done once
            if (op == null) { op = Act(s, a, b); op.actor = a.discord_id; op.operation_id = key; s.operations.Add(op); if (s.operations.Count > 500) s.operations.RemoveAt(0); }
            return Receipt(op);
        }
        static Operation Act(State s, Account a, Dictionary<string, object> b)
        {
            string guild = Str(b, "guild_id"), kind = Str(b, "kind"), id = Str(b, "id"), action = Str(b, "action"), revision = Str(b, "revision"), actor = a.discord_id;
            var p = (b.ContainsKey("payload") ? b["payload"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
            var g = s.guilds.FirstOrDefault(x => x.id == guild); if (g == null || !g.members.ContainsKey(actor)) return No("Tu n’es pas membre de cette guilde Discord.");
            if (kind == "demand" && action == "create") return CreateDemand(s, a, g, p);
            if (kind == "demand")
            {
                var d = s.demands.FirstOrDefault(x => x.guild_id == guild && x.id == id); if (d == null) return No("Demande introuvable.");
                if (revision != Revision(new { d.data, d.people, d.status })) return No("La demande a changé depuis ton ouverture. Actualise puis réessaie.");
                return d.status != "open" ? No("Cette demande est terminée.") : DemandAction(a, d, action, p);
            }
            var c = s.calls.FirstOrDefault(x => x.guild_id == guild && x.id == id); if ((kind != "call" && kind != "report") || c == null) return No("Call introuvable.");
            if (revision != Revision(c)) return No("Le call a changé depuis ton ouverture. Actualise puis réessaie.");
            Member m; c.members.TryGetValue(actor, out m);
            if (kind == "report")
            {
                if (action != "publish" || m == null) return No("Seuls les inscrits au call publient un bilan.");
                p["actor"] = actor; p["published_at"] = DateTime.UtcNow.ToString("o"); c.reports.RemoveAll(x => Str(x, "client_id") == Str(p, "client_id") && Str(x, "actor") == actor); c.reports.Add(p);
                return Done("Bilan publié dans le salon du call.", c.id, Link(c.guild_id, c.channel_id, c.message_id));
            }
            if (c.status != "Ouvert") return No("Ce call n’est plus ouvert.");
            if (action == "join")
            {
                string choice = Str(p, "choice_id"), role = Str(p, "role"), weapon = Str(p, "weapon"), name = Str(p, "albion_name"), branch; long spec = Num(p, "specialization");
                var slot = c.slots.FirstOrDefault(x => x.id == choice);
                if (choice != null) { if (slot == null) return No("Place inconnue."); if (Taken(c, slot) >= slot.size && (m == null || m.choice_id != choice)) return No("Cette place est complète."); role = slot.role; weapon = slot.weapon; branch = slot.branch; }
                else { var w = c.weapons.FirstOrDefault(x => x.weapon == weapon); if (w == null || !Roles(c).Contains(role)) return No("Rôle ou arme inconnus pour ce call."); branch = w.branch; }
                if (a.albion_name == null) { if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 30) return No("Confirme ton pseudo Albion."); a.albion_name = name.Trim(); }
                if (p.ContainsKey("specialization") && p["specialization"] != null) { if (spec < 0 || spec > 800) return No("Spécialisation entre 0 et 800."); a.specs[branch ?? "?"] = (int)spec; }
                c.members[actor] = new Member { role = role, weapon = weapon, branch = branch, choice_id = choice, ready = m != null && m.ready };
                return Done("Inscription enregistrée : " + weapon + " · " + role + ".", c.id, Link(c.guild_id, c.channel_id, c.message_id));
            }
            if (m == null) return No("Inscris-toi d’abord à ce call.");
            if (action == "leave") { c.members.Remove(actor); return Done("Place libérée.", c.id); }
            if (action == "ready") { m.ready = Str(p, "value") == "True"; return Done(m.ready ? "Tu es prêt." : "Tu n’es plus marqué prêt.", c.id); }
            if (action == "wait") { m.waiting = Str(p, "value") == "True"; return Done(m.waiting ? "Slot mis en attente." : "Demande d’attente retirée.", c.id); }
            return No("Action inconnue.");
        }
        static Operation CreateDemand(State s, Account a, Guild g, Dictionary<string, object> data)
        {
            long quantity = Num(data, "quantity"); string kind = Str(data, "kind");
            if (!new[] { "Craft", "Transport", "Récolte", "Autre" }.Contains(kind) || quantity < 1 || quantity > 999999 || (Str(data, "note") ?? "").Length > 500 || (kind == "Craft" && Str(data, "item") == null)) return No("Demande incomplète ou invalide.");
            var d = new Demand { id = Hex(4).ToUpperInvariant(), guild_id = g.id, channel_id = (g.channels.FirstOrDefault(x => x.name.Contains("demande")) ?? g.channels[0]).id, message_id = Snowflake(), owner_id = a.discord_id, created_at = DateTime.UtcNow.ToString("o"), data = data };
            s.demands.Add(d); return Done("Demande publiée dans " + g.name + ".", d.id, Link(d.guild_id, d.channel_id, d.message_id));
        }
        static Operation DemandAction(Account a, Demand d, string action, Dictionary<string, object> p)
        {
            Person mine; d.people.TryGetValue(a.discord_id, out mine); long quantity = Num(p, "quantity");
            if (action == "reserve")
            {
                if (quantity < 1 || quantity > 999999 || (mine != null && quantity < mine.received)) return No("Quantité invalide.");
                if (a.albion_name == null) { var name = (Str(p, "name") ?? "").Trim(); if (name == "" || name.Length > 30) return No("Confirme ton pseudo Albion."); a.albion_name = name; }
                if (Str(p, "level") != null) a.level = Str(p, "level");
                if (mine == null && d.people.Count >= 25) return No("Cette demande a déjà vingt-cinq participants.");
                d.people[a.discord_id] = new Person { name = a.albion_name, level = a.level, quantity = (int)quantity, received = mine == null ? 0 : mine.received };
                return Done("Ta part est enregistrée : " + quantity + ".", d.id);
            }
            if (action == "withdraw") { if (mine == null) return No("Tu n’as pas de part sur cette demande."); if (mine.received == 0) d.people.Remove(a.discord_id); else mine.quantity = mine.received; return Done("Ta part restante est libérée.", d.id); }
            if (d.owner_id != a.discord_id) return No("Seul le demandeur peut faire cette action.");
            if (action == "closed" || action == "cancelled") { d.status = action; return Done(action == "closed" ? "Demande clôturée." : "Demande annulée.", d.id); }
            if (action != "receive") return No("Action inconnue.");
            Person provider; long received = Num(p, "received");
            if (!d.people.TryGetValue(Str(p, "provider_id") ?? "", out provider)) return No("Ce membre n’a pas de part sur la demande.");
            if (Num(p, "current") != provider.received) return No("Les réceptions ont changé depuis ton ouverture. Actualise puis réessaie.");
            if (received < 1 || provider.received + received > provider.quantity) return No("Quantité reçue supérieure à la part prise en charge.");
            provider.received += (int)received; return Done("Réception confirmée : " + provider.received + " / " + provider.quantity + ".", d.id);
        }
        static Reply RecipeFor(State s, Request r)
        {
            var x = s.recipes.FirstOrDefault(y => y.id == r.Q("item")); int e; if (x == null || !int.TryParse(r.Q("enchantment"), out e) || e < 0 || e > 4) return Error(404, "Recette inconnue.");
            return Send(new { item = x.id, enchantment = e, x.output, checked_at = Now, materials = x.materials.Select(m => { var id = e > 0 && m.enchantable ? m.id + "_LEVEL" + e : m.id; return new { id, price_id = e > 0 && m.enchantable ? id + "@" + e : id, m.count, m.returnable }; }) });
        }
        static Reply Registers(State s, string actor, string guild)
        {
            var allowed = s.guilds.Where(g => (guild == null || g.id == guild) && g.members.ContainsKey(actor) && g.members[actor].Any(x => x == "Chef de guilde" || x == "Officier"));
            return Send(new { actor, checked_at = Now, guilds = allowed.Select(g => new { g.id, g.name, allowed = true }) });
        }

        // ---- private backups (three kept per account) and device sync
        static Reply Upload(State s, string actor, byte[] data, string dir)
        {
            if (!Consent(s.backup_consent, actor)) return Error(403, "Sauvegarde privée non autorisée pour ce compte.");
            Dictionary<string, object> manifest;
            try { using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read)) using (var reader = new StreamReader(zip.GetEntry("manifest.json").Open())) manifest = (Dictionary<string, object>)Json.DeserializeObject(reader.ReadToEnd()); }
            catch { return Error(400, "Sauvegarde illisible."); }
            string id = Str(manifest, "Id"); if (id == null || !Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) return Error(400, "Descriptif de sauvegarde invalide.");
            File.WriteAllBytes(Path.Combine(dir, "backups", id), data);
            s.backups.RemoveAll(x => x.id == id); s.backups.Add(new Backup { actor = actor, id = id, created = Str(manifest, "Created"), digest = Sha(data), size = data.Length, omitted = (int)Math.Max(0, Num(manifest, "OmittedRegisters")), received = Now });
            foreach (var old in s.backups.Where(x => x.actor == actor).OrderByDescending(x => x.received).Skip(3).ToList()) { s.backups.Remove(old); File.Delete(Path.Combine(dir, "backups", old.id)); }
            return Send(new { actor, checked_at = Now, id, enabled = true, saved = true });
        }
        static object Row(SyncDoc d, string key) { return d == null ? (object)new { key, revision = 0 } : new { d.key, d.body, d.digest, d.device, d.revision, d.updated }; }
        static Reply SyncRead(State s, string actor, string key)
        {
            if (!SyncKeys.Contains(key)) return Error(404, "Document inconnu.");
            return Send(new { actor, checked_at = Now, enabled = Consent(s.sync_consent, actor), conflict = false, row = Row(s.sync.FirstOrDefault(x => x.actor == actor && x.key == key), key) });
        }
        static Reply SyncWrite(State s, string actor, Session session, Dictionary<string, object> b)
        {
            string key = Str(b, "key"), body = Str(b, "body"), operation = Str(b, "operation_id"); long base_revision = Num(b, "base_revision");
            if (!Consent(s.sync_consent, actor)) return Error(403, "Synchronisation désactivée pour ce compte.");
            if (!SyncKeys.Contains(key) || body == null || Encoding.UTF8.GetByteCount(body) > 1000000 || operation == null || !Regex.IsMatch(operation, @"\A[a-f0-9]{32}\z")) return Error(400, "Document de synchronisation invalide.");
            var d = s.sync.FirstOrDefault(x => x.actor == actor && x.key == key);
            if (d != null && d.operation == operation) return Send(new { actor, checked_at = Now, enabled = true, conflict = false, row = Row(d, key) }); // the same write sent again
            if (base_revision != (d == null ? 0 : d.revision)) return Send(new { actor, checked_at = Now, enabled = true, conflict = true, row = Row(d, key) }, 409);
            if (d == null) s.sync.Add(d = new SyncDoc { actor = actor, key = key });
            d.body = body; d.digest = Sha(body); d.device = Sha(session.token).Substring(0, 32); d.revision++; d.updated = Now; d.operation = operation;
            return Send(new { actor, checked_at = Now, enabled = true, conflict = false, row = Row(d, key) });
        }

        // ---- administration (operators only); a subscription stays "unpaid" unless the state says otherwise
        static Subscription Plan(State s, string type, string owner) { return s.subscriptions.FirstOrDefault(x => x.owner_type == type && x.owner_id == owner) ?? new Subscription { owner_type = type, owner_id = owner, plan = "aucun", status = "unpaid" }; }
        static Reply Admin(State s, string actor, Request r)
        {
            string kind = r.Q("kind"), search = (r.Q("search") ?? "").Trim(); int page; int.TryParse(r.Q("page"), out page);
            if (kind == "health") return Send(new { actor, kind, checked_at = Now, web = true, connected = true, backups = true, live_billing_enabled = false, guilds = s.guilds.Count, page, rows = new object[0] });
            if (kind == "subscriptions")
            {
                var all = s.accounts.Select(x => Plan(s, "account", x.id.ToString())).Concat(s.subscriptions.Where(x => x.owner_type != "account")).ToList();
                return Send(new { actor, kind, checked_at = Now, rows = all.Skip(page * 50).Take(50), more = all.Count > (page + 1) * 50, live_billing_enabled = false, page });
            }
            if (kind != "accounts") return Error(404, "Vue inconnue.");
            var rows = s.accounts.Where(x => search == "" || (x.name ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || x.discord_id.Contains(search)).ToList();
            return Send(new { actor, kind, checked_at = Now, page, more = rows.Count > (page + 1) * 50, rows = rows.Skip(page * 50).Take(50).Select(x => { var plan = Plan(s, "account", x.id.ToString()); return new { x.id, x.revision, x.name, x.discord_id, plan = plan.status == "active" ? plan.plan : "gratuit", reason = x.reason == null ? null : "Motif enregistré (" + x.reason.Length + " caractères)", x.blocked, x.created_at }; }) });
        }
        static Reply AdminAction(State s, string actor, Dictionary<string, object> b)
        {
            var x = s.accounts.FirstOrDefault(y => y.id == Num(b, "id")); string action = Str(b, "action"), reason = (Str(b, "reason") ?? "").Trim();
            if (x == null) return Error(404, "Compte inconnu.");
            if (Num(b, "revision") != x.revision) return Error(409, "Le compte a changé : actualise avant de réessayer.");
            if (!new[] { "block", "unblock", "logout" }.Contains(action) || reason.Length < 1 || reason.Length > 300) return Error(400, "Action ou motif invalide.");
            if (action != "logout") { x.blocked = action == "block"; x.reason = reason; }
            if (action != "unblock") s.sessions.RemoveAll(y => y.actor == x.discord_id);
            x.revision++; return Send(new { actor, checked_at = Now, id = x.id.ToString(), saved = true });
        }
        static Reply Observations(State s, string actor, Dictionary<string, object> b)
        {
            string region = Str(b, "region"); var orders = ((b.ContainsKey("orders") ? b["orders"] as object[] : null) ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
            if (!new[] { "europe", "americas", "asia" }.Contains(region) || orders.Count == 0 || orders.Count > 40 || orders.Any(o => Str(o, "id") == null || !Regex.IsMatch(Str(o, "item") ?? "", @"\AT[1-8]_[A-Z0-9_]+(?:@[1-4])?\z") || Str(o, "city") == null || !new[] { "buy", "sell" }.Contains(Str(o, "side")) || Num(o, "quantity") < 1))
                return Error(400, "Offres refusées.");
            foreach (var o in orders) { s.site_orders.RemoveAll(x => Str(x, "region") == region && Str(x, "id") == Str(o, "id")); o["region"] = region; o["actor"] = actor; o["received"] = Now; s.site_orders.Add(o); }
            if (s.site_orders.Count > 5000) s.site_orders.RemoveRange(0, s.site_orders.Count - 5000);
            return Send(new { actor, checked_at = Now, accepted = orders.Count });
        }

        // ---- AODP: prices from the orders it holds, which order sharing (proof of work, then the batch) adds to
        static Reply Prices(State s, Request r, string region)
        {
            var items = Uri.UnescapeDataString(r.Path.Substring("/api/v2/stats/prices/".Length)).Split(',').Select(x => x.Trim().ToUpperInvariant()).Where(x => x != "").Distinct().Take(10);
            var qualities = (r.Q("qualities") ?? "1").Split(',').Select(x => { int n; return int.TryParse(x, out n) ? n : 0; }).Where(x => x >= 1 && x <= 5).Distinct();
            var places = (r.Q("locations") ?? "").Split(',').Select(x => x.Trim()).Where(x => x != "").Select(x =>
            {
                string token = x.Replace(" ", "").Replace("'", "").Replace("’", "").ToLowerInvariant(), id = Regex.IsMatch(x, @"\A[0-9]{1,6}\z") ? x : Cities.Where(c => c.Value.Replace(" ", "").ToLowerInvariant() == token).Select(c => c.Key).FirstOrDefault();
                if (token.EndsWith("smugglersnetwork") || Network.Contains(id)) return new { name = "Smugglers Network", ids = Network };
                return new { name = id != null && Cities.ContainsKey(id) ? Cities[id] : x, ids = new[] { id ?? x } };
            }).GroupBy(x => x.name).Select(g => g.First()).Take(20).ToList();
            var now = DateTime.UtcNow; var rows = new List<object>(); Func<WireOrder, string> date = o => o == null ? "0001-01-01T00:00:00" : DateTimeOffset.FromUnixTimeSeconds(o.recorded).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
            foreach (var item in items) foreach (var place in places) foreach (var quality in qualities)
            {
                var held = s.orders.Where(o => o.region == region && (o.ItemTypeId ?? "").ToUpperInvariant() == item && o.QualityLevel == quality && place.ids.Contains(o.LocationId) && Utc(o.Expires) > now).ToList();
                var sell = held.Where(o => o.AuctionType == "offer").OrderBy(o => o.UnitPriceSilver).FirstOrDefault(); var buy = held.Where(o => o.AuctionType == "request").OrderByDescending(o => o.UnitPriceSilver).FirstOrDefault();
                rows.Add(new { item_id = item, city = place.name, quality, sell_price_min = sell == null ? 0 : sell.UnitPriceSilver / 10000, sell_price_min_date = date(sell), buy_price_max = buy == null ? 0 : buy.UnitPriceSilver / 10000, buy_price_max_date = date(buy) });
            }
            var reply = Send(rows); reply.Headers.Add("Cache-Control: public, max-age=300"); return reply;
        }
        static string Bits(string hex) { return string.Concat(hex.Select(c => Convert.ToString(c, 2).PadLeft(8, '0'))); }
        static Reply Pow(State s, string region)
        {
            var c = new Challenge { key = Hex(16), wanted = Bits(Hex(1)), region = region, issued = Now }; // the ASCII bits of two hex digits: about 256 tries
            s.challenges.Add(c); if (s.challenges.Count > 100) s.challenges.RemoveAt(0);
            return Send(new { c.wanted, c.key });
        }
        static Reply Ingest(State s, Request r, string region)
        {
            var form = Form(Encoding.UTF8.GetString(r.Body)); string key, solution, server, natsmsg, identifier;
            form.TryGetValue("key", out key); form.TryGetValue("solution", out solution); form.TryGetValue("serverid", out server); form.TryGetValue("natsmsg", out natsmsg); form.TryGetValue("identifier", out identifier);
            var c = s.challenges.FirstOrDefault(x => x.key == key && x.region == region && x.issued > Now - 600); if (c == null || solution == null) return Error(400, "Défi inconnu ou expiré.");
            s.challenges.Remove(c); // one batch per challenge
            if (!Bits(Sha("aod^" + solution + "^" + key)).StartsWith(c.wanted)) return Error(400, "Solution du défi incorrecte.");
            if (server != (region == "europe" ? "3" : region == "asia" ? "2" : "1")) return Error(400, "Serveur incohérent.");
            List<WireOrder> orders;
            try { orders = Json.Deserialize<Dictionary<string, List<WireOrder>>>(natsmsg)["natsmsg"]; } catch { return Error(400, "Lot illisible."); }
            if (orders == null || orders.Count == 0 || orders.Count > 50 || orders.Any(o => o.Id <= 0 || o.UnitPriceSilver <= 0 || o.Amount <= 0 || string.IsNullOrEmpty(o.ItemTypeId) || string.IsNullOrEmpty(o.LocationId) || (o.AuctionType != "offer" && o.AuctionType != "request") || o.QualityLevel < 1 || o.QualityLevel > 5 || o.Expires == null))
                return Error(400, "Ordres refusés.");
            foreach (var o in orders) { Utc(o.Expires); s.orders.RemoveAll(x => x.region == region && x.Id == o.Id); o.region = region; o.identifier = identifier; o.recorded = Now; s.orders.Add(o); }
            s.orders.RemoveAll(x => Utc(x.Expires) < DateTime.UtcNow); if (s.orders.Count > 20000) s.orders.RemoveRange(0, s.orders.Count - 20000);
            return Send(new { message = "OK", status = 200 });
        }

        // ---- killboard: searches and kills from the events it holds (players' ids derived from server and name)
        static string StableId(string server, string name) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(server + "|" + name.ToLowerInvariant()))).Replace('+', '-').Replace('/', '_').Substring(0, 22); }
        static Reply Search(State s, string server, string q)
        {
            var names = s.kills.Where(k => k.server == server).SelectMany(k => new[] { k.killer, k.victim }).Where(n => n != null && q.Trim() != "" && n.IndexOf(q.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).Distinct(StringComparer.OrdinalIgnoreCase);
            // Guild matches are always empty here, whereas the real search also returns guilds
            // whose names match the query.
            return Send(new { players = names.Select(n => new { name = n, stableId = StableId(server, n) }), guilds = new object[0] });
        }
        static Reply Kills(State s, string server, string id)
        {
            return Send(s.kills.Where(k => k.server == server && k.killer != null && StableId(server, k.killer) == id).OrderByDescending(k => Utc(k.at)).Take(50)
                .Select(k => new { k.eventId, serverTimestampUtc = k.at, killer = new { stableId = id, name = k.killer, type = k.fame }, killed = new { stableId = StableId(server, k.victim ?? ""), name = k.victim } }).ToArray());
        }
    }
}
