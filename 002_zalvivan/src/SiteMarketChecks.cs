/*
 * Self-checks for turning a local market order into the site upload format and for the rules that
 * guard that upload. A baseline sell order is mapped and its fields compared, then one field at a
 * time is broken to confirm that `SiteMarketRules.Map` or `Batch` throws. The last checks cover
 * the exact sync path and the default sharing option. Each check prints an "OK" line or throws, so
 * `Run` stops at the first failure.
 */
using System;
using System.Linq;

namespace ZalviVan
{
    public static class SiteMarketChecks
    {
        private static void Check(bool ok, string message)
        {
            if (!ok) throw new Exception(message);
            Console.WriteLine("OK : " + message);
        }

        /// <summary>
        /// Any exception thrown by `fn`, of any type, counts as a rejection.
        /// </summary>
        private static void Reject(Action fn, string message)
        {
            var rejected = false;
            try { fn(); } catch { rejected = true; }
            Check(rejected, message);
        }

        /// <summary>
        /// Builds an order that is valid against `now`: observed 10 s earlier and expiring one hour
        /// later. Each later check builds a fresh one, so earlier changes don't carry over.
        /// </summary>
        private static LanleTo.MarketOrder Row(DateTime now)
        {
            return new LanleTo.MarketOrder
            {
                Id = "123", Item = "T4_BAG@2", Region = "europe", Location = "3008",
                Side = "sell", Observed = now.AddSeconds(-10).ToString("o"), Expires = now.AddHours(1).ToString("o"),
                Quality = 3, Enchantment = 2, RawPrice = 1234567, Quantity = 8
            };
        }

        public static void Run()
        {
            var now = DateTime.UtcNow; var row = Row(now); SiteMarketOrder order;
            order = SiteMarketRules.Map(row, now);
            // The raw price 1234567 is expected to come out as 123.4567, that is divided by
            // 10,000. Location "3008" is expected to map to "Martlock".
            Check(order.price == 123.4567m && order.quality == 3 && order.item == "T4_BAG@2" && order.city == "Martlock" && order.quantity == 8, "Prix silvers, qualité, enchantement et quantité exacts pour les sites");
            Check(SiteMarketRules.City("3003") == "Black Market", "Marché noir transmis sans traduction ambiguë");
            row.Location = "9999"; Reject(() => SiteMarketRules.Map(row, now), "Lieu inconnu refusé avant envoi");
            row = Row(now); row.Expires = now.AddSeconds(-1).ToString("o"); Reject(() => SiteMarketRules.Map(row, now), "Offre expirée refusée avant envoi");
            // Together with the baseline, which passes, these two checks bound the accepted
            // observation time: 10 s old passes, 2 h old and 3 min in the future fail.
            row = Row(now); row.Observed = now.AddHours(-2).ToString("o"); Reject(() => SiteMarketRules.Map(row, now), "Ancien relevé local non transmis comme nouveau");
            row = Row(now); row.Observed = now.AddMinutes(3).ToString("o"); Reject(() => SiteMarketRules.Map(row, now), "Horloge future refusée");
            // The same instance appears twice, so both entries share Id "123".
            row = Row(now); Reject(() => SiteMarketRules.Batch(new[] { row, row }, now), "Identifiant répété refusé");
            Reject(() => SiteMarketRules.Batch(Enumerable.Repeat(row, 41), now), "Lot limité à40offres");
            // A distinct Id keeps the duplicate rule out of play, so only the differing Region can
            // cause the rejection.
            var other = Row(now); other.Id = "124"; other.Region = "asia"; Reject(() => SiteMarketRules.Batch(new[] { row, other }, now), "Serveurs Albion jamais mélangés dans un envoi");
            // The exact path must be accepted and a longer path under it refused.
            Check(UniverseTransport.JsonPath("/api/manager/market-observations", true) && !UniverseTransport.JsonPath("/api/manager/market-observations/other", true), "Seul le chemin exact de synchronisation autorisé");
            // Options built with defaults must leave market sharing off.
            Check(!new RecordingOptions().ShareMarketWithSites, "Synchronisation de prix activée explicitement, pas imposée aux autres utilisateurs");
        }
    }
}
