/*
 * Defines the Fame data model and the validation applied to it, plus a metric card control and a
 * small SQLite wrapper. FameRules.Validate checks one FameState: its counters, its rolling log of
 * up to 200 numbered gains, and its consistency with the totals. ValidateArchive checks a list of
 * sessions, calls Validate on each session's state, then checks the session's PvP kills.
 * EconomicMetric shows one value and shrinks its font until the value fits. EconomicSqlite calls
 * the system winsqlite3.dll directly: a statement is prepared and bound, then stepped, then always
 * finalized, and Read returns only the first column of each row as text.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ValleTia {
/// <summary>
/// A single gain entry: No is its position in the session's overall sequence, and Total is the sum
/// of its three components.
/// </summary>
public class FameGain { public long No; public string At; public decimal Base, Premium, Satchel; public bool BonusUnconfirmed;
    public decimal Total { get { return Base + Premium + Satchel; } } }
/// <summary>
/// Count is the total number of gains ever recorded, while Rows keeps only the most recent ones.
/// Seconds is the elapsed time used for the hourly rate.
/// </summary>
public class FameState { public bool Identified, Partial; public decimal Base, Premium, Satchel; public decimal Seconds;
    public long Count, Duplicates, Invalid, Unconfirmed;
    public List<FameGain> Rows = new List<FameGain>(); public decimal Total { get { return Base + Premium + Satchel; } }
    /// <summary>
    /// Example: 170 fame over 120 seconds gives 170 × 3600 / 120 = 5100. Under one minute the
    /// result is 0 rather than an inflated rate.
    /// </summary>
    public decimal PerHour { get { return Seconds >= 60 ? Total * 3600 / Seconds : 0; } } }
public class FamePvpKill { public long EventId; public string At; public string Victim; public decimal Fame; }
public class FameSession {
    public string Id, Player, Server, Started, Updated, PvpChecked; public FameState State;
    public List<FamePvpKill> Pvp = new List<FamePvpKill>(); public bool PvpLimited;
}
public static class FameRules {
    /// <summary>
    /// Accepts only the exact round-trip ("o") format with a zero offset. A local-offset timestamp
    /// or a date alone fails.
    /// </summary>
    static bool Utc(string text, out DateTimeOffset value) { return DateTimeOffset.TryParseExact(text, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value) && value.Offset == TimeSpan.Zero; }
    public static void Validate(FameState s) {
        // Rows must hold exactly min(200, Count) entries. Seconds must lie between 0 and 604800
        // (one week), each total between 0 and 10^12, and every counter must be non-negative.
        // Unconfirmed cannot exceed Count.
        if (s == null || s.Rows == null || s.Rows.Count != Math.Min(200L, s.Count) || s.Seconds < 0 || s.Seconds > 604800
            || new[] { s.Base, s.Premium, s.Satchel }.Any(v => v < 0 || v > 1000000000000m) || new[] { s.Count, s.Duplicates, s.Invalid, s.Unconfirmed }.Any(n => n < 0) || s.Unconfirmed > s.Count) throw new ArgumentException("Relevé Fame invalide.");
        // The rows must be the last numbers in the sequence. For example, with Count 250 the 200
        // rows must be numbered 51 to 250 in order, so the first one must equal previous + 1 = 51.
        long previous = s.Count - s.Rows.Count; DateTimeOffset time;
        foreach (var row in s.Rows) {
            // Each row needs a UTC timestamp and components between 0 and 10^9, and its total must
            // be positive, so a row of all zeros is refused.
            if (row == null || row.No != previous + 1 || !Utc(row.At, out time) || new[] { row.Base, row.Premium, row.Satchel }.Any(v => v < 0 || v > 1000000000m)
                || row.Total <= 0) throw new ArgumentException("Gain Fame invalide.");
            previous = row.No;
        }
        // Because Rows may be a truncated tail, its sums only have to stay at or below the totals.
        // Likewise, the number of rows flagged unconfirmed only has to stay at or below
        // Unconfirmed. When Count is 0, every total must be 0.
        if (s.Rows.Sum(r => r.Base) > s.Base || s.Rows.Sum(r => r.Premium) > s.Premium || s.Rows.Sum(r => r.Satchel) > s.Satchel
            || s.Rows.Count(r => r.BonusUnconfirmed) > s.Unconfirmed || (s.Count == 0 && s.Total != 0)) throw new ArgumentException("Journal Fame incohérent.");
    }
    public static void ValidateArchive(List<FameSession> sessions) {
        DateTimeOffset started;
        // At most 200 sessions are allowed, and a null list is refused.
        if (sessions == null || sessions.Count > 200) throw new ArgumentException("Archive Fame invalide.");
        var ids = new HashSet<string>(); Guid id;
        foreach (var session in sessions) {
            DateTimeOffset updated;
            // The Id must be a 32-digit "N" GUID that is unique in the list. The Player must be
            // non-blank, at most 100 characters, and free of control characters. The Server must
            // be one of the four listed values. Started must be UTC, and Updated, when present,
            // must be UTC and not earlier than Started.
            if (session == null || session.Id == null || !Guid.TryParseExact(session.Id, "N", out id) || !ids.Add(session.Id)
                || string.IsNullOrWhiteSpace(session.Player) || session.Player.Length > 100 || session.Player.Any(char.IsControl)
                || !new[] { "Europe", "Americas", "Asia", "Non renseigné" }.Contains(session.Server) || !Utc(session.Started, out started)
                || (!string.IsNullOrEmpty(session.Updated) && (!Utc(session.Updated, out updated) || updated < started))) throw new ArgumentException("Session Fame invalide.");
            // A null State is refused by Validate with the same ArgumentException type.
            Validate(session.State);
            // Up to 200 kills are allowed. PvpChecked is optional, but when present it must be a
            // UTC timestamp.
            if (session.Pvp == null || session.Pvp.Count > 200 || (!string.IsNullOrEmpty(session.PvpChecked) && !Utc(session.PvpChecked, out updated))) throw new ArgumentException("Archive PvP invalide.");
            HashSet<long> events = new HashSet<long>();
            foreach (var kill in session.Pvp) {
                // Event ids must be positive and unique within one session. Kills must not be
                // dated before the session start, and victim names follow the same rules as Player
                // names.
                if (kill == null || kill.EventId <= 0 || !events.Add(kill.EventId) || !Utc(kill.At, out updated) || updated < started
                    || string.IsNullOrWhiteSpace(kill.Victim) || kill.Victim.Length > 100 || kill.Victim.Any(char.IsControl)
                    || kill.Fame < 0 || kill.Fame > 1000000000000m) throw new ArgumentException("Élimination PvP invalide.");
            }
        }
    }
}
}
namespace ZalviVan {
/// <summary>
/// Kills starts as an empty list, so a result with no kills never holds null.
/// </summary>
public class FamePvpResult { public bool Limited; public string Checked; public System.Collections.Generic.List<ValleTia.FamePvpKill> Kills = new System.Collections.Generic.List<ValleTia.FamePvpKill>(); }
public class EconomicMetric : Card {
    Label heading = Theme.Label("", 9, Theme.Muted), amount = Theme.Label("—", 22, Theme.Text), caption = Theme.Label("", 8, Theme.Muted);
    public EconomicMetric(string title, string detail) { heading.Text = title; caption.Text = detail; Controls.Add(heading); Controls.Add(amount); Controls.Add(caption); }
    public void UpdateValue(string text, Color color) { amount.Text = text; amount.ForeColor = color; Fit(); }
    /// <summary>
    /// Starts at 22 pt and steps down by 1 pt while the text is wider than the label, stopping at
    /// 11 pt. The Math.Max keeps the comparison meaningful when the label is still 0 pixels wide
    /// before layout.
    /// </summary>
    void Fit() { float size = 22; while (size > 11 && TextRenderer.MeasureText(amount.Text, Theme.Font(size, FontStyle.Regular)).Width > Math.Max(1, amount.Width)) size--;
        amount.Font = Theme.Font(size, FontStyle.Regular); }
    /// <summary>
    /// The labels are laid out with 13-pixel side margins. The font is then fitted again, because
    /// the available width has changed.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); heading.SetBounds(13, 10, Width - 26, 20); amount.SetBounds(13, 32, Width - 26, 35); caption.SetBounds(13, 70, Width - 26, 18); Fit(); }
}
// The main window's metric cards are the same card under their older name.
public class Metric : EconomicMetric { public Metric(string title, string detail) : base(title, detail) { } }
sealed class EconomicSqlite : IDisposable {
    /// <summary>
    /// db holds the open connection handle. IntPtr.Zero means closed, and Dispose relies on that.
    /// </summary>
    const string Library = "winsqlite3.dll"; IntPtr db;
    /// <summary>
    /// Every import resolves winsqlite3.dll from System32 only, using the Cdecl convention.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_open_v2(byte[] name, out IntPtr db, int flags, IntPtr vfs);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_close(IntPtr db);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_busy_timeout(IntPtr db, int milliseconds);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int n, out IntPtr statement, IntPtr tail);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] value, int n, IntPtr destructor);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_bind_null(IntPtr statement, int index);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_step(IntPtr statement);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_finalize(IntPtr statement);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern IntPtr sqlite3_column_text(IntPtr statement, int index);
    [System.Runtime.InteropServices.DllImport(Library, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)] static extern int sqlite3_column_bytes(IntPtr statement, int index);
    /// <summary>
    /// SQLite reads these buffers as NUL-terminated UTF-8, so a terminator is appended.
    /// </summary>
    static byte[] Utf8(string value) { return System.Text.Encoding.UTF8.GetBytes(value + "\0"); }
    public EconomicSqlite(string path) { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
        if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT && !System.IO.File.Exists(System.IO.Path.Combine(System.Environment.SystemDirectory, Library))) throw new Exception("SQLite Windows est absent. Le journal nécessite Windows 10 ou 11 à jour.");
        // The flags are SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE | SQLITE_OPEN_FULLMUTEX: the
        // database is created when missing, and the connection is serialised across threads.
        int result = sqlite3_open_v2(Utf8(System.IO.Path.GetFullPath(path)), out db, 0x2 | 0x4 | 0x10000, IntPtr.Zero);
        // A failed open can still return a handle, so Dispose closes it before the exception is
        // thrown.
        if (result != 0) { Dispose(); throw new Exception("Impossible d’ouvrir le journal SQLite (code " + result + "). Aucun fichier existant n’a été remplacé."); }
        // Operations on a locked database retry for up to 5 seconds before reporting busy.
        sqlite3_busy_timeout(db, 5000); }
    /// <summary>
    /// The length -1 tells SQLite to read the SQL up to the NUL terminator.
    /// </summary>
    IntPtr Prepare(string sql, string[] values) { IntPtr statement; int result = sqlite3_prepare_v2(db, Utf8(sql), -1, out statement, IntPtr.Zero);
        if (result != 0) throw new Exception("Lecture/écriture du journal impossible (SQLite " + result + ")."); try {
            // Parameters are 1-based. A null binds SQL NULL. Text is bound without its terminator,
            // and the destructor value -1 (SQLITE_TRANSIENT) makes SQLite copy the managed buffer,
            // which may move or be collected after the call.
            for (int i = 0; i < values.Length; i++) { if (values[i] == null) result = sqlite3_bind_null(statement, i + 1); else { byte[] value = Utf8(values[i]); result = sqlite3_bind_text(statement, i + 1, value, value.Length - 1, new IntPtr(-1)); } if (result != 0) throw new Exception("Paramètre du journal invalide."); }
            // On a bind failure the statement is finalized before rethrowing. On success the
            // caller owns it and must finalize it.
            return statement; } catch { sqlite3_finalize(statement); throw; } }
    /// <summary>
    /// The statement is stepped once. Both 101 (done) and 100 (a row) count as success, and the
    /// statement is finalized even when the step fails.
    /// </summary>
    public void Execute(string sql, params string[] values) { IntPtr statement = Prepare(sql, values); try { int result = sqlite3_step(statement); if (result != 101 && result != 100) throw new Exception("Écriture du journal refusée (SQLite " + result + ")."); } finally { sqlite3_finalize(statement); } }
    public System.Collections.Generic.List<string> Read(string sql, params string[] values) {
        var rows = new System.Collections.Generic.List<string>(); IntPtr statement = Prepare(sql, values); try { int result;
            while ((result = sqlite3_step(statement)) == 100) { IntPtr text = sqlite3_column_text(statement, 0); int size = sqlite3_column_bytes(statement, 0);
                // Values over 8,000,000 bytes abort the read. A NULL column gives size 0 and
                // becomes an empty string.
                if (size > 8000000) throw new Exception("Ligne du journal trop volumineuse.");
                byte[] bytes = new byte[size]; if (size > 0) System.Runtime.InteropServices.Marshal.Copy(text, bytes, 0, size);
                rows.Add(System.Text.Encoding.UTF8.GetString(bytes)); }
            // The loop stops on the first result other than 100 (a row), and anything other than
            // 101 (done) is reported as an error.
            if (result != 101) throw new Exception("Lecture du journal refusée (SQLite " + result + ").");
            return rows; } finally { sqlite3_finalize(statement); } }
    /// <summary>
    /// Zeroing the handle makes repeated Dispose calls harmless.
    /// </summary>
    public void Dispose() { if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; } }
}
}
