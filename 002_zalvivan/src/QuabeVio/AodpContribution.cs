/*
 * Collects live market orders from the game, deduplicates them and sends them in batches of up to
 * 50 through ContributionProtocol.Send, keeping sharing state, backoff time and acknowledged
 * counts in a small JSON settings file. ReceiveLive fills the queue, and Pump drains it one region
 * at a time. Failures pause sending until Resume is called. The rest of the file builds and
 * normalises AODP price queries, parses price responses into snapshots, revalidates cached
 * snapshots, and defines the assumption and estimate types for transport comparisons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QuabeVio { public sealed class AodpContribution : IDisposable {
        /// <summary>
        /// busy stops Pump from running twice at once. epoch is bumped by each Enable call, so a
        /// send that fails after sharing was toggled does not pause or back off. current is the
        /// token source of the send in flight.
        /// </summary>
        readonly string path; readonly IContributionWire http; CancellationTokenSource current; bool busy; int epoch;
        /// <summary>
        /// Counts orders dropped because the queue was full, because mapping threw, or because they
        /// went stale before sending.
        /// </summary>
        public long Ignored;
        /// <summary>
        /// Set when the settings file could not be loaded. It makes Save throw and Enable(true)
        /// refuse, so the unreadable file is never overwritten.
        /// </summary>
        bool blocked;
        public ContributionSettings Settings { get; private set; }
        public int Pending { get { return queue.Count; } }
        /// <summary>
        /// Capped at 2000 entries, both when receiving and when failed rows are put back.
        /// </summary>
        readonly List<LanleTo.MarketOrder> queue = new List<LanleTo.MarketOrder>();
        /// <summary>
        /// Maps an order key to its price, quantity and expiry signature. seenAt records when that
        /// signature was queued, and identical repeats within 5 minutes are skipped.
        /// </summary>
        readonly Dictionary<string, string> seen = new Dictionary<string, string>();
        readonly Dictionary<string, DateTime> seenAt = new Dictionary<string, DateTime>();
        public string Message = "Partage désactivé.";
        public bool Enabled { get { return Settings.Enabled; } }
        /// <summary>
        /// Cancellation is only checked before the call and is not passed to Pump. The result is
        /// true only if the acknowledged total grew, so it is false when Pump returned early or the
        /// send failed.
        /// </summary>
        public async Task<bool> TrySendAsync(CancellationToken cancel) { cancel.ThrowIfCancellationRequested(); long before = Settings.Acknowledged; await Pump(); return Settings.Acknowledged > before; }
        /// <summary>
        /// Any failed check below falls into the catch, which leaves default (disabled) settings
        /// and sets blocked.
        /// </summary>
        public AodpContribution(string file, IContributionWire wire = null) {
            path = file; http = wire ?? new ContributionWire(); Settings = new ContributionSettings();
            try {
                if (File.Exists(path)) {
                    // Files over 10000 bytes are rejected before being read.
                    if (new FileInfo(path).Length > 10000) throw new InvalidDataException();
                    Settings = ZalviVan.Model.Json().Deserialize<ContributionSettings>(File.ReadAllText(path));
                    // Failures must stay within 0 to 30, the same cap Pump applies.
                    if (Settings == null || Settings.Version != 1 || Settings.Failures < 0 || Settings.Failures > 30 || Settings.Acknowledged < 0) throw new InvalidDataException();
                    // Utc throws on an unparsable date, which the catch treats as an unreadable
                    // file.
                    if (Settings.Next != null) AodpPrices.Utc(Settings.Next);
                    Guid ignored;
                    if (Settings.Identifier != null && !Guid.TryParse(Settings.Identifier, out ignored)) throw new InvalidDataException();
                    if (Settings.Region != null && !LanleTo.MarketRules.Regions.Contains(Settings.Region)) throw new InvalidDataException();
                } Message = Settings.Enabled ? (Settings.Paused ? "Contribution en pause : reprise manuelle requise." : "Partage prêt pour les nouvelles offres reçues du jeu.") : "Partage désactivé.";
            } catch { Settings = new ContributionSettings(); Message = "Réglage de partage illisible conservé ; partage désactivé."; blocked = true; }
        }
        /// <summary>
        /// Every change to Settings is persisted through this call, and it throws while blocked.
        /// </summary>
        void Save() {
            if (blocked) throw new IOException("Ancien réglage illisible conservé. Restaure ce fichier avant d’activer le partage.");
            ZalviVan.Model.AtomicWrite(path, ZalviVan.Model.Json().Serialize(Settings));
        }
        public void Enable(bool enabled) {
            // If Save fails, the previous Enabled value is restored so memory matches disk, and
            // epoch is not bumped.
            if (blocked && enabled) throw new IOException(Message); bool backup = Settings.Enabled; Settings.Enabled = enabled;
            try { if (!blocked) Save(); } catch { Settings.Enabled = backup; throw; } epoch++;
            // Disabling cancels any send in flight and clears the queue and both dedup maps, so
            // re-enabling starts from nothing.
            if (!enabled) { if (current != null) current.Cancel(); queue.Clear(); seen.Clear(); seenAt.Clear(); Message = "Partage désactivé ; file d’attente vidée."; }
            else Message = Settings.Paused ? "Contribution en pause : clique Reprendre." : "Partage prêt pour les nouvelles offres du jeu.";
        }
        public void ReceiveLive(LanleTo.MarketBatch batch) {
            // MarketRules.Validate sits outside the per-order try, so its exception reaches the
            // caller and no order of that batch is queued.
            if (!Settings.Enabled || batch == null || !batch.LiveCapture) return; LanleTo.MarketRules.Validate(batch);
            foreach (var order in batch.orders) { try {
                // A throw from mapping or key building only counts that one order as ignored.
                ContributionProtocol.Map(order, DateTime.UtcNow); var key = LanleTo.MarketRules.Key(order);
                string signature = order.RawPrice + "|" + order.Quantity + "|" + order.Expires, old;
                // Example: an order queued at 10:00 and seen again unchanged at 10:03 is skipped.
                // Skips do not refresh seenAt, so the same order at 10:06 is queued again. Any
                // change of price, quantity or expiry requeues it at once.
                if (seen.TryGetValue(key, out old) && old == signature && seenAt[key] > DateTime.UtcNow.AddMinutes(-5)) continue;
                // A full queue drops the order before it is recorded in seen, so a later identical
                // copy can still be queued.
                if (queue.Count >= 2000) { Ignored++; continue; }
                // At 10000 keys both maps are emptied wholesale rather than trimmed.
                if (seen.Count >= 10000) { seen.Clear(); seenAt.Clear(); } seen[key] = signature; seenAt[key] = DateTime.UtcNow;
                // The queue keeps only the latest version of each key.
                queue.RemoveAll(x => LanleTo.MarketRules.Key(x) == key);
                // The serialise and deserialise round trip stores a fresh object, separate from
                // the one in the incoming batch.
                queue.Add(LanleTo.MarketRules.Json().Deserialize<LanleTo.MarketOrder>(LanleTo.MarketRules.Json().Serialize(order)));
            } catch { Ignored++; } }
        }
        public void Resume() {
            // While a backoff time lies ahead, this throws with that time instead of unpausing.
            if (Settings.Next != null && AodpPrices.Utc(Settings.Next) > DateTime.UtcNow) throw new AodpWaitException(AodpPrices.Utc(Settings.Next));
            Settings.Paused = false; Save(); Message = "Contribution reprise pour les observations encore fraîches.";
        }
        public async Task Pump() {
            // Returns quietly while busy, disabled, paused or inside the backoff window.
            if (busy || !Settings.Enabled || Settings.Paused || (Settings.Next != null && AodpPrices.Utc(Settings.Next) > DateTime.UtcNow)) return;
            // Orders observed more than 2 minutes ago are discarded and counted as ignored.
            Ignored += queue.RemoveAll(x => LanleTo.MarketRules.Utc(x.Observed) < DateTime.UtcNow.AddMinutes(-2)); if (queue.Count == 0) return;
            // The batch uses the region of the first queued order and takes up to 50 orders of
            // that region. Example: queue [europe, asia, europe] yields both europe orders.
            var region = queue[0].Region; var rows = queue.Where(x => x.Region == region).Take(50).ToArray();
            // Rows leave the queue before sending. run snapshots epoch so the failure path can
            // tell whether Enable ran meanwhile.
            foreach (var x in rows) queue.Remove(x); busy = true; int run = epoch; current = new CancellationTokenSource();
            // Cancellation drops the rows with no backoff. Other errors, only when epoch is
            // unchanged, raise Failures (capped at 30), take Next from Backoff (using the server's
            // RetryAfter and Reset when the error is a ContributionError), pause sending, and
            // requeue rows that are still fresh and fit under 2000. Save errors there only extend
            // the message, and finally always clears busy.
            try {
                // Next is set 3 seconds ahead and saved before sending, so another Pump, even
                // after a restart, waits at least that long.
                Settings.Next = DateTime.UtcNow.AddSeconds(3).ToString("o"); Save(); Message = "Envoi AODP : calcul du défi et transmission du lot…";
                // Send runs on the thread pool with the token, so Dispose or Enable(false) can
                // cancel it.
                var result = await Task.Run(() => ContributionProtocol.Send(rows, http, current.Token)); Settings.Acknowledged += result.Count; Settings.Identifier = result.Identifier; Settings.Region = result.Region;
                Settings.Failures = 0; Settings.Next = DateTime.UtcNow.AddSeconds(3).ToString("o"); Save();
                Message = result.Count + " observations avec accusé AODP. Leur intégration est vérifiable dans le suivi AODP.";
            } catch (OperationCanceledException) { Message = "Envoi interrompu. Un lot déjà reçu par AODP ne peut pas être rappelé."; }
            catch (Exception ex) { if (run == epoch) { Settings.Failures = Math.Min(30, Settings.Failures + 1); var remote = ex as ContributionError; Settings.Next = AodpProvider.Backoff(DateTime.UtcNow, Settings.Failures, remote == null ? null : remote.Reply.RetryAfter, remote == null ? null : remote.Reply.Reset).ToString("o"); Settings.Paused = true; Message = ex.Message + " Reprise manuelle requise."; foreach (var x in rows) if (queue.Count < 2000 && LanleTo.MarketRules.Utc(x.Observed) >= DateTime.UtcNow.AddMinutes(-2)) queue.Add(x); try { Save(); } catch { Message += " Réglage non sauvegardé ; vérifie le disque."; } } }
            finally { current.Dispose(); current = null; busy = false; }
        } public void Dispose() { if (current != null) current.Cancel(); }
    } public class PriceQuery { public string Region, Items, Locations, Qualities; public static PriceQuery Create(string region, string items, string locations, string qualities) { if (!new[] { "europe", "americas", "asia" }.Contains(region)) throw new ArgumentException("Choisis le serveur Albion."); Func<string, string[]> split = s => (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); var i = split(items).Select(x => x.ToUpperInvariant()).OrderBy(x => x, StringComparer.Ordinal).ToArray(); var l = split(locations); var q = split(qualities).OrderBy(x => x, StringComparer.Ordinal).ToArray(); if (i.Length == 0 || i.Length > 10 || i.Any(x => !Regex.IsMatch(x, @"\A[A-Z0-9_]{1,120}(?:@[1-4])?\z"))) throw new ArgumentException("Indique de 1 à 10 identifiants d’objets, séparés par virgule (ex. T4_BAG)."); if (l.Length == 0 || l.Length > 20 || l.Any(x => !Regex.IsMatch(x, @"\A[A-Za-z0-9 '\u2019-]{1,100}\z"))) throw new ArgumentException("Indique un réseau, une ville ou un identifiant de localisation."); if (q.Length == 0 || q.Length > 5 || q.Any(x => !Regex.IsMatch(x, "^[1-5]$"))) throw new ArgumentException("Qualités : nombres de 1 à 5 séparés par virgule."); return new PriceQuery { Region = region, Items = string.Join(",", i), Locations = string.Join(",", l), Qualities = string.Join(",", q) }; }
        /// <summary>
        /// Create trims entries, drops case-insensitive duplicates, uppercases and sorts items, and
        /// sorts qualities, but keeps location order. The With methods join raw values without any
        /// of those checks. Example: "t4_bag, T4_BAG,t5_bag" becomes "T4_BAG,T5_BAG".
        /// </summary>
        public PriceQuery WithItems(IEnumerable<string> v) { Items = string.Join(",", v); return this; } public PriceQuery WithLocations(IEnumerable<string> v) { Locations = string.Join(",", v); return this; }
        public PriceQuery WithQualities(IEnumerable<int> v) { Qualities = string.Join(",", v); return this; } public PriceQuery WithRegion(AodpRegion r) { Region = r.ToString().ToLowerInvariant(); return this; }
        /// <summary>
        /// Network locations collapse to "smugglersnetwork", and the others map to their id or
        /// token, deduplicated and sorted. Queries that list locations in a different order or
        /// under names that resolve to the same identifiers therefore share a key.
        /// </summary>
        [ScriptIgnore] public string Key { get { var parts = Locations.Split(','); var network = parts.Select(x => AodpLocations.Network(x) ? "smugglersnetwork" : (AodpLocations.Id(x) ?? AodpLocations.Token(x))).Distinct().OrderBy(x => x, StringComparer.Ordinal); return Region + "|" + Items + "|" + string.Join(",", network) + "|" + Qualities; } }
        /// <summary>
        /// asia maps to the east host, and anything other than europe or asia maps to west. Each
        /// list is escaped as one value, so its commas are sent as %2C.
        /// </summary>
        [ScriptIgnore] public Uri Url { get { string server = Region == "europe" ? "europe" : Region == "asia" ? "east" : "west"; return new Uri("https://" + server + ".albion-online-data.com/api/v2/stats/prices/" + Uri.EscapeDataString(Items) + "?locations=" + Uri.EscapeDataString(Locations) + "&qualities=" + Uri.EscapeDataString(Qualities)); } }
    } public enum AodpRegion { Europe, Americas, Asia }
    /// <summary>
    /// Falls back to the city's token when the city has no location id.
    /// </summary>
    public class EconomyQuote { public string Item, Region, City, LocationId, SellDate, BuyDate; public int Quality; public decimal? Sell, Buy; [ScriptIgnore] public string LocationKey { get { return LocationId ?? AodpLocations.Token(City); } } }
    /// <summary>
    /// Parse sets Expires to 5 minutes after Fetched.
    /// </summary>
    public class PriceSnapshot { public const string Source = "AODP"; public const bool IncludesTransport = false; public PriceQuery Query; public string Fetched, Expires; public List<EconomyQuote> Rows = new List<EconomyQuote>(); }
    public static class AodpPrices {
        /// <summary>
        /// Text without an offset is read as UTC. Failure raises ArgumentException, which the
        /// callers here rely on to reject bad dates.
        /// </summary>
        public static DateTime Utc(string text) { DateTimeOffset value; if (!DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out value)) throw new ArgumentException("Date AODP invalide."); return value.UtcDateTime; }
        static string Text(Dictionary<string, object> r, string key) { object o; return r.TryGetValue(key, out o) ? o as string : null; }
        /// <summary>
        /// Only boxed int or long values in the range 0 to 10^12 are accepted.
        /// </summary>
        static long Whole(Dictionary<string, object> r, string key) { object o; if (!r.TryGetValue(key, out o) || (!(o is int) && !(o is long))) throw new ArgumentException("Montant AODP invalide."); long n = Convert.ToInt64(o); if (n < 0 || n > 1000000000000) throw new ArgumentException("Montant AODP hors limites."); return n; }
        /// <summary>
        /// A zero amount, a missing date or a date beginning "0001" all yield no price and no date.
        /// A date more than 5 minutes past now throws, and a valid date is rewritten in round-trip
        /// "o" form.
        /// </summary>
        static decimal? Point(Dictionary<string, object> r, string key, DateTime now, out string date) { long raw = Whole(r, key); date = null; if (raw == 0) return null; string d = Text(r, key + "_date"); if (string.IsNullOrEmpty(d) || d.StartsWith("0001", StringComparison.Ordinal)) return null; DateTime value = Utc(d); if (value > now.AddMinutes(5)) throw new ArgumentException("Prix AODP daté dans le futur."); date = value.ToString("o"); return raw; }
        public static PriceSnapshot Parse(string json, PriceQuery query, DateTime now) {
            // The top level must be a JSON array of at most 5000 rows.
            var rows = ZalviVan.Model.Json().DeserializeObject(json) as object[]; if (rows == null || rows.Length > 5000) throw new ArgumentException("Réponse AODP invalide ou trop longue."); var snapshot = new PriceSnapshot { Query = query, Fetched = now.ToString("o"), Expires = now.AddMinutes(5).ToString("o") }; var seen = new HashSet<string>();
            // Quality is read from "quality" or "quality_level"; the checked cast throws
            // OverflowException above int range. Item and quality must belong to the query, but
            // the city is not matched against the requested locations. Duplicates are detected by
            // item, uppercased city and quality.
            foreach (object o in rows) { var row = o as Dictionary<string, object>; if (row == null) throw new ArgumentException("Ligne AODP invalide."); string item = Text(row, "item_id"), city = Text(row, "city"); int quality = checked((int)Whole(row, row.ContainsKey("quality") ? "quality" : "quality_level")); if (!query.Items.Split(',').Contains(item) || !query.Qualities.Split(',').Contains(quality.ToString(System.Globalization.CultureInfo.InvariantCulture)) || string.IsNullOrWhiteSpace(city) || city.Length > 150 || city.Any(char.IsControl)) throw new ArgumentException("Objet, qualité ou localisation AODP incohérent."); string selling, buying; var quote = new EconomyQuote { Item = item, City = city, LocationId = AodpLocations.Id(city), Region = query.Region, Quality = quality, Sell = Point(row, "sell_price_min", now, out selling), Buy = Point(row, "buy_price_max", now, out buying), SellDate = selling, BuyDate = buying }; if (!seen.Add(item + "|" + city.ToUpperInvariant() + "|" + quality)) throw new ArgumentException("Localisation AODP répétée dans la réponse."); snapshot.Rows.Add(quote); }
            return snapshot;
        }
        /// <summary>
        /// Revalidates a cached snapshot with the same rules Parse applied, plus a check on the
        /// stored query.
        /// </summary>
        public static void Validate(PriceSnapshot s) {
            if (s == null || s.Query == null || s.Rows == null || s.Rows.Count > 5000) throw new ArgumentException("Cache AODP invalide.");
            // Rebuilding through Create reruns the input checks. Comparing keys on the next line
            // rejects stored fields that were not already in normalised form.
            var query = PriceQuery.Create(s.Query.Region, s.Query.Items, s.Query.Locations, s.Query.Qualities);
            // Fetched may be at most 5 minutes in the future, and Expires must fall between
            // Fetched and 24 hours after it.
            if (query.Key != s.Query.Key || Utc(s.Fetched) > DateTime.UtcNow.AddMinutes(5) || Utc(s.Expires) < Utc(s.Fetched) || Utc(s.Expires) > Utc(s.Fetched).AddHours(24)) throw new ArgumentException("Dates du cache AODP invalides.");
            var rows = new HashSet<string>();
            foreach (var row in s.Rows) {
                // Besides the Parse checks, the stored LocationId must equal the id recomputed
                // from the city.
                if (row == null || row.Region != query.Region || !query.Items.Split(',').Contains(row.Item) || !query.Qualities.Split(',').Contains(row.Quality.ToString(System.Globalization.CultureInfo.InvariantCulture)) || string.IsNullOrWhiteSpace(row.City) || row.City.Length > 150 || row.City.Any(char.IsControl) || row.LocationId != AodpLocations.Id(row.City) || !rows.Add(row.Item + "|" + row.City.ToUpperInvariant() + "|" + row.Quality)) throw new ArgumentException("Ligne du cache AODP invalide.");
                // A price must be positive, at most 10^12, and carry a date no more than 5 minutes
                // in the future. A missing price must have no date, matching Point, which never
                // stores zero.
                foreach (var value in new[] { new { Price = row.Sell, Date = row.SellDate }, new { Price = row.Buy, Date = row.BuyDate } }) if ((value.Price != null && (value.Price <= 0 || value.Price > 1000000000000m || string.IsNullOrEmpty(value.Date) || Utc(value.Date) > DateTime.UtcNow.AddMinutes(5))) || (value.Price == null && value.Date != null)) throw new ArgumentException("Prix du cache AODP invalide.");
            } } }
    /// <summary>
    /// A null TransportTotal means the transport cost is still unknown.
    /// </summary>
    public class TransportAssumptions { public decimal Quantity = 1, SaleTaxPercent, ListingPercent, OtherCosts; public int MaximumAgeMinutes = 60; public decimal? TransportTotal; public bool FeesConfirmed;
        /// <summary>
        /// Quantity must be a whole number from 1 to 1000000, percentages 0 to 100, costs 0 to
        /// 10^12, and age 1 to 1440 minutes. A null TransportTotal passes because lifted
        /// comparisons with null are false.
        /// </summary>
        public void Validate() { if (Quantity < 1 || Quantity > 1000000 || Quantity != decimal.Truncate(Quantity) || new[] { SaleTaxPercent, ListingPercent }.Any(x => x < 0 || x > 100) || OtherCosts < 0 || OtherCosts > 1000000000000 || TransportTotal < 0 || TransportTotal > 1000000000000 || MaximumAgeMinutes < 1 || MaximumAgeMinutes > 1440) throw new ArgumentException("Hypothèses du transport invalides."); } }
    /// <summary>
    /// Staleness is reported first; only fresh estimates distinguish a missing Net from a complete
    /// one.
    /// </summary>
    public class TransportEstimate { public EconomyQuote From, To; public decimal Purchase, Revenue, Taxes, OtherCosts, Spread; public decimal? Transport, Net; public bool Fresh; public string State { get { return !Fresh ? "Prix anciens ou absents" : (Net == null ? "Frais à compléter" : "Estimation · disponibilité à vérifier"); } } }
}
