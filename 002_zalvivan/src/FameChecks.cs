/*
 * Runs self-checks of the Fame model and copies a preview Fame history into the main archive only
 * when the main file is absent. Run validates a sample state, rejects several corrupted variants,
 * round-trips a session through JSON, checks the archive rules, then calls Pvp and Migration.
 * Check throws on the first failed assertion, so the success count printed at the end appears only
 * when every earlier check passed. Reject treats only an ArgumentException as a rejection, so any
 * other exception stops the whole run. Migration works in a fresh temporary directory and deletes
 * it afterwards.
 */
using System;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using ValleTia;

namespace ZalviVan {
public static class FameArchive {
    // Normal history always wins. The transient preview only seeds its absence.
    public static bool CopyPreviewIfAbsent(string source, string destination) {
        if (File.Exists(destination) || !File.Exists(source)) return false;
        // Sources over 8,000,000 bytes are refused before being read into memory, with an
        // InvalidDataException rather than an ArgumentException.
        if (new FileInfo(source).Length > 8000000) throw new InvalidDataException("Archive Fame trop volumineuse.");
        string text = File.ReadAllText(source);
        // A parse or validation failure throws here, before the write, so an unreadable preview
        // never produces a destination file.
        ValleTia.FameRules.ValidateArchive(Model.Json().Deserialize<List<ValleTia.FameSession>>(text));
        Model.AtomicWrite(destination, text);
        return true;
    }
}

public static class FameChecks {
    static int count = 0;
    /// <summary>
    /// A failed assertion throws with the check's name as the message; only passing checks are
    /// counted and printed.
    /// </summary>
    static void Check(bool ok, string name) { if (!ok) throw new Exception(name); count++; Console.WriteLine("OK : " + name); }
    static void Reject(Action action, string name) {
        bool rejected = false;
        // Only ArgumentException, the type thrown by FameRules, counts as a rejection. Other
        // exception types propagate out of Run.
        try { action(); } catch (ArgumentException) { rejected = true; }
        Check(rejected, name);
    }
    static FameState Example() {
        // The sample is consistent: the totals are 100 + 50 + 20 = 170, one gain row numbered 1
        // matches Count = 1, and 120 seconds gives a defined hourly rate.
        return new FameState { Identified = true, Base = 100, Premium = 50, Satchel = 20, Count = 1, Seconds = 120, Rows = new List<FameGain> { new FameGain {
            No = 1, At = DateTimeOffset.UtcNow.ToString("o"), Base = 100, Premium = 50, Satchel = 20 } } };
    }

    static void Migration() {
        // A GUID in the directory name keeps concurrent runs from sharing files.
        string dir = Path.Combine(Path.GetTempPath(), "valletia-migration-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string preview = Path.Combine(dir, "preview.json"), main = Path.Combine(dir, "main.json"), bad = Path.Combine(dir, "bad.json");
        try {
            var session = new FameSession { Id = Guid.NewGuid().ToString("N"), Player = "Alice", Server = "Europe",
                Started = DateTimeOffset.UtcNow.ToString("o"), State = new FameState() };
            string text = Model.Json().Serialize(new[] { session });
            File.WriteAllText(preview, text);
            // The first copy must succeed, and both files must then hold the identical text.
            Check(FameArchive.CopyPreviewIfAbsent(preview, main) && File.ReadAllText(main) == text && File.ReadAllText(preview) == text,
                "Historique d’essai valide repris sans modifier son original");
            session.Player = "Bob";
            File.WriteAllText(preview, Model.Json().Serialize(new[] { session }));
            // The preview changes while main already exists, so the copy must return false and
            // main must keep the first text.
            Check(!FameArchive.CopyPreviewIfAbsent(preview, main) && File.ReadAllText(main) == text,
                "Historique normal existant jamais écrasé par l’essai");
            File.WriteAllText(preview, "{broken");
            bool rejected = false;
            // Any exception counts here, because a JSON syntax error is not necessarily an
            // ArgumentException.
            try { FameArchive.CopyPreviewIfAbsent(preview, bad); } catch { rejected = true; }
            Check(rejected && !File.Exists(bad) && File.ReadAllText(preview) == "{broken", "Essai illisible préservé sans créer d’archive normale invalide");
        } finally {
            // Only these three files are ever created, so the non-recursive Directory.Delete finds
            // the directory empty.
            foreach (string path in new[] { preview, main, bad }) if (File.Exists(path)) File.Delete(path);
            Directory.Delete(dir);
        }
    }
    static void Pvp() {
        string id = "abcdefghijklmnopqrstuv";
        string playersDoc = Model.Json().Serialize(new[] { new { stableId = id, name = "Alice" },
            new { stableId = "zyxwvutsrqponmlkjihgfeD", name = "Alice autre" } });
        // The lowercase query "alice" must resolve to the first entry's id, even though the second
        // entry's name also starts with "Alice".
        Check(FamePvp.FindPlayer(playersDoc, "alice") == id, "PvP : identité exacte, sans prendre un nom ressemblant");
        DateTimeOffset start = DateTimeOffset.Parse("2026-11-06T13:00:00Z"), end = start.AddHours(1);
        var kill = new { eventId = 1, serverTimestampUtc = "2026-11-06T13:04:00.123456789Z",
            fame = 5000, killer = new { stableId = id, name = "Alice", type = 1000 }, killed = new { name = "Bob" } };
        var zero = new { eventId = 2, serverTimestampUtc = "2026-11-06T13:05:00Z", fame = 0,
            killer = new { stableId = id, name = "Alice", type = 0 }, killed = new { name = "Charlie" } };
        // The input is the same event 1 twice plus a zero-fame event 2. The test expects two kills
        // whose fame sums to 1000.
        FamePvpResult got = FamePvp.Parse(Model.Json().Serialize(new[] { kill, kill, zero }), id, "Alice", start, end);
        Check(got.Kills.Count == 2 && got.Kills.Sum(x => x.Fame) == 1000,
            "PvP : renommée personnelle, zéro conservé et événement répété dédoublonné");
        // The kill belongs to another character name, so it must be excluded.
        Check(FamePvp.Parse(Model.Json().Serialize(new[] { kill }), id, "Autre", start, end).Kills.Count == 0,
            "PvP : élimination d’un autre personnage exclue");
        // The window is moved to the hour after the kill, so the kill falls outside it and must be
        // excluded.
        Check(FamePvp.Parse(Model.Json().Serialize(new[] { kill }), id, "Alice", end, end.AddHours(1)).Kills.Count == 0,
            "PvP : anciennes éliminations hors session exclues");
        var archived = new FameSession { Id = Guid.NewGuid().ToString("N"), Player = "Alice", Server = "Europe",
            Started = start.ToString("o"), State = new FameState(), Pvp = got.Kills, PvpChecked = got.Checked };
        // The session has an empty state (Count 0, no rows) and passes validation. Its total stays
        // 0 while two PvP kills are kept.
        FameRules.ValidateArchive(new List<FameSession> { archived });
        Check(archived.State.Total == 0 && archived.Pvp.Count == 2,
            "PvP : ne crée aucune fame de progression ni bonus Premium");
    }

    public static void Run() {
        var state = Example();
        FameRules.Validate(state);
        // 170 fame × 3600 / 120 seconds = 5100 per hour.
        Check(state.Total == 170 && state.PerHour == 5100, "Fame reçue et rendement horaire sans confondre minutes et heures");
        // PerHour is 0 below 60 seconds.
        state.Seconds = 59; Check(state.PerHour == 0, "Aucun rendement trompeur dans la première minute");
        // The row's Base of 101 exceeds the state's Base of 100, which breaks the rule that row
        // sums cannot exceed the totals.
        state = Example(); state.Rows[0].Base = 101; Reject(() => FameRules.Validate(state), "Détail de base supérieur au cumul refusé");
        // With Count 1 and one row, the only allowed row number is 1.
        state = Example(); state.Rows[0].No = 2; Reject(() => FameRules.Validate(state), "Journal aux numéros incohérents refusé");
        // Unconfirmed (2) may not exceed Count (1).
        state = Example(); state.Unconfirmed = 2; Reject(() => FameRules.Validate(state), "Nombre de bonus incertains incohérent refusé");
        // A date with no time part does not match the round-trip format.
        state = Example(); state.Rows[0].At = "2026-11-06"; Reject(() => FameRules.Validate(state), "Date sans heure UTC refusée");
        // With Count 1, exactly one row is required.
        state = Example(); state.Rows.Clear(); Reject(() => FameRules.Validate(state), "Journal incomplet refusé");

        var session = new FameSession { Id = Guid.NewGuid().ToString("N"), Player = "Alice", Server = "Europe",
            Started = DateTimeOffset.UtcNow.ToString("o"), State = Example() };
        var archive = new List<FameSession> { session };
        // Serialising then deserialising checks that the decimal components survive the JSON round
        // trip.
        var loaded = Model.Json().Deserialize<List<FameSession>>(Model.Json().Serialize(archive));
        FameRules.ValidateArchive(loaded); Check(loaded.Single().State.Total == 170, "Archive Fame rechargeable avec ses composants exacts");
        // Adding the same session twice repeats its Id. RemoveAt restores the one-session list for
        // the following checks.
        archive.Add(session); Reject(() => FameRules.ValidateArchive(archive), "Identifiant de session répété refusé"); archive.RemoveAt(1);
        session.Started = "x"; Reject(() => FameRules.ValidateArchive(archive), "Session mal datée refusée avant affichage");
        // Started is restored so that only the unknown server name can cause the next rejection.
        session.Started = DateTimeOffset.UtcNow.ToString("o"); session.Server = "Autre";
        Reject(() => FameRules.ValidateArchive(archive), "Serveur inconnu refusé sans mélange des personnages");
        Pvp();
        Migration ();
        Console.WriteLine($"{count} contrôles du modèle Fame réussis.");
    }
}
}
