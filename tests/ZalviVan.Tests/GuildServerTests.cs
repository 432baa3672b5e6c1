/*
 * Runs the guild server program under mono as a shared xUnit fixture and checks the client
 * libraries against it over HTTPS. The fixture uses the program's add command to seed a temporary
 * state folder with one call, a second account, a guild and two kills. It then starts serve and
 * waits for its ready line. Every class in the GuildServer collection gets this same instance, so
 * state one test writes is still there for the next. The tests cover AODP order sharing and price
 * fetching, killboard reconciliation of fame sessions, and the refusals of the HTTP clients, which
 * end by expiring every session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanleTo;
using QuabeVio;
using ValleTia;
using Xunit;

namespace ZalviVan.Tests
{
    /// <summary>
    /// DisableParallelization stops the classes of this collection from running beside other tests,
    /// because they all share the one server process and its state folder. xUnit builds the fixture
    /// once for the collection and disposes it after the last test.
    /// </summary>
    [CollectionDefinition("GuildServer", DisableParallelization = true)] public class GuildServerCollection : ICollectionFixture<GuildServerFixture> { }

    // The guild-server stand-in (stubs/guild-server) as built, under mono, on port 443 of 127.0.0.2 with a temporary state folder:
    // stubs/setup.sh must have run, and the tests run as root (.ci/run does both). It holds one call, a second account (a plain member of the guild) and two kills.
    public sealed class GuildServerFixture : IDisposable
    {
        /// <summary>
        /// Me is the account given the Officier role in the seeded guild, and the account the
        /// window tests switch the Discord page back to after using the plain member.
        /// </summary>
        public const string Me = "100000000000000001", Guild = "200000000000000001", Alliance = "200000000000000002";
        /// <summary>
        /// A fresh folder under the temp path for each fixture, so two runs do not share server
        /// state. Dispose deletes it.
        /// </summary>
        public readonly string State = Path.Combine(Path.GetTempPath(), "zalvivan-guild-" + Guid.NewGuid().ToString("N"));
        readonly Process server;
        static string Exe
        {
            get
            {
                // The five Parent steps climb from an output folder laid out as
                // tests/ZalviVan.Tests/bin/<configuration>/<framework> to the folder that holds
                // tests and stubs. The configuration folder's name picks the server build of the
                // same configuration.
                var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')); string configuration = bin.Parent.Name;
                return Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "guild-server", "bin", configuration, "net48", "GuildServer.exe");
            }
        }
        static Process Start(params string[] args)
        {
            // Each argument is wrapped in double quotes, with backslashes doubled and quotes
            // escaped, so JSON arguments survive command-line parsing: {"id":2} is passed as
            // "{\"id\":2}". Standard output is redirected so callers can read what the server
            // prints.
            return Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""))) { UseShellExecute = false, RedirectStandardOutput = true });
        }
        /// <summary>
        /// Runs a one-shot command of the server program and fails the test unless it exits with 0.
        /// </summary>
        public void Run(params string[] args) { using (var p = Start(args)) { Processes.Output(p); Assert.Equal(0, p.ExitCode); } }
        /// <summary>
        /// Returns the UTC time MINUTES from now in ISO form with a Z. At(25) puts the call 25
        /// minutes ahead. At(-30) and At(-10) put both kills inside the last hour, but only the
        /// second inside the last 20 minutes.
        /// </summary>
        static string At(double minutes) { return DateTime.UtcNow.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ssZ"); }
        public GuildServerFixture()
        {
            // The one call has a single slot of size 1 and starts 25 minutes after the fixture is
            // built, which is inside the 30-minute reminder window the window tests set.
            Run("add", State, "calls", "{\"id\":\"C0FFEE01\",\"guild_id\":\"" + Guild + "\",\"title\":\"Avalonien T8\",\"start\":\"" + At(25) + "\",\"text\":\"Départ à la banque\",\"slots\":[{\"weapon\":\"Brisée\",\"role\":\"Tank\",\"branch\":\"Masses\",\"size\":1}],\"weapons\":[{\"weapon\":\"Arc long\",\"branch\":\"Arcs\"}],\"roles\":[\"DPS\"]}");
            Run("add", State, "accounts", "{\"id\":2,\"discord_id\":\"100000000000000002\",\"name\":\"Autre joueur\",\"created_at\":1}");
            // Two channels and two members. The Officier role held by Me is what the register and
            // administration tests rely on, and the window tests expect the other role to be
            // refused.
            Run("add", State, "guilds", "{\"id\":\"" + Guild + "\",\"name\":\"Guilde test\",\"channels\":[{\"id\":\"300000000000000001\",\"name\":\"calls\"},{\"id\":\"300000000000000002\",\"name\":\"demandes\"}],\"members\":{\"" + Me + "\":[\"Officier\"],\"100000000000000002\":[\"Membre\"]}}"); // the second account: a plain member
            Run("add", State, "kills", "{\"killer\":\"Tueur test\",\"victim\":\"Victime A\",\"fame\":1000,\"at\":\"" + At(-30) + "\"}");
            Run("add", State, "kills", "{\"killer\":\"Tueur test\",\"victim\":\"Victime B\",\"fame\":2000,\"at\":\"" + At(-10) + "\"}");
            // serve keeps running. Its first output line must start with ready before any test
            // talks to it.
            server = Start("serve", State);
            Assert.StartsWith("ready", Processes.FirstLine(server) ?? "");
            // The rest of standard output is drained on a background task, so the redirected pipe
            // never fills up and stalls the server.
            Task.Run(() => server.StandardOutput.ReadToEnd());
        }
        /// <summary>
        /// Errors are swallowed so that a server that has already exited, or a folder still in use,
        /// does not fail the collection's teardown.
        /// </summary>
        public void Dispose() { try { server.Kill(); server.WaitForExit(); } catch { } try { Directory.Delete(State, true); } catch { } }

        // What the central browser does for "Connecter Discord": the stand-in's Discord page, then its callback, which sets craft_session.
        public string SignIn(string account = null)
        {
            // Redirects are not followed, so each answer's headers can be read: the first answer's
            // Location is the callback, and the callback's Set-Cookie carries the session.
            // ACCOUNT, when given, goes into the account query parameter.
            var first = (HttpWebRequest)WebRequest.Create("https://bot.portal.example/auth/discord?manager=1" + (account == null ? "" : "&account=" + account)); first.AllowAutoRedirect = false;
            string next; using (var r = Answer(first)) next = r.Headers["Location"];
            var back = (HttpWebRequest)WebRequest.Create(next); back.AllowAutoRedirect = false;
            // Returns the craft_session value, or an empty string when the cookie is absent,
            // because an unmatched group's Value is empty.
            using (var r = Answer(back)) return Regex.Match(r.Headers["Set-Cookie"] ?? "", "craft_session=([A-Za-z0-9_-]+)").Groups[1].Value;
        }
        /// <summary>
        /// A status that raises WebException but still carries a response is returned like a
        /// success, so its headers can be read. A failure with no response still throws.
        /// </summary>
        static HttpWebResponse Answer(HttpWebRequest r) { try { return (HttpWebResponse)r.GetResponse(); } catch (WebException e) when (e.Response != null) { return (HttpWebResponse)e.Response; } }
    }

    /// <summary>
    /// Each test signs in afresh, because an earlier test in the collection may have expired every
    /// session on the server.
    /// </summary>
    [Collection("GuildServer")]
    public class GuildServerTests
    {
        readonly GuildServerFixture server;
        public GuildServerTests(GuildServerFixture server) { this.server = server; }
        const string Me = GuildServerFixture.Me, Guild = GuildServerFixture.Guild;
        /// <summary>
        /// Returns a new 32-hex-digit key on each call, so no two actions share an idempotency key.
        /// </summary>
        static string Op() { return Guid.NewGuid().ToString("N"); }
        static T Get<T>(string path, string cookie) { return CompanionHttp.Get<T>(path, cookie).Result; }
        /// <summary>
        /// Requires the action to throw, and returns the message. It takes the inner exception when
        /// .Wait() or .Result has wrapped the error in an AggregateException.
        /// </summary>
        static string Refusal(Action action) { var e = Assert.ThrowsAny<Exception>(action); return (e is AggregateException ? e.InnerException : e).Message; }
        /// <summary>
        /// Returns 200 when the action completes, the HTTP status carried by a
        /// CompanionRequestError, or -1 for any other exception.
        /// </summary>
        static int Status(Action action) { try { action(); } catch (Exception e) { var error = (e is AggregateException ? e.InnerException : e) as CompanionRequestError; return error == null ? -1 : error.Status; } return 200; }
        /// <summary>
        /// Signs in over HTTP, fetches the manager session with the cookie, and lets
        /// PlayerConnectionRules.Session check it before returning it.
        /// </summary>
        PlayerSession Session(out string cookie, string account = null) { cookie = server.SignIn(account); var s = Get<PlayerSession>("/api/manager/session", cookie); PlayerConnectionRules.Session(s); return s; }
        static HubOperation Act(string cookie, PlayerSession s, string kind, string id, string revision, string action, object payload, string guild = Guild)
        {
            // Posts the hub action with the session's CSRF token and a fresh idempotency key.
            // HubRules.Receipt then checks the answer against the session's actor and that key.
            string op = Op(); var r = CompanionHttp.Post<HubOperation>("/api/manager/hub/action", cookie, s.csrf, new { guild_id = guild, kind, id, revision, action, payload, idempotency_key = op }).Result;
            HubRules.Receipt(r, s.actor, op); return r;
        }

        static MarketOrder Order(string id, string item, string location, string side, long silver)
        {
            // RawPrice is the silver price times 10000. The AODP test reads 1000 back from an
            // order built with 1000. Every order has quality 1 and quantity 2, and expires two
            // days after it is observed.
            return new MarketOrder { Id = id, Item = item, Region = "europe", Location = location, Side = side, Quality = 1, RawPrice = silver * 10000, Quantity = 2, Observed = DateTime.UtcNow.ToString("o"), Expires = DateTime.UtcNow.AddDays(2).ToString("o") };
        }

        [Fact]
        public void AodpSharedOrdersGivePricesAndTheTransportCalculation()
        {
            using (var sharing = new AodpContribution(Path.Combine(server.State, "aodp-sharing.json")))
            {
                // Three orders for one item at two locations: one sell at 1000, and two buys at
                // 1500 and 1200.
                sharing.Enable(true); sharing.ReceiveLive(new MarketBatch { LiveCapture = true, orders = new[] { Order("9001", "T4_BAG", "2004", "sell", 1000), Order("9002", "T4_BAG", "3005", "buy", 1500), Order("9003", "T4_BAG", "3005", "buy", 1200) } });
                // The send must succeed, acknowledge all three orders and leave none pending. The
                // sharer's Message explains a failure.
                Assert.True(sharing.TrySendAsync(CancellationToken.None).Result, sharing.Message); Assert.Equal(3, sharing.Settings.Acknowledged); Assert.Equal(0, sharing.Pending);
            }
            string cache = Path.Combine(server.State, "aodp-cache.json");
            // The first fetch goes through the server and stores its answer in the cache file.
            var prices = new AodpProvider(cache).FetchAsync(PriceQuery.Create("europe", "T4_BAG", "Bridgewatch,Caerleon", "1"), CancellationToken.None).Result;
            Assert.False(prices.Cached); var from = prices.Snapshot.Rows.Single(r => r.City == "Bridgewatch"); var to = prices.Snapshot.Rows.Single(r => r.City == "Caerleon");
            // The destination's buy is the higher of its two buys, 1500. With no sell order there,
            // it has no sell price.
            Assert.Equal(1000m, from.Sell); Assert.Equal(1500m, to.Buy); Assert.Null(to.Sell);
            // A second provider on the same cache file, with the cities given in the other order,
            // is answered from the cache.
            Assert.True(new AodpProvider(cache).FetchAsync(PriceQuery.Create("europe", "T4_BAG", "Caerleon,Bridgewatch", "1"), CancellationToken.None).Result.Cached);
            var estimate = TransportEconomics.Calculate(from, to, new TransportAssumptions { Quantity = 2, SaleTaxPercent = 4, ListingPercent = 2.5m, TransportTotal = 100, FeesConfirmed = true }, DateTime.UtcNow);
            // 705 comes from 2 × 1500 sold minus 2 × 1000 bought = 1000, minus 4% tax (120) and
            // 2.5% listing (75) on the 3000 of sales, minus 100 of transport.
            Assert.Equal(705m, estimate.Net); Assert.Equal("Estimation · disponibilité à vérifier", estimate.State);
        }

        [Fact]
        public void FamePvpReconcilesTheKillboardKills()
        {
            var session = new FameSession { Player = "Tueur test", Server = "Europe" };
            // The lower-case name still finds the player. The 20-minute window holds the kill
            // seeded 10 minutes before the fixture, not the one seeded 30 minutes before.
            var found = FamePvp.Fetch("tueur test", "Europe", DateTimeOffset.UtcNow.AddMinutes(-20), DateTimeOffset.UtcNow); // only the kill inside the session
            Assert.Equal(new[] { "Victime B" }, found.Kills.Select(k => k.Victim)); Assert.Equal(2000m, found.Kills[0].Fame);
            // Replace reports a change only the first time it is given these events.
            Assert.True(FamePvp.Replace(session, found.Kills.ToArray())); Assert.False(FamePvp.Replace(session, found.Kills.ToArray())); // the same events again change nothing
            // The last hour holds both seeded kills.
            Assert.Equal(2, FamePvp.Fetch("Tueur test", "Europe", DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow).Kills.Count);
            // A player the killboard does not know raises InvalidDataException rather than
            // returning an empty list.
            Assert.Throws<InvalidDataException>(() => FamePvp.Fetch("Personne", "Europe", DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow));
        }

        [Fact]
        public void ClientsRefuseWrongHostsMissingCsrfAndExpiredSessions()
        {
            string cookie; var s = Session(out cookie);
            // A full URL on another host is refused with the client's own message.
            Assert.Equal("Adresse SOLNERA refusée.", Refusal(() => CompanionHttp.Get<PlayerSession>("https://evil.example/api/manager/session", cookie).Wait()));
            // The AODP transport and the killboard client each throw ArgumentException, the first
            // for an unexpected host and the second for an unknown server name.
            Assert.Throws<ArgumentException>(() => new AodpHttpTransport().Get(new Uri("https://albion-online-data.example/api/v2/stats/prices/T4_BAG"), CancellationToken.None));
            Assert.Throws<ArgumentException>(() => KillboardClient.Get("Mars", "/api/gameinfo/search?q=x"));
            // A post with no CSRF token and a sync with none are each refused with a message of
            // their own.
            Assert.Equal("Confirmation de connexion absente.", Refusal(() => CompanionHttp.Post<HubOperation>("/api/manager/hub/action", cookie, null, new { }).Wait()));
            Assert.Equal("Connexion de synchronisation invalide.", Refusal(() => SyncTransport.Send("/api/manager/sync", cookie, null, new { key = "reminders" }).Wait()));
            Assert.Equal(403, Status(() => CompanionHttp.Post<HubOperation>("/api/manager/hub/action", cookie, new string('0', 64), new { }).Wait())); // a token that is not the session's
            // expire ends the server's sessions, so the same cookie then gets 401 on reads and on
            // sync. Later tests sign in again.
            server.Run("expire", server.State);
            Assert.Equal(401, Status(() => Get<PlayerSession>("/api/manager/session", cookie)));
            Assert.Equal(401, Status(() => SyncTransport.Send("/api/manager/sync?key=reminders", cookie).Wait()));
        }
    }
}
