/*
 * Self-checks for the per-spell detail stored in reports. One report is built with a player row, a
 * spell stat and a cast; it must validate and survive a JSON round trip. The same report is then
 * broken one step at a time, each step first undoing the previous break, to confirm that
 * `Model.Validate` throws. Because the steps depend on each other, their order matters. Catalogue
 * labels, per-hit statistics and the reading of JSON without spell fields are also checked, and
 * the count of passed checks is printed at the end.
 */
using System;
using System.Linq;

namespace ZalviVan
{
    public static class SpellChecks
    {
        /// <summary>
        /// Passed-check counter. It is static, so calling `Run` more than once keeps adding to it.
        /// </summary>
        private static int count;
        private static void Check(bool v, string name) { if (!v) throw new Exception(name); count++; Console.WriteLine("OK : " + name); }
        private static void Reject(Action a, string name)
        {
            bool b = false;
            try { a(); }
            catch { b = true; }
            Check(b, name);
        }

        public static void Run()
        {
            var report = new ImportedReport
            {
                Id = Guid.NewGuid().ToString(), Generated = DateTime.UtcNow.ToString("o"),
                Rows = new System.Collections.Generic.List<StatRow> { new StatRow { Player = "Alice", Damage = 100 } },
                Spells = new System.Collections.Generic.List<SpellStat> { new SpellStat { Name = "Alice", Spell = 3407, Casts = 1, Damage = 100, DamageHits = 2, MaxDamage = 70 } },
                Casts = new System.Collections.Generic.List<SpellCast> { new SpellCast { Name = "Alice", Spell = 3407, Seconds = 1 } },
                MeasuredSeconds = 2
            };
            var data = new Data(); data.Reports.Add(report);
            Model.Validate(data);
            // This line is reached only if `Validate` did not throw.
            Check(true, "Rapport avec détail des sorts accepté");
            var text = Model.Json().Serialize(data);
            var back = Model.ReadData(text);
            Check(back.Reports[0].Spells[0].MaxDamage == 70 && back.Reports[0].Casts[0].Spell == 3407, "Sorts et journal conservés dans la sauvegarde");
            // "Bob" has no entry in `Rows`, so this spell belongs to no player of the report.
            report.Spells[0].Name = "Bob"; Reject(() => Model.Validate(data), "Sort attribué hors du rapport refusé");
            // The same object is added a second time, giving two entries with the same player and
            // spell.
            report.Spells[0].Name = "Alice"; report.Spells.Add(report.Spells[0]); Reject(() => Model.Validate(data), "Doublon de sort par joueur refusé");
            // Removes the duplicate, then leaves damage 100 with zero hits.
            report.Spells.RemoveAt(1); report.Spells[0].DamageHits = 0; Reject(() => Model.Validate(data), "Dégâts sans impact refusés");
            // A maximum of 101 exceeds the 100 total.
            report.Spells[0].DamageHits = 2; report.Spells[0].MaxDamage = 101; Reject(() => Model.Validate(data), "Maximum supérieur au total refusé");
            // A cast at 0 s follows one at 1 s.
            report.Spells[0].MaxDamage = 70; report.Casts.Add(new SpellCast { Name = "Alice", Spell = 3407, Seconds = 0 }); Reject(() => Model.Validate(data), "Chronologie inversée refusée");
            // `RemoveAt(1)` undoes the out-of-order cast. The list is then replaced by 501 casts
            // in ascending order, so only their count breaks the rule. `data` stays invalid after
            // this step.
            report.Casts.RemoveAt(1); report.Casts = Enumerable.Range(0, 501).Select(x => new SpellCast { Name = "Alice", Spell = 1, Seconds = x }).ToList(); Reject(() => Model.Validate(data), "Journal supérieur à 500 refusé");
            Check(SpellCatalog.Label(3407) == "Châtiment", "Nom français du sort du test chargé");
            Check(SpellCatalog.Label(65535) == "Sort non identifié", "Identifiant absent explicite");
            // For metric 0 the value is the 100 damage and the hits are the 2 damage hits, which
            // the table shows as an average of 50.
            Check(SpellStatistics.Value(back.Reports[0].Spells[0], 0) == 100 && SpellStatistics.Hits(back.Reports[0].Spells[0], 0) == 2, "Moyenne calculée sur les impacts");
            // JSON that holds only `Rows` must still yield empty `Spells` and `Casts` lists, not
            // null ones.
            var legacy = Model.Json().Deserialize<ImportedReport>("{\"Rows\":[]}");
            Check(legacy.Spells.Count == 0 && legacy.Casts.Count == 0, "Anciens rapports relus sans inventer de détail");
            Console.WriteLine(count + " contrôles des sorts réussis.");
        }
    }
}
