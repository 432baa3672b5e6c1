/*
 * Builds, checks and restores a zip backup of the application's JSON data files together with an
 * economic journal snapshot. Pack validates each allowed file, records its byte size and SHA-256
 * in a manifest, and zips the manifest with the files. Open reverses this and refuses any archive
 * whose entries, sizes, hashes or contents disagree with the manifest. CloudCopy reopens a backup
 * and repacks it without the economic journal under tighter size caps. Restore writes each known
 * file, keeps prior copies in a restore-before folder and puts them back on failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorriRel;
using ValleTia;
using TeldaRen;

namespace ZalviVan
{
    /// <summary>
    /// Constant switches: with the values below, RequireNetwork never throws and
    /// RequireAutomaticScreen always throws.
    /// </summary>
    public static class Compliance
    {
        public const bool NetworkCaptureEnabled = true;
        public const bool AutomaticScreenCaptureApproved = false;

        public static void RequireNetwork() { if (!NetworkCaptureEnabled) throw new InvalidOperationException("Envoi réseau désactivé"); }
        public static void RequireAutomaticScreen() { if (!AutomaticScreenCaptureApproved) throw new InvalidOperationException("Lecture visuelle automatique indisponible. Utilise la copie native du registre ou importe volontairement une image."); }
    }

    public static class CompleteBackup
    {
        public const string EconomicName = "economic-journal-v1.json";
        /// <summary>
        /// Decimal megabytes: 32,000,000 bytes. This caps both the compressed archive and the
        /// uncompressed economic journal file.
        /// </summary>
        public const int MaxZip = 32 * 1000 * 1000;
        public const int MaxExpanded = 64 * 1000 * 1000;
        /// <summary>
        /// The economic journal is listed first. Allowed also accepts any name that
        /// SessionHistory.Name matches.
        /// </summary>
        public static readonly string[] Names = new string[] { EconomicName, "book.json", "fame-sessions-v1.json", "activities-sessions-v1.json", "activities-journal-v1.json", "craft-preparations-v1.json", "statistics-view-v1.json", "valuation-preferences-v1.json", "call-reminders-v1.json", "universe-v1.json", "production-v2.json", "activity-profit-v1.json" };
        public static bool Allowed(string name) { return Names.Contains(name) || SessionHistory.Name(name); }
        /// <summary>
        /// Twelve fixed names plus up to 1200 other entries gives 1212. Open allows one more entry
        /// for the manifest.
        /// </summary>
        public static int MaxFiles { get { return Names.Length + 1200; } }
        /// <summary>
        /// The economic journal may reach 32,000,000 bytes, and every other file 8,000,000.
        /// </summary>
        public static int FileLimit(string name) { return name == EconomicName ? MaxZip : 8 * 1000 * 1000; }

        public static string Hash(byte[] data)
        {
            // Lowercase hex with no dashes, 64 characters. Open compares it as an exact string
            // with the manifest's Hash, so the format must stay the same in both places.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static void ValidateFile(string name, string json)
        {
            // The limit is measured in UTF-8 bytes, not characters.
            if (!Allowed(name) || Encoding.UTF8.GetByteCount(json) > FileLimit(name)) throw new Exception("Fichier de sauvegarde non autorisé ou trop volumineux.");
            if (SessionHistory.Name(name))
            {
                HistoryMonth month = Model.Json().Deserialize<HistoryMonth>(json); SessionHistory.Validate(month);
                // A month file is only accepted under the name "session-history/" + its Month +
                // ".json", so a month stored under another file name is rejected.
                if ("session-history/" + month.Month + ".json" != name) throw new Exception("Mois incohérent.");
            }
            else if (name == EconomicName) EconomicJournal.ReadSnapshot(json);
            else if (name == "book.json") Model.ReadData(json);
            else if (name == "fame-sessions-v1.json") FameRules.ValidateArchive(Model.Json().Deserialize<List<FameSession>>(json));
            else if (name == "activities-sessions-v1.json") ActivityRules.ValidateArchive(Model.Json().Deserialize<List<ActivitySession>>(json));
            else if (name == "activities-journal-v1.json") JournalRules.Validate(Model.Json().Deserialize<JournalBook>(json));
            else if (name == "craft-preparations-v1.json")
            {
                List<CraftPreparationPlan> v = Model.Json().Deserialize<List<CraftPreparationPlan>>(json);
                // A null list or more than 100 plans is rejected before each plan is checked.
                if (v == null || v.Count > 100) throw new Exception("Projets invalides.");
                foreach (CraftPreparationPlan plan in v) PreparationMath.Validate(plan);
            }
            else if (name == "statistics-view-v1.json") StatsViewMemory.Validate(Model.Json().Deserialize<StatsViewMemory>(json));
            else if (name == "valuation-preferences-v1.json") ValuationSettings.Validate(Model.Json().Deserialize<ValuationSettings>(json));
            else if (name == "call-reminders-v1.json") CallReminderRules.Validate(Model.Json().Deserialize<CallReminderPrefs>(json));
            else if (name == "universe-v1.json") UniverseRules.Validate(Model.Json().Deserialize<UniverseBook>(json));
            else if (name == "production-v2.json") ProductionRules.Validate(Model.Json().Deserialize<ProductionBook>(json));
            else if (name == "activity-profit-v1.json") ProfitRules.Validate(Model.Json().Deserialize<ProfitBook>(json));
        }

        /// <summary>
        /// Requires book.json and a non-negative omitted count, which is stored in the manifest.
        /// Every file is validated before anything is zipped, and the total uncompressed size must
        /// stay within 64,000,000 bytes.
        /// </summary>
        public static byte[] Pack(Dictionary<string, string> files, int omitted = 0)
        {
            if (!files.ContainsKey("book.json") || files.Count > MaxFiles || omitted < 0) throw new Exception("Sauvegarde incomplète.");
            BackupManifest manifest = new BackupManifest { Id = Guid.NewGuid().ToString("N"), Created = DateTimeOffset.UtcNow.ToString("o"), OmittedRegisters = omitted };
            int expanded = 0;
            foreach (KeyValuePair<string, string> pair in files)
            {
                ValidateFile(pair.Key, pair.Value); byte[] data = Encoding.UTF8.GetBytes(pair.Value); expanded += data.Length;
                manifest.Files.Add(new BackupFile { Name = pair.Key, Size = data.Length, Hash = Hash(data) });
            }
            if (expanded > MaxExpanded) throw new Exception("Sauvegarde trop volumineuse.");
            using (MemoryStream output = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives disposal of the archive.
                // Disposing the archive finishes writing it, so the size check below only sees the
                // complete zip.
                using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true)) { Write(zip, "manifest.json", Model.Json().Serialize(manifest)); foreach (KeyValuePair<string, string> pair in files) Write(zip, pair.Key, pair.Value); }
                if (output.Length > MaxZip) throw new Exception("Sauvegarde compressée trop volumineuse.");
                return output.ToArray();
            }
        }

        /// <summary>
        /// Encoding.UTF8.GetBytes adds no byte-order mark, so the stored bytes are the same ones
        /// that Pack hashed and sized.
        /// </summary>
        static void Write(ZipArchive zip, string name, string text) { using (Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open()) { byte[] bytes = Encoding.UTF8.GetBytes(text); stream.Write(bytes, 0, bytes.Length); } }
        /// <summary>
        /// Checks the entry's declared length first, then counts the bytes actually decompressed,
        /// because the declared length alone does not bound the output. The result is decoded as
        /// strict UTF-8, which throws on invalid bytes.
        /// </summary>
        static string Read(ZipArchiveEntry entry, int limit)
        {
            if (entry.Length > limit) throw new Exception("Fichier de sauvegarde trop grand.");
            using (Stream stream = entry.Open())
            using (MemoryStream raw = new MemoryStream())
            {
                byte[] buffer = new byte[8192]; int count;
                // The check runs before each chunk is written. With a limit of 8,000,000 and
                // 7,995,000 bytes already read, a further 8192-byte chunk throws.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (raw.Length + count > limit) throw new Exception("Contenu décompressé trop grand."); raw.Write(buffer, 0, count); }
                return new UTF8Encoding(false, true).GetString(raw.ToArray());
            }
        }

        /// <summary>
        /// Returns only after the manifest and every listed file pass their checks. Any mismatch
        /// throws before a bundle is returned.
        /// </summary>
        public static BackupBundle Open(byte[] bytes)
        {
            if (bytes == null || bytes.Length > MaxZip) throw new Exception("Sauvegarde trop volumineuse.");
            using (MemoryStream stream = new MemoryStream(bytes))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Requires at least the manifest and one file, no more than MaxFiles + 1 entries,
                // names that are distinct ignoring case, and only allowed names besides the
                // manifest.
                if (zip.Entries.Count < 2 || zip.Entries.Count > MaxFiles + 1 || zip.Entries.Select(x => x.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != zip.Entries.Count || zip.Entries.Any(x => x.FullName != "manifest.json" && !Allowed(x.FullName))) throw new Exception("Contenu de sauvegarde refusé.");
                ZipArchiveEntry manifestEntry = zip.GetEntry("manifest.json"); if (manifestEntry == null) throw new Exception("Descriptif absent.");
                // The manifest is read with its own 600,000-byte cap. dummy only receives the
                // parsed GUID.
                BackupManifest m = Model.Json().Deserialize<BackupManifest>(Read(manifestEntry, 600000)); Guid dummy;
                // Files.Count must equal the number of non-manifest entries. Together with the
                // per-file duplicate and presence checks below, this means every archive entry is
                // listed exactly once.
                if (m == null || m.Version != 1 || !Guid.TryParseExact(m.Id, "N", out dummy) || m.Files == null || m.Files.Count != zip.Entries.Count - 1 || m.Files.Count > MaxFiles || m.OmittedRegisters < 0) throw new Exception("Descriptif invalide.");
                // Created is passed to UniverseRules.Utc, and any exception it raises aborts the
                // open.
                UniverseRules.Utc(m.Created); BackupBundle result = new BackupBundle { Manifest = m }; int expanded = 0;
                foreach (BackupFile f in m.Files)
                {
                    if (f == null || !Allowed(f.Name) || result.Files.ContainsKey(f.Name) || f.Size < 0 || f.Size > FileLimit(f.Name)) throw new Exception("Entrée invalide.");
                    ZipArchiveEntry entry = zip.GetEntry(f.Name); if (entry == null) throw new Exception("Fichier annoncé absent.");
                    // The decoded text is re-encoded so that size and hash are checked on the same
                    // bytes Pack measured. The running total enforces MaxExpanded across all
                    // files.
                    string text = Read(entry, FileLimit(f.Name)); byte[] bytes2 = Encoding.UTF8.GetBytes(text); expanded += bytes2.Length;
                    if (expanded > MaxExpanded || bytes2.Length != f.Size || Hash(bytes2) != f.Hash) throw new Exception("Sauvegarde altérée ou incomplète.");
                    ValidateFile(f.Name, text); result.Files.Add(f.Name, text);
                }
                // The per-entry checks would accept a manifest without book.json, so its absence
                // is tested here.
                if (!result.Files.ContainsKey("book.json")) throw new Exception("Carnet absent.");
                return result;
            }
        }

        /// <summary>
        /// Writes to path + ".tmp" and flushes it to disk. It then swaps the file in, keeping the
        /// previous file as path + ".bak", or moves it into place when no file existed.
        /// </summary>
        public static void WriteAtomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
        }

        /// <summary>
        /// Default content for a file missing from a bundle: "[]" for the three list files and a
        /// freshly serialized default object for the others. book.json and any other name throw.
        /// </summary>
        static string Empty(string name)
        {
            string text = name == "fame-sessions-v1.json" || name == "activities-sessions-v1.json" || name == "craft-preparations-v1.json" ? "[]" : name == "activities-journal-v1.json" ? Model.Json().Serialize(new JournalBook()) : name == "statistics-view-v1.json" ? Model.Json().Serialize(new StatsViewMemory()) : name == "valuation-preferences-v1.json" ? Model.Json().Serialize(new ValuationSettings()) : name == "call-reminders-v1.json" ? Model.Json().Serialize(new CallReminderPrefs()) : name == "universe-v1.json" ? Model.Json().Serialize(new UniverseBook()) : name == "production-v2.json" ? Model.Json().Serialize(new ProductionBook()) : name == "activity-profit-v1.json" ? Model.Json().Serialize(new ProfitBook()) : null;
            if (text == null) throw new Exception("Carnet requis.");
            return text;
        }

        public static byte[] CloudCopy(byte[] bytes)
        {
            // The 48,000,000-byte cap counts the UTF-8 size of every file except the economic
            // journal.
            BackupBundle bundle = Open(bytes); long decompressed = bundle.Files.Where(x => x.Key != EconomicName).Sum(x => (long)Encoding.UTF8.GetByteCount(x.Value));
            if (decompressed > 48 * 1000 * 1000) throw new Exception("Copie privée décompressée trop volumineuse. La copie locale est conservée.");
            // Remove both tests for the journal and drops it. Without a journal, the original
            // archive is returned unchanged if it fits within 24,000,000 bytes.
            if (!bundle.Files.Remove(EconomicName)) { if (bytes.Length > 24 * 1000 * 1000) throw new Exception("Copie privée trop volumineuse. La copie locale est conservée."); return bytes; }
            // Repacking produces a new manifest Id and Created time but keeps the omitted-register
            // count.
            byte[] copy = Pack(bundle.Files, bundle.Manifest.OmittedRegisters); if (copy.Length > 24 * 1000 * 1000) throw new Exception("Copie privée trop volumineuse. La copie locale est conservée."); return copy;
        }

        /// <summary>
        /// Order matters: validate everything, copy the current files and the economic snapshot
        /// into a new restore-before folder, write each file, then restore the economic store last.
        /// testFailure receives a 1-based step number after each write so a test can throw at a
        /// chosen step.
        /// </summary>
        public static void Restore(BackupBundle bundle, string dataPath, Action<int> testFailure = null)
        {
            foreach (KeyValuePair<string, string> f in bundle.Files) ValidateFile(f.Key, f.Value);
            string dir = Path.GetDirectoryName(Path.GetFullPath(dataPath));
            string old = Path.Combine(dir, "restore-before-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(old);
            // Every fixed name except the economic journal, plus only the session-history names
            // present in the bundle. Fixed files missing from the bundle are overwritten with
            // defaults, while history files not in the bundle are left untouched.
            string[] names = Names.Where(n => n != EconomicName).Concat(bundle.Files.Keys.Where(SessionHistory.Name)).ToArray();
            Dictionary<string, byte[]> archives = new Dictionary<string, byte[]>();
            foreach (string name in names)
            {
                string full = name == "book.json" ? dataPath : Path.Combine(dir, name);
                // A null entry marks a file that did not exist, so rollback deletes it instead of
                // rewriting it.
                archives[full] = File.Exists(full) ? File.ReadAllBytes(full) : null;
                if (archives[full] != null) WriteAtomic(Path.Combine(old, Path.GetFileName(full)), archives[full]);
            }
            EconomicJournalStore store = new EconomicJournalStore(Path.Combine(dir, "economic-journal-v1.sqlite3"));
            EconomicSnapshot previous = null, incoming = null; string expectedPrevious = null;
            if (bundle.Files.ContainsKey(EconomicName))
            {
                incoming = EconomicJournal.ReadSnapshot(bundle.Files[EconomicName]);
                // The digest of the state being replaced goes to RestoreSnapshot. The rollback
                // call instead passes the incoming snapshot's digest.
                previous = EconomicJournal.ReadSnapshot(store.Snapshot()); expectedPrevious = EconomicJournal.SnapshotDigest(previous);
                WriteAtomic(Path.Combine(old, EconomicName), Encoding.UTF8.GetBytes(EconomicJournal.SnapshotJson().Serialize(previous)));
            }
            List<string> changed = new List<string>(); bool economicRestored = false;
            try
            {
                int step = 0;
                foreach (string name in names)
                {
                    // Each path is recorded before its write, so a write that fails partway is
                    // also rolled back.
                    string full = name == "book.json" ? dataPath : Path.Combine(dir, name); changed.Add(full);
                    if (bundle.Files.ContainsKey(name)) Model.AtomicWrite(full, bundle.Files[name]);
                    else
                    {
                        // If production-v2.json is missing but craft plans are present, the
                        // production book is migrated from those plans. Otherwise the default from
                        // Empty is used, and either result is validated before it is written.
                        string text = name == "production-v2.json" && bundle.Files.ContainsKey("craft-preparations-v1.json") ? Model.Json().Serialize(ProductionRules.Migrate(Model.Json().Deserialize<List<CraftPreparationPlan>>(bundle.Files["craft-preparations-v1.json"]))) : Empty(name);
                        ValidateFile(name, text); Model.AtomicWrite(full, text);
                    }
                    if (testFailure != null) testFailure(++step);
                }
                // economicRestored is set only after the store call succeeds, so rollback reverses
                // the journal only when it was actually applied.
                if (incoming != null) { store.RestoreSnapshot(incoming, expectedPrevious, null); economicRestored = true; if (testFailure != null) testFailure(++step); }
            }
            catch (Exception failure)
            {
                List<Exception> rollback = new List<Exception>();
                // Each file's failure is collected rather than thrown, so every changed file still
                // gets a rollback attempt.
                foreach (string full in changed) try { if (archives[full] != null) WriteAtomic(full, archives[full]); else if (File.Exists(full)) File.Delete(full); } catch (Exception add) { rollback.Add(add); }
                if (economicRestored) try { store.RestoreSnapshot(previous, EconomicJournal.SnapshotDigest(incoming), null); } catch (Exception add) { rollback.Add(add); }
                // If any rollback step failed, the original failure is placed first among the
                // collected errors. Otherwise the original exception is rethrown with its stack
                // intact.
                if (rollback.Count > 0) { rollback.Insert(0, failure); throw new AggregateException("Retour arrière incomplet. Les états précédents restent dans restore-before ; conserver ce dossier.", rollback); }
                throw;
            }
        }
    }

    /// <summary>
    /// Defaults: version 1, a 15-minute lead, reminders on, sound off. The Seen map is bounded by
    /// CallReminderRules.Validate.
    /// </summary>
    public class CallReminderPrefs
    {
        public int Version = 1, Minutes = 15;
        public bool Enabled = true, Sound = false, Changes = true;
        public Dictionary<string, string> Seen = new Dictionary<string, string>();
    }

    public static class CallReminderRules
    {
        public static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// True only for an active call whose start parses and, once converted to UTC, falls in
        /// (now, now + minutes]. now is compared directly with UTC times, so it must be UTC. With
        /// 15 minutes and now at 10:00, a start at 10:15 is due, but 10:00 and 10:16 are not.
        /// </summary>
        public static bool Due(PlayerCall row, DateTime now, int minutes)
        {
            DateTime start; return PlayerConnectionRules.Active(row) && DateTime.TryParse(row.start, null, System.Globalization.DateTimeStyles.RoundtripKind, out start) && start.ToUniversalTime() > now && start.ToUniversalTime() <= now.AddMinutes(minutes);
        }

        /// <summary>
        /// Joins title, start and status with newlines before hashing, so a change to any one of
        /// them yields a different string.
        /// </summary>
        public static string Version(PlayerCall row) { return Hash(row.title + "\n" + row.start + "\n" + row.status); }

        public static void Validate(CallReminderPrefs p)
        {
            // Minutes must be one of 5, 10, 15, 30 or 60. Seen may hold at most 5000 entries, with
            // keys up to 200 characters and values up to 300.
            if (p == null || p.Version != 1 || !new[] { 5, 10, 15, 30, 60 }.Contains(p.Minutes) || p.Seen == null || p.Seen.Count > 5000 || p.Seen.Any(x => x.Key.Length > 200 || x.Value.Length > 300)) throw new Exception("Réglages de rappel invalides.");
        }
    }
}
