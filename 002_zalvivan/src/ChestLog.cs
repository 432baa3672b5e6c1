/*
 * Plain data shapes for guild chest tracking: logged movements by player, stock snapshots, a chest
 * with its baseline and entries, and per-item balances.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZalviVan
{
    public class ChestEntry { public string At, Player, Item; public int Enchantment, Quality; public long Quantity; public bool Visual; }
    public class ChestStock { public string Item; public int Enchantment, Quality; public long Quantity; }
    /// <summary>
    /// Each new chest gets a fresh GUID Id, the server "europe" and empty non-null lists.
    /// </summary>
    public class GuildChest { public string DiscordGuildId = "", Id = Guid.NewGuid().ToString(), Guild = "", Server = "europe", Name = "", NativeId = "", BaselineAt = ""; public List<ChestStock> Baseline = new List<ChestStock>(); public List<ChestEntry> Entries = new List<ChestEntry>(); public string LastRead = ""; }
    /// <summary>
    /// Stock is nullable, so an unknown stock stays distinct from zero.
    /// </summary>
    public class ChestBalance { public string Item; public int Enchantment, Quality; public long Deposited, Withdrawn, Change; public long? Stock; }
}
