/*
 * Fetches a character's PvP kills from the game's public killboard and keeps those made during a
 * Fame session. KillboardClient.Get performs each bounded HTTPS request. FamePvp.Fetch first
 * searches the name to get a single stable id, then loads that id's kills. Parse keeps only valid
 * kills inside the session window, each event once. Replace merges the found kills into the
 * session, capped at 200, and stamps the check time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValleTia;

namespace ZalviVan {
/// <summary>Killboard public (gameinfo) du serveur du personnage : https seulement, hôtes exacts, sans redirection, réponse bornée.</summary>
public static class KillboardClient {
    /// <summary>
    /// Only these three server names are accepted; any other value, or null, is refused before any
    /// request.
    /// </summary>
    static readonly Dictionary<string, string> Hosts = new Dictionary<string, string> { { "Europe", "gameinfo-ams.albiononline.com" }, { "Americas", "gameinfo.albiononline.com" }, { "Asia", "gameinfo-sgp.albiononline.com" } };
    public static string Get(string server, string pathAndQuery) {
        string host; if (server == null || !Hosts.TryGetValue(server, out host)) throw new ArgumentException("Choisis le serveur Albion du personnage.");
        var uri = new Uri("https://" + host + pathAndQuery);
        // Also rejects a pathAndQuery that would change the host or port, or leave the
        // /api/gameinfo/ tree.
        if (uri.Scheme != "https" || uri.Host != host || !uri.IsDefaultPort || !uri.AbsolutePath.StartsWith("/api/gameinfo/", StringComparison.Ordinal)) throw new ArgumentException("Adresse du killboard refusée.");
        // Adds TLS 1.2 to the protocols already enabled rather than replacing them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // With redirects off, a 3xx answer is not followed and fails the status check below.
        var request = (HttpWebRequest)WebRequest.Create(uri); request.Method = "GET"; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.AllowAutoRedirect = false;
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; request.Accept = "application/json"; request.UserAgent = "ZalviVan/0.8.1 (read-only killboard)";
        using (var response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Killboard indisponible (HTTP " + (int)response.StatusCode + ").");
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) { var buffer = new char[8192]; var text = new StringBuilder(); int n;
                // Reads in 8192-char chunks and throws once the text would pass 4,000,000 chars,
                // so an oversized body is never fully buffered.
                while ((n = reader.Read(buffer, 0, buffer.Length)) > 0) { if (text.Length + n > 4000000) throw new IOException("Réponse du killboard trop longue."); text.Append(buffer, 0, n); }
                return text.ToString(); } } }
    public static Task<FamePvpKill[]> Fetch(string server, string player, string started, string ended) {
        // Runs the blocking search and kills requests on the thread pool. started is parsed with
        // the invariant culture. A null ended means the session is still open and the window runs
        // to now.
        return Task.Run(() => FamePvp.Fetch(player, server, DateTimeOffset.Parse(started, CultureInfo.InvariantCulture), ended == null ? DateTimeOffset.UtcNow : DateTimeOffset.Parse(ended, CultureInfo.InvariantCulture)).Kills.ToArray()); }
}
/// <summary>Éliminations PvP d’un personnage pendant une session Fame : identité exacte, renommée personnelle du tueur, événements dédoublonnés.</summary>
public static class FamePvp {
    /// <summary>
    /// Size of a kills page; a response with this many rows or more is flagged Limited.
    /// </summary>
    const int Page = 50;
    static object Field(object row, string key) { var d = row as Dictionary<string, object>; object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
    /// <summary>
    /// Accepts either a bare JSON array or an object with a "players" array, and refuses more than
    /// 1000 rows.
    /// </summary>
    static object[] Rows(string json) { var doc = Model.Json().DeserializeObject(json); var rows = doc as object[] ?? Field(doc, "players") as object[]; if (rows == null || rows.Length > 1000) throw new ArgumentException("Réponse du killboard invalide."); return rows; }
    public static string FindPlayer(string json, string name) {
        var found = Rows(json).Where(r => string.Equals((Field(r, "name") as string ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(r => Field(r, "stableId") as string).Where(x => x != null && Regex.IsMatch(x, @"\A[A-Za-z0-9_-]{22}\z")).Distinct().ToList();
        // Returns an id only when exactly one distinct well-formed 22-char id matches the name,
        // ignoring case and surrounding spaces. Two rows with the same id still count as one. Two
        // different ids give null.
        return found.Count == 1 ? found[0] : null; }
    public static FamePvpResult Parse(string json, string id, string name, DateTimeOffset start, DateTimeOffset end) {
        var rows = Rows(json); var result = new FamePvpResult { Limited = rows.Length >= Page, Checked = DateTimeOffset.UtcNow.ToString("o") }; var seen = new HashSet<long>();
        foreach (var row in rows) {
            var killer = Field(row, "killer"); string victim = Field(Field(row, "killed"), "name") as string, stamp = Field(row, "serverTimestampUtc") as string; DateTimeOffset at;
            // Skips kills by anyone else: both the stable id and the name must match.
            if (Field(killer, "stableId") as string != id || !string.Equals(Field(killer, "name") as string, name, StringComparison.OrdinalIgnoreCase)) continue;
            long eventId = Convert.ToInt64(Field(row, "eventId") ?? 0L, CultureInfo.InvariantCulture); decimal fame = Convert.ToDecimal(Field(killer, "type") ?? 0, CultureInfo.InvariantCulture);
            // One malformed event makes the whole response invalid. Fractions longer than 7 digits
            // are cut to 7 so TryParse accepts them, e.g. ".123456789" becomes ".1234567".
            if (eventId <= 0 || string.IsNullOrWhiteSpace(victim) || victim.Length > 100 || fame < 0 || stamp == null || !DateTimeOffset.TryParse(Regex.Replace(stamp, @"(\.\d{7})\d+", "$1"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out at)) throw new ArgumentException("Événement du killboard invalide.");
            // Drops kills outside [start, end] and any repeated eventId after the first.
            if (at < start || at > end || !seen.Add(eventId)) continue;
            result.Kills.Add(new FamePvpKill { EventId = eventId, At = at.ToUniversalTime().ToString("o"), Victim = victim, Fame = fame });
        }
        return result; }
    public static FamePvpResult Fetch(string player, string server, DateTimeOffset start, DateTimeOffset end) {
        // The name is trimmed once, so the search and the later identity check use the same text.
        string name = (player ?? "").Trim(), id = FindPlayer(KillboardClient.Get(server, "/api/gameinfo/search?q=" + Uri.EscapeDataString(name)), name);
        if (id == null) throw new InvalidDataException("Personnage introuvable ou ambigu sur le killboard public.");
        return Parse(KillboardClient.Get(server, "/api/gameinfo/players/" + id + "/kills"), id, name, start, end); }
    public static bool Replace(FameSession target, FamePvpKill[] found) {
        // found comes after the stored kills, so Last() lets a fetched copy replace a stored one
        // with the same EventId. Ordinal order on the round-trip UTC strings is chronological.
        var merged = target.Pvp.Concat(found ?? new FamePvpKill[0]).GroupBy(k => k.EventId).Select(g => g.Last()).OrderBy(k => k.At, StringComparer.Ordinal).ToList();
        bool changed = merged.Count != target.Pvp.Count || merged.Any(k => !target.Pvp.Any(o => o.EventId == k.EventId && o.At == k.At && o.Victim == k.Victim && o.Fame == k.Fame));
        // Returns false only when nothing changed and a check was already recorded. A first check
        // is always stamped.
        if (!changed && target.PvpChecked != null) return false;
        // Keeps the 200 earliest kills; once set, PvpLimited stays true.
        target.PvpLimited = target.PvpLimited || merged.Count > 200; target.Pvp = merged.Take(200).ToList(); target.PvpChecked = DateTimeOffset.UtcNow.ToString("o"); return true; }
}
}
