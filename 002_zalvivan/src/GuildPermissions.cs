/*
 * Defines a Discord permission proof and the rules that accept it, and filters a backup down to
 * the guilds a caller may export. Validate is all-or-nothing: any bad field or row throws the same
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalviVan {
public class GuildPermissionRow { public string id; public string name; public bool allowed; }
public class GuildPermissionSnapshot { public string actor; public long checked_at; public GuildPermissionRow[] guilds = new GuildPermissionRow[0]; }
public class GuildRegisterScope { public string Key; public string Name; public string GuildId; public Action<string> Bind; }
public static class GuildPermissionRules {
    /// <summary>
    /// One to thirty digits with no leading zero; \A and \z anchor the whole string, so a trailing
    /// newline fails.
    /// </summary>
    public static bool Id(string value) { return value != null && Regex.IsMatch(value, @"\A[1-9][0-9]{0,29}\z"); }
    public static void Validate(GuildPermissionSnapshot proof, string requested = null) {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The proof must be at most 60 seconds old and at most 15 seconds ahead, and may list at
        // most 100 guilds.
        if (proof == null || !Id(proof.actor) || proof.checked_at < now - 60 || proof.checked_at > now + 15 || proof.guilds == null || proof.guilds.Length > 100) throw new Exception("Vérification Discord invalide.");
        // Every row must be allowed, named and unique; when requested is given, every row must be
        // that guild, so a proof naming any other guild fails.
        var seen = new HashSet<string>(); foreach (var g in proof.guilds) if (g == null || !Id(g.id) || !seen.Add(g.id) || !g.allowed || string.IsNullOrWhiteSpace(g.name) || g.name.Length > 200 || g.name.Any(char.IsControl) || (requested != null && g.id != requested)) throw new Exception("Vérification Discord invalide.");
    }
    public static Data Exportable(Data source, IEnumerable<string> allowed) {
        // A JSON round trip gives a deep copy, so filtering the lists leaves source untouched.
        var copy = Model.ReadData(Model.Json().Serialize(source));
        var ids = new HashSet<string>(allowed);
        // A register without a well-formed id is dropped even if the allowed set contains that
        // value.
        copy.GuildAccounts = copy.GuildAccounts.Where(a => Id(a.DiscordGuildId) && ids.Contains(a.DiscordGuildId)).ToList();
        copy.GuildChests = copy.GuildChests.Where(a => Id(a.DiscordGuildId) && ids.Contains(a.DiscordGuildId)).ToList();
        return copy;
    }
}
}
