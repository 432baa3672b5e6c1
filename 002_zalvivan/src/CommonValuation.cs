/*
 * Stores and validates a price-source choice, either the six-city average or a single market, and
 * computes a unit price from market quotes. Calculate validates the settings, region and quality,
 * then keeps quotes for the requested item from the chosen markets whose sell date lies between
 * one hour ago and two minutes ahead. It takes the newest quote per market and reports their
 * unweighted mean, minimum, maximum and count, or null when none remain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QuabeVio;

namespace ZalviVan {
/// <summary>Stored choice. City is ignored for the six-city average.</summary>
public sealed class ValuationSettings {
    public int Version = 1;
    public string Method = "average", City = "Martlock";
    public string SavedUtc;
    /// <summary>
    /// These derived values are excluded from serialization; in average mode City is ignored.
    /// </summary>
    [ScriptIgnore] public string Location { get { return Method == "average" ? CommonValuation.AverageLocation : City; } }
    [ScriptIgnore] public string QueryLocations { get { return Method == "average" ? string.Join(",", CommonValuation.Cities) : City; } }
    [ScriptIgnore] public string Description { get { return Method == "average" ? "Moyenne des 6 villes" : City; } }
    public static void Validate(ValuationSettings s) {
        if (s == null || s.Version != 1 || !new[] { "average", "city" }.Contains(s.Method) ||
            string.IsNullOrWhiteSpace(s.City) || s.City.Length > 100)
            throw new System.ArgumentException("Préférences de prix invalides.");
        // City must name one known market outside the smugglers' network, and this holds even in
        // average mode.
        if (AodpLocations.Id(s.City) == null || AodpLocations.Network(s.City) ||
            PriceQuery.Create("europe", "T4_BAG", s.City, "1").Locations.Contains(","))
            throw new System.ArgumentException("Choisis un seul marché précis, hors réseau de contrebandiers.");
    }
}
public sealed class ValuationPoint {
    public string Location, Observed, Method, Markets;
    public int Samples;
    public decimal Unit, Minimum, Maximum;
}
public static class CommonValuation {
    public const string AverageLocation = "Moyenne villes royales";
    public static readonly string[] Cities = { "Bridgewatch", "Caerleon", "Fort Sterling", "Lymhurst", "Martlock", "Thetford" };
    public static ValuationPoint Calculate(IEnumerable<EconomyQuote> input, string region, string item,
        int quality, ValuationSettings settings, DateTime now) {
        ValuationSettings.Validate(settings);
        if (!new[] { "europe", "americas", "asia" }.Contains(region) || quality < 1 || quality > 5)
            throw new System.ArgumentException("Serveur ou qualité invalides.");
        // Market names are normalised through ChestPrices.LocationKey so they match each quote's
        // LocationKey.
        HashSet<string> places = new HashSet<string>((settings.Method == "average"
            ? Cities : new[] { settings.City }).Select(ChestPrices.LocationKey));
        List<EconomyQuote> chosen = input.Where(x =>
            x != null && x.Region == region && x.Item == item && x.Quality == quality &&
            places.Contains(x.LocationKey) && x.Sell.HasValue && x.Sell > 0 && x.Sell <= 1000000000000m && x.SellDate != null)
            .Where(x => {
                // Quotes with an unparsable date are dropped by the catch rather than failing the
                // whole calculation.
                try { DateTime t = AodpPrices.Utc(x.SellDate); return t >= now.AddHours(-1) && t <= now.AddMinutes(2); }
                catch { return false; }
            })
            .GroupBy(x => x.LocationKey)
            .Select(g => g.OrderByDescending(x => AodpPrices.Utc(x.SellDate)).First()).ToList();
        if (chosen.Count == 0) return null;
        // Prices of 1000 and 1200 give Unit 1100, Minimum 1000, Maximum 1200 and Samples 2.
        // Observed is the oldest of the kept timestamps.
        return new ValuationPoint {
            Location = settings.Location, Method = settings.Method, Samples = chosen.Count,
            Markets = string.Join(", ", chosen.Select(x => x.City).OrderBy(x => x)),
            Observed = chosen.Min(x => AodpPrices.Utc(x.SellDate)).ToString("o"),
            Unit = chosen.Average(x => x.Sell.Value),
            Minimum = chosen.Min(x => x.Sell.Value),
            Maximum = chosen.Max(x => x.Sell.Value)
        };
    }
}
}
