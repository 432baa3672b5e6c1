/*
 * Runs the main window's local jobs one at a time on a notebook kept in a temporary folder. Each
 * test may first write files into dir and then call Open to show the window. Click(page, text,
 * answers) presses a button on a page and answers the dialogs it raises in the order given: Reply
 * for message boxes, File for file pickers, Fill or a callback for the app's own forms. Results
 * are checked on disk, through Reloaded or by reading the JSON files directly, and in the window's
 * own fields. Played builds a finished session whose silver and fame the summaries then add up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalviVan.Tests
{
    /// <summary>
    /// Tests in this collection are kept from running in parallel with other collections, since
    /// they open windows through the process-wide Application state.
    /// </summary>
    [CollectionDefinition("GuildProgressAndBackupJobs", DisableParallelization = true)] public class GuildProgressAndBackupJobsCollection { }

    // The window's local jobs: guild notes and registers, goals, sessions, history, profit, dashboard,
    // help, support check and backups, each started from its button in the main window on a notebook in a temporary folder;
    // the dialogs it opens are answered in turn. Needs a display: xvfb-run -a dotnet test.
    [Collection("GuildProgressAndBackupJobs")]
    public class GuildProgressAndBackupJobsTests : WindowDriver
    {
        /// <summary>
        /// The prefix names the temporary folder that the base class prepares.
        /// </summary>
        public GuildProgressAndBackupJobsTests() : base("zalvivan-progress-jobs-") { }
        /// <summary>
        /// Builds a session that ended one hour after it started, with times as round-trip "o"
        /// strings. It holds a known silver in/out measure and a fame measure; its net silver is in
        /// minus out, e.g. 120000 − 20000 = 100000.
        /// </summary>
        static PlaySession Played(DateTime start, string player, decimal silverIn, decimal silverOut, decimal fame)
        {
            var s = new PlaySession { Id = Guid.NewGuid().ToString("N"), Player = player, Server = "Europe", Started = start.ToString("o"), Updated = start.AddHours(1).ToString("o"), Ended = start.AddHours(1).ToString("o") };
            s.Measures.Add(new PlayMeasure { Kind = "silver", Id = "s", Latest = new PlayValues { SilverIn = silverIn, SilverOut = silverOut, SilverKnown = true } });
            s.Measures.Add(new PlayMeasure { Kind = "fame", Id = "f", Latest = new PlayValues { Fame = fame } });
            return s;
        }

        [Fact]
        public void GuildNotesAreKeptOnThisPcAndABadDiscordIdIsRefused()
        {
            Open();
            Field<TextBox>("guildName").Text = "Les Zalvi"; Field<TextBox>("guildDiscord").Text = "12ab"; Field<TextBox>("guildNotes").Text = "Réunion jeudi";
            // "12ab" is refused. The reply answers the error box whose text contains the quoted
            // words.
            Click(10, "Enregistrer mes notes", Reply(DialogResult.OK, "Identifiant de serveur Discord invalide"));
            // The refusal saves nothing at all: the notes typed with the bad identifier are absent
            // from the reloaded file.
            Assert.True(string.IsNullOrEmpty(Reloaded().Data.GuildPreferences.Notes));
            // An 18-digit numeric identifier is accepted, and then name, identifier and notes are
            // all saved.
            Field<TextBox>("guildDiscord").Text = "123456789012345678";
            Click(10, "Enregistrer mes notes");
            var saved = Reloaded().Data.GuildPreferences; Assert.Equal("Les Zalvi", saved.GuildName); Assert.Equal("123456789012345678", saved.DiscordGuild); Assert.Equal("Réunion jeudi", saved.Notes);
        }

        [Fact]
        public void GuildRegistersKeptOnThisPcStayClosedWithoutOfficerRights()
        {
            // The store is written before Open so the window loads these registers and the chest
            // at start. The parsed register has a header row and two entries.
            var first = new Store(Path.Combine(dir, "data-v2.json"));
            first.Data.GuildAccounts.Add(new GuildAccount { Guild = "Les Zalvi", DiscordGuildId = "123456789012345678", Kind = "silver", Entries = GuildAccounts.Parse("Date\tJoueur\tRaison\tQuantité\n2026-11-05 06:59:04\tAlice\tRetrait\t-4470922\n2026-10-28 06:32:39\tBob\tDépôt\t30000000") });
            first.Data.GuildAccounts.Add(new GuildAccount { Guild = "Les Zalvi", DiscordGuildId = "123456789012345678", Kind = "energy" });
            var chest = new GuildChest { Guild = "Les Zalvi", Name = "Banque", DiscordGuildId = "123456789012345678" };
            ChestLedger.MergePage(chest, ChestLedger.ParseNative("05/17/2026 23:31:19,Alice,Bois,0,1,20"), DateTime.UtcNow.ToString("o")); first.Data.GuildChests.Add(chest); first.Save();
            Open();
            foreach (var view in new[] { "treasuryView", "energyView" })
            {
                // The views and their choice and history members are reached by reflection. Each
                // view must offer one choice and show no history, because this notebook holds no
                // officer rights.
                var v = typeof(FormApp).GetField(view, Any).GetValue(form); var choice = (ComboBox)v.GetType().GetField("choice", Any).GetValue(v);
                Assert.Equal(1, choice.Items.Count);
                Assert.Null(((DataGridView)v.GetType().GetField("history", Any).GetValue(v)).DataSource);
            }
            Assert.Null(Field<DataGridView>("chestBalance").DataSource); Assert.Contains("Chef de guilde ou Officier requis", Field<Label>("chestInfo").Text);
            // Exporting the balance is refused with an access message.
            Click(10, "Exporter le bilan", Reply(DialogResult.OK, "Accès aux registres"));
            // The refusal leaves the stored data as it was: two register entries and one chest
            // entry.
            Assert.Equal(2, Reloaded().Data.GuildAccounts.First().Entries.Count); Assert.Single(Reloaded().Data.GuildChests.Single().Entries);
        }

        [Fact]
        public void GoalsAreSavedAndAGoalWithoutPlayerIsRefused()
        {
            Open();
            // The callback first saves the empty goal, which raises the "Objectif invalide" box
            // that the Reply answers. It then fills a player and a target of 500000 and saves
            // again.
            Click(17, "Nouvel objectif", f => {
                Press(f, "Enregistrer mon objectif");
                Controls(f).OfType<ManagerTextBox>().First().Text = "Zalvi"; Controls(f).OfType<NumericUpDown>().First().Value = 500000;
                Press(f, "Enregistrer mon objectif");
            }, Reply(DialogResult.OK, "Objectif invalide"));
            // The goal is read from universe-v1.json itself, proving it reached disk and not only
            // the grid.
            var goal = Model.Json().Deserialize<UniverseBook>(System.IO.File.ReadAllText(Path.Combine(dir, "universe-v1.json"))).Goals.Single();
            Assert.Equal("Zalvi", goal.Player); Assert.Equal(500000m, goal.Target);
            Assert.Equal("Zalvi", (string)Field<DataGridView>("goalGrid").Rows[0].Cells["Joueur"].Value);
        }

        [Fact]
        public void MySessionsRefusesToStartWithoutTheGameShowsTheSessionBalanceAndExportsIt()
        {
            // One session three hours old: 120000 in and 20000 out gives +100000, with 50000 fame.
            // The expected strings use the current culture's separators, so the test follows the
            // machine's format.
            var now = DateTime.UtcNow; System.IO.File.WriteAllText(Path.Combine(dir, "universe-v1.json"), Model.Json().Serialize(new UniverseBook { Sessions = { Played(now.AddHours(-3), "Zalvi", 120000, 20000, 50000) } }));
            // Starting a session without the game running is refused with a message.
            Open(); Click(18, "Commencer ma session", Reply(DialogResult.OK, "Albion n’est pas détecté"));
            Assert.Contains("Silvers observés : +" + 100000m.ToString("#,0"), Field<Label>("playSummary").Text); Assert.Contains("Fame : " + 50000m.ToString("N0"), Field<Label>("playSummary").Text);
            var path = Path.Combine(dir, "session.json");
            // File answers the save picker with path. The exported file must carry the
            // play-session format tag.
            Click(18, "Exporter mon bilan", File(path));
            Assert.Contains("solnera.play-session.v1", System.IO.File.ReadAllText(path));
        }

        [Fact]
        public void SessionHistoryFiltersByMonthSearchesAndComparesMonths()
        {
            Open();
            // Before anything is archived, comparing months is refused.
            Click(22, "Comparer les mois", Reply(DialogResult.OK, "Aucun mois archivé à comparer"));
            // one is the 5th of the month two months back, at 18:00 UTC; two is a month later. For
            // example, a run in March gives 5 January and 5 February.
            var now = DateTime.UtcNow; var one = new DateTime(now.Year, now.Month, 5, 18, 0, 0, DateTimeKind.Utc).AddMonths(-2); var two = one.AddMonths(1);
            // Sessions are added straight to the window's book. Archiving then writes one history
            // file per month, two here.
            Field<UniverseBook>("universe").Sessions.AddRange(new[] { Played(one, "Zalvi", 500000, 100000, 1), Played(one.AddDays(1), "Zalvi", 300000, 50000, 1), Played(two, "Aelis", 900000, 200000, 1) });
            Click(22, "Archiver maintenant");
            Assert.Equal(2, SessionHistory.Files(dir).Count());
            string a = one.ToString("yyyy-MM"), b = two.ToString("yyyy-MM");
            Field<ComboBox>("historyMonth").SelectedItem = a; Click(22, "Rechercher");
            Until(() => Field<DataGridView>("historyGrid").Rows.Count == 2);
            // Index 0 clears the month filter. The search typed in lower case still finds the
            // single session whose player name is capitalised.
            Field<ComboBox>("historyMonth").SelectedIndex = 0; Field<TextBox>("historySearch").Text = "aelis"; Click(22, "Rechercher");
            Until(() => Field<DataGridView>("historyGrid").Rows.Count == 1);
            Assert.Equal("Aelis", (string)Field<DataGridView>("historyGrid").Rows.Cast<DataGridViewRow>().Single().Cells["Player"].Value);
            Field<ComboBox>("compareMonthA").SelectedItem = a; Field<ComboBox>("compareMonthB").SelectedItem = b;
            Click(22, "Comparer les mois"); Until(() => Field<Label>("historyComparison").Text.StartsWith("Solde"));
            // Month a nets (500000 − 100000) + (300000 − 50000) = 650000; month b nets 900000 −
            // 200000 = 700000.
            Assert.Contains(a + " → " + 650000m.ToString("N0") + " ; " + b + " → " + 700000m.ToString("N0"), Field<Label>("historyComparison").Text);
            var export = Path.Combine(dir, "mois.json"); Field<ComboBox>("historyMonth").SelectedItem = b;
            Click(22, "Exporter ce mois", File(export));
            // The export of month b holds its one session.
            Assert.Single(Model.Json().Deserialize<HistoryMonth>(System.IO.File.ReadAllText(export)).Sessions);
        }

        [Fact]
        public void ProfitBalanceIsAddedWithItsHourlyNetAndNegativeCostsAreRefused()
        {
            Open();
            // Fills the balance form with estimate 150000, received 120000, the given cost and 90
            // minutes, then saves. After a refused negative cost the form is cancelled so the
            // click can return.
            Action<Form> entry(string cost) => f => {
                var boxes = Controls(f).OfType<ManagerTextBox>().ToList(); // personnage, estimation, reçu, coûts, minutes, description
                boxes[0].Text = "Zalvi"; boxes[1].Text = "150000"; boxes[2].Text = "120000"; boxes[3].Text = cost; boxes[4].Text = "90";
                Controls(f).OfType<CheckBox>().Single().Checked = true; Press(f, "Enregistrer le bilan");
                if (cost.StartsWith("-")) f.DialogResult = DialogResult.Cancel;
            };
            // A cost of -10 is refused, and no profit file is written.
            Click(23, "Ajouter un bilan", entry("-10"), Reply(DialogResult.OK, "coûts invalide"));
            Assert.False(System.IO.File.Exists(Path.Combine(dir, "activity-profit-v1.json")));
            Click(23, "Ajouter un bilan", entry("30000"));
            var row = Model.Json().Deserialize<ProfitBook>(System.IO.File.ReadAllText(Path.Combine(dir, "activity-profit-v1.json"))).Rows.Single();
            // Net is received minus costs: 120000 − 30000 = 90000. The estimate does not enter it.
            Assert.Equal(90000m, row.Net);
            var totals = Field<DataGridView>("profitTotals").Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Activité"].Value == "Récolte");
            // Over 90 minutes, 90000 net is 90000 ÷ 1.5 = 60000 per hour.
            Assert.StartsWith(60000m.ToString("N0"), (string)totals.Cells["Net_par_heure"].Value);
        }

        [Fact]
        public void DashboardCardsFollowTheDeclaredActivitiesAndTheJournalExports()
        {
            Open();
            // A count of 0 is refused, since the count must run from 1 to 100.
            Click(0, "Ajouter une activité faite", Fill("Donjon terminé", "Zalvi", "Europe", "0"), Reply(DialogResult.OK, "nombre de 1 à 100"));
            Click(0, "Ajouter une activité faite", Fill("Donjon terminé", "Zalvi", "Europe", "3"));
            Click(0, "Ajouter une activité faite", Fill("Coffre ouvert", "Zalvi", "Europe", "2"));
            Assert.Equal("DJ 3 · Coffres 2", Field<SummaryCard>("dashActivities").ValueText);
            var grid = Field<DataGridView>("dashboardJournal"); grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Activité"].Value == "Coffre ouvert").Cells[0];
            // Excluding the chest entry drops its count to 0 on the card. The export below still
            // writes both entries, so exclusion keeps entries in the journal.
            Click(0, "Exclure / rétablir");
            Assert.Equal("DJ 3 · Coffres 0", Field<SummaryCard>("dashActivities").ValueText);
            var path = Path.Combine(dir, "activites.json");
            Click(0, "Exporter mes activités", File(path));
            Assert.Equal(2, Model.Json().Deserialize<TeldaRen.JournalBook>(System.IO.File.ReadAllText(path)).Entries.Count);
        }

        [Fact]
        public void HelpPageHelpLicencesAndDataFolder()
        {
            // Navigate is internal and is reached by reflection to show page 5.
            Open(); typeof(FormApp).GetMethod("Navigate", Any).Invoke(form, new object[] { 5 });
            Click(-1, "Comment faire ?", Reply(DialogResult.OK, "Sauvegarder crée une copie"));
            string text = null;
            Click(5, "Licences et sources", f => { text = Controls(f).OfType<TextBox>().First().Text; Press(f, "Fermer"); });
            Assert.Contains("GNU GENERAL PUBLIC LICENSE", text); Assert.Contains("Microsoft", text);
            // The error Mono raises when no file manager is available is dropped from the
            // unexpected list so it cannot fail the test.
            Press(Field<Workspace>("workspace").Pages[5], "Ouvrir le dossier de données"); Application.DoEvents(); unexpected.Clear(); // sans gestionnaire de fichiers, Mono répond « Cannot find the specified file »
            // Opening the data folder does not create the data file; the first saved note does.
            Assert.False(Directory.Exists(store.PathName)); Click(10, "Enregistrer mes notes"); Assert.True(System.IO.File.Exists(store.PathName));
        }

        [Fact]
        public void SupportCheckRefreshesAndExportsAReportWithoutNames()
        {
            Open(); var path = Path.Combine(dir, "diagnostic.json"); string text = null;
            Click(-1, "Vérifier", f => {
                Press(f, "Actualiser"); text = Controls(f).OfType<TextBox>().First().Text;
                // The File answer is queued just before the export so that the save picker opened
                // from inside this dialog receives it.
                answers.Enqueue(File(path)); Press(f, "Exporter pour le support"); Press(f, "Fermer");
            });
            Assert.Contains("Albion : fermé", text);
            var report = (Dictionary<string, object>)Model.Json().DeserializeObject(System.IO.File.ReadAllText(path));
            // The report carries a Diagnostic entry and never the word Player, so no player names
            // leave the machine.
            Assert.True(report.ContainsKey("Diagnostic")); Assert.DoesNotContain("Player", System.IO.File.ReadAllText(path));
        }

        [Fact]
        public void SaveMyDataThenRestoreItKeepsACopyAndRefusesABadFile()
        {
            // The bad file is cut off in the middle of its JSON.
            Open(); var backup = Path.Combine(dir, "sauvegarde.json"); var bad = Path.Combine(dir, "abime.json"); System.IO.File.WriteAllText(bad, "{\"Version\":5,\"Sessions\":[");
            Field<TextBox>("guildNotes").Text = "Avant"; Click(10, "Enregistrer mes notes");
            // Until waits for the backup file, as the save may finish after the click returns.
            Click(5, "Sauvegarder mes données", File(backup)); Until(() => System.IO.File.Exists(backup));
            Assert.Equal("Avant", Model.ReadData(System.IO.File.ReadAllText(backup)).GuildPreferences.Notes);
            Field<TextBox>("guildNotes").Text = "Après"; Click(10, "Enregistrer mes notes");
            // Restoring the broken file is refused, and the notes stay "Après".
            Click(5, "Restaurer une sauvegarde", File(bad), Reply(DialogResult.OK, "Restauration"));
            Assert.Equal("Après", Reloaded().Data.GuildPreferences.Notes);
            // After confirming with Yes, the backup's notes return both on disk and in the open
            // field.
            Click(5, "Restaurer une sauvegarde", File(backup), Reply(DialogResult.Yes, "Une copie de l’état actuel sera conservée"));
            Assert.Equal("Avant", Reloaded().Data.GuildPreferences.Notes); Assert.Equal("Avant", Field<TextBox>("guildNotes").Text);
            // The state before the restore is kept in exactly one copy named after the data file.
            var copy = Directory.GetFiles(dir, "data-v2.json.before-restore-*").Single();
            Assert.Equal("Après", Model.ReadData(System.IO.File.ReadAllText(copy)).GuildPreferences.Notes);
        }

        [Fact]
        public void BackupsPageCreatesExportsAndRestoresACompleteCopyKeepingThePreviousState()
        {
            // A session from a month back gives the history something to archive, so the complete
            // backup holds session-history files.
            var now = DateTime.UtcNow; System.IO.File.WriteAllText(Path.Combine(dir, "universe-v1.json"), Model.Json().Serialize(new UniverseBook { Sessions = { Played(now.AddMonths(-1), "Zalvi", 1, 0, 1) } }));
            Open(); Field<TextBox>("guildNotes").Text = "Copie"; Click(10, "Enregistrer mes notes");
            Click(19, "Créer une sauvegarde maintenant", Reply(DialogResult.OK, "Sauvegarde complète"));
            // Exactly one backup file must exist in backups-v1; it is opened from its bytes.
            var local = CompleteBackup.Open(System.IO.File.ReadAllBytes(Directory.GetFiles(Path.Combine(dir, "backups-v1"), "SOLNERA-*.tbwbackup").Single()));
            Assert.Contains(local.Files.Keys, k => k.StartsWith("session-history/")); Assert.Contains("Copie", local.Files["book.json"]);
            var export = Path.Combine(dir, "export.tbwbackup");
            Click(19, "Exporter une copie complète", File(export));
            Assert.Contains("Copie", CompleteBackup.Open(System.IO.File.ReadAllBytes(export)).Files["book.json"]);
            Field<TextBox>("guildNotes").Text = "Plus tard"; Click(10, "Enregistrer mes notes");
            // Restoring asks for confirmation and then reports success. The window closes
            // afterwards, so the next assertion checks that it was disposed.
            Click(19, "Restaurer un fichier", File(export), Reply(DialogResult.Yes, "Une copie de l’état actuel sera conservée"), Reply(DialogResult.OK, "Restauration terminée"));
            Assert.True(form.IsDisposed);
            Assert.Equal("Copie", Reloaded().Data.GuildPreferences.Notes);
            // The replaced state is kept in one restore-before folder. Its data file still holds
            // the notes saved after the export.
            var before = Directory.GetDirectories(dir, "restore-before-*").Single();
            Assert.Equal("Plus tard", Model.ReadData(System.IO.File.ReadAllText(Path.Combine(before, "data-v2.json"))).GuildPreferences.Notes);
        }
    }
}
