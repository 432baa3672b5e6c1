/*
 * Self-check routine that drives the production, profit, device-sync, session-archive and backup
 * rules through fixed scenarios and stops at the first expectation that does not hold. Check
 * throws with the scenario name on failure and otherwise counts and prints it. Reject passes only
 * when its action throws. The production book, and its JSON in bookJson, is built in the first
 * block and reused in the backup block. Archive steps run in a fresh temporary folder that the
 * finally block deletes even when a check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalviVan
{
    public static class ProductivityChecks
    {
        /// <summary>
        /// Number of passed checks, printed at the end of Run.
        /// </summary>
        static int count;
        /// <summary>
        /// Throws at the first failed check, so later checks never run against a broken state.
        /// </summary>
        static void Check(bool ok, string name) { if (!ok) throw new Exception(name); count++; Console.WriteLine("OK : " + name); }
        /// <summary>
        /// Any exception counts as a rejection, so an unrelated failure inside the action also
        /// passes.
        /// </summary>
        static void Reject(Action a, string name) { bool ok = false; try { a(); } catch { ok = true; } Check(ok, name); }
        /// <summary>
        /// Each call gets a fresh Guid Id: one T4_CLOTH material at 2 per batch, 10 bags wanted.
        /// </summary>
        static CraftPreparationPlan Plan()
        {
            return new CraftPreparationPlan {
                Id = Guid.NewGuid().ToString("N"), Name = "Sac", Item = "T4_BAG", Quantity = 10,
                Materials = new List<PreparationMaterial> { new PreparationMaterial { Item = "T4_CLOTH", PerBatch = 2 } } };
        }
        /// <summary>
        /// Normalizes the given instant to UTC round-trip text and uses it for Started, Updated and
        /// Ended, so the session is already ended and eligible for archiving.
        /// </summary>
        static PlaySession Session(string at)
        {
            var time = DateTimeOffset.Parse(at).ToUniversalTime(); at = time.ToString("o");
            return new PlaySession { Id = Guid.NewGuid().ToString("N"), Player = "Alice", Server = "Europe", Started = at, Updated = at, Ended = at };
        }
        public static void Run()
        {
            // Reset so that a second Run reports only its own checks.
            count = 0;
            // Migration and per-server reservations.
            var first = Plan(); first.Materials[0].Owned = 20;
            var second = Plan(); second.Materials[0].Owned = 20;
            var book = ProductionRules.Migrate(new[] { first, second });
            Check(book.LegacyStockNotice && book.Plans.All(p => p.Materials[0].Owned == 0), "Ancien stock non supposé disponible deux fois, source conservée");
            // Stock of 30 is set through the first plan, which ends with 20 reserved. The second
            // plan then gets only the remaining 10, leaving 0 available in "europe".
            ProductionRules.SetStock(book, first.Id, new long[] { 30 });
            ProductionRules.Reserve(book, second.Id);
            Check(book.Plans[0].Materials[0].Owned == 20 && book.Plans[1].Materials[0].Owned == 10
                && ProductionRules.Available(book, "europe", "T4_CLOTH") == 0,
                "Deux projets ne peuvent réserver plus que le stock total");
            // Lowering the stock to 5 while 30 is reserved must throw.
            Reject(() => ProductionRules.SetStock(book, first.Id, new long[] { 5 }),
                "Stock des autres projets non effaçable par une réduction");
            // Releasing the first plan's 20 frees them, so the second plan's next reservation
            // rises to its full 20.
            ProductionRules.Release(book, first.Id);
            Check(ProductionRules.Available(book, "europe", "T4_CLOTH") == 20,
                "Libérer un projet remet ses ressources à disposition");
            ProductionRules.Reserve(book, second.Id);
            Check(book.Plans[1].Materials[0].Owned == 20, "Projet récupère seulement le disponible");
            // A plan in the "asia" region must reserve nothing, since the stock above was set
            // outside that region.
            var al = Plan(); al.Region = "asia"; book.Plans.Add(al); ProductionRules.Reserve(book, al.Id);
            Check(al.Materials[0].Owned == 0, "Stocks séparés par serveur");
            // The same harvest of 30 is offered to both plans; the SessionOwned sums must total
            // 30, not 60.
            ProductionRules.AssignHarvest(book, first.Id, "gather", new Dictionary<string, long> { { "T4_CLOTH", 30 } });
            ProductionRules.AssignHarvest(book, second.Id, "gather", new Dictionary<string, long> { { "T4_CLOTH", 30 } });
            Check(book.Plans.Take(2).Sum(p => p.Materials[0].SessionOwned) == 30,
                "Une récolte ne peut pas être affectée deux fois");
            // Serialize, deserialize and reserialize must give identical text; the deserialized
            // book must also pass Validate.
            var bookJson = Model.Json().Serialize(book);
            ProductionRules.Validate(Model.Json().Deserialize<ProductionBook>(bookJson));
            Check(bookJson == Model.Json().Serialize(Model.Json().Deserialize<ProductionBook>(bookJson)),
                "Projets et réservations sérialisés ensemble sans dérive");
            // Rentability, completeness and separated estimates.
            var row = new ActivityOutcome {
                Id = Guid.NewGuid().ToString("N"), At = DateTimeOffset.UtcNow.ToString("o"),
                Player = "Alice", Server = "Europe", Kind = "Craft", Note = "Essai",
                Estimated = 2000, Costs = 500 };
            var profit = new ProfitBook { Rows = new List<ActivityOutcome> { row } };
            ProfitRules.Validate(profit);
            // Only Estimated and Costs are set, so Net stays unknown.
            Check(!row.Net.HasValue, "Estimation jamais comptée comme recette encaissée");
            // Received alone is not enough while CostsComplete is false.
            row.Received = 1500; Check(!row.Net.HasValue, "Net inconnu tant que des frais restent à confirmer");
            row.CostsComplete = true; row.Minutes = 30;
            // Worked case: net 1500 − 500 = 1000 over 30 minutes gives 1000 × 60 / 30 = 2000 per
            // hour.
            Check(row.Net == 1000 && ProfitRules.Totals(profit.Rows).Single(x => x.Kind == "Craft").Hourly == 2000,
                "Net et rendement horaire utilisent seulement un bilan confirmé");
            row.Costs = 1700;
            // Costs of 1700 against 1500 received give −200, kept negative.
            Check(row.Net == -200, "Perte réelle conservée, sans plancher à zéro");
            row.Minutes = null; Check(!ProfitRules.Totals(profit.Rows).Single(x => x.Kind == "Craft").Hourly.HasValue, "Pas de rendement horaire inventé sans durée");
            row.Received = null; Check(ProfitRules.Totals(profit.Rows).Single(x => x.Kind == "Craft").UnknownRevenue == 1, "Recette inconnue signalée séparément");
            // Interface synchronization, revisions, conflicts and endpoint refusal.
            var doc = Model.Json().Serialize(new SyncedInterface());
            var baseline = new SyncDocumentMemory { Key = "interface" };
            var remote = new SyncRow { key = "interface", revision = 0 };
            // An empty baseline, a revision-0 remote with no body and consent given must lead to
            // an upload.
            Check(DeviceSyncRules.Decide(baseline, doc, remote, true) == "upload", "Premier appareil peut créer son document après consentement");
            remote = new SyncRow { key = "interface", revision = 1, body = doc, digest = DeviceSyncRules.Hash(doc), device = Guid.NewGuid().ToString("N") };
            Check(DeviceSyncRules.Decide(baseline, doc, remote, true) == "same", "Même document ne provoque pas de renvoi");
            var local = Model.Json().Serialize(new SyncedInterface { DashboardPeriod = 2 });
            // Without a baseline hash, a local body that differs from the remote one yields a
            // conflict instead of overwriting either side.
            Check(DeviceSyncRules.Decide(baseline, local, remote, false) == "conflict", "Premier rattachement avec deux versions demande un choix");
            // From here the baseline records revision 1 and its digest, so each later decision
            // compares both sides against that base.
            baseline.BaseHash = remote.digest; baseline.BaseRevision = 1;
            remote.body = local; remote.digest = DeviceSyncRules.Hash(local); remote.revision = 2;
            // Local still equals the base while remote moved to revision 2, so the result is a
            // download.
            Check(DeviceSyncRules.Decide(baseline, doc, remote, false) == "download", "Modification distante seule reçue automatiquement");
            var other = Model.Json().Serialize(new SyncedInterface { DashboardPeriod = 1 });
            // Both sides differ from the base and from each other, so it is a conflict.
            Check(DeviceSyncRules.Decide(baseline, other, remote, false) == "conflict", "Deux appareils modifiés hors connexion restent en conflit");
            remote.body = doc; remote.digest = baseline.BaseHash; remote.revision = 1;
            // Remote is back at the base while local changed, so the result is an upload.
            Check(DeviceSyncRules.Decide(baseline, local, remote, false) == "upload", "Modification locale seule mise en attente d’envoi");
            remote.digest = new string('0', 64);
            Reject(() => DeviceSyncRules.Remote(remote, "interface"), "Empreinte distante incorrecte refusée");
            // A sync URL on a host other than the expected one must be refused.
            Check(!SyncTransport.Path("https://evil.test/api/manager/sync", false),
                "Transport limité aux seules routes de synchronisation");
            // Monthly archives and complete backup.
            string temp = Path.Combine(Path.GetTempPath(), "solnera-productivity-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try {
                // One session falls in an earlier month than the fixed "now" passed to Archive,
                // the other in the same month.
                var old = Session("2026-01-10T12:00:00Z"); var current = Session("2026-11-01T12:00:00Z");
                var active = new List<PlaySession> { old, current };
                // The earlier-month session goes to its monthly file; Query merges the retained
                // list with the files and finds both.
                var retained = SessionHistory.Archive(temp, active, new DateTime(2026, 11, 8, 0, 0, 0, DateTimeKind.Utc));
                Check(retained.Count == 1 && retained[0].Id == current.Id
                    && SessionHistory.Query(temp, retained, null, null).Count() == 2,
                    "Session ancienne archivée avant retrait, recherche garde les deux");
                // Archiving the original list again finds an identical copy already stored, so
                // nothing is duplicated.
                var repeatedActive = SessionHistory.Archive(temp, active, new DateTime(2026, 11, 8, 0, 0, 0, DateTimeKind.Utc));
                Check(SessionHistory.Query(temp, repeatedActive, null, null).Count() == 2, "Reprise après écriture d’archive sans doublon");
                Check(SessionHistory.Query(temp, retained, "2026-01", "Alice").Single().Id == old.Id, "Recherche par mois et personnage");
                Check(!SessionHistory.Name("session-history/../../secret.json")
                    && !SessionHistory.Name("session-history/2026-13.json"), "Chemins extérieurs et mois invalides refusés");
                // 300 ended sessions in the current month: 300 ≥ 250, so the oldest 300 − 200 =
                // 100 are archived and 200 stay. Query for that month returns 200 + 100 = 300.
                var many = Enumerable.Range(0, 300).Select(_ => Session("2026-11-01T12:00:00Z")).ToList();
                var limited = SessionHistory.Archive(temp, many, new DateTime(2026, 11, 8, 0, 0, 0, DateTimeKind.Utc));
                Check(limited.Count == 200 && SessionHistory.Query(temp, limited, "2026-11", null).Count() == 300,
                    "Plus de 300 sessions possibles grâce aux archives du mois courant");
                // Files lists the newest month first.
                var archivedFile = SessionHistory.Files(temp).First();
                var sources = new Dictionary<string, string> {
                    { "book.json", Model.Json().Serialize(new Data()) }, { "production-v2.json", bookJson },
                    { "session-history/" + Path.GetFileName(archivedFile), File.ReadAllText(archivedFile) }
                };
                // Packs the three sources and reopens them; all three entries must survive.
                var backup = CompleteBackup.Open(CompleteBackup.Pack(sources, 0));
                Check(backup.Files.Count == 3, "Sauvegarde complète conserve les projets et les archives mensuelles");
                // Restoring next to data.json must recreate the session-history folder beside it
                // holding exactly one archive.
                string restored = Path.Combine(temp, "restore", "data.json");
                CompleteBackup.Restore(backup, restored, null);
                Check(SessionHistory.Files(Path.GetDirectoryName(restored)).Count() == 1,
                    "Restauration remet une archive mensuelle dans son dossier");
                Check(!CompleteBackup.Names.Any(x => x.Contains("sync-state")), "Consentement et opérations de synchronisation exclus des sauvegardes");
            } finally { Directory.Delete(temp, true); }
            Console.WriteLine(count + " contrôles synchronisation, stock, archives et rentabilité réussis.");
        }
    }
}
