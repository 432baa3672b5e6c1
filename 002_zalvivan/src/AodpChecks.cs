/*
 * Runs a console self-test of AODP price queries, response parsing, transport profit and the
 * caching provider, printing each passed check and stopping at the first failure with an exception
 * named after it. Run works through the pure checks in sequence while changing one shared snapshot
 * and one TransportAssumptions object, so later checks depend on the values that earlier steps set
 * back. It then calls Provider, which drives AodpProvider against an in-memory Fake transport, a
 * controllable clock and a throwaway cache folder. Check counts passes in the static count, and
 * Reject turns an expected exception into a pass.
 */
using System;
using System.Threading;
using QuabeVio;

namespace ZalviVan
{
    public static class AodpChecks
    {
        /// <summary>
        /// Number of passed checks, printed at the end of Run; it is only incremented after a
        /// condition holds.
        /// </summary>
        static int count;

        /// <summary>
        /// Throws an Exception whose message is the check's name when the condition is false, so
        /// Run aborts there and count does not move.
        /// </summary>
        static void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            ++count;
            Console.WriteLine("OK : " + name);
        }

        /// <summary>
        /// Passes when the action throws any exception at all, so a check written with Reject
        /// cannot tell an intended rejection from an unrelated crash.
        /// </summary>
        static void Reject(Action action, string name)
        {
            bool failed = false;
            try { action(); }
            catch { failed = true; }
            Check(failed, name);
        }

        /// <summary>
        /// Builds a T4_BAG query with the given locations filter and region; with no arguments it
        /// targets the smugglersnetwork filter in europe, which most checks reuse as the baseline
        /// cache key.
        /// </summary>
        static PriceQuery Query(string locations = "smugglersnetwork", string region = "europe")
        {
            return PriceQuery.Create(region, "T4_BAG", locations, "1");
        }

        /// <summary>
        /// Shapes one price row as an anonymous object whose snake_case members become the JSON
        /// field names. Dates are written to whole seconds with no time zone suffix.
        /// </summary>
        static object Row(string city, DateTime now, long sell = 100, long buy = 150, int quality = 1)
        {
            return new
            {
                item_id = "T4_BAG",
                city,
                quality_level = quality,
                sell_price_min = sell,
                sell_price_min_date = now.ToString("yyyy-MM-ddTHH:mm:ss"),
                buy_price_max = buy,
                buy_price_max_date = now.ToString("yyyy-MM-ddTHH:mm:ss")
            };
        }

        /// <summary>
        /// Serializes two rows at the same time, the second priced 120 sell and 180 buy, so Parse
        /// yields a buy and sell pair that TransportEconomics can compare.
        /// </summary>
        static string Body(DateTime now)
        {
            return Model.Json().Serialize(new object[] {
                Row("Dryvein Confluence Smugglers Network", now),
                Row("Arthurs Rest Smugglers Network", now, 120, 180)
            });
        }

        public static void Run()
        {
            DateTime now = DateTime.UtcNow;
            // Full name, compact name, shared alias and numeric ID must all map to the same Key,
            // which is what lets one cached result serve every spelling.
            Check(Query("Dryvein Confluence Smuggler's Network", "europe").Key == Query("2347", "europe").Key
                && Query("dryveinconfluencesmugglersnetwork", "europe").Key == Query("smugglersnetwork", "europe").Key,
                "Filtres complet, simplifié et ID partagent le cache du réseau élargi");
            // A americas query must go to the west host, and the numeric filter must appear in the
            // URL query string.
            Check(Query("2347", "americas").Url.Host == "west.albion-online-data.com"
                && Query("2347", "europe").Url.Query.Contains("2347"), "Filtre numérique transmis au bon serveur sans le réduire à un résultat");
            // A locations value carrying an extra query parameter, an unknown region and an item
            // containing path segments must each make Create throw.
            Reject(() => Query("smugglersnetwork&secret=1", "europe"), "Paramètre injecté dans les lieux refusé");
            Reject(() => PriceQuery.Create("autre", "T4_BAG", "2347", "1"), "Serveur inconnu refusé");
            Reject(() => PriceQuery.Create("europe", "T4_BAG/../../secret", "2347", "1"), "Chemin injecté dans l’objet refusé");

            // Parses the two-row body at the current time; the checks below rely on the rows
            // keeping input order, so Rows[0] is the cheaper market.
            PriceSnapshot s = AodpPrices.Parse(Body(now), Query(), now);
            AodpPrices.Validate(s);
            Check(s.Rows.Count == 2 && s.Rows[0].LocationId == "2347" && s.Rows[1].LocationId == "4300"
                && s.Rows[1].City == "Arthurs Rest Smugglers Network", "Localisations et Rest conservés séparément avec nom exact et ID");
            Check(s.Rows[0].Sell == 100m, "Prix API en silvers sans division par10000");

            // A zero sell and zero buy price must parse to null, not to 0.
            PriceSnapshot empty = AodpPrices.Parse(Model.Json().Serialize(new object[] { Row("Martlock", now, 0, 0) }), Query("Martlock"), now);
            Check(!empty.Rows[0].Sell.HasValue && !empty.Rows[0].Buy.HasValue,
                "Prix zéro interprété comme absence de prix, jamais comme article gratuit");
            Reject(() => AodpPrices.Parse(Model.Json().Serialize(new object[] { Row("Martlock", now, -1, 150) }), Query(), now), "Prix négatif rejeté");
            Reject(() => AodpPrices.Parse(Model.Json().Serialize(new object[] { Row("Martlock", now.AddHours(1), 100, 150) }), Query(), now), "Prix futur rejeté");
            Reject(() => AodpPrices.Parse(Model.Json().Serialize(new object[] { Row("Martlock", now, 100, 150), Row("Martlock", now, 100, 150) }), Query(), now),
                "Lignes répétées non fusionnées silencieusement");

            // Worked example for the next check: purchase 10 × 100 = 1000, revenue 10 × 180 =
            // 1800, taxes 1800 × (10 + 2)% = 216, and net 1800 − 1000 − 216 − 20 − 5 = 559.
            TransportAssumptions a = new TransportAssumptions { Quantity = 10, TransportTotal = 20, OtherCosts = 5, SaleTaxPercent = 10, ListingPercent = 2, FeesConfirmed = true };
            TransportEstimate t = TransportEconomics.Calculate(s.Rows[0], s.Rows[1], a, now);
            Check(t.Purchase == 1000m && t.Revenue == 1800m && t.Taxes == 216m && t.Net == 559m,
                "Rentabilité déduit transport total, taxes et autres frais une seule fois");
            // The assumptions object is mutated in place from here on; each step sets
            // TransportTotal or FeesConfirmed back before a check needs them.
            a.TransportTotal = null;
            Check(!TransportEconomics.Calculate(s.Rows[0], s.Rows[1], a, now).Net.HasValue, "Transport inconnu interdit un bénéfice net annoncé");
            a.TransportTotal = 0; a.FeesConfirmed = false;
            Check(!TransportEconomics.Calculate(s.Rows[0], s.Rows[1], a, now).Net.HasValue, "Frais non vérifiés restent une estimation incomplète");
            a.FeesConfirmed = true;
            Check(TransportEconomics.Calculate(s.Rows[0], s.Rows[1], a, now).Net.HasValue, "Transport gratuit explicitement renseigné accepté");
            // Same row as both ends, a row switched to another region and a row with a different
            // quality must all make Calculate throw; each mutation is undone before the next step.
            Reject(() => TransportEconomics.Calculate(s.Rows[0], s.Rows[0], a, now), "Pas de faux arbitrage à l’intérieur d’un même marché");
            s.Rows[1].Region = "asia";
            Reject(() => TransportEconomics.Calculate(s.Rows[0], s.Rows[1], a, now), "Pas de trajet entre serveurs");
            s.Rows[1].Region = "europe"; s.Rows[1].Quality = 2;
            Reject(() => TransportEconomics.Calculate(s.Rows[0], s.Rows[1], a, now), "Qualités différentes non comparées");
            s.Rows[1].Quality = 1;
            Check(TransportEconomics.Opportunities(s.Rows, a, now).Count > 0, "Pistes de transport produites à partir des écarts achat vente");
            // Two hours later the same prices count as stale, so the expected result is no
            // opportunities and no net value.
            Check(TransportEconomics.Opportunities(s.Rows, a, now.AddHours(2)).Count == 0
                && !TransportEconomics.Calculate(s.Rows[0], s.Rows[1], a, now.AddHours(2)).Net.HasValue,
                "Prix anciens exclus des opportunités et du bénéfice net");
            a.TransportTotal = -1;
            Reject(() => a.Validate(), "Transport négatif refusé");
            Check(!AodpProvider.CommunityCollectionEnabled, "Collecte communautaire désactivée");

            Provider();
            Console.WriteLine(count + " contrôles AODP et transports réussis.");
        }

        class Fake : IAodpTransport
        {
            public int Calls;
            public Func<Uri, AodpHttpResult> Reply;
            public AodpHttpResult Get(Uri uri, CancellationToken token)
            {
                ++Calls;
                token.ThrowIfCancellationRequested();
                return Reply(uri);
            }
        }

        /// <summary>
        /// Gives the cache file a fresh temp folder per run; the finally block deletes its files
        /// and the folder even when a check throws.
        /// </summary>
        static void Provider()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solnera-aodp-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            DateTime time = DateTime.UtcNow.AddHours(-1);
            // Truncates the fake clock to whole seconds so it matches the second-resolution dates
            // Row writes into the served body.
            time = new DateTime(time.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            Fake fake = new Fake { Reply = _ => new AodpHttpResult { Status = 200, Body = Body(time) } };
            string cache = System.IO.Path.Combine(folder, "cache.json");
            try {
                AodpProvider provider = new AodpProvider(cache, fake, () => time);
                PriceResult first = provider.FetchAsync(Query(), CancellationToken.None).GetAwaiter().GetResult();
                Check(fake.Calls == 1 && !first.Cached, "Une consultation effectue un unique GET");
                // Edits the returned snapshot so the following fetch can show that the cached copy
                // did not change with it.
                first.Snapshot.Rows[0].Sell = 999;
                PriceResult second = provider.FetchAsync(Query("2347"), CancellationToken.None).GetAwaiter().GetResult();
                Check(fake.Calls == 1 && second.Cached && second.Snapshot.Rows[0].Sell == 100,
                    "Cache réutilisé pour un alias et protégé des modifications de l’affichage");
                AodpProvider reopen = new AodpProvider(cache, fake, () => time);
                Check(reopen.FetchAsync(Query(), CancellationToken.None).GetAwaiter().GetResult().Cached && fake.Calls == 1,
                    "Cache réutilisable après redémarrage");
                // A different filter right after a real request must be refused, because the
                // provider spaces requests regardless of the query.
                Reject(() => provider.FetchAsync(Query("Martlock"), CancellationToken.None).GetAwaiter().GetResult(),
                    "Délai global entre requêtes même si les filtres changent");
                // Six minutes later the cached entry is out of date and an explicit fetch makes
                // the second GET.
                time = time.AddMinutes(6);
                provider.FetchAsync(Query(), CancellationToken.None).GetAwaiter().GetResult();
                Check(fake.Calls == 2, "Cache périmé renouvelé sur action explicite");

                time = time.AddSeconds(11);
                // From now on the fake answers HTTP 429 with a 120-second Retry-After and a reset
                // three minutes ahead, both read from the fake clock.
                fake.Reply = _ => new AodpHttpResult {
                    Status = 429, RetryAfter = "120",
                    RateLimitReset = new DateTimeOffset(time.AddMinutes(3)).ToUnixTimeSeconds().ToString()
                };
                Reject(() => provider.FetchAsync(Query("Martlock"), CancellationToken.None).GetAwaiter().GetResult(),
                    "HTTP429 impose une pause sans boucle de relance");
                int calls = fake.Calls;
                // A new provider on the same cache file, with another filter, must still be
                // refused, and the call count proves no request was made.
                AodpProvider paused = new AodpProvider(cache, fake, () => time);
                Reject(() => paused.FetchAsync(Query("Bridgewatch"), CancellationToken.None).GetAwaiter().GetResult(),
                    "Changement de filtre et redémarrage ne contournent pas la pause");
                Check(fake.Calls == calls, "Aucune nouvelle requête pendant Retry-After et RateLimit-Reset");
                Check(AodpProvider.Backoff(time, 1, "120", null) >= time.AddSeconds(120)
                    && AodpProvider.Backoff(time, 1, time.AddMinutes(4).ToString("r"), null) >= time.AddMinutes(4),
                    "Retry-After numérique et date HTTP respectés");
                // Expected values: attempt 2 waits 60 seconds, and attempt 30 is clamped to 900
                // seconds.
                Check(AodpProvider.Backoff(time, 2, null, null) == time.AddSeconds(60)
                    && AodpProvider.Backoff(time, 30, null, null) == time.AddSeconds(900), "Backoff exponentiel borné jusqu’à15minutes");

                // Four minutes on, past both the 120-second and three-minute limits, a body that
                // is not JSON must be rejected.
                time = time.AddMinutes(4);
                fake.Reply = _ => new AodpHttpResult { Status = 200, Body = "not-json" };
                Reject(() => provider.FetchAsync(Query("Martlock"), CancellationToken.None).GetAwaiter().GetResult(), "Réponse corrompue non enregistrée comme prix");
                Check(provider.FetchAsync(Query(), CancellationToken.None).GetAwaiter().GetResult().Cached,
                    "Erreur d’une recherche conserve un autre résultat encore en cache");

                // A cache file holding invalid JSON must make the fetch fail and must be left
                // exactly as written.
                string broken = System.IO.Path.Combine(folder, "broken.json");
                System.IO.File.WriteAllText(broken, "{broken");
                AodpProvider corrupt = new AodpProvider(broken, fake, () => time);
                Reject(() => corrupt.FetchAsync(Query(), CancellationToken.None).GetAwaiter().GetResult(),
                    "Cache illisible préservé avec pause conservatrice");
                Check(System.IO.File.ReadAllText(broken) == "{broken", "Fichier illisible jamais écrasé");

                Action cancelled = null;
                // The token is cancelled before the call, so the fetch must throw rather than
                // return a result.
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                { cancel.Cancel(); cancelled = () => provider.FetchAsync(Query(), cancel.Token).GetAwaiter().GetResult();
                  Reject(cancelled, "Annulation ferme la consultation sans relance"); }
            } finally { foreach (var file in System.IO.Directory.GetFiles(folder)) System.IO.File.Delete(file); System.IO.Directory.Delete(folder); }
        }
    }
}
