/*
 * Validates, parses, merges, filters, totals and exports a guild's silver or energy ledger. Pasted
 * text goes to Parse, which picks the separator from the header, splits quoted fields and checks
 * each row. Merge compares rows by a key built from Date, Player, Reason and Amount and adds only
 * occurrences beyond those already stored. Validate runs first in Merge, Filter and Export, so a
 * malformed account throws before any work. Totals and Filter read entries without changing them,
 * and Export writes semicolon CSV with a BOM.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalviVan { public static class GuildAccounts {
    /// <summary>
    /// MaxRows caps the entries stored in one account, checked in Validate and Merge; MaxPage caps
    /// the rows accepted by one Parse call.
    /// </summary>
    public const int MaxRows = 30000, MaxPage = 1000;
    public static string Title(string kind) { return kind == "silver" ? "Trésorerie" : "Énergie siphonnée"; }
    public static string Unit(string kind) { return kind == "silver" ? "silvers" : "énergie"; }
    /// <summary>
    /// Dates stay stored as strings without a time zone; this only enforces the exact format and
    /// returns the parsed value marked Unspecified.
    /// </summary>
    public static DateTime Date(string value) {
        DateTime p;
        if (!DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out p))
            throw new Exception("Date du registre invalide (yyyy-MM-dd HH:mm:ss).");
        return DateTime.SpecifyKind(p, DateTimeKind.Unspecified);
    }
    /// <summary>
    /// True only for non-blank text of at most max characters with no control characters.
    /// </summary>
    static bool Text(string value, int max) { return !string.IsNullOrWhiteSpace(value) && value.Length <= max && !value.Any(char.IsControl); }
    public static void Validate(GuildAccount a) {
        // The Discord guild id is optional; an empty id skips this check, and a null account falls
        // through to the next check.
        if (a != null && !string.IsNullOrEmpty(a.DiscordGuildId) && !GuildPermissionRules.Id(a.DiscordGuildId)) throw new Exception("Guilde Discord invalide.");
        Guid serverId;
        // Id must be a Guid in 32-digit "N" form, Guild must have no surrounding spaces, and
        // Server and Kind must match the fixed lists exactly, case included.
        if (a == null || !Guid.TryParseExact(a.Id, "N", out serverId) || !Text(a.Guild, 100) || a.Guild != a.Guild.Trim() || !new[] { "europe", "americas", "asia" }.Contains(a.Server) || !new[] { "silver", "energy" }.Contains(a.Kind) || a.Entries == null || a.Entries.Count > MaxRows) throw new Exception("Registre de guilde invalide.");
        // Nothing is kept from this call; it is made so that an unreadable LastRead throws.
        if (!string.IsNullOrEmpty(a.LastRead)) ChestLedger.Utc(a.LastRead);
        foreach (var e in a.Entries) {
            // Zero amounts and amounts beyond one trillion in either direction are rejected.
            if (e == null || !Text(e.Player, 150) || !Text(e.Reason, 500) || e.Amount == 0 || e.Amount < -1000000000000L || e.Amount > 1000000000000L) throw new Exception("Mouvement de guilde invalide.");
            Date(e.Date);
            // && binds tighter than ||, so a deposit reason may not be negative and a withdrawal
            // reason may not be positive; any other reason accepts either sign.
            if (new[] { "Dépôt", "Deposit" }.Contains(e.Reason, StringComparer.OrdinalIgnoreCase) && e.Amount < 0 || new[] { "Retrait", "Withdrawal" }.Contains(e.Reason, StringComparer.OrdinalIgnoreCase) && e.Amount > 0) throw new Exception("Raison et signe du mouvement incohérents.");
        }
    }
    public static void ValidateArchive(List<GuildAccount> accounts) {
        if (accounts == null || accounts.Count > 100) throw new Exception("Archive des comptes de guilde invalide (100 registres maximum).");
        var ids = new HashSet<string>(); var scopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in accounts) {
            // Ids compare case-sensitively, while the guild, server and kind scope compares
            // case-insensitively, so two registers whose guild names differ only in case count as
            // repeated.
            Validate(a); if (!ids.Add(a.Id) || !scopes.Add(a.Guild + "\x1f" + a.Server + "\x1f" + a.Kind)) throw new Exception("Registre de guilde répété.");
        }
    }
    /// <summary>
    /// Splits one line CSV-style: a quote opens only at the start of a field, a doubled quote
    /// inside quotes is a literal quote, and text after a closing quote throws, so "a""b",c gives
    /// a"b and c.
    /// </summary>
    static List<string> Fields(string line, char separator) {
        var fields = new List<string>(); var current = new StringBuilder(); bool quote = false, closed = false;
        for (int i = 0; i < line.Length; i++) {
            char c = line[i];
            if (c == '"') {
                if (quote && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (quote) { quote = false; closed = true; }
                else if (current.Length == 0 && !closed) quote = true; else throw new Exception("Guillemets invalides dans le registre.");
            } else if (c == separator && !quote) { fields.Add(current.ToString()); current.Length = 0; closed = false; }
            else { if (closed) throw new Exception("Texte après les guillemets du registre."); current.Append(c); }
        }
        if (quote) throw new Exception("Guillemets non fermés.");
        // The last field is always added, so a line without separators gives one field and a
        // trailing separator gives an empty last field.
        fields.Add(current.ToString());
        return fields;
    }
    /// <summary>
    /// Accepts the four column names in French or English, in any case.
    /// </summary>
    static bool Header(List<string> c) {
        return c.Count == 4 && c[0].Equals("Date", StringComparison.OrdinalIgnoreCase) && new[] { "Joueur", "Player" }.Contains(c[1], StringComparer.OrdinalIgnoreCase) && new[] { "Raison", "Reason" }.Contains(c[2], StringComparer.OrdinalIgnoreCase) && new[] { "Quantité", "Quantity", "Amount" }.Contains(c[3], StringComparer.OrdinalIgnoreCase);
    }
    public static List<GuildAccountEntry> Parse(string text) {
        if (text == null || text.Length > 1000000) throw new Exception("Registre trop volumineux (1 Mo maximum).");
        // The BOM and carriage returns are removed and blank lines dropped, so the count below
        // needs a header plus at least one non-blank row.
        string[] lines = text.TrimStart('\uFEFF').Replace("\r", "").Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (lines.Length < 2) throw new Exception("Copie un registre Albion avec son en-tête et ses mouvements.");
        // Tab wins over semicolon, which wins over comma, and every row is split with the
        // separator found in the header.
        char separator = lines[0].Contains("\t") ? '\t' : (lines[0].Contains(';') ? ';' : ',');
        if (!Header(Fields(lines[0], separator))) throw new Exception("En-tête attendu : Date, Joueur, Raison, Quantité. Ce n’est pas un registre des comptes de guilde.");
        var rows = new List<GuildAccountEntry>();
        foreach (string line in lines.Skip(1)) {
            List<string> c = Fields(line, separator);
            // Repeated headers, as when several pages are pasted one after another, are skipped.
            if (Header(c)) continue;
            if (c.Count != 4) throw new Exception("Quatre colonnes attendues dans chaque ligne.");
            Date(c[0]); long amount;
            // Only digits with an optional leading sign parse; thousands separators, decimals and
            // suffixes like k or m fail.
            if (!long.TryParse(c[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out amount)) throw new Exception("Quantité exacte entière attendue ; les valeurs abrégées k/m ne sont pas acceptées.");
            if (new[] { "Dépôt", "Deposit" }.Contains(c[2], StringComparer.OrdinalIgnoreCase) && amount <= 0 || new[] { "Retrait", "Withdrawal" }.Contains(c[2], StringComparer.OrdinalIgnoreCase) && amount >= 0) throw new Exception("La raison et le signe du montant sont incohérents.");
            rows.Add(new GuildAccountEntry { Date = c[0], Player = c[1], Reason = c[2], Amount = amount });
            // The check comes after the add, so the row that brings the count to 1001 throws.
            if (rows.Count > MaxPage) throw new Exception("1 000 lignes maximum par import ; copie les pages séparément.");
        }
        Validate(new GuildAccount { Guild = "Validation", Entries = rows });
        if (rows.Count == 0) throw new Exception("Aucun mouvement dans ce registre.");
        return rows;
    }
    /// <summary>
    /// The amount is formatted with the invariant culture so the key does not change with the
    /// machine's settings.
    /// </summary>
    public static string Key(GuildAccountEntry e) { return e.Date + "\x1e" + e.Player + "\x1e" + e.Reason + "\x1e" + e.Amount.ToString(CultureInfo.InvariantCulture); }
    public static int Merge(GuildAccount a, IEnumerable<GuildAccountEntry> incoming, string observed) {
        Validate(a); ChestLedger.Utc(observed); var rows = incoming.ToList(); if (rows.Count > 5000) throw new Exception("5 000 lignes maximum à vérifier."); Validate(new GuildAccount { Guild = a.Guild, Server = a.Server, Kind = a.Kind, Entries = rows });
        var known = a.Entries.GroupBy(Key).ToDictionary(x => x.Key, x => x.Count()); var seen = new Dictionary<string, int>(); var added = new List<GuildAccountEntry>();
        // Occurrences are counted per key: if the account holds a key twice and the import has it
        // three times, the first two are skipped and the third is added as a new copy.
        foreach (var e in rows) { string k = Key(e); int now; seen.TryGetValue(k, out now); seen[k] = ++now; int old; known.TryGetValue(k, out old); if (now > old) added.Add(new GuildAccountEntry { Date = e.Date, Player = e.Player, Reason = e.Reason, Amount = e.Amount }); }
        // The limit is checked before anything is added, so on overflow the account stays
        // unchanged.
        if (a.Entries.Count + added.Count > MaxRows) throw new Exception("Limite de 30 000 mouvements atteinte. Exporte et sauvegarde ton carnet ; aucun mouvement n’a été supprimé.");
        a.Entries.AddRange(added); a.LastRead = observed; return added.Count;
    }
    public static List<GuildAccountTotal> Totals(IEnumerable<GuildAccountEntry> rows) {
        // Players are grouped case-insensitively under the spelling of their first row; Outgoing
        // is a positive amount, and players are ranked by total movement, so +100 and -40 give
        // Incoming 100, Outgoing 40 and a ranking value of 140.
        return rows.GroupBy(x => x.Player, StringComparer.OrdinalIgnoreCase).Select(g => new GuildAccountTotal { Player = g.First().Player, Count = g.Count(), Incoming = g.Where(x => x.Amount > 0).Sum(x => x.Amount), Outgoing = -g.Where(x => x.Amount < 0).Sum(x => x.Amount) }).OrderByDescending(x => x.Incoming + x.Outgoing).ToList();
    }
    /// <summary>
    /// direction 0 keeps every row, 1 keeps incoming rows and 2 outgoing rows; any other value
    /// keeps none.
    /// </summary>
    public static IEnumerable<GuildAccountEntry> Filter(GuildAccount a, DateTime? from, DateTime? through, string query, int direction) {
        Validate(a); if (from.HasValue && through.HasValue && from.Value.Date > through.Value.Date) throw new Exception("La date de début doit précéder la date de fin.");
        // Both bounds are whole days and inclusive, a null query matches every row, and an ordinal
        // sort of the fixed-width date strings is chronological; the filter runs lazily when the
        // result is enumerated.
        return a.Entries.Where(e => (!from.HasValue || Date(e.Date).Date >= from.Value.Date) && (!through.HasValue || Date(e.Date).Date <= through.Value.Date) && (direction == 0 || direction == 1 && e.Amount > 0 || direction == 2 && e.Amount < 0) && ((e.Player + " " + e.Reason).IndexOf(query ?? "", StringComparison.OrdinalIgnoreCase) >= 0)).OrderByDescending(e => e.Date, StringComparer.Ordinal);
    }
    /// <summary>
    /// A leading =, +, -, @, tab or line break gets an apostrophe so spreadsheets keep the cell as
    /// text; quotes are doubled and null becomes an empty quoted cell.
    /// </summary>
    static string Cell(string s) { if (!string.IsNullOrEmpty(s) && "=+-@\t\r\n".Contains(s[0])) s = "'" + s; return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }
    public static string Export(GuildAccount a, IEnumerable<GuildAccountEntry> rows) {
        Validate(a); var lines = new List<string> { "Guilde;Serveur;Registre;Date Albion sans fuseau;Joueur;Raison;Quantite" };
        foreach (var e in rows) lines.Add(string.Join(";", new[] { Cell(a.Guild), Cell(a.Server), Cell(Title(a.Kind)), Cell(e.Date), Cell(e.Player), Cell(e.Reason), e.Amount.ToString(CultureInfo.InvariantCulture) }));
        // Lines are joined with CRLF behind a BOM.
        return "\uFEFF" + string.Join("\r\n", lines);
    }
} }
