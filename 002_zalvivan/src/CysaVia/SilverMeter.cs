/*
 * Tracks a bank silver balance from raw readings. SilverMeter divides each raw value by 10000 to
 * get silvers and takes the first reading as a zero-delta reference. Later Balance differences are
 * booked as incoming or outgoing entries, and differences passed through Baseline once known are
 * booked as reconciliation gaps. Picked-up loot is totalled separately and deduplicated by key.
 * Snapshot copies the running SilverState for a SilverReport, and SilverRules checks stored states
 * and reports, including the identity Current = Initial + Incoming - Outgoing + Gap that the
 * meter's updates keep.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CysaVia
{
  // An actual timestamped silver movement, displayed only when the game signs
  // confirm a change of the trusted bank total.
  public class SilverEntry
  {
    public long No;
    public string At;
    public string Kind; // Relevé initial|Entrée|Sortie|Raccord
    /// <summary>
    /// Delta is the signed change this entry applied. Balance is the converted total right after
    /// it, because Entry reads state.Current after the caller has already updated it.
    /// </summary>
    public decimal Delta, Balance;
    public string Category = "Non classé";
    public string Note = "";
  }

  // Picked-up silver loot with its taxes.
  public class SilverPickup
  {
    public long No;
    public string At;
    public decimal Gross, GuildTax, ClusterTax;
    public bool Premium;
  }

  // The permanent bank balance is independent of sessions, combats and routes.
  // Known=false means no trusted balance was observed, never a zero balance.
  public class SilverState
  {
    public bool Known, Partial;
    /// <summary>
    /// The meter does not keep Seconds: Snapshot takes it as an argument, and Validate limits it to
    /// 0..604800 (seven days).
    /// </summary>
    public decimal Initial, Current, Incoming, Outgoing, Gap, Seconds;
    public decimal LootGross, LootGuildTax, LootClusterTax;
    /// <summary>
    /// Changes counts nonzero Balance moves and Reconciliations counts nonzero Baseline gaps after
    /// the first reading. Stale only counts IgnoreStale calls.
    /// </summary>
    public long Changes, Reconciliations, PickupCount, Stale;
    public List<SilverEntry> Entries = new List<SilverEntry>();
    public List<SilverPickup> Pickups = new List<SilverPickup>();
  }

  public class SilverReport
  {
    public string Id, Player, Server, Started, Updated;
    public SilverState State;
  }

  public static class SilverRules
  {
    public static readonly string[] Categories = new[] { "Non classé", "Butin",
      "Vente", "Achat", "Taxe", "Réparation", "Craft", "Transport", "Transfert", "Autre" };

    public static bool Date(string value)
    {
      DateTime t;
      return DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out t);
    }

    public static void Validate(SilverState s)
    {
      // Rejects a null state, amounts outside 0..10^12, a Gap larger than 10^12 in size, counters
      // outside 0..10^9, and more than 1000 entries or pickups. It also rejects any state whose
      // Current breaks the balance identity: for example 100 + 100 - 40 + 0 must equal a Current
      // of 160.
      if (s == null || new[] { s.Initial, s.Current, s.Incoming, s.Outgoing,
        s.LootGross, s.LootGuildTax, s.LootClusterTax }.Any(x => x < 0
        || x > 1000000000000m) || Math.Abs(s.Gap) > 1000000000000m
        || s.Seconds < 0 || s.Seconds > 604800
        || new[] { s.Changes, s.Reconciliations, s.PickupCount, s.Stale }.Any(x => x < 0 || x > 1000000000)
        || s.Current != s.Initial + s.Incoming - s.Outgoing + s.Gap
        || s.Entries == null || s.Entries.Count > 1000 || s.Pickups == null || s.Pickups.Count > 1000)
          throw new Exception("Bilan des silvers invalide.");
      // Entry numbers must rise strictly from above 0, so a repeated or reordered No is refused.
      // Trimming the oldest entries keeps this order.
      long last = 0;
      foreach (var e in s.Entries)
      {
        // The kind must match the sign: Entrée needs a positive delta, Sortie a negative one and
        // Relevé initial a zero one, while Raccord accepts any delta.
        if (e == null || e.No <= last || !Date(e.At) || e.Balance < 0 || e.Balance > 1000000000000m
          || Math.Abs(e.Delta) > 1000000000000m || !Categories.Contains(e.Category)
          || e.Note == null || e.Note.Length > 1000
          || e.Kind == null || !((e.Kind == "Entrée" && e.Delta > 0)
          || (e.Kind == "Sortie" && e.Delta < 0) || e.Kind == "Raccord"
          || (e.Kind == "Relevé initial" && e.Delta == 0))) throw new Exception("Mouvement de silver invalide.");
        last = e.No;
      }
      last = 0;
      foreach (var e in s.Pickups)
      {
        if (e == null || e.No <= last || !Date(e.At) || new[] { e.Gross, e.GuildTax, e.ClusterTax }
          .Any(x => x < 0 || x > 1000000000000m)) throw new Exception("Ramassage invalide.");
        last = e.No;
      }
      // An unknown balance may carry no balance figures or entries, though loot totals and pickups
      // are still allowed.
      if (!s.Known && (s.Initial != 0 || s.Current != 0 || s.Incoming != 0 || s.Outgoing != 0 || s.Gap != 0 || s.Entries.Count != 0))
        throw new Exception("Solde sans référence.");
    }

    public static void ValidateReports(IList<SilverReport> reports)
    {
      if (reports == null || reports.Count > 1000)
        throw new Exception("Historique des silvers invalide.");
      var ids = new HashSet<string>();
      foreach (var r in reports)
      {
        Guid id;
        // Ids are compared in Guid's normalized string form, so two spellings of the same Guid
        // count as a duplicate report.
        if (r == null || !Guid.TryParse(r.Id, out id) || !ids.Add(id.ToString())
          || string.IsNullOrWhiteSpace(r.Player) || r.Player.Length > 100
          || r.Player.Any(char.IsControl) || string.IsNullOrWhiteSpace(r.Server)
          || r.Server.Length > 100 || !Date(r.Started) || !Date(r.Updated))
          throw new Exception("Rapport de silvers invalide.");
        Validate(r.State);
      }
    }
  }

  // Tracks the last confirmed bank total and the movements between readings.
  public sealed class SilverMeter
  {
    // The same pickup can be reported more than once. Bound the memory used by
    // the cache of keys already seen.
    const int MaxPickupKeys = 20000;

    readonly SilverState state = new SilverState();
    long number;
    readonly HashSet<string> pickupKeys = new HashSet<string>();
    readonly Queue<string> pickupOrder = new Queue<string>();
    static string Now() { return DateTime.UtcNow.ToString("o"); }

    static decimal Amount(long raw)
    {
      // For example, raw 1000000 becomes 100 silvers. A negative result or one above 10^12 throws
      // before any state changes.
      var value = raw / 10000m;
      if (value < 0 || value > 1000000000000m)
        throw new ArgumentException("Solde hors limite.");
      return value;
    }

    void Entry(string kind, decimal delta)
    {
      // The journal keeps at most the 1000 newest entries, the cap Validate enforces. No keeps
      // counting past removed entries, so numbers stay unique.
      if (state.Entries.Count >= 1000) state.Entries.RemoveAt(0);
      state.Entries.Add(new SilverEntry { No = ++number, At = Now(), Kind = kind,
        Delta = delta, Balance = state.Current });
    }

    public bool Known { get { return state.Known; } }

    public void Baseline(long raw)
    {
      var balance = Amount(raw);
      if (!state.Known)
      {
        // Starting from an unknown balance is not income. It becomes the
        // reference point for subsequent confirmed movements.
        state.Known = true;
        state.Initial = state.Current = balance;
        Entry("Relevé initial", 0);
        return;
      }
      // Once the balance is known, a Baseline difference is not income. It goes to Gap, marks the
      // state Partial and is journaled as Raccord, which keeps the balance identity true. A
      // matching baseline records nothing.
      var gap = balance - state.Current;
      state.Current = balance;
      if (gap != 0)
      {
        state.Gap += gap;
        state.Reconciliations++;
        state.Partial = true;
        Entry("Raccord", gap);
      }
    }

    public void Balance(long raw)
    {
      var balance = Amount(raw);
      // A first Balance without a baseline becomes the reference through Baseline and is flagged
      // Partial, since movements before it were not seen.
      if (!state.Known) { Baseline(raw); state.Partial = true; return; }
      var change = balance - state.Current;
      if (change == 0) return;
      state.Current = balance;
      // Outgoing stays positive: a change of -40 adds 40 to it.
      if (change > 0) state.Incoming += change;
      else state.Outgoing -= change;
      state.Changes++;
      Entry(change > 0 ? "Entrée" : "Sortie", change);
    }

    // Ignore parser anomalies rather than importing an impossible bank value.
    public void IgnoreStale() { state.Stale++; }

    // Silver loot picked up, with its taxes; a key already seen is ignored.
    public void Pickup(string key, long gross, long guild, long cluster, bool premium)
    {
      if (key == null || key.Length > 250) throw new ArgumentException("Ramassage sans référence.");
      var g = Amount(gross); var tg = Amount(guild); var tc = Amount(cluster);
      // Amounts are converted before the duplicate check, so out-of-range values throw even for a
      // key already seen.
      if (pickupKeys.Contains(key)) return;
      // Once 20000 keys are held, the oldest queued key is dropped from both collections. Only
      // such an evicted key could later be counted again.
      if (pickupOrder.Count >= MaxPickupKeys)
        pickupKeys.Remove(pickupOrder.Dequeue());
      pickupKeys.Add(key); pickupOrder.Enqueue(key);
      state.PickupCount++; state.LootGross += g; state.LootGuildTax += tg; state.LootClusterTax += tc;
      if (state.Pickups.Count >= 1000) state.Pickups.RemoveAt(0);
      // No reuses PickupCount, which rises with every accepted pickup, so numbers stay strictly
      // increasing after old pickups are trimmed.
      state.Pickups.Add(new SilverPickup { No = state.PickupCount, At = Now(),
        Gross = g, GuildTax = tg, ClusterTax = tc, Premium = premium });
    }

    public SilverState Snapshot(decimal seconds)
    {
      // Returns a copy with new entry and pickup objects. Callers may edit dates, categories or
      // notes on the snapshot without touching the meter's own journal.
      return new SilverState { Known = state.Known, Partial = state.Partial,
        Initial = state.Initial, Current = state.Current, Incoming = state.Incoming,
        Outgoing = state.Outgoing, Gap = state.Gap, Seconds = seconds,
        Changes = state.Changes, Reconciliations = state.Reconciliations,
        PickupCount = state.PickupCount, Stale = state.Stale,
        LootGross = state.LootGross, LootGuildTax = state.LootGuildTax, LootClusterTax = state.LootClusterTax,
        Entries = state.Entries.Select(e => new SilverEntry {
          No = e.No, At = e.At, Kind = e.Kind, Delta = e.Delta, Balance = e.Balance,
          Category = e.Category, Note = e.Note }).ToList(),
        Pickups = state.Pickups.Select(e => new SilverPickup { No = e.No, At = e.At,
          Gross = e.Gross, GuildTax = e.GuildTax, ClusterTax = e.ClusterTax,
          Premium = e.Premium }).ToList() };
    }
  }
}
