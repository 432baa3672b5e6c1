/*
 * Moves ended play sessions out of the active list into one JSON file per UTC month under a
 * session-history folder, and reads them back for search. Archive and Read share the Gate lock.
 * Archive relies on Read and Validate to reject malformed or misnamed files before merging. Query
 * walks the active list first, then the month files newest first, and returns each Id once. Sum
 * adds per-session totals into one PlayValues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalviVan
{
    public class HistoryMonth
    {
        public string Month;
        public int Version = 1;
        public List<PlaySession> Sessions = new List<PlaySession>();
    }
    public static class SessionHistory
    {
        /// <summary>
        /// Cap on month files; both Files and Archive throw above it.
        /// </summary>
        public const int MaxMonths = 1200;
        static readonly object Gate = new object();
        /// <summary>
        /// The regex fixes the layout and months 01–12. The 16-character folder prefix puts the
        /// yyyy-MM part at offset 16, length 7. Null fails the regex before Substring runs.
        /// </summary>
        public static bool Name(string value) { return Regex.IsMatch(value ?? "", @"\Asession-history/[0-9]{4}-(?:0[1-9]|1[0-2])\.json\z") && DateTime.TryParseExact(value.Substring(16, 7), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed); }
        public static string Month(PlaySession s) { return UniverseRules.Utc(s.Started).ToString("yyyy-MM", CultureInfo.InvariantCulture); }
        public static void Validate(HistoryMonth month)
        {
            // Rejects any session not ended, from another month, or with a repeated Id, and more
            // than 20000 sessions per file.
            if (month == null || month.Version != 1 || !Name("session-history/" + month.Month + ".json") || month.Sessions == null || month.Sessions.Count > 20000
                || month.Sessions.Any(s => s == null || s.Ended == null || Month(s) != month.Month) || month.Sessions.Select(s => s.Id).Distinct().Count() != month.Sessions.Count)
                throw new Exception("Archive mensuelle invalide.");
            // Validates in chunks of 300 sessions, so 650 sessions run as 300, 300 and 50.
            for (int offset = 0; offset < month.Sessions.Count; offset += 300)
                UniverseRules.Validate(new UniverseBook { Sessions = month.Sessions.Skip(offset).Take(300).ToList() });
        }
        public static IEnumerable<string> Files(string root)
        {
            string directory = Path.Combine(root, "session-history");
            if (!Directory.Exists(directory)) return new string[0];
            // Files with names that fail Name are ignored. A descending ordinal sort puts the
            // newest yyyy-MM first.
            var files = Directory.GetFiles(directory, "*.json").Where(p => Name("session-history/" + Path.GetFileName(p))).OrderByDescending(p => p).ToArray();
            if (files.Length > MaxMonths) throw new Exception("Plus de 1 200 mois : conserve une copie externe avant de continuer.");
            return files;
        }
        public static HistoryMonth Read(string file)
        {
            lock (Gate) {
                // Size is checked before the text is loaded.
                if (new FileInfo(file).Length > 8000000) throw new Exception("Archive mensuelle trop volumineuse.");
                var month = Model.Json().Deserialize<HistoryMonth>(File.ReadAllText(file)); Validate(month);
                // The month inside the file must match its file name.
                if (Path.GetFileName(file) != month.Month + ".json") throw new Exception("Nom d’archive incohérent.");
                return month;
            }
        }
        public static List<PlaySession> Archive(string root, List<PlaySession> active, DateTime now)
        {
            // The same thread may take Gate again inside Read, since C# locks are reentrant.
            lock (Gate) {
                string current = now.ToUniversalTime().ToString("yyyy-MM", CultureInfo.InvariantCulture);
                // Ordinal comparison of yyyy-MM strings orders months correctly, so only ended
                // sessions from earlier months are selected here.
                var old = active.Where(s => s.Ended != null && string.CompareOrdinal(Month(s), current) < 0).ToList();
                // When 250 or more would remain, the oldest ended ones are added until 200 remain;
                // unended sessions are never moved, so more than 200 can stay.
                if (active.Count - old.Count >= 250) old.AddRange(active.Except(old).Where(s => s.Ended != null).OrderBy(s => s.Started).Take(active.Count - old.Count - 200));
                // The same list instance comes back when nothing moves.
                if (old.Count == 0) return active;
                string directory = Path.Combine(root, "session-history"); Directory.CreateDirectory(directory);
                foreach (var group in old.GroupBy(Month)) {
                    string file = Path.Combine(directory, group.Key + ".json");
                    var month = File.Exists(file) ? Read(file) : new HistoryMonth { Month = group.Key };
                    foreach (var session in group) {
                        var existing = month.Sessions.FirstOrDefault(x => x.Id == session.Id);
                        // A session already stored is skipped only if its JSON is identical; any
                        // difference stops the archive.
                        if (existing != null && Model.Json().Serialize(existing) != Model.Json().Serialize(session)) throw new Exception("Deux versions différentes d’une session sont conservées. Vérifie l’archive avant de continuer.");
                        if (existing == null) month.Sessions.Add(session);
                    }
                    Validate(month); string next = Model.Json().Serialize(month);
                    if (System.Text.Encoding.UTF8.GetByteCount(next) > 8000000) throw new Exception("Archive mensuelle pleine ; conserve une copie externe.");
                    // Each month is written before the next group; returned sessions are removed
                    // only after all writes succeed.
                    Model.AtomicWrite(file, next);
                }
                if (Files(root).Count() > MaxMonths) throw new Exception("Nombre maximal de mois atteint.");
                return active.Except(old).ToList();
            }
        }
        /// <summary>
        /// Lazy: month files are read only as enumeration reaches them.
        /// </summary>
        public static IEnumerable<PlaySession> Query(string root, IEnumerable<PlaySession> active, string month, string search)
        {
            string term = (search ?? "").Trim(); var emitted = new HashSet<string>();
            Func<PlaySession, bool> partOf = s => (month == null || Month(s) == month) && (term.Length == 0 || (s.Player + " " + s.Server + " " + s.CallTitle + " " + s.Started).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            // The Id is recorded before filtering, so an active copy hides its archived copy even
            // if the active copy does not match.
            foreach (var s in active.OrderByDescending(x => x.Started)) if (emitted.Add(s.Id) && partOf(s)) yield return s;
            // A month filter skips other files without opening them.
            foreach (var file in Files(root)) { if (month != null && Path.GetFileNameWithoutExtension(file) != month) continue; foreach (var s in Read(file).Sessions.OrderByDescending(x => x.Started)) if (emitted.Add(s.Id) && partOf(s)) yield return s; }
        }
        public static PlayValues Sum(IEnumerable<PlaySession> rows)
        {
            var sum = new PlayValues();
            // Partial becomes true if any session is partial or interrupted; SilverKnown becomes
            // true if any session knows its silver.
            foreach (var s in rows) { var v = s.Totals(); sum.Damage += v.Damage; sum.Healing += v.Healing; sum.Fame += v.Fame; sum.Harvest += v.Harvest; sum.Crafts += v.Crafts; sum.SilverIn += v.SilverIn; sum.SilverOut += v.SilverOut; sum.Partial |= v.Partial || s.Interrupted; sum.SilverKnown |= v.SilverKnown; }
            return sum;
        }
    }
}
