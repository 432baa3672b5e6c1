/*
 * Runs console self-checks of the Discord permission rules, each printing OK or throwing at the
 * first failure. A fresh proof must pass GuildPermissionRules.Validate, and each single alteration
 * of it must be refused. Exportable must keep only linked, allowed registers and chests while
 * leaving the source unchanged, and Model.Validate must refuse malformed guild ids.
 */
using System;

namespace ZalviVan { public static class GuildPermissionChecks {

    /// <summary>
    /// A failed check throws with its name as the message, which stops the run.
    /// </summary>
    static void Check(bool ok, string name) { if (!ok) throw new Exception(name); Console.WriteLine("OK : " + name); }
    /// <summary>
    /// Passes only when the action throws; any exception type counts.
    /// </summary>
    static void Reject(Action a, string name) {
        bool rejected = false;
        try { a(); } catch { rejected = true; }
        Check(rejected, name);
    }
    /// <summary>
    /// The timestamp is the current time, inside the window Validate allows.
    /// </summary>
    static GuildPermissionSnapshot Proof() { return new GuildPermissionSnapshot { actor = "11", checked_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), guilds = new[] { new GuildPermissionRow { id = "101", name = "Guilde exemple", allowed = true } } }; }

    public static void Run() {
        GuildPermissionRules.Validate(Proof(), "101");
        Check(true, "Preuve Discord récente et guilde exacte acceptée");
        Reject(() => GuildPermissionRules.Validate(Proof(), "102"), "Un droit sur une autre guilde est refusé");
        // At 61 seconds old the proof sits just past the 60-second limit.
        var expired = Proof(); expired.checked_at -= 61;
        Reject(() => GuildPermissionRules.Validate(expired), "Droits expirés refusés");
        // 60 seconds ahead exceeds the 15-second allowance for clock drift.
        var future = Proof(); future.checked_at += 60;
        Reject(() => GuildPermissionRules.Validate(future), "Preuve future refusée");
        var refused = Proof(); refused.guilds[0].allowed = false;
        Reject(() => GuildPermissionRules.Validate(refused), "Refus Discord non transformé en autorisation");
        var duplicated = Proof(); duplicated.guilds = new[] { duplicated.guilds[0], duplicated.guilds[0] };
        Reject(() => GuildPermissionRules.Validate(duplicated), "Guildes répétées refusées");
        // Fails the digits-only identity pattern.
        var forged = Proof(); forged.actor = "../11";
        Reject(() => GuildPermissionRules.Validate(forged), "Identité Discord malformée refusée");
        var data = new Data();
        data.GuildAccounts.Add(new GuildAccount { Guild = "Une", DiscordGuildId = "101" });
        data.GuildAccounts.Add(new GuildAccount { Guild = "Deux", DiscordGuildId = "102" });
        data.GuildChests.Add(new GuildChest { Guild = "Une", Name = "Ancien coffre" });
        data.GuildChests.Add(new GuildChest { Guild = "Une", Name = "Coffre lié", DiscordGuildId = "101" });
        // Only the account and the chest linked to guild 101 remain; the chest with no guild id is
        // dropped.
        var export = GuildPermissionRules.Exportable(data, new[] { "101" });
        Check(export.GuildAccounts.Count == 1 && export.GuildChests.Count == 1, "Sauvegarde limitée aux guildes autorisées et associées");
        // Exportable filters a serialized copy, so both source lists keep their two items.
        Check(data.GuildAccounts.Count == 2 && data.GuildChests.Count == 2, "Filtrage de sauvegarde sans suppression du carnet original");
        export = GuildPermissionRules.Exportable(data, new string[0]);
        Check(export.GuildAccounts.Count == 0 && export.GuildChests.Count == 0, "Aucun rôle aucun export de registre");
        data.GuildAccounts[0].DiscordGuildId = "../101";
        Reject(() => Model.Validate(data), "Association de registre malformée refusée");
        data.GuildAccounts[0].DiscordGuildId = "101";
        // "0" fails because an id must start with a digit from 1 to 9.
        data.GuildChests[0].DiscordGuildId = "0";
        Reject(() => Model.Validate(data), "Association de coffre malformée refusée");
        // An empty id passes, as the final check expects.
        data.GuildChests[0].DiscordGuildId = "";
        Model.Validate(data);
        Check(true, "Anciens registres sans association conservés et verrouillés");
        Console.WriteLine("13 contrôles des droits Discord réussis.");
    }
} }
