/*
 * Runs a console self-test of the dashboard and chest-summary rules by building small in-memory
 * guild chests, price books, fame sessions, a journal and a live-combat snapshot, then comparing
 * each result from ChestSummary, ChestPrices, DashboardRules and JournalRules with hand-computed
 * values. Each passing check prints a line and increments a shared counter, and the first failure
 * throws and stops Run. The steps depend on their order: several objects are mutated between
 * checks, so later expectations rely on the state left by earlier ones.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DorriRel;
using ZalviVan;
using ValleTia;
using TeldaRen;

namespace ZalviVan {
    public static class DashboardChecks {
        /// <summary>
        /// Number of passed checks, printed at the end of Run; it is static, so a second call to
        /// Run keeps counting from the previous total.
        /// </summary>
        static int n;
        static void Check(bool ok, string text) {
            if (!ok) throw new Exception(text);
            n++;
            Console.WriteLine("OK : " + text);
        }
        /// <summary>
        /// Passes only when the action throws ArgumentException; any other exception type is not
        /// caught and escapes from Run, and an action that returns normally fails through Check.
        /// </summary>
        static void Reject(Action action, string text) {
            var rejected = false;
            try { action(); } catch (ArgumentException) { rejected = true; }
            Check(rejected, text);
        }
        public static void Run() {
            var now = DateTime.UtcNow;
            // Round-trip ISO text of now, shared by every entry, so all test data carries the same
            // instant as the reference time.
            var stamp = now.ToString("o");
            var first = new GuildChest { Guild = "Exemple", DiscordGuildId = "101", Name = "Coffre" };
            var second = new GuildChest { Guild = first.Guild, DiscordGuildId = "101", Name = "Coffre" };
            first.Entries.Add(new ChestEntry { Player = "Alice", Item = "Bois", Quality = 1, At = stamp, Quantity = 5 });
            first.Entries.Add(new ChestEntry { Player = "ALICE", Item = "Bois", Quality = 1, At = stamp, Quantity = -2 });
            first.Entries.Add(new ChestEntry { Player = "Bob", Item = "Sac", Quality = 1, At = stamp, Quantity = -1 });
            second.Entries.Add(new ChestEntry { Player = "Alice", Item = "Sac", Quality = 1, At = stamp, Quantity = 4 });
            // Worked numbers: Alice has Bois 5 and -2 at 10 each (30) plus Sac 4 at 20 (80), so
            // Net 7 and NetValue 110 when "ALICE" counts as the same player; the total is 5-2-1+4
            // = 6 and 50-20-20+80 = 90.
            var sum = ChestSummary.Calculate(new[] { first, second }, (c, e) => e.Item == "Bois" ? 10m : 20m, null);
            Check(sum.Rows.Count == 3 && sum.Players.Count == 2 && sum.Chests.Count == 2, "Une ligne par joueur/coffre, noms de coffre identiques conservés séparément");
            var alice = sum.Players.Single(x => x.Player == "Alice");
            Check(alice.Net == 7 && alice.NetValue == 110m && sum.Total.Net == 6 && sum.Total.NetValue == 90m, "Variations par joueur et globales en objets et silvers exactes");
            Check(sum.Chests.Sum(x => x.Net) == sum.Total.Net, "Totaux des coffres concordent avec le total général");
            // Sac now has no price, so only the two Bois entries are priced: (5-2)*10 gives
            // KnownNet 30, and NetValue is expected to stay null instead of being 30.
            sum = ChestSummary.Calculate(new[] { first, second }, (c, e) => e.Item == "Bois" ? 10m : (decimal?)null, null);
            Check(sum.Total.NetValue == null && sum.Total.KnownNet == 30 && sum.Total.Priced == 2, "Prix manquant laisse le net incomplet sans transformer l’inconnu en zéro");
            Reject(() => ChestSummary.Calculate(new[] { first, first }, null, null), "Coffre répété refusé plutôt que compté deux fois");
            second.Server = "asia";
            Reject(() => ChestSummary.Calculate(new[] { first, second }, null, null), "Aucune fusion implicite de deux serveurs");
            second.Server = "europe"; second.DiscordGuildId = "102";
            Reject(() => ChestSummary.Calculate(new[] { first, second }, null, null), "Aucune fusion de deux guildes Discord");
            second.DiscordGuildId = "101";
            // The lowercase filter "alice" is expected to match both "Alice" and "ALICE" across
            // both chests, giving 3 + 4 = 7.
            Check(ChestSummary.Calculate(new[] { first, second }, null, "alice").Total.Net == 7, "Filtre joueur appliqué aussi aux totaux de tous les coffres");
            var entry = new ChestEntry { Item = MailItems.Label("T4_BAG"), Enchantment = 1, Quality = 2 };
            Check(ChestPrices.Resolve(entry) == "T4_BAG@1", "Libellé français rapproché avec enchantement, qualité séparée");
            entry.Item = "Sac inconnu"; Check(ChestPrices.Resolve(entry) == null, "Objet ambigu ou inconnu n’est pas deviné");
            entry.Item = "T4_BAG@2"; Check(ChestPrices.Resolve(entry) == null, "Identifiant et enchantement contradictoires exclus");
            // Resets the entry to a plain label with enchantment 0 so that the stored price
            // variant matches the lookups that follow.
            entry.Item = MailItems.Label("T4_BAG"); entry.Enchantment = 0;
            var prices = new ChestPriceBook();
            ChestPrices.Put(prices, new ChestPrice { Variant = ChestPrices.Variant(entry), Region = "europe", Location = "Martlock", Quality = 2, Unit = 100, Source = "Manuel", Observed = stamp, Checked = stamp });
            // The same price is looked up through a different location identifier and through
            // another region; only the first is expected to return 100.
            Check(ChestPrices.Unit(prices, entry, "europe", "3008", now) == 100 && ChestPrices.Unit(prices, entry, "asia", "Martlock", now) == null, "Prix limité au marché et serveur choisis ; alias de ville cohérent");
            Check(ChestPrices.Unit(prices, entry, "europe", "Martlock", now.AddDays(2)) == null, "Estimation manuelle ancienne exclue");
            // Reuses the same stored price with its source switched, which narrows the accepted
            // age from days to under two hours.
            prices.Prices[0].Source = "AODP"; Check(ChestPrices.Unit(prices, entry, "europe", "Martlock", now.AddHours(2)) == null, "Prix AODP de plus d’une heure exclu");

            // Worked numbers: the state records 201 gains, but only 200 rows (numbered 2 to 201,
            // each worth 1) are added, so the gain numbered 1 exists only in the cumulative count.
            var fame = new FameSession { Id = Guid.NewGuid().ToString("N"), Player = "Alice", Server = "Europe", Started = now.AddDays(-2).ToString("o"), Updated = stamp, State = new FameState { Base = 201, Count = 201 } };
            for (var i = 0; i < 200; i++) fame.State.Rows.Add(new FameGain { No = i + 2, At = now.AddMinutes(-10).ToString("o"), Base = 1 });
            var book = new JournalBook();
            var summary = DashboardRules.Calculate(new[] { fame }, new ActivitySession[0], book, "Alice", "Europe", 0, now);
            Check(summary.Fame == 200 && summary.Partial, "Période coupant un ancien journal tronqué signalée partielle");
            Check(DashboardRules.Calculate(new[] { fame }, new ActivitySession[0], book, "Alice", "Europe", 4, now).Fame == 201, "Historique à vie utilise le cumul complet sans perdre le gain ancien");
            Check(DashboardRules.Calculate(new[] { fame }, new ActivitySession[0], book, "Alice", "Asia", 4, now).Fame == 0, "Dashboard sépare le même personnage sur deux serveurs");
            fame.Pvp.Add(new FamePvpKill { EventId = 42, At = stamp, Victim = "Exemple", Fame = 1000 });
            var duplicatePvp = new FameSession { Id = Guid.NewGuid().ToString("N"), Player = "Alice", Server = "Europe", Started = now.AddMinutes(-1).ToString("o"), Updated = stamp, State = new FameState(), Pvp = new List<FamePvpKill> { new FamePvpKill { EventId = 42, At = stamp, Victim = "Exemple", Fame = 1000 } } };
            // Both sessions carry the kill with EventId 42, and the expected 1000 rather than 2000
            // means the event id removes the duplicate.
            Check(DashboardRules.Calculate(new[] { fame, duplicatePvp }, new ActivitySession[0], book, "Alice", "Europe", 0, now).PvpFame == 1000, "Renommée PvP séparée et élimination répétée non additionnée deux fois");

            var visits = new VisitState { Identified = true, Count = 1, Rows = new List<VisitRow> { new VisitRow { No = 1, At = stamp, Kind = "dungeon_visit" } } };
            // The same visit state is ingested twice on purpose so that the check can assert there
            // is no duplicate.
            JournalRules.Ingest(book, visits, "session", "Alice", "Europe"); JournalRules.Ingest(book, visits, "session", "Alice", "Europe");
            Check(book.Entries.Count == 1, "Entrée automatique jamais ajoutée deux fois au journal");
            book.Entries.Add(new JournalEntry { Id = "manuel", At = stamp, Player = "Alice", Server = "Europe", Kind = "chest_open", Source = "Manuel", Quantity = 2 });
            // Validation runs after the manual entry is added by hand and before the summary is
            // read.
            JournalRules.Validate(book);
            summary = DashboardRules.Calculate(new FameSession[0], new ActivitySession[0], book, "Alice", "Europe", 0, now);
            Check(summary.Visits == 1 && summary.Completed == 0 && summary.Chests == 2, "Entrée de donjon distincte d’une fin et coffre déclaré identifié comme manuel");
            // Index 1 is the manual chest entry, because the ingested visit occupies index 0.
            book.Entries[1].Excluded = true;
            Check(DashboardRules.Calculate(new FameSession[0], new ActivitySession[0], book, "Alice", "Europe", 0, now).Chests == 0, "Exclusion corrige un compteur sans effacer sa trace");
            var live = new LiveCombatSnapshot {
                player = "Alice", auto_party = true, active_party = new[] { "Bob" }, seconds = 10m,
                rows = new[] { new LiveCombatRow { Name = "Alice", Damage = 100, Dps = 10 }, new LiveCombatRow { Name = "Bob", Damage = 200, Dps = 20 }, new LiveCombatRow { Name = "Parti", Damage = 900, Dps = 90 } }
            };
            // Bob (20) beats Alice (10); the check expects "Parti", whose damage is far higher, to
            // be ignored because it is not in active_party.
            Check(DashboardRules.Leader(live).Name == "Bob", "Premier DPS choisi parmi les membres encore suivis");
            // With zero seconds of measured combat, the same rows are expected to produce no
            // leader.
            live.seconds = 0;
            Check(DashboardRules.Leader(live) == null, "Aucun DPS annoncé avant une durée mesurée");
            Console.WriteLine(n + " contrôles dashboard et bilan global réussis.");
        }
    }
    /// <summary>
    /// Container for the counters and flags that the checks above read; Journal starts as an empty
    /// list, so code can add to it without a null check.
    /// </summary>
    public class DashboardSummary {
        public decimal Fame;
        public decimal PvpFame;
        public int PvpKills;
        public long Harvest;
        public long Crafts;
        public long Visits, Completed, Chests;
        public bool Partial;
        public List<JournalEntry> Journal = new List<JournalEntry>();
    }
}
