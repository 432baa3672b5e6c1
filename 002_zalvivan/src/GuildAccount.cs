/*
 * Data holders for an imported guild account: its identifying fields, its archived entries, and
 * per-player totals whose net is incoming minus outgoing.
 */
using System;
using System.Collections.Generic;

namespace ZalviVan {
/// <summary>
/// Each new account gets a fresh 32-hex-digit GUID as Id.
/// </summary>
public class GuildAccountEntry { public string Date; public string Player; public string Reason; public long Amount; } public class GuildAccount { public string Id = Guid.NewGuid().ToString("N"); public string DiscordGuildId = "", Guild = "", Server = "europe"; public string Kind = "silver"; // silver | energy
public string LastRead = ""; public List<GuildAccountEntry> Entries = new List<GuildAccountEntry>(); } public class GuildAccountTotal { public string Player; public long Incoming, Outgoing; public int Count; public long Net { get { return Incoming - Outgoing; } } }
}
