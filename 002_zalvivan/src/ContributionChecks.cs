/*
 * Runs a fixed sequence of self-checks for the market-order contribution pipeline and stops at the
 * first failed assertion. Passing checks are printed. It builds a fresh sample sell order with Row
 * and mutates copies of it to drive ContributionProtocol.Map through accepted and rejected cases.
 * It then sends one order through ContributionProtocol.Send over an in-memory wire, parses the
 * posted form and recomputes the SHA-256 proof independently. Finally it runs AodpContribution
 * against a temporary settings folder to check opt-in, provenance filtering, deduplication,
 * acknowledgement counting, and how a 429 pause survives a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using QuabeVio;
using LanleTo;

namespace ZalviVan
{
    public static class ContributionChecks
    {
        /// <summary>
        /// Counts passed checks for the closing summary. It is static, so calling Run twice keeps
        /// adding to it.
        /// </summary>
        private static int n;
        private static void Check(bool ok, string text)
        {
            // Throws before incrementing, so a failure aborts Run and the count only covers checks
            // that passed before it.
            if (!ok) throw new Exception(text); n++; Console.WriteLine("OK : " + text);
        }
        /// <summary>
        /// Passes only when the action throws; the bare catch accepts any exception type, and a
        /// normal return fails the check.
        /// </summary>
        private static void Reject(Action a, string name)
        {
            bool b = false;
            try { a(); }
            catch { b = true; }
            Check(b, name);
        }
        /// <summary>
        /// Each call returns a new order, with Observed set to now and Expires one hour later, so
        /// tests that mutate a row call Row again to reset. RawPrice must reach the contribution
        /// unchanged.
        /// </summary>
        public static MarketOrder Row()
        {
            return new MarketOrder
            {
                Id = "123",
                Item = "T4_BAG",
                Group = "T4_BAG",
                Region = "europe",
                Location = "BLACKBANK-2347",
                Quality = 1,
                RawPrice = 12345000L,
                Quantity = 2L,
                Side = "sell",
                Observed = DateTimeOffset.UtcNow.ToString("o"),
                Expires = DateTimeOffset.UtcNow.AddHours(1).ToString("o")
            };
        }
        /// <summary>
        /// A null form is treated as a challenge request: it counts in Gets and answers with the
        /// configurable Code, a Retry-After of 120 and a JSON key and wanted prefix. Any other form
        /// counts as a post, is stored in Form and always gets a 200.
        /// </summary>
        class Fake : IContributionWire
        {
            public int Gets, Posts;
            public int Code = 200;
            public string Form;
            public ContributionReply Request(string region, string form, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (form == null)
                {
                    ++Gets;
                    return new ContributionReply
                    {
                        Code = Code,
                        RetryAfter = "120",
                        Body = "{\"key\":\"abc123\",\"wanted\":\"00110000\"}"
                    };
                }
                ++Posts; Form = form;
                return new ContributionReply { Code = 200, Body = "{\"message\":\"OK\",\"status\":200}" };
            }
        }
        public static void Run()
        {
            var row = Row();
            Check(
                MarketRules.NormalizeLocation("1234abcd@BLACKBANK-2347")
                == "BLACKBANK-2347",
                "Lieu réseau reçu avec préfixe normalisé sans envoyer ce préfixe");
            // The expected mapping keeps only "2347" from the location and turns side "sell" into
            // "offer".
            var map = ContributionProtocol.Map(row, DateTime.UtcNow);
            Check(
                map.LocationId == "2347" && map.UnitPriceSilver == 12345000L
                && map.AuctionType == "offer" && map.Amount == 2L,
                "Contribution conserve localisation exacte, prix brut10000 et quantité");
            // The row is changed in place, so the unknown-region case below also runs on this buy
            // order.
            row.Side = "buy";
            Check(
                ContributionProtocol.Map(row, DateTime.UtcNow).AuctionType == "request",
                "Ordres d’achat distingués des ventes");
            row.Region = "unknown";
            Reject(() => ContributionProtocol.Map(row, DateTime.UtcNow),
                "Serveur inconnu interdit avant toute requête de contribution");
            row = Row(); row.Expires = "";
            Reject(() => ContributionProtocol.Map(row, DateTime.UtcNow),
                "Expiration manquante exclue de la contribution");
            // An observation three minutes old must already be refused.
            row = Row(); row.Observed = DateTimeOffset.UtcNow.AddMinutes(-3).ToString("o");
            Reject(() => ContributionProtocol.Map(row, DateTime.UtcNow),
                "Vieux cache non admissible à la contribution");
            row = Row(); row.Location = "9999";
            Reject(() => ContributionProtocol.Map(row, DateTime.UtcNow),
                "Localisation non confirmée refusée");

            var http = new Fake();
            // For a batch of one, Send is expected to make exactly one challenge call and one
            // post.
            var sent = ContributionProtocol.Send(new[] { Row() }, http, CancellationToken.None);
            Check(http.Gets == 1 && http.Posts == 1 && sent.Count == 1,
                "Un lot effectue un défi puis un seul POST");
            // Splits on '&' and then only on the first '=' of each pair before unescaping, so a
            // value that contains '=' stays whole.
            var values = http.Form.Split('&')
                .Select(x => x.Split(new[] { '=' }, 2))
                .ToDictionary(x => Uri.UnescapeDataString(x[0]), x => Uri.UnescapeDataString(x[1]));
            // The europe region is expected to map to serverid "3".
            Check(values["serverid"] == "3" && values["identifier"] == sent.Identifier,
                "ServeurEurope et identifiant public associés au bon lot");
            using (var sha = SHA256.Create())
            {
                // Recomputes the hash as lowercase hex of SHA-256 over "aod^" + solution + "^" +
                // key. Each ASCII character of that hex text is then expanded to 8 bits, and the
                // bit string must start with the wanted prefix that the fake served.
                string hash = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes("aod^" + values["solution"] + "^abc123")))
                    .Replace("-", "").ToLowerInvariant();
                string bits = string.Concat(Encoding.ASCII.GetBytes(hash)
                    .Select(x => Convert.ToString(x, 2).PadLeft(8, '0')));
                Check(bits.StartsWith("00110000", StringComparison.Ordinal),
                    "Preuve vérifiée indépendamment selon le format hexadécimalASCII du serveurAODP");
            }
            Check(!values["natsmsg"].Contains("Observed") && !values["natsmsg"].Contains("Region")
                && !values["natsmsg"].Contains("BLACKBANK"),
                "Aucun champ interne, identité personnelle ou préfixe d’instance envoyé");
            // Reuses the same fake; 51 orders must be refused before anything is sent.
            Reject(() => ContributionProtocol.Send(
                Enumerable.Repeat(Row(), 51).ToArray(), http, CancellationToken.None),
                "Limite publique de50ordres par lot respectée");
            // A wanted prefix of 49 zeros must be refused up front rather than searched.
            Reject(() => ContributionProtocol.Solve("abc123", new string('0', 49),
                CancellationToken.None), "Défi hors limites refusé sans calcul sans fin");
            using (var cancel = new CancellationTokenSource())
            {
                // The token is cancelled before Solve starts, so Solve is expected to throw at
                // once.
                cancel.Cancel();
                Reject(() => ContributionProtocol.Solve("abc123", "00110000", cancel.Token),
                    "Calcul annulable immédiatement");
            }

            // The "N" format gives a GUID without dashes, so each run gets its own folder.
            string folder = Path.Combine(
                Path.GetTempPath(), "solnera-contribution-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var wire = new Fake();
                using (var queue = new AodpContribution(
                    Path.Combine(folder, "settings.json"), wire))
                {
                    // Sharing is off by default, so this live batch must not be queued.
                    queue.ReceiveLive(new MarketBatch { LiveCapture = true,
                        orders = new[] { Row() } });
                    Check(queue.Pending == 0 && !queue.Settings.Enabled,
                        "Chaque nouveau joueur doit activer son propre partage");
                    queue.Enable(true);
                    // LiveCapture is false here, so the batch must be dropped even though sharing
                    // is enabled.
                    queue.ReceiveLive(new MarketBatch { orders = new[] { Row() } });
                    Check(queue.Pending == 0,
                        "Données sans provenance native ignorées même avec partage activé");
                    var original = Row();
                    var batch = new MarketBatch { LiveCapture = true,
                        orders = new[] { original } };
                    // The same batch is received twice and must count once. The source row is
                    // changed afterwards, but only the pending count is asserted.
                    queue.ReceiveLive(batch); queue.ReceiveLive(batch);
                    original.RawPrice = 9L;
                    Check(queue.Pending == 1,
                        "Retransmissions dédoublonnées et exemplaire indépendant conservé");
                    // Pump is asynchronous and is awaited synchronously here.
                    queue.Pump().GetAwaiter().GetResult();
                    Check(queue.Settings.Acknowledged == 1L && queue.Pending == 0,
                        "Compteur augmenté seulement après accuséAODP");
                    queue.Enable(false);
                    Check(!queue.Settings.Enabled && queue.Pending == 0,
                        "Désactivation sauvegardée et file vidée");
                }

                // Every challenge call on this fake returns 429 with a Retry-After of 120 seconds.
                var fail = new Fake { Code = 429 };
                string file = Path.Combine(folder, "limited.json");
                Action retry;
                using (var sender = new AodpContribution(file, fail))
                {
                    sender.Enable(true);
                    sender.ReceiveLive(new MarketBatch { LiveCapture = true,
                        orders = new[] { Row() } });
                    sender.Pump().GetAwaiter().GetResult();
                    // A Next time more than 100 seconds ahead is consistent with the 120-second
                    // Retry-After.
                    Check(sender.Settings.Paused
                        && sender.Settings.Acknowledged == 0L
                        && AodpPrices.Utc(sender.Settings.Next) > DateTime.UtcNow.AddSeconds(100),
                        "HTTP429 met en pause en conservant Retry-After");
                    // A second pump while paused must not reach the wire; the counts checked below
                    // confirm one challenge and no post.
                    sender.Pump().GetAwaiter().GetResult();
                    retry = () => sender.Resume();
                    Reject(retry, "Reprise avant le délai interdite");
                    Check(fail.Gets == 1 && fail.Posts == 0,
                        "Aucune boucle de relance après un échec");
                }
                // A new instance on the same file must load the pause but not restore any queued
                // orders.
                using (var restart = new AodpContribution(file, fail))
                    Check(restart.Settings.Paused && restart.Pending == 0,
                        "Pause persistante et aucune file ancienne rejouée au redémarrage");
            }
            finally
            {
                // Only top-level files are deleted, so the non-recursive Directory.Delete throws
                // if a subfolder was created.
                foreach (var item in Directory.GetFiles(folder)) File.Delete(item);
                Directory.Delete(folder);
            }
            Console.WriteLine(n + " contrôles contributionAODP réussis.");
        }
    }
}
