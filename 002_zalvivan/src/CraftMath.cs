/*
 * Computes craft profitability two ways: a simple plan that uses the same prices for every unit,
 * and a preparation plan that prices each material and applies freshness rules. Both validators
 * throw a generic Exception on any missing or out-of-range field before calculating.
 * PreparationMath works out the batch count by ceiling division, then required and missing amounts
 * per material. It fills both the totals and display-only fields on each material. Material cost
 * and profit are left null unless every material price is fresh, and profit also needs confirmed
 * costs and a fresh sale price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalviVan
{
    /// <summary>
    /// ReturnRate, Tax and Listing are percentages on a 0–100 scale; the money fields apply per
    /// unit.
    /// </summary>
    public class CraftPlan
    {
        public string Id;
        public string Name;
        public int Quantity;
        public decimal ResourceCost, FixedMaterials, ReturnRate, SalePrice;
        public decimal StationFee, Tax, Listing;
    }
    public class CraftResult
    {
        public decimal Materials, Workshop, Gross, Fees, Profit;
    }
    public static class CraftMath
    {
        /// <summary>
        /// Example: Quantity 10, ResourceCost 100, ReturnRate 20, FixedMaterials 5 gives materials
        /// 10×(80+5)=850. SalePrice 200 gives gross 2000, Tax 4 plus Listing 2.5 gives fees 130,
        /// and StationFee 3 gives workshop 30, so profit is 990.
        /// </summary>
        public static CraftResult Calculate(CraftPlan p)
        {
            Validate(p);
            // The return rate discounts only ResourceCost, never FixedMaterials.
            decimal materials = p.Quantity * (p.ResourceCost * (1m - p.ReturnRate / 100m)
                + p.FixedMaterials);
            decimal workshop = p.Quantity * p.StationFee;
            decimal gross = p.Quantity * p.SalePrice;
            decimal fees = gross * (p.Tax + p.Listing) / 100m;
            return new CraftResult { Materials = materials, Workshop = workshop,
                Gross = gross, Fees = fees, Profit = gross - fees - materials - workshop };
        }
        public static void Validate(CraftPlan p)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Name)
                || p.Name.Length > 200 || p.Quantity < 1 || p.Quantity > 1000000
                || p.ReturnRate < 0 || p.ReturnRate > 90 || p.Tax < 0 || p.Tax > 30
                || p.Listing < 0 || p.Listing > 30
                || new[] { p.ResourceCost, p.FixedMaterials, p.SalePrice, p.StationFee }
                    .Any(x => x < 0 || x > 1000000000000m))
                throw new Exception("Projet de craft invalide.");
        }
    }
    public class GuildPrefs
    {
        public string GuildName = "";
        public string DiscordGuild = "";
        public string Notes = "";
    }
    public class PreparationMaterial
    {
        public string Item, Name, Observed, Markets;
        public int PerBatch;
        public bool Returnable;
        public long Owned, SessionOwned, Used;
        public decimal? Unit;
        // Valeurs affichées, recalculées par PreparationMath.Calculate et jamais enregistrées.
        [System.Web.Script.Serialization.ScriptIgnore] public long Reserved { get { return Owned + SessionOwned; } }
        /// <summary>
        /// Lifted multiplication: this is null whenever Unit is null.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore] public decimal? OwnedValue { get { return Unit * Reserved; } }
        [System.Web.Script.Serialization.ScriptIgnore] public decimal? GrossNeed, EstimatedCost, Return;
        [System.Web.Script.Serialization.ScriptIgnore] public string Freshness, Price;
    }
    public class CraftPreparationPlan
    {
        public string Id, Name, Item, Demand, DemandActor, GatherSession;
        public int Quantity = 1, Output = 1, Enchantment, Quality = 1;
        public string Region = "europe";
        public decimal ReturnRate, Workshop, SaleTax, ListingTax, Transport;
        public decimal? Sale;
        public string SaleObserved, SaleMarkets;
        public bool CostsConfirmed;
        public List<PreparationMaterial> Materials = new List<PreparationMaterial>();
        public override string ToString()
        {
            return Name;
        }
    }
    /// <summary>
    /// A null Materials or Profit means the value could not be priced, not zero.
    /// </summary>
    public class PreparationTotals
    {
        public long Required, Missing;
        public decimal? Materials, Profit;
        public decimal Gross, Workshop, Fees;
        public int Priced, Types;
    }
    public static class PreparationMath
    {
        public static void Validate(CraftPreparationPlan p)
        {
            string[] regions = { "europe", "americas", "asia" };
            // Sale is checked as 0 when null. A null material Unit passes, because comparisons
            // with null are false. Sale and listing tax are capped together at 60, not separately.
            if (p == null || string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 80
                || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 250
                || !Regex.IsMatch(p.Item ?? "", @"\AT[1-8]_[A-Z0-9_]+\z")
                || !regions.Contains(p.Region) || p.Output < 1 || p.Output > 1000
                || p.Quantity < 1 || p.Quantity > 999999 || p.Enchantment < 0
                || p.Enchantment > 4 || p.Quality < 1 || p.Quality > 5
                || p.ReturnRate < 0 || p.ReturnRate > 90 || p.SaleTax < 0
                || p.ListingTax < 0 || p.SaleTax + p.ListingTax > 60
                || new[] { p.Workshop, p.Transport, p.Sale ?? 0m }
                    .Any(x => x < 0 || x > 1000000000000m) || p.Materials == null
                || p.Materials.Count < 1 || p.Materials.Count > 30
                || p.Materials.Any(m => m == null
                    || !Regex.IsMatch(m.Item ?? "",
                        @"\AT[1-8]_[A-Z0-9_]+(?:@[1-4])?\z")
                    || m.PerBatch < 1 || m.PerBatch > 1000000 || m.Owned < 0
                    || m.Owned > 1000000000000L || m.SessionOwned < 0
                    || m.SessionOwned > 1000000000000L || m.Unit < 0
                    || m.Unit > 1000000000000m))
                throw new Exception("Préparation de craft invalide.");
        }
        public static long Batches(CraftPreparationPlan p)
        {
            // Ceiling division widened to long: Quantity 10 and Output 3 give (10+2)/3 = 4
            // batches.
            return ((long)p.Quantity + p.Output - 1) / p.Output;
        }
        public static long Produced(CraftPreparationPlan p)
        {
            // Can exceed Quantity; 4 batches of 3 produce 12.
            return Batches(p) * p.Output;
        }
        /// <summary>
        /// Returns false for a missing or negative price and for an empty or unparsable date. The
        /// window is 24 hours back when the source is exactly "Saisie manuelle", otherwise 1 hour,
        /// and it allows up to two minutes ahead of now.
        /// </summary>
        public static bool Fresh(decimal? price, string observed, string source, DateTime now)
        {
            DateTime date;
            if (!price.HasValue || price < 0 || string.IsNullOrEmpty(observed)) return false;
            try { date = AodpDate(observed); } catch { return false; }
            return date >= now.AddHours(source == "Saisie manuelle" ? -24 : -1)
                && date <= now.AddMinutes(2);
        }
        private static DateTime AodpDate(string value)
        {
            return QuabeVio.AodpPrices.Utc(value);
        }
        public static long Required(CraftPreparationPlan p, PreparationMaterial m)
        {
            // Checked arithmetic makes an overflow throw OverflowException instead of wrapping.
            return checked(Batches(p) * m.PerBatch);
        }
        public static long Missing(CraftPreparationPlan p, PreparationMaterial m)
        {
            // Clamped at zero, so surplus stock never turns into a negative shortfall.
            return Math.Max(0L, Required(p, m) - m.Owned - m.SessionOwned);
        }
        public static PreparationTotals Calculate(CraftPreparationPlan p)
        {
            return Calculate(p, DateTime.UtcNow);
        }
        /// <summary>
        /// Taking now as a parameter lets freshness be evaluated at a chosen instant.
        /// </summary>
        public static PreparationTotals Calculate(CraftPreparationPlan p, DateTime now)
        {
            Validate(p);
            var totals = new PreparationTotals
            {
                Types = p.Materials.Count,
                Priced = p.Materials.Count(m => Fresh(m.Unit, m.Observed, null, now)),
                Required = p.Materials.Sum(m => Required(p, m)),
                Missing = p.Materials.Sum(m => Missing(p, m)),
                Workshop = Produced(p) * p.Workshop,
                Gross = Produced(p) * (Fresh(p.Sale, p.SaleObserved, p.SaleMarkets, now)
                    ? p.Sale.Value : 0m)
            };
            // Unit.Value cannot fail here, because Fresh already required a value for every
            // material. Only returnable materials get the return-rate discount.
            if (totals.Priced == totals.Types) totals.Materials = p.Materials.Sum(m =>
                Required(p, m) * m.Unit.Value * (m.Returnable ? 1 - p.ReturnRate / 100 : 1));
            totals.Fees = totals.Gross * (p.SaleTax + p.ListingTax) / 100 + p.Transport;
            foreach (var m in p.Materials)
            {
                // Display values are computed for every material whatever its freshness. A null
                // Unit gives null for both need and cost.
                m.GrossNeed = m.Unit * Required(p, m); m.Return = m.Returnable ? m.GrossNeed * p.ReturnRate / 100 : 0; m.EstimatedCost = m.GrossNeed - m.Return;
                // Minutes since observation, floored at 0. It stays a dash when there is no date
                // or it cannot be parsed.
                m.Freshness = "—"; try { if (m.Observed != null) m.Freshness = Math.Max(0, (int)(now - AodpDate(m.Observed)).TotalMinutes) + " min"; } catch { }
                m.Price = m.Unit == null ? "inconnu" : Fresh(m.Unit, m.Observed, null, now) ? "AODP" : "prix ancien";
            }
            // Profit is left null unless all material prices are fresh, the costs are confirmed
            // and the sale price is fresh.
            if (totals.Materials.HasValue && p.CostsConfirmed
                && Fresh(p.Sale, p.SaleObserved, p.SaleMarkets, now))
                totals.Profit = totals.Gross - totals.Materials - totals.Workshop - totals.Fees;
            return totals;
        }
    }
}
