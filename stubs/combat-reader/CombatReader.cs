// Stand-in for SOLNERA-CombatLive.exe, the game's network reader (it reads Albion Online's packets), which can't
// be had here. The app embeds it as the resource CombatReader; CombatReaderClient extracts and starts it.
// Instead of packets it reads game events from the file named by the environment variable ZALVIVAN_GAME_EVENTS
// (one JSON object a line, see EventFeed.cs and the README) and speaks the reader's protocol: first stdin line
// {token, player, participants, mode, auto_party}; then, once a second, a stdout line {token, sequence, data}
// with a rising sequence, data being the snapshot of the mode asked for (combat, fame, silver, activities),
// computed from the events read so far; "stop" on stdin (or stdin closed) ends with a last snapshot and a
// "stopped" one; a problem is an "error" snapshot with its message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    // The shapes below carry the field names the app's LiveCombatSnapshot and its parts read.
    public class StartLine { public string token, player, mode; public string[] participants; public bool auto_party; }
    public class Row { public string Name, Guild = ""; public decimal Damage, Healing, Taken, Dps, Hps; }
    public class SpellStat { public string Name; public int Spell, Casts, DamageHits, HealingHits, TakenHits; public decimal Damage, Healing, Taken, MaxDamage, MaxHealing, MaxTaken; }
    public class SpellCast { public string Name; public int Spell; public decimal Seconds; }
    public class FameGain { public long No; public string At; public decimal Base, Premium, Satchel; public bool BonusUnconfirmed; }
    public class FameState { public bool Identified, Partial; public decimal Base, Premium, Satchel, Seconds; public long Count, Duplicates, Invalid, Unconfirmed; public List<FameGain> Rows = new List<FameGain>(); }
    public class SilverEntry { public long No; public string At, Kind; public decimal Delta, Balance; public string Category = "Non classé", Note = ""; }
    public class SilverPickup { public long No; public string At; public decimal Gross, GuildTax, ClusterTax; public bool Premium; }
    public class SilverState { public bool Known, Partial; public decimal Initial, Current, Incoming, Outgoing, Gap, Seconds, LootGross, LootGuildTax, LootClusterTax; public long Changes, Reconciliations, PickupCount, Stale; public List<SilverEntry> Entries = new List<SilverEntry>(); public List<SilverPickup> Pickups = new List<SilverPickup>(); }
    public class MailTrade { public long Id; public string Type, At, Item; public int Quantity, OrderQuantity; public decimal Amount; public decimal? UnitPrice, DistanceFee; }
    public class MailBatch { public int Headers, Pending; public long Revision, Invalid; public bool LimitReached; public List<MailTrade> Rows = new List<MailTrade>(); }
    public class ActivityRow { public long No; public string At, Kind; public int ItemIndex; public long Base, Bonus, Premium; public decimal? StationFees; }
    public class ActivityTotal { public string Kind; public int ItemIndex; public long Base, Bonus, Premium, Actions; public decimal StationFees; public long UnknownFees; }
    public class ActivityState { public bool Identified, Partial; public decimal Seconds; public long Count, Duplicates, Invalid, UnmatchedCrafts; public List<ActivityRow> Rows = new List<ActivityRow>(); public List<ActivityTotal> Totals = new List<ActivityTotal>(); }
    public class VisitRow { public long No; public string At, Kind; }
    public class VisitState { public bool Identified; public long Count, Invalid; public List<VisitRow> Rows = new List<VisitRow>(); }
    public class Snapshot
    {
        public string type = "snapshot", player, message; public bool partial, auto_party, party_known, self_known; public decimal seconds;
        public Row[] rows = new Row[0]; public long packets, health_packets, accepted, invalid; public int interfaces;
        public string[] active_party = new string[0], manual_players = new string[0], visible_players = new string[0];
        public MailBatch mail = new MailBatch(); public SpellStat[] spells = new SpellStat[0]; public SpellCast[] casts = new SpellCast[0];
        public FameState fame; public SilverState silver; public ActivityState activities; public VisitState visits;
    }

    public sealed class Meter
    {
        const decimal Max = 1000000000m;
        static readonly string[] MailTypes = { "MARKETPLACE_BUYORDER_FINISHED_SUMMARY", "MARKETPLACE_SELLORDER_FINISHED_SUMMARY", "MARKETPLACE_SELLORDER_EXPIRED_SUMMARY", "BLACKMARKET_SELLORDER_EXPIRED_SUMMARY", "MARKETPLACE_BUYORDER_EXPIRED_SUMMARY" };
        readonly string player, mode; readonly bool autoParty; readonly string[] manual;
        bool selfKnown, partyKnown; string[] party = new string[0];
        readonly Dictionary<string, string> visible = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name -> guild
        readonly Dictionary<string, Row> fighters = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, SpellStat> spells = new Dictionary<string, SpellStat>(StringComparer.OrdinalIgnoreCase);
        readonly List<SpellCast> casts = new List<SpellCast>();
        double? firstCombat; double lastCombat;
        readonly HashSet<string> ids = new HashSet<string>();
        readonly FameState fame = new FameState(); readonly SilverState silver = new SilverState(); readonly MailBatch mail = new MailBatch();
        readonly ActivityState activities = new ActivityState(); readonly VisitState visits = new VisitState();
        long silverNo; public long Accepted, Rejected, Health; public string Ended;

        public Meter(StartLine start)
        {
            player = start.player; mode = start.mode; autoParty = start.auto_party;
            manual = (start.participants ?? new string[0]).Where(Valid).Distinct(StringComparer.OrdinalIgnoreCase).Take(49).ToArray();
        }
        static bool Valid(string name) { return !string.IsNullOrWhiteSpace(name) && name.Length <= 100 && !name.Any(char.IsControl); }
        static string Name(string name) { name = name == null ? null : name.Trim(); if (!Valid(name)) throw new FormatException("nom"); return name; }
        static decimal Amount(GameEvent e, string key, decimal max = Max) { var v = e.Number(key); if (v < 0 || v > max) throw new FormatException(key); return v; }
        static string Now() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
        bool Tracked(string name)
        {
            return name.Equals(player, StringComparison.OrdinalIgnoreCase) || manual.Contains(name, StringComparer.OrdinalIgnoreCase)
                || autoParty && party.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        public void Apply(GameEvent e)
        {
            try { if (Handle(e)) Accepted++; }
            catch (Exception) { Rejected++; if (e.Kind == "fame") fame.Invalid++; else if (e.Kind == "harvest" || e.Kind == "craft") activities.Invalid++; else if (e.Kind == "dungeon") visits.Invalid++; else if (e.Kind == "mail") mail.Invalid++; }
        }

        // True when the event changed the measure.
        bool Handle(GameEvent e)
        {
            string kind = e.Kind;
            if (e.Has("id") && new[] { "fame", "harvest", "craft", "loot", "dungeon" }.Contains(kind) && !ids.Add(kind + "|" + e.Text("id")))
            {
                if (kind == "fame") fame.Duplicates++; else if (kind == "harvest" || kind == "craft") activities.Duplicates++;
                return false;
            }
            switch (kind)
            {
                case "zone":
                {
                    var name = Name(e.Text("player"));
                    if (!name.Equals(player, StringComparison.OrdinalIgnoreCase))
                    {
                        Ended = selfKnown ? "Personnage changé : " + name + " a remplacé " + player + ". Lecture arrêtée ; dernière mesure conservée."
                            : "Personnage différent : " + name + " est en jeu, " + player + " attendu. Lecture arrêtée.";
                        return false;
                    }
                    selfKnown = true; visible[player] = e.Text("guild") ?? "";
                    if (e.Has("silver")) { var balance = e.Number("silver"); if (balance < 0 || balance > 1000000000000m) silver.Stale++; else Baseline(balance); }
                    return true;
                }
                case "player": visible[Name(e.Text("name"))] = e.Text("guild") ?? ""; return true;
                case "party":
                {
                    var members = e.List("members").Select(Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    if (members.Length > 50) throw new FormatException("groupe");
                    party = members; partyKnown = true; return true;
                }
                case "damage": case "heal": case "cast":
                {
                    var source = Name(e.Text("source")); var target = e.Has("target") ? Name(e.Text("target")) : null;
                    var spell = (int)e.Number("spell", -1); if (spell < -1 || spell > 65535 || e.Number("spell", -1) != spell) throw new FormatException("spell");
                    var amount = kind == "cast" ? 0 : Amount(e, "amount");
                    bool bySource = Tracked(source), onTarget = kind == "damage" && target != null && Tracked(target);
                    if (!bySource && !onTarget) return false;
                    if (!firstCombat.HasValue) firstCombat = e.Time; lastCombat = e.Time;
                    if (bySource)
                    {
                        var row = Fighter(source); var s = Stat(source, spell);
                        if (kind == "damage") { row.Damage += amount; s.Damage += amount; s.DamageHits++; s.MaxDamage = Math.Max(s.MaxDamage, amount); }
                        else if (kind == "heal") { row.Healing += amount; s.Healing += amount; s.HealingHits++; s.MaxHealing = Math.Max(s.MaxHealing, amount); }
                        else
                        {
                            s.Casts++; if (casts.Count >= 500) casts.RemoveAt(0);
                            casts.Add(new SpellCast { Name = row.Name, Spell = spell, Seconds = Math.Round((decimal)(e.Time - firstCombat.Value), 1) });
                        }
                    }
                    if (onTarget) { var row = Fighter(target); var s = Stat(target, spell); row.Taken += amount; s.Taken += amount; s.TakenHits++; s.MaxTaken = Math.Max(s.MaxTaken, amount); }
                    if (kind != "cast") Health++;
                    return true;
                }
                case "fame":
                {
                    var gain = new FameGain { Base = Amount(e, "base"), Premium = Amount(e, "premium"), Satchel = Amount(e, "satchel"), BonusUnconfirmed = e.Flag("unconfirmed"), At = Now() };
                    if (gain.Base + gain.Premium + gain.Satchel <= 0) throw new FormatException("fame");
                    gain.No = ++fame.Count; fame.Base += gain.Base; fame.Premium += gain.Premium; fame.Satchel += gain.Satchel;
                    if (gain.BonusUnconfirmed) fame.Unconfirmed++;
                    if (fame.Rows.Count >= 200) fame.Rows.RemoveAt(0); fame.Rows.Add(gain);
                    return true;
                }
                case "silver":
                {
                    var balance = e.Number("balance");
                    if (balance < 0 || balance > 1000000000000m) { silver.Stale++; return false; }
                    if (!silver.Known) { Baseline(balance); silver.Partial = true; return true; }
                    var change = balance - silver.Current; if (change == 0) return false;
                    silver.Current = balance; if (change > 0) silver.Incoming += change; else silver.Outgoing -= change;
                    silver.Changes++; Entry(change > 0 ? "Entrée" : "Sortie", change); return true;
                }
                case "loot":
                {
                    var p = new SilverPickup { Gross = Amount(e, "gross"), GuildTax = Amount(e, "guild_tax"), ClusterTax = Amount(e, "cluster_tax"), Premium = e.Flag("premium"), At = Now() };
                    p.No = ++silver.PickupCount; silver.LootGross += p.Gross; silver.LootGuildTax += p.GuildTax; silver.LootClusterTax += p.ClusterTax;
                    if (silver.Pickups.Count >= 1000) silver.Pickups.RemoveAt(0); silver.Pickups.Add(p);
                    return true;
                }
                case "mail": return Mail(e);
                case "harvest": case "craft": return Activity(e, kind);
                case "dungeon":
                    visits.Count++; if (visits.Rows.Count >= 200) visits.Rows.RemoveAt(0);
                    visits.Rows.Add(new VisitRow { No = visits.Count, At = Now(), Kind = "dungeon_visit" }); return true;
                default: throw new FormatException("kind");
            }
        }

        Row Fighter(string name) { Row row; if (!fighters.TryGetValue(name, out row)) { if (fighters.Count >= 50) throw new InvalidOperationException("rows"); fighters[name] = row = new Row { Name = name }; } return row; }
        SpellStat Stat(string name, int spell)
        {
            SpellStat s; var key = name + "|" + spell;
            if (!spells.TryGetValue(key, out s)) { if (spells.Count >= 10000) throw new InvalidOperationException("spells"); spells[key] = s = new SpellStat { Name = fighters[name].Name, Spell = spell }; }
            return s;
        }
        void Entry(string kind, decimal delta) { if (silver.Entries.Count >= 1000) silver.Entries.RemoveAt(0); silver.Entries.Add(new SilverEntry { No = ++silverNo, At = Now(), Kind = kind, Delta = delta, Balance = silver.Current }); }
        void Baseline(decimal balance)
        {
            if (!silver.Known) { silver.Known = true; silver.Initial = silver.Current = balance; Entry("Relevé initial", 0); return; }
            var gap = balance - silver.Current; silver.Current = balance;
            if (gap != 0) { silver.Gap += gap; silver.Reconciliations++; silver.Partial = true; Entry("Raccord", gap); }
        }
        bool Mail(GameEvent e)
        {
            var m = new MailTrade
            {
                Id = (long)e.Number("id"), Type = e.Text("type"), Item = e.Text("item"), Quantity = (int)Amount(e, "quantity"), OrderQuantity = (int)Amount(e, "order_quantity"),
                Amount = Amount(e, "amount", 1000000000000m), UnitPrice = e.Has("unit_price") ? Amount(e, "unit_price", 1000000000000m) : (decimal?)null,
                DistanceFee = e.Has("distance_fee") ? Amount(e, "distance_fee", 1000000000000m) : (decimal?)null,
                At = e.Has("at") ? DateTimeOffset.Parse(e.Text("at"), CultureInfo.InvariantCulture).UtcDateTime.ToString("o", CultureInfo.InvariantCulture) : Now()
            };
            bool expired = m.Type == MailTypes[2] || m.Type == MailTypes[3] || m.Type == MailTypes[4];
            if (m.Id <= 0 || !MailTypes.Contains(m.Type) || m.Item == null || !Regex.IsMatch(m.Item, @"\AT[1-8]_[A-Z0-9_]+(?:@[0-4])?\z") || m.OrderQuantity < 1
                || m.Quantity > m.OrderQuantity || !(expired || m.Quantity != 0 && m.Quantity == m.OrderQuantity)) throw new FormatException("mail");
            var old = mail.Rows.FindIndex(x => x.Id == m.Id);
            if (old < 0) { mail.Headers = Math.Min(2000, mail.Headers + 1); if (mail.Rows.Count >= 500) { mail.LimitReached = true; return false; } mail.Rows.Add(m); }
            else if (new JavaScriptSerializer().Serialize(mail.Rows[old]) == new JavaScriptSerializer().Serialize(m)) return false;
            else mail.Rows[old] = m;
            mail.Revision++; return true;
        }
        bool Activity(GameEvent e, string kind)
        {
            var row = new ActivityRow { Kind = kind, ItemIndex = (int)Amount(e, "item", 1000000), Base = (long)Amount(e, "base"), Bonus = (long)Amount(e, "bonus"), Premium = (long)Amount(e, "premium"), At = Now() };
            if (kind == "craft" && e.Has("fees")) row.StationFees = Amount(e, "fees");
            if (row.ItemIndex <= 0 || e.Number("item") != row.ItemIndex || row.Base + row.Bonus + row.Premium <= 0 || row.Base + row.Bonus + row.Premium > Max) throw new FormatException(kind);
            var total = activities.Totals.FirstOrDefault(x => x.Kind == kind && x.ItemIndex == row.ItemIndex);
            if (total == null) { if (activities.Totals.Count >= 500) throw new InvalidOperationException("totals"); activities.Totals.Add(total = new ActivityTotal { Kind = kind, ItemIndex = row.ItemIndex }); }
            total.Base += row.Base; total.Bonus += row.Bonus; total.Premium += row.Premium; total.Actions++;
            if (row.StationFees.HasValue) total.StationFees += row.StationFees.Value; else if (kind == "craft") total.UnknownFees++;
            row.No = ++activities.Count; if (activities.Rows.Count >= 200) activities.Rows.RemoveAt(0); activities.Rows.Add(row);
            return true;
        }

        public Snapshot Snapshot(EventFeed feed)
        {
            decimal elapsed = Math.Min(604800m, Math.Round((decimal)feed.Seconds, 1));
            var s = new Snapshot
            {
                player = player, auto_party = autoParty, party_known = partyKnown, self_known = selfKnown, interfaces = feed.Present ? 1 : 0,
                packets = feed.Lines, accepted = Accepted, invalid = feed.Invalid + Rejected, health_packets = Health,
                active_party = party, manual_players = manual, visible_players = visible.Keys.Where(n => selfKnown || !n.Equals(player, StringComparison.OrdinalIgnoreCase)).Take(50).ToArray(),
                message = Ended ?? (!feed.Present ? "Fichier d’événements introuvable (" + feed.Name + ") : lecteur de substitution en attente."
                    : !selfKnown ? "En attente de ton personnage : change une fois de zone." : "Lecteur de substitution · événements lus dans " + feed.Name + ".")
            };
            if (mode == "combat")
            {
                s.seconds = firstCombat.HasValue ? Math.Min(604800m, Math.Round((decimal)(lastCombat - firstCombat.Value), 1)) : 0;
                var per = Math.Max(1m, s.seconds);
                s.rows = fighters.Values.OrderByDescending(r => r.Damage).ThenBy(r => r.Name).Select(r => new Row
                {
                    Name = r.Name, Guild = visible.ContainsKey(r.Name) ? visible[r.Name] : "", Damage = r.Damage, Healing = r.Healing, Taken = r.Taken,
                    Dps = Math.Round(r.Damage / per, 1), Hps = Math.Round(r.Healing / per, 1)
                }).ToArray();
                s.spells = spells.Values.ToArray(); s.casts = casts.ToArray();
            }
            else s.seconds = elapsed;
            if (mode == "fame") { fame.Identified = selfKnown; fame.Seconds = elapsed; s.fame = fame; }
            if (mode == "silver") { silver.Seconds = elapsed; s.silver = silver; s.mail = mail; }
            if (mode == "activities") { activities.Identified = visits.Identified = selfKnown; activities.Seconds = elapsed; s.activities = activities; s.visits = visits; }
            return s;
        }
    }

    public static class CombatReader
    {
        public static int Main()
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var json = new JavaScriptSerializer { MaxJsonLength = 8000000 };
            StartLine start;
            try { start = json.Deserialize<StartLine>(input.ReadLine() ?? ""); } catch (Exception) { start = null; }
            if (start == null || string.IsNullOrEmpty(start.token)) { Console.Error.WriteLine("Première ligne attendue : {token, player, participants, mode, auto_party}."); return 2; }
            long sequence = 0;
            Action<object> send = data => output.WriteLine(json.Serialize(new Dictionary<string, object> { { "token", start.token }, { "sequence", ++sequence }, { "data", data } }));
            try
            {
                var path = Environment.GetEnvironmentVariable("ZALVIVAN_GAME_EVENTS");
                if (string.IsNullOrWhiteSpace(path)) { send(new { type = "error", message = "Lecteur de substitution : la variable ZALVIVAN_GAME_EVENTS (fichier d’événements du jeu) n’est pas définie." }); return 1; }
                if (string.IsNullOrWhiteSpace(start.player) || start.player.Length > 100 || start.player.Any(char.IsControl)) { send(new { type = "error", message = "Nom du personnage invalide." }); return 1; }
                if (!new[] { "combat", "fame", "silver", "activities" }.Contains(start.mode)) { send(new { type = "error", message = "Mode de lecture inconnu : " + start.mode }); return 1; }
                var stop = new ManualResetEvent(false);
                new Thread(() => { try { string line; while ((line = input.ReadLine()) != null && line.Trim() != "stop") { } } catch (Exception) { } stop.Set(); }) { IsBackground = true }.Start();
                var feed = new EventFeed(Path.GetFullPath(path)); var meter = new Meter(start);
                for (bool stopping = false; ; stopping = stop.WaitOne(1000))
                {
                    foreach (var e in feed.Due()) { meter.Apply(e); if (meter.Ended != null) break; }
                    send(meter.Snapshot(feed));
                    if (meter.Ended != null) return 0;
                    if (stopping) { send(new { type = "stopped" }); return 0; }
                }
            }
            catch (IOException) { return 1; }
            catch (Exception error) { try { send(new { type = "error", message = "Lecteur de substitution : " + error.Message }); } catch (Exception) { } return 1; }
        }
    }
}
