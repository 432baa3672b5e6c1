/*
 * Defines the stored shape of activity sessions and the checks an archive must pass. Utc parses
 * timestamps. Validate cross-checks one session's counters, per-item totals and its bounded
 * journal of recent activities. ValidateArchive checks each session's identity, player, server,
 * costs and prices, then calls Validate on its state. Every rule failure raises ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DorriRel {
  public class ActivityRow {
    public long No; public string At, Kind; public int ItemIndex;
    public long Base, Bonus, Premium; public decimal? StationFees;
    public long Quantity { get { return Base + Bonus + Premium; } }
  }
  public class ActivityTotal {
    public string Kind; public int ItemIndex; public long Base, Bonus, Premium;
    public long Actions; public decimal StationFees; public long UnknownFees;
    public long Quantity { get { return Base + Bonus + Premium; } }
  }
  /// <summary>
  /// Count covers every activity recorded, and Totals aggregate all of them by kind and item. Rows
  /// keeps only the newest activities, at most 200.
  /// </summary>
  public class ActivityState {
    public bool Identified, Partial; public decimal Seconds; public long Count,
      Duplicates, Invalid, UnmatchedCrafts;
    public List<ActivityRow> Rows = new List<ActivityRow>();
    public List<ActivityTotal> Totals = new List<ActivityTotal>();
  }
  public class ActivityValue {
    public string Kind, Item, Location, Observed, Valued, Source, Method, Markets;
    public int ItemIndex, Quality, Samples;
    public decimal UnitPrice;
  }
  public class ActivitySession {
    public string Id, Player, Server, Started, Updated, OutingId, OutingName;
    public bool Closed;
    public decimal? MaterialCosts, SaleCosts;
    public ActivityState State = new ActivityState();
    public List<ActivityValue> Values = new List<ActivityValue>();
  }
  public static class ActivityRules {
    /// <summary>
    /// Accepts only round-trip ("o") text with a zero offset, so "+02:00" is rejected even for a
    /// valid instant; null or malformed text throws ArgumentException too.
    /// </summary>
    public static DateTime Utc(string text) {
      DateTimeOffset date;
      if (!DateTimeOffset.TryParseExact(text, "o", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out date) || date.Offset != TimeSpan.Zero) throw new ArgumentException("Date de session invalide.");
      return date.UtcDateTime;
    }
    static bool Kind(string text) { return text == "harvest" || text == "craft"; }
    public static void Validate(ActivityState s) {
      // The journal must hold exactly min(Count, 200) rows: Count 150 needs 150 rows, and Count
      // 250 needs 200.
      if (s == null || s.Rows == null || s.Totals == null || s.Rows.Count != Math.Min(s.Count, 200L) ||
        s.Totals.Count > 500 || s.Count > 1000000000000L || s.Seconds < 0 || s.Seconds > 604800 ||
        new[] { s.Count, s.Duplicates, s.Invalid, s.UnmatchedCrafts }.Any(x => x < 0))
        throw new ArgumentException("Relevé d’activités invalide.");
      var seenTotals = new HashSet<string>();
      // Totals are unique per kind and item, so the SingleOrDefault lookup below finds at most one
      // match.
      foreach (var t in s.Totals) if (t == null || !Kind(t.Kind) || t.ItemIndex <= 0 || t.ItemIndex > 1000000 ||
        t.Actions <= 0 || t.Base < 0 || t.Base > 1000000000000 || t.Bonus < 0 || t.Bonus > 1000000000000 ||
        t.Premium < 0 || t.Premium > 1000000000000 || t.Quantity <= 0 || t.Quantity > 1000000000000 || t.StationFees < 0 ||
        t.StationFees > 1000000000000m || t.UnknownFees < 0 || t.UnknownFees > t.Actions ||
        !seenTotals.Add(t.Kind + "|" + t.ItemIndex)) throw new ArgumentException("Totaux d’activités invalides.");
      if (s.Totals.Sum(x => x.Actions) != s.Count) throw new ArgumentException("Nombre d’activités incohérent.");
      // Rows must be numbered consecutively and end at Count: with Count 250 and 200 rows, the
      // first row is No 51 and the last is No 250.
      long expected = s.Count - s.Rows.Count;
      foreach (var row in s.Rows) {
        // A null StationFees passes the fee bounds, because lifted comparisons with null are
        // false.
        if (row == null || row.No != ++expected || !Kind(row.Kind) || row.ItemIndex <= 0 ||
          row.Base < 0 || row.Base > 1000000000 || row.Bonus < 0 || row.Bonus > 1000000000 ||
          row.Premium < 0 || row.Premium > 1000000000 || row.Quantity <= 0 || row.Quantity > 1000000000 ||
          row.StationFees < 0 || row.StationFees > 1000000000) throw new ArgumentException("Activité invalide.");
        Utc(row.At);
        var total = s.Totals.SingleOrDefault(x => x.ItemIndex == row.ItemIndex && x.Kind == row.Kind);
        if (total == null || total.Base < row.Base || total.Bonus < row.Bonus || total.Premium < row.Premium)
          throw new ArgumentException("Détail d’activité incohérent.");
      }
      // Above 200 activities, older rows are gone, so the row sums only need to stay within the
      // totals. At 200 or fewer, the journal is complete and each sum must match exactly. Only
      // craft rows without a fee count toward UnknownFees.
      foreach (var total in s.Totals) {
        var rows = s.Rows.Where(x => x.Kind == total.Kind && x.ItemIndex == total.ItemIndex).ToList();
        if (rows.Sum(x => x.Base) > total.Base || rows.Sum(x => x.Bonus) > total.Bonus ||
          rows.Sum(x => x.Premium) > total.Premium || rows.Count > total.Actions ||
          rows.Where(x => x.StationFees.HasValue).Sum(x => x.StationFees.Value) > total.StationFees ||
          rows.Count(x => x.Kind == "craft" && !x.StationFees.HasValue) > total.UnknownFees)
          throw new ArgumentException("Journal incompatible avec les totaux.");
        if (s.Count <= 200 && (rows.Sum(x => x.Base) != total.Base || rows.Sum(x => x.Bonus) != total.Bonus ||
          rows.Sum(x => x.Premium) != total.Premium || rows.Count != total.Actions ||
          rows.Where(x => x.StationFees.HasValue).Sum(x => x.StationFees.Value) != total.StationFees ||
          rows.Count(x => x.Kind == "craft" && !x.StationFees.HasValue) != total.UnknownFees))
          throw new ArgumentException("Journal complet incohérent.");
      }
    }
    public static void ValidateArchive(List<ActivitySession> sessions) {
      if (sessions == null || sessions.Count > 200) throw new ArgumentException("Archive d’activités trop grande.");
      // Id must be a 32-hex-digit GUID in "N" form and unique within the archive.
      var ids = new HashSet<string>(); Guid g;
      foreach (var session in sessions) {
        // Null MaterialCosts or SaleCosts pass; only known costs are range-checked.
        if (session == null || !Guid.TryParseExact(session.Id, "N", out g) || !ids.Add(session.Id) ||
          string.IsNullOrWhiteSpace(session.Player) || session.Player.Length > 100 || session.Player.Any(char.IsControl) ||
          !new[] { "Europe", "Americas", "Asia" }.Contains(session.Server) || session.Values == null || session.Values.Count > 500 ||
          session.MaterialCosts < 0 || session.MaterialCosts > 1000000000000m || session.SaleCosts < 0 || session.SaleCosts > 1000000000000m)
          throw new ArgumentException("Session d’activités invalide.");
        // Updated is optional; when present, it must not precede Started.
        var start = Utc(session.Started); if (session.Updated != null && Utc(session.Updated) < start) throw new ArgumentException("Fin de session invalide.");
        Validate(session.State);
        var valued = new HashSet<string>();
        foreach (var value in session.Values) {
          // When Method is null, Samples and Markets go unchecked; otherwise Method must be
          // "average" or "city", with 1 to 6 samples and at most 500 characters of Markets.
          if (value == null || (value.Method != null && (new[]{"average","city"}.All(x=>x!=value.Method) ||
            value.Samples < 1 || value.Samples > 6 || value.Markets == null || value.Markets.Length > 500 || value.Markets.Any(char.IsControl))) ||
            !Kind(value.Kind) || value.ItemIndex <= 0 || string.IsNullOrEmpty(value.Item) || value.Item.Length > 160 ||
            value.Location == null || value.Location.Length > 150 || value.Source != "AODP" || value.Quality < 1 || value.Quality > 5 ||
            value.UnitPrice <= 0 || value.UnitPrice > 1000000000000 || !valued.Add(value.Kind + "|" + value.ItemIndex))
            throw new ArgumentException("Prix d’activité invalide.");
          // A price needs a matching total and may be observed at most two minutes after Valued:
          // Valued 12:00 with Observed 12:01 passes, and 12:03 fails.
          if (!session.State.Totals.Any(x=>x.Kind==value.Kind && x.ItemIndex==value.ItemIndex) || value.Item.Any(char.IsControl) ||
            value.Location.Any(char.IsControl) || Utc(value.Observed) > Utc(value.Valued).AddMinutes(2))
            throw new ArgumentException("Prix sans objet ou date incohérente.");
        }
      }
    }
  }
}
