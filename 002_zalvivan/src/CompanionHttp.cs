/*
 * Sends JSON GET and POST requests to one fixed companion host, carrying the caller's session
 * cookie, and deserializes the reply into the requested type. Before any network work, it checks
 * the path against a whitelist and checks the formats of the cookie and the CSRF token. Replies
 * are limited in status, content type and size. Web failures become CompanionRequestError values
 * that carry a message, an HTTP status and a wait in seconds. PlayerConnectionChecks is a console
 * self-test of PlayerConnectionRules and DiscordCallText, and the last classes only hold
 * production book data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using System.Net;
using System.Net.Cache;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalviVan
{
    // Accès compagnon partagé. Il réutilise le cookie de session déjà renseigné.
    public static class CompanionHttp
    {
        /// <summary>
        /// Passing null for both the CSRF token and the payload is what makes Send issue a GET.
        /// </summary>
        public static Task<T> Get<T>(string path, string cookie) { return Send<T>(path, cookie, null, null); }
        public static Task<T> Post<T>(string path, string cookie, string csrf, object payload) { return Send<T>(path, cookie, csrf, payload); }
        /// <summary>
        /// Send validates the path and cookie on the calling thread, so a bad input throws before
        /// any request exists, and then runs the whole exchange inside Task.Run.
        /// </summary>
        static async Task<T> Send<T>(string path, string cookie, string csrf, object payload)
        {
            // The path passes if any one of four rules accepts it. In the my-calls pattern the
            // offset runs from 0 to 9999 with no leading zeros, so
            // "/api/manager/my-calls?offset=30&view=history" passes and "offset=010" fails. The \A
            // and \z anchors stop anything from being appended.
            if (!UniverseTransport.JsonPath(path, payload != null) && !HubRules.Path(path, payload != null) && path != "/api/manager/session" && !Regex.IsMatch(path ?? "", @"\A/api/manager/my-calls\?offset=(?:0|[1-9][0-9]{0,3})(?:&view=(?:active|history|all))?\z"))
                throw new Exception("Adresse SOLNERA refusée.");
            // The cookie must be 32 to 200 letters, digits, underscores or hyphens. A failure is
            // reported like a server 401 with a 60 second wait, so the caller shows the same
            // reconnect message either way.
            if (cookie == null || !Regex.IsMatch(cookie, @"\A[A-Za-z0-9_-]{32,200}\z"))
                throw new CompanionRequestError("Connecte ton compte Discord pour retrouver tes calls.", 401, 60);
            T value = await Task.Run(
                async () => {
                    // The |= adds TLS 1.2 to the process-wide protocol set without removing the
                    // protocols already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    // The path is appended straight to the host, which is why every accepted
                    // pattern starts with a slash.
                    var request = (HttpWebRequest)WebRequest.Create("https://tools.guild-host.example" + path);
                    request.Method = payload == null ? "GET" : "POST";
                    if (payload != null)
                    {
                        // A POST also needs a stricter target, either the hub action path or one
                        // that JsonPath accepts for payloads, plus a CSRF token of exactly 64
                        // lowercase hex characters.
                        if (!((path == "/api/manager/hub/action" || UniverseTransport.JsonPath(path, true)) && csrf != null && Regex.IsMatch(csrf, @"\A[a-f0-9]{64}\z")))
                            throw new Exception("Confirmation de connexion absente.");
                        request.ContentType = "application/json";
                        request.Headers["Origin"] = "https://tools.guild-host.example";
                        request.Headers["X-Manager-CSRF"] = csrf;
                    }
                    // Redirects are not followed, so a 3xx answer never reaches another host and
                    // is then refused by the status check below.
                    request.AllowAutoRedirect = false;
                    request.Timeout = 25000;
                    request.ReadWriteTimeout = 25000;
                    request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    request.UserAgent = "ZalviVan/0.11.0";
                    // A fresh container per request means only this one session cookie is sent.
                    // Secure keeps it to HTTPS.
                    request.CookieContainer = new CookieContainer();
                    var session = new Cookie("craft_session", cookie, "/", "tools.guild-host.example");
                    session.Secure = true;
                    session.HttpOnly = true;
                    request.CookieContainer.Add(new Uri("https://tools.guild-host.example/"), session);
                    // Timeout does not apply to the async calls used below, so this token aborts
                    // the request after 25 seconds. The abort surfaces as a WebException with no
                    // response, which gives status 0.
                    using (var deadline = new CancellationTokenSource(25000))
                    using (deadline.Token.Register(request.Abort))
                    try
                    {
                    if (payload != null)
                    {
                        byte[] body = Encoding.UTF8.GetBytes(Model.Json().Serialize(payload));
                        // The limit counts UTF-8 bytes of the serialized JSON and is checked
                        // before the request stream is opened.
                        if (body.Length > 16000) throw new Exception("Action trop volumineuse.");
                        request.ContentLength = body.Length;
                        using (var stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(body, 0, body.Length);
                    }
                    using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    {
                    // An undeclared length is reported as -1 and passes here. The loop below
                    // enforces the same 2,000,000 byte cap on the bytes actually read.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 2000000 || !(response.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                        throw new CompanionRequestError("Le serveur SOLNERA n’a pas renvoyé les calls. Réessaie dans un instant.", 0, 60);
                    using (var stream = response.GetResponseStream())
                    using (var memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192];
                        int read;
                        // Example: with 1,995,000 bytes already buffered, a full 8192 byte read
                        // would make 2,003,192, so the read throws before writing.
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            if (memory.Length + read > 2000000) throw new CompanionRequestError("Réponse des calls trop volumineuse.", 0, 60);
                            memory.Write(buffer, 0, read);
                        }
                        // The errors thrown above are CompanionRequestError rather than
                        // WebException, so they pass through the catch unchanged.
                        return Model.Json().Deserialize<T>(Encoding.UTF8.GetString(memory.ToArray()));
                    }
                    }
                    }
                    catch (WebException error)
                    {
                        // The response is null for failures such as timeouts, aborts or DNS
                        // errors, which leaves the status at 0.
                        var web = error.Response as HttpWebResponse;
                        int status = (int)(web == null ? 0 : web.StatusCode);
                        int wait = 60;
                        // Only an integer Retry-After is read, clamped to 15–600 seconds: 5
                        // becomes 15 and 3600 becomes 600. The HTTP-date form fails to parse and
                        // keeps 60.
                        if (web != null) { int seconds; if (int.TryParse(web.Headers[HttpResponseHeader.RetryAfter], out seconds)) wait = Math.Max(15, Math.Min(600, seconds)); web.Dispose(); }
                        string text = status == 429 ? "Le serveur demande une pause. Réessaie dans un instant." : status == 401 ? "Connecte ton compte Discord pour retrouver tes calls." : status == 403 ? "Ton compte ne permet pas cet accès. Vérifie ta connexion et tes droits Discord." : "Connexion au serveur SOLNERA indisponible. Tes relevés locaux restent disponibles.";
                        throw new CompanionRequestError(text, status, wait);
                    }
                });
            // Task.Run with an async lambda unwraps to Task<T>, so awaiting it yields the
            // deserialized value or rethrows the error.
            return value;
        }
    }

    /// <summary>
    /// Each check prints a line on success. The first failure throws with its label, which ends
    /// Run.
    /// </summary>
    public static class PlayerConnectionChecks
    {
        /// <summary>
        /// The count is static and never reset, so a second call to Run keeps adding to it.
        /// </summary>
        static int count;
        static void Check(bool value, string name) { if (!value) throw new Exception(name); count++; Console.WriteLine("OK : " + name); }
        /// <summary>
        /// Any exception at all counts as a rejection, including one thrown for an unrelated
        /// reason.
        /// </summary>
        static void Reject(Action action, string name)
        {
            bool rejected = false;
            try { action(); } catch { rejected = true; }
            Check(rejected, name);
        }
        public static void Run()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var session = new PlayerSession { actor = "11", name = "Joueur fictif", checked_at = now };
            PlayerConnectionRules.Session(session);
            Check(true, "Identité Discord native valide et datée");
            Reject(() => PlayerConnectionRules.Session(new PlayerSession { actor = "../11", name = "X", checked_at = now }), "Identité non numérique refusée");
            // A session dated 61 seconds ago must be refused, while the one dated now must pass.
            Reject(() => PlayerConnectionRules.Session(new PlayerSession { actor = "11", name = "X", checked_at = now - 61 }), "Identité ancienne refusée");
            var call = new PlayerCall { id = "ABC", guild_id = "101", title = "Avalonien", guild = "Guilde fictive", channel = "calls", start = DateTime.UtcNow.ToString("o"), status = "Ouvert", reason = "Ton rôle", url = "https://discord.com/channels/101/201/301", message = new CallMessage { author = "SOLNERA", raw_content = "<@&51>", content = "@Membre", embeds = new[] { new CallEmbed { title = "Titre exact", description = "Texte exact", footer = "Pied de page exact", fields = new[] { new CallField { name = "Places", value = "0/7", inline = true } } } } } };
            var reply = new PlayerCalls { actor = "11", checked_at = now, calls = new[] { call } };
            PlayerConnectionRules.Calls(reply, "11", null);
            Check(reply.calls[0].message.embeds[0].fields[0].value == "0/7", "Rubriques exactes conservées sans exécuter leur texte");
            Reject(() => PlayerConnectionRules.Calls(reply, "12", null), "Réponse d’un autre compte refusée");
            // The checks below mutate the same call object in place. Each bad value is restored
            // before the next check, so every rejection tests one fault.
            call.url = "https://evil.invalid/channels/101/201/301";
            Reject(() => PlayerConnectionRules.Calls(reply, "11", null), "Lien de call extérieur à Discord refusé");
            call.url = "https://discord.com/channels/101/201/301?token=x";
            Reject(() => PlayerConnectionRules.Calls(reply, "11", null), "Lien Discord avec paramètres refusé");
            call.url = "https://discord.com/channels/101/201/301";
            call.image = "https://evil.invalid/attachments/a.png";
            Reject(() => PlayerConnectionRules.Calls(reply, "11", null), "Image extérieure aux hôtes Discord refusée");
            call.image = "https://cdn.discordapp.com/attachments/1/2/a.png?ex=123";
            PlayerConnectionRules.Calls(reply, "11", null);
            Check(true, "Image de composition Discord avec signature temporaire acceptée");
            // A next offset of 1 on a one-call page must be refused as inconsistent paging.
            reply.next_offset = 1;
            Reject(() => PlayerConnectionRules.Calls(reply, "11", null), "Pagination incohérente refusée");
            reply.next_offset = null;
            call.message.embeds[0].fields[0].value = new string('a', 1025);
            Reject(() => PlayerConnectionRules.Calls(reply, "11", null), "Rubrique trop longue refusée");
            call.message.embeds[0].fields[0].value = "0/7";
            // The same call object is repeated 31 times, one over the page limit that is checked.
            reply.calls = Enumerable.Repeat(call, 31).ToArray();
            Reject(() => PlayerConnectionRules.Calls(reply, "11", null), "Réponse native bornée à trente calls par page");
            Check(!DiscordCallText.Display("<t:" + (now + 1800) + ":F>").Contains("<t:"), "Date Discord présentée en français sans exposer son balisage");
            Check(DiscordCallText.Display("<t:" + (now + 1800) + ":R>").StartsWith("dans "), "Rendez-vous relatif rendu lisible");
            Check(DiscordCallText.Display("<t:invalide:F>") == "<t:invalide:F>", "Texte non reconnu conservé sans interprétation");
            Check(PlayerConnectionRules.Active(new PlayerCall { status = "Ouvert" }), "Call ouvert classé parmi les actifs");
            Check(!PlayerConnectionRules.Active(new PlayerCall { status = "Terminée" }) && !PlayerConnectionRules.Active(new PlayerCall { status = "Annulée" }), "Terminés et annulés exclus des actifs");
            Check(PlayerConnectionRules.History(new PlayerCall { status = "Terminée" }) && PlayerConnectionRules.History(new PlayerCall { status = "Annulée" }), "Terminés et annulés conservés dans l’historique");
            Check(!PlayerConnectionRules.History(new PlayerCall { status = "Ouvert" }) && !PlayerConnectionRules.Active(new PlayerCall { status = "inconnu" }) && !PlayerConnectionRules.History(new PlayerCall { status = "inconnu" }), "Statuts inconnus non classés comme actifs ou terminés");
            // The reply is marked as history and then checked against a request for the active
            // view.
            reply.calls = new[] { call }; reply.view = "history";
            Reject(() => PlayerConnectionRules.Calls(reply, "11", "active"), "Réponse de l’historique refusée pour l’onglet actif");
            Console.WriteLine(count + " contrôles connexion et cartes natives réussis.");
        }
    }

    /// <summary>
    /// These are plain data holders with no validation. Quantity is a long, and Confirmed marks a
    /// stock entry as confirmed.
    /// </summary>
    public class StockBalance { public string Region; public string Item; public long Quantity; public bool Confirmed; }
    public class HarvestBalance { public string Session; public string Region; public string Item; public long Quantity; }
    public class ProductionBook
    {
        /// <summary>
        /// New books start at version 2.
        /// </summary>
        public int Version = 2;
        public List<CraftPreparationPlan> Plans = new List<CraftPreparationPlan>();
        public List<StockBalance> Stock = new List<StockBalance>();
        public List<HarvestBalance> Harvest = new List<HarvestBalance>();
        public bool LegacyStockNotice = false;
    }
}
