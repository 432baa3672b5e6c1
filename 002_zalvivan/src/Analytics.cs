/*
 * Computes per-player combat statistics, and checks and imports stored statistics data. Players
 * folds manual Combat entries into one StatRow per player. ParseReport reads a JSON report into an
 * ImportedReport through the small Object, Array, Text, Number and Whole readers, each of which
 * throws on a missing or malformed field. ParseReport ends by running Validate on the report
 * alone, so an imported report meets the same limits as stored reports. Value picks one metric
 * from a row, and Share turns a value into a percentage of a total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalviVan
{
    public static class Analytics
    {
        /// <summary>
        /// Rows are grouped by trimmed name, ignoring case, so " Test " and "test" become one row
        /// named after the group's first entry. DPS and HPS divide the group's totals by its total
        /// seconds, which weights each entry by its length. For example, 1000 damage over 10 s plus
        /// 9000 over 30 s gives 10000 / 40 = 250, not the average of 100 and 300. Each group needs
        /// a non-zero Seconds total, since decimal division by zero throws.
        /// </summary>
        public static List<StatRow> Players(IEnumerable<Combat> combats)
        {
            return combats.GroupBy(x => x.Player.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new StatRow {
                    Player = g.First().Player.Trim(),
                    Damage = g.Sum(x => x.Damage),
                    Healing = g.Sum(x => x.Healing),
                    Taken = g.Sum(x => x.Taken),
                    Dps = (decimal)g.Sum(x => x.Damage) / g.Sum(x => x.Seconds),
                    Hps = (decimal)g.Sum(x => x.Healing) / g.Sum(x => x.Seconds),
                    Loot = g.Sum(x => x.Loot)
                }).ToList();
        }
        /// <summary>
        /// Metric 1 selects Healing, 2 selects Taken and 3 selects Loot; any other value, including
        /// 0 or an out-of-range number, falls back to Damage.
        /// </summary>
        public static decimal Value(StatRow row, int metric)
        {
            return metric == 2 ? row.Taken : metric == 1 ? row.Healing : metric == 3 ? row.Loot : row.Damage;
        }
        /// <summary>
        /// Returns a percentage, so 50 of 200 gives 25; a zero or negative total yields 0 instead
        /// of dividing.
        /// </summary>
        public static decimal Share(decimal value, decimal total) { return total <= 0 ? 0 : 100 * value / total; }
        public static void Validate(Data d)
        {
            if (d.Gathering == null || d.Reports == null || d.Gathering.Count > 100000 || d.Reports.Count > 1000)
                throw new Exception("Données statistiques invalides.");
            HashSet<string> sessions = new HashSet<string>(d.Sessions.Select(x => x.Id));
            HashSet<string> ids = new HashSet<string>();
            foreach (GatherEntry e in d.Gathering)
            {
                // Each harvest entry needs a known session, a non-blank id unique among entries, a
                // resource, a quantity from 1 to 10^9 and a unit value from 0 to 10^9.
                if (e == null || !sessions.Contains(e.Session) || string.IsNullOrWhiteSpace(e.Id) || !ids.Add(e.Id) || string.IsNullOrWhiteSpace(e.Resource) || e.Quantity < 1 || e.Quantity > 1000000000 || e.UnitValue < 0 || e.UnitValue > 1000000000) throw new Exception("Relevé de récolte invalide.");
            }
            ids.Clear();
            foreach (ImportedReport r in d.Reports)
            {
                Guid guid; DateTime when;
                // Ids are compared in normalised GUID form, so two spellings of the same GUID
                // count as duplicates. Generated must parse as a date, but the parsed value is not
                // kept.
                if (r == null || !Guid.TryParse(r.Id, out guid) || !ids.Add(guid.ToString()) || !DateTime.TryParse(r.Generated, null, DateTimeStyles.RoundtripKind, out when) || r.Rows == null || r.Rows.Count > 2000 || r.Sales < 0 || r.Purchases < 0 || r.Taxes < 0 || r.Sales > 1000000000000m || r.Purchases > 1000000000000m || r.Taxes > 1000000000000m) throw new Exception("Rapport importé invalide.");
                // Player names must be unique within one report, compared after trimming and
                // ignoring case. Dps and Hps may be null, as they are for loot-only rows.
                HashSet<string> players = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (StatRow b in r.Rows)
                {
                    if (b == null || string.IsNullOrWhiteSpace(b.Player) || !players.Add(b.Player.Trim()) || b.Damage < 0 || b.Damage > 1000000000000 ||
                        b.Healing < 0 || b.Healing > 1000000000000 || b.Taken < 0 || b.Taken > 1000000000000 ||
                        b.Loot < 0 || b.Loot > 1000000000000m || (b.Dps != null && (b.Dps < 0 || b.Dps > 1000000000000m)) ||
                        (b.Hps != null && (b.Hps < 0 || b.Hps > 1000000000000m))) throw new Exception("Ligne de statistiques invalide.");
                }
                if (r.MeasuredSeconds < 0 || r.MeasuredSeconds > 604800) throw new Exception("Durée du rapport invalide.");
                // Passes the report's player names, with its spells and casts, to
                // SpellStatistics.Validate, then passes the whole report to CombatMemory.Validate.
                SpellStatistics.Validate(r.Rows.Select(x => x.Player), r.Spells, r.Casts);
                CombatMemory.Validate(r);
            }
        }
        public static ImportedReport ParseReport(string json)
        {
            Dictionary<string, object> root = Model.Json().DeserializeObject(json) as Dictionary<string, object>;
            // The root must be a JSON object whose schema field equals the one accepted tag; any
            // other value is refused here.
            if (root == null || Text(root, "schema") != "solnera.session.v1") throw new Exception("Format attendu : rapport SOLNERA solnera.session.v1 du prototype. Une sauvegarde se restaure dans Sauvegardes et aide.");
            Guid id; string reportId = Text(root, "reportId");
            if (!Guid.TryParse(reportId, out id)) throw new Exception("Identifiant du rapport invalide.");
            ImportedReport report = new ImportedReport { Id = id.ToString(), Character = Text(root, "character"),
                Server = Text(root, "server"), Generated = Text(root, "generatedAtUtc"), CombatScope = Text(root, "combatScope"),
                LootScope = Text(root, "lootScope"), TradeScope = Text(root, "tradeScope") };
            object[] combat = Array(root, "combat"), loot = Array(root, "loot");
            if (combat.Length > 2000 || loot.Length > 2000) throw new Exception("Trop de joueurs dans ce rapport.");
            Dictionary<string, StatRow> rows = new Dictionary<string, StatRow>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in combat)
            {
                // A player name that is blank after trimming is not stopped here; Validate refuses
                // it at the end.
                Dictionary<string, object> d = Object(item); string name = Text(d, "player").Trim();
                if (rows.ContainsKey(name)) throw new Exception("Joueur répété dans le compteur de combat.");
                // Damage, healing and damage taken must be whole numbers, while dps and hps may
                // carry fractions. All five keys are required in every combat entry.
                rows.Add(name, new StatRow { Player = name, Damage = Whole(d, "damage"),
                    Healing = Whole(d, "healing"), Taken = Whole(d, "damageTaken"), Dps = Number(d, "dps"), Hps = Number(d, "hps") });
            }
            HashSet<string> lootPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in loot)
            {
                Dictionary<string, object> d = Object(item); string name = Text(d, "player").Trim();
                if (!lootPlayers.Add(name)) throw new Exception("Joueur répété dans le journal de loot.");
                StatRow row;
                // A loot player with no combat entry gets a row of its own whose Dps and Hps stay
                // null, so no rate is invented; its Damage and other totals stay at 0.
                if (!rows.TryGetValue(name, out row)) { row = new StatRow { Player = name }; rows.Add(name, row); }
                row.Loot = Number(d, "estimatedMarketValue");
            }
            report.Rows = rows.Values.ToList();
            object tradeValue; if (!root.TryGetValue("trades", out tradeValue)) throw new Exception("Résumé commercial manquant.");
            Dictionary<string, object> trade = Object(tradeValue);
            report.Sales = Number(trade, "salesSilver"); report.Purchases = Number(trade, "purchasesSilver"); report.Taxes = Number(trade, "taxesSilver");
            // Wrapping the report in a fresh Data applies the stored-report limits before the
            // caller sees the result.
            Validate(new Data { Reports = { report } });
            return report;
        }
        static Dictionary<string, object> Object(object obj) { Dictionary<string, object> d = obj as Dictionary<string, object>; if (d == null) throw new Exception("Objet de rapport invalide."); return d; }
        static object[] Array(Dictionary<string, object> d, string key) { object value; if (!d.TryGetValue(key, out value) || !(value is object[])) throw new Exception("Liste manquante : " + key); return (object[])value; }
        static string Text(Dictionary<string, object> d, string key) { object value; if (!d.TryGetValue(key, out value) || !(value is string) || ((string)value).Length > 2000) throw new Exception("Texte manquant ou invalide : " + key); return (string)value; }
        /// <summary>
        /// Booleans and strings are refused even when they look numeric, so a quoted "250" fails.
        /// Other values are read as invariant-culture text and must lie between 0 and 10^12
        /// inclusive.
        /// </summary>
        static decimal Number(Dictionary<string, object> d, string key) { object value; decimal n; if (!d.TryGetValue(key, out value) || value == null || value is bool || value is string || !decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) || n < 0 || n > 1000000000000m) throw new Exception("Valeur numérique invalide : " + key); return n; }
        /// <summary>
        /// Accepts only values with no fractional part: 4000 or 4000.0 become 4000, while 4000.5
        /// throws.
        /// </summary>
        static long Whole(Dictionary<string, object> d, string key) { decimal n = Number(d, key); if (n != decimal.Truncate(n)) throw new Exception("Entier attendu : " + key); return (long)n; }
    }
}
