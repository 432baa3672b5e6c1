/*
 * Checks that saved combat statistics survive storage. A live snapshot is captured into a report,
 * round-tripped through JSON and restored. Altered copies must then fail validation, and a report
 * without memory must still restore from its totals. View choices must round-trip, and
 * out-of-range ones must fail. Atomic writes are exercised in a throwaway temporary folder. Check
 * and Reject share the static count, which Run resets first and prints at the end, so a failure
 * stops the run before any total is printed.
 */
using System;
using System.IO;
using System.Linq;

namespace ZalviVan
{
    // Vérifications autonomes de la conservation des statistiques, exécutées sans
    // interface et sans toucher les vraies données de l'utilisateur.
    public static class StatisticsMemoryChecks
    {
        /// <summary>
        /// Reset at the start of Run; Check adds one for each passed title.
        /// </summary>
        static int count;

        static void Check(bool ok, string title)
        {
            if (!ok) throw new Exception(title);
            count++;
            Console.WriteLine("OK : " + title);
        }

        static void Reject(Action action, string title)
        {
            bool rejected = false;
            // Any exception marks the action as rejected, whatever its cause.
            try { action(); } catch { rejected = true; }
            Check(rejected, title);
        }

        public static void Run()
        {
            count = 0;

            // Mesure en cours : valeurs décimales et contextes multiples,
            // conservées sans perte de précision.
            LiveCombatSnapshot live = new LiveCombatSnapshot
            {
                type = "snapshot",
                player = "Alice",
                seconds = 10m,
                accepted = 4,
                rows = new[]
                {
                    new LiveCombatRow { Name = "Alice", Damage = 100.25m, Healing = 10.5m, Dps = 10.025m, Hps = 1.05m },
                    new LiveCombatRow { Name = "Bob", Damage = 50, Dps = 5 }
                },
                spells = new[]
                {
                    new SpellStat { Name = "Alice", Spell = 3407, Casts = 2, Damage = 100.25m, DamageHits = 1, MaxDamage = 100.25m }
                },
                casts = new[]
                {
                    new SpellCast { Name = "Alice", Spell = 3407, Seconds = 0m }
                },
                self_known = true,
                active_party = new[] { "Alice", "Bob" },
                visible_players = new[] { "Bob" },
                auto_party = true,
                party_known = true
            };

            // Rows keep only whole totals, rounded half away from zero: damage 100.25 becomes 100
            // and healing 10.5 becomes 11. Memory holds the exact decimals that the later checks
            // compare.
            ImportedReport report = new ImportedReport
            {
                Id = Guid.NewGuid().ToString(), Character = "Alice", Server = "Europe",
                Generated = DateTime.UtcNow.ToString("o"), MeasuredSeconds = 10m,
                Memory = CombatMemory.Capture(live),
                Rows = live.rows.Select(r => new StatRow
                {
                    Player = r.Name,
                    Damage = (long)Math.Round(r.Damage, 0, MidpointRounding.AwayFromZero),
                    Healing = (long)Math.Round(r.Healing, 0, MidpointRounding.AwayFromZero),
                    Taken = (long)r.Taken,
                    Dps = r.Dps,
                    Hps = r.Hps
                }).ToList(),
                Spells = live.spells.ToList(),
                Casts = live.casts.ToList()
            };
            Data data = new Data();
            data.Reports.Add(report);
            Model.Validate(data);

            // The restored values are checked after a full serialise and ReadData round trip, not
            // on the in-memory object.
            Data round = Model.ReadData(Model.Json().Serialize(data));
            LiveCombatSnapshot restored = CombatMemory.Restore(round.Reports[0]);
            Check(restored.rows[0].Damage == 100.25m && restored.rows[0].Healing == 10.5m && restored.rows[0].Dps == 10.025m, "Dégâts, soins et DPS décimaux conservés après sérialisation et relecture");
            Check(restored.spells.Length == 1 && restored.spells[0].Casts == 2 && restored.casts.Length == 1, "Détail et chronologie des sorts conservés");
            Check(restored.active_party.SequenceEqual(new[] { "Alice", "Bob" }) && restored.visible_players.Single() == "Bob" && restored.party_known, "Membres suivis et état du groupe conservés");

            // Copie indépendante : modifier la mesure en cours après capture ne change pas l'historique.
            live.rows[0].Damage = 999;
            // This passes only if Capture did not keep references to the live rows changed just
            // above.
            Check(report.Memory.Rows[0].Damage == 100.25m, "Copie sauvegardée indépendante de la mesure en mémoire");

            // Mémoire incohérente rejetée à la validation.
            round.Reports[0].Memory.Rows[0].Damage = 500;
            // The memory row now disagrees with the stored row total of 100, and validation is
            // expected to refuse it.
            Reject(() => Model.Validate(round), "Mémoire discordante rejetée sans remplacer le rapport");
            // Reread from the unchanged data, since the previous case altered round.
            round = Model.ReadData(Model.Json().Serialize(data));
            round.Reports[0].Memory.ActiveParty = null;
            Reject(() => Model.Validate(round), "Mémoire de groupe malformée refusée");

            // Ancien rapport sans mémoire : reconstruit depuis les totaux enregistrés.
            report.Memory = null;
            LiveCombatSnapshot fromLegacy = CombatMemory.Restore(report);
            // With Memory cleared, the values come from the rounded rows (100 and 11) and the
            // spells come from the report's own Spells list.
            Check(fromLegacy.rows[0].Damage == 100 && fromLegacy.rows[0].Healing == 11 && fromLegacy.spells.Length == 1, "Anciens rapports sans métadonnées toujours consultables");
            Check(fromLegacy.active_party.Length == 0 && !fromLegacy.party_known, "Aucune appartenance au groupe inventée pour un ancien rapport");

            // Périodes du tableau de bord mémorisées et refus d'une valeur hors limites.
            StatsViewMemory view = new StatsViewMemory
            {
                Page = 2, Combat = report.Id, DetailsTab = 4, DashboardPeriod = 4, SilverPeriod = 1
            };
            // Page 2, DetailsTab 4, DashboardPeriod 4 and SilverPeriod 1 are expected to pass. The
            // cases below expect SilverTab 5, SilverPeriod 8 and Page 16 to be refused.
            StatsViewMemory.Validate(view);
            StatsViewMemory copy = Model.Json().Deserialize<StatsViewMemory>(Model.Json().Serialize(view));
            Check(copy.Combat == report.Id && copy.DetailsTab == 4 && copy.SilverPeriod == 1, "Sélection de mesure et de périodes conservée");

            // Onglet économique : valeur dans la plage, conservée par sérialisation.
            StatsViewMemory journalView = new StatsViewMemory { SilverTab = 4 };
            StatsViewMemory.Validate(journalView);
            Check(Model.Json().Deserialize<StatsViewMemory>(Model.Json().Serialize(journalView)).SilverTab == 4, "Nouvel onglet économique mémorisé sans changer les anciens choix");
            journalView.SilverTab = 5;
            Reject(() => StatsViewMemory.Validate(journalView), "Onglet économique hors limite refusé");
            copy.SilverPeriod = 8;
            Reject(() => StatsViewMemory.Validate(copy), "Période de statistiques invalide refusée");
            copy = new StatsViewMemory { Page = 16 };
            Reject(() => StatsViewMemory.Validate(copy), "Seuls les écrans de statistiques sont mémorisés");

            // Copie précédente vérifiable et fichier temporaire abandonné.
            string folder = Path.Combine(Path.GetTempPath(), "solnera-persistence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The folder is deleted recursively even when a check throws.
            try
            {
                string path = Path.Combine(folder, "data.json");
                Model.AtomicWrite(path, Model.Json().Serialize(data));
                // A second write gives the check below a previous copy to read at the .bak path.
                Model.AtomicWrite(path, Model.Json().Serialize(data));
                // Leaves a stray temporary file, as an interrupted write would, to check that
                // reopening still loads the data file.
                File.WriteAllText(path + ".tmp", "interrompu");
                Check(new Store(path).Data.Reports.Count == 1, "Fichier temporaire interrompu ignoré à la réouverture");
                Check(Model.ReadData(File.ReadAllText(path + ".bak")).Reports.Count == 1, "Copie précédente complète et vérifiable conservée");
            }
            finally { Directory.Delete(folder, true); }

            Console.WriteLine(count + " contrôles de conservation des statistiques réussis.");
        }
    }
}
