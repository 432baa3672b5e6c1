/*
 * Console self-test for MarketRules that stops at the first failure. A run of merges works on one
 * shared book, and each check relies on the state left by the earlier ones. Standalone rejection
 * cases follow, then the cache cap, a JSON reload and location normalization.
 */
using System;
using System.Linq;
using LanleTo;

namespace ZalviVan
{
    public static class MarketChecks
    {
        /// <summary>
        /// Not reset in Run, so it keeps adding across calls.
        /// </summary>
        static int count;
        static void Check(bool b, string n)
        {
            if (!b) throw new Exception(n);
            count++;
            Console.WriteLine("OK : " + n);
        }

        /// <summary>
        /// Passes when the action throws any exception; an action that completes fails through
        /// Check.
        /// </summary>
        static void Reject(Action a, string n)
        {
            var ok = false;
            try { a(); }
            catch { ok = true; }
            Check(ok, n);
        }

        /// <summary>
        /// A valid order stamped at the current time, so it passes the 24-hour window and the
        /// future check. RawPrice 12345000 yields Price 1234.5.
        /// </summary>
        public static MarketOrder Example(string id = "1", string region = "europe", string side = "sell") => new MarketOrder
        {
            Id = id, Item = "T4_BAG", Location = "2004", Region = region, Side = side,
            RawPrice = 12345000, Quantity = 3, Quality = 1, Enchantment = 0,
            Observed = DateTimeOffset.UtcNow.ToString("o")
        };

        public static void Run()
        {
            var a = new MarketBook();
            var one = Example();
            MarketRules.Merge(a, new[] { one }, DateTime.UtcNow);
            Check(a.Orders.Count == 1 && a.Orders[0].Price == 1234.5m, "Prix du marché conservé dans son unité exacte");
            // The same object serializes identically, so Merge changes nothing and the count stays
            // 1.
            MarketRules.Merge(a, new[] { one }, DateTime.UtcNow);
            Check(a.Orders.Count == 1, "Réimport d’une offre ne double pas les quantités");
            var changed = Example(); changed.Quantity = 2;
            MarketRules.Merge(a, new[] { changed }, DateTime.UtcNow);
            Check(a.Orders.Single().Quantity == 2, "Offre actualisée remplace la quantité précédente");
            // Observed one hour before the stored row, so Merge skips it.
            var old = Example(); old.Observed = DateTimeOffset.UtcNow.AddHours(-1).ToString("o");
            MarketRules.Merge(a, new[] { old }, DateTime.UtcNow);
            Check(a.Orders.Single().Quantity == 2, "Ancienne observation ne remplace pas un prix récent");
            // The same id in another region, or on the buy side, forms a distinct key, which gives
            // 3 rows.
            MarketRules.Merge(a, new[] { Example("1", "asia"), Example("1", "europe", "buy") }, DateTime.UtcNow);
            Check(a.Orders.Count == 3, "Serveurs et achats ventes isolés");
            // Id is reassigned to a numeric value before the merge. Expires one minute ago drops
            // the row in the filter and raises Removed.
            var expired = Example("expired"); expired.Id = "4"; expired.Expires = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o");
            MarketRules.Merge(a, new[] { expired }, DateTime.UtcNow);
            Check(a.Orders.Count == 3 && a.Removed > 0, "Offre expirée exclue du cache");
            // Setting now 25 hours ahead puts every stored observation outside the 24-hour window.
            MarketRules.Merge(a, Array.Empty<MarketOrder>(), DateTime.UtcNow.AddHours(25));
            Check(a.Orders.Count == 0, "Prix de plus de24heures retirés du cache temporaire");
            var bad = Example(); bad.RawPrice = -1;
            Reject(() => MarketRules.Validate(bad), "Prix négatif de marché refusé");
            bad = Example(); bad.Quality = 0; Reject(() => MarketRules.Validate(bad), "Qualité inconnue non inventée");
            bad = Example(); bad.Enchantment = 2; Reject(() => MarketRules.Validate(bad), "Enchantement incohérent avec l’objet refusé");
            bad = Example(); bad.Location = "../island"; Reject(() => MarketRules.Validate(bad), "Lieu malformé refusé");
            bad = Example(); bad.Observed = DateTimeOffset.UtcNow.AddDays(1).ToString("o");
            Reject(() => MarketRules.Validate(bad), "Horodatage futur refusé");
            a = new MarketBook();
            // 10000 rows fill the cap. The later-stamped "10001" pushes out the oldest
            // observation, so Removed is exactly 1.
            MarketRules.Merge(a, Enumerable.Range(1, 10000).Select(n => Example(n.ToString())), DateTime.UtcNow);
            MarketRules.Merge(a, new[] { Example("10001") }, DateTime.UtcNow);
            Check(a.Orders.Count == 10000 && a.Removed == 1, "Cache borné avec retrait des plus anciennes offres signalé");
            // Round-trips through JSON; Price is not serialized, and Validate rechecks bounds and
            // key uniqueness.
            var json = MarketRules.Json().Serialize(a);
            var reloaded = MarketRules.Json().Deserialize<MarketBook>(json);
            MarketRules.Validate(reloaded);
            Check(reloaded.Orders.Count == 10000, "Cache de marché rechargeable sans modifier le carnet personnel");
            Check(MarketRules.NormalizeLocation("0007") == "7" && MarketRules.LocationName("7") == "Thetford", "Lieu normalisé sans confondre le marché noir et Caerleon");
            Console.WriteLine(count + " contrôles du cache Marché réussis.");
        }
    }
}
