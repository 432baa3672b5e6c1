/*
 * Validates and totals activity profit records, and turns item indices into display labels.
 * Validate rejects a whole book at its first bad row. The Parse helpers turn typed text into
 * bounded numbers, and Check validates one row by wrapping it in a book. Totals builds one entry
 * per kind in Kinds order. ActivityItems reads an embedded index-to-item table once and falls back
 * to a placeholder label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ZalviVan
{
	public static class ProfitRules
	{
		/// <summary>
		/// Validate accepts only these exact strings, and Totals reports kinds in this order.
		/// </summary>
		public static readonly string[] Kinds = new[] { "Récolte", "Craft", "Transport", "Sortie" };
		public static void Validate(ProfitBook book)
		{
			// Any failure throws, so a book is never partly accepted.
			if (book == null || book.Version != 1 || book.Rows == null || book.Rows.Count > 10000) throw new Exception("Historique de rentabilité invalide.");
			// The set catches Ids repeated across rows, and each Id must parse as a 32-digit "N"
			// GUID.
			var ids = new HashSet<string>();
			Guid g;
			foreach (var r in book.Rows)
			{
				// A null amount means unknown and passes. Minutes range from 1 to 525600, the
				// number of minutes in 365 days.
				bool amountsInRange = r != null && new[] { r.Estimated, r.Received }.All(x => !x.HasValue || (x.Value >= 0 && x.Value <= 1000000000000000m)) && (!r.Minutes.HasValue || (r.Minutes.Value > 0 && r.Minutes.Value <= 525600));
				if (r == null || !Guid.TryParseExact(r.Id, "N", out g) || !ids.Add(r.Id) || !Kinds.Contains(r.Kind) || string.IsNullOrWhiteSpace(r.Player) || r.Player.Length > 100 || r.Player.Any(char.IsControl) || !RecordingRules.Servers.Contains(r.Server) || r.Note == null || r.Note.Length > 1000 || (r.Reference != null && r.Reference.Length > 100) || r.Costs < 0 || r.Costs > 1000000000000000m || !amountsInRange) throw new Exception("Bilan d’activité invalide.");
				UniverseRules.Utc(r.At);
			}
		}
		// Saisies du bilan : vide = inconnu (null), montants positifs, point ou virgule décimale.
		static decimal? Amount(string text, decimal max, string name) { if (string.IsNullOrWhiteSpace(text)) return null; decimal v; if (!decimal.TryParse(text.Replace(" ", "").Replace("\u00a0", "").Replace("\u202f", "").Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out v) || v < 0 || v > max) throw new Exception(name + " invalide : nombre positif attendu."); return v; }
		/// <summary>
		/// Spaces, including non-breaking ones, are removed and a comma becomes the decimal point,
		/// so "1 234,5" gives 1234.5. No sign is allowed, so "-5" throws, and "1,234.5" becomes
		/// "1.234.5", which throws.
		/// </summary>
		public static decimal? Parse(string text) { return Amount(text, 1000000000000000m, "Argent reçu"); }
		/// <summary>
		/// Math.Round defaults to banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
		/// </summary>
		public static long? ParseEstimate(string text) { var v = Amount(text, 1000000000000000m, "Valeur estimée"); return v.HasValue ? (long)Math.Round(v.Value) : (long?)null; }
		/// <summary>
		/// Empty text gives 0 rather than unknown.
		/// </summary>
		public static long ParseCost(string text) { return (long)Math.Round(Amount(text, 1000000000000000m, "Total des coûts") ?? 0m); }
		/// <summary>
		/// "90" gives 90, while "1.5" and "0" throw.
		/// </summary>
		public static int? ParseMinutes(string text) { var v = Amount(text, 525600m, "Durée"); if (v.HasValue && (v.Value != decimal.Truncate(v.Value) || v.Value < 1)) throw new Exception("Durée invalide : minutes entières, au moins 1."); return v.HasValue ? (int)v.Value : (int?)null; }
		/// <summary>
		/// The Id is set before validation so that a new row passes the GUID check, and the passed
		/// row itself is changed.
		/// </summary>
		public static ActivityOutcome Check(ActivityOutcome row) { if (row.Id == null) row.Id = Guid.NewGuid().ToString("N"); Validate(new ProfitBook { Rows = new List<ActivityOutcome> { row } }); return row; }
		public static List<ProfitTotal> Totals(IEnumerable<ActivityOutcome> rows)
		{
			return Kinds.Select(kind =>
			{
				var selected = rows.Where(x => x.Kind == kind).ToList();
				// Net is summed only over rows where it is known.
				var profit = selected.Where(x => x.Net.HasValue).ToList();
				// TimedNet and Minutes come from the same rows, so their ratio is a consistent
				// rate.
				var rate = profit.Where(x => x.Minutes.HasValue).ToList();
				return new ProfitTotal
				{
					Kind = kind,
					Count = selected.Count,
					UnknownRevenue = selected.Count(x => !x.Received.HasValue),
					UnknownCosts = selected.Count(x => !x.CostsComplete),
					Confirmed = profit.Count,
					Timed = rate.Count,
					Estimated = selected.Sum(x => x.Estimated ?? 0m),
					Received = selected.Sum(x => x.Received ?? 0m),
					Costs = selected.Sum(x => x.Costs),
					Net = profit.Sum(x => x.Net.Value),
					TimedNet = rate.Sum(x => x.Net.Value),
					Minutes = rate.Sum(x => x.Minutes.Value)
				};
			}).ToList();
		}
	}

	public static class ActivityItems
	{
		private static Dictionary<string, string> Load()
		{
			using (var s = typeof(ActivityItems).Assembly.GetManifestResourceStream("ItemIndices"))
			{
				// Without the resource, every index falls through to the "not recognized" label.
				if (s == null) return new Dictionary<string, string>();
				using (var reader = new StreamReader(s))
					return Model.Json().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
			}
		}
		/// <summary>
		/// The field is set once, when the class is first used.
		/// </summary>
		private static readonly Dictionary<string, string> map = Load();
		public static string Unique(int index)
		{ return map.TryGetValue(index.ToString(), out var item) ? item : null; }
		public static string Label(int index)
		{
			var item = Unique(index);
			return item == null ? "Objet #" + index + " (non reconnu)" : MailItems.Label(item);
		}
	}
}
