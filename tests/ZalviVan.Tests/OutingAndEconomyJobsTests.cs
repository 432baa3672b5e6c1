using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalviVan.Tests
{
    [CollectionDefinition("OutingAndEconomyJobs", DisableParallelization = true)] public class OutingAndEconomyJobsCollection { }

    // The window's local jobs of a player (outings, preparation, routes, silvers, economic journal, silver book, group results, gathering and craft), run as a user runs them: the main window on a notebook in a temporary
    // folder, each job started from its button; the dialogs it opens are answered in turn (Editor fields, message boxes,
    // Mono's file dialogs). Needs a display: xvfb-run -a dotnet test.
    [Collection("OutingAndEconomyJobs")]
    public class OutingAndEconomyJobsTests : WindowDriver
    {
        public OutingAndEconomyJobsTests() : base("zalvivan-jobs-") { }
        Data D { get { return store.Data; } }

        [Fact]
        public void SessionsStartChooseCloseAndShareTheTextAndJsonReport()
        {
            Open();
            Click(-1, "Nouvelle sortie", Fill("", "Zalvi", "Europe"), Reply(DialogResult.OK, "Renseigne le nom"));
            Assert.Empty(D.Sessions);
            Click(-1, "Nouvelle sortie", Fill("Donjon", "Zalvi", "Europe"));
            Click(-1, "Nouvelle sortie", Fill("Récolte", "Mira", "Europe"));
            Assert.Equal(2, Reloaded().Data.Sessions.Count);
            var choice = Field<ComboBox>("session"); choice.SelectedValue = D.Sessions[0].Id; Application.DoEvents();
            Assert.Equal(D.Sessions[0].Id, Field<string>("selected"));
            D.Ledger.Add(new Movement { Id = "m1", Session = D.Sessions[0].Id, At = DateTime.UtcNow.ToString("o"), Kind = "Vente", Amount = 900 });
            Click(-1, "Terminer la sortie", Reply(DialogResult.Yes, "Clôturer"));
            Assert.False(string.IsNullOrEmpty(Reloaded().Data.Sessions[0].Ended));
            Assert.True(string.IsNullOrEmpty(Reloaded().Data.Sessions[1].Ended));
            Click(-1, "Terminer la sortie", Reply(DialogResult.OK, "déjà clôturée"));
            var report = Path.Combine(dir, "rapport.json");
            Click(-1, "Partager les résultats", File(report), Reply(DialogResult.OK, "Rapports enregistrés"));
            var json = (Dictionary<string, object>)Model.Json().DeserializeObject(System.IO.File.ReadAllText(report));
            Assert.Equal("solnera.manual.session.v1", json["Schema"]); Assert.Equal(900m, Convert.ToDecimal(json["Net"]));
            var text = System.IO.File.ReadAllText(Path.ChangeExtension(report, "txt"));
            Assert.Contains("Donjon | Zalvi | Europe", text); Assert.Contains("Flux net saisi : " + 900m.ToString("N0"), text);
        }

        [Fact]
        public void PreparationIsSavedAndClosingWithUnsavedChangesAsks()
        {
            Open();
            Click(-1, "Nouvelle sortie", Fill("Avalon", "Zalvi", "Europe"));
            Field<TextBox>("build").Text = "Tank : Zalvi"; Field<TextBox>("notes").Text = "RDV Martlock 20 h";
            Click(3, "Enregistrer la préparation");
            var saved = Reloaded().Data.Sessions[0]; Assert.Equal("Tank : Zalvi", saved.Build); Assert.Equal("RDV Martlock 20 h", saved.Notes);
            Field<TextBox>("notes").Text = "RDV Lymhurst";
            answers.Enqueue(Reply(DialogResult.Cancel, "Enregistrer la préparation modifiée")); form.Close(); Application.DoEvents();
            Assert.True(form.Visible); Assert.Equal("RDV Martlock 20 h", Reloaded().Data.Sessions[0].Notes);
            answers.Enqueue(Reply(DialogResult.Yes, "Enregistrer la préparation modifiée")); form.Close(); Application.DoEvents();
            Assert.Empty(answers); Assert.Equal("RDV Lymhurst", Reloaded().Data.Sessions[0].Notes);
        }

        [Fact]
        public void RoutesAreCreatedReadEditedAndDeleted()
        {
            Open();
            Click(4, "Nouvel itinéraire", Fill("Boucle", "Bois T5", "", ""), Reply(DialogResult.OK, "Renseigne le nom et les étapes"));
            Click(4, "Nouvel itinéraire", Fill("Boucle", "Bois T5", "Lymhurst\nForêt", ""));
            var grid = Field<DataGridView>("routes"); grid.CurrentCell = grid.Rows[0].Cells[0];
            Click(4, "Lire / modifier", f => { Assert.Equal("Lymhurst\nForêt", ((List<Control>)f.GetType().GetField("fields", Any).GetValue(f))[2].Text); Fill(null, null, null, "Éviter la zone rouge")(f); });
            var route = Reloaded().Data.Routes.Single(); Assert.Equal("Boucle", route.Name); Assert.Equal("Éviter la zone rouge", route.Notes);
            Click(4, "Supprimer", Reply(DialogResult.Yes, "Supprimer la ligne"));
            Assert.Empty(Reloaded().Data.Routes);
        }

        [Fact]
        public void SilverMovementsGiveTheSessionNetAndRefuseNegativeAmounts()
        {
            Open();
            Click(-1, "Nouvelle sortie", Fill("Marché", "Zalvi", "Europe"));
            Click(1, "Ajouter une opération", Fill("Vente", "-500", ""), Reply(DialogResult.OK, "Nombre invalide"));
            Click(1, "Ajouter une opération", Fill("Vente", "0", ""), Reply(DialogResult.OK, "supérieur à zéro"));
            Click(1, "Ajouter une opération", Fill("Vente", "5000", "Sacs"));
            Click(1, "Ajouter une opération", Fill("Achat", "1200", "Cuir"));
            Assert.Equal(3800m, Model.Net(Reloaded().Data.Ledger));
            Assert.Contains("Flux net saisi : " + 3800m.ToString("N0"), Field<Label>("totals").Text);
        }

        [Fact]
        public void EconomicJournalManualEntryEditFiltersAndTotals()
        {
            Open();
            Action<Form> purchase = f => {
                var boxes = Controls(f).OfType<ManagerTextBox>().ToList(); // personnage, serveur, objet, quantité, prix, brut, frais, coût d’achat, note
                boxes[0].Text = "Zalvi"; boxes[2].Text = "T4_BAG"; boxes[3].Text = "2"; boxes[4].Text = "1500"; boxes[5].Text = "3000"; boxes[6].Text = "30";
                Controls(f).OfType<CheckBox>().Single().Checked = true;
                Press(Controls(f).OfType<Button>().First(b => b.Text == "Enregistrer"));
            };
            Action<Form> negative = f => { Controls(f).OfType<ManagerTextBox>().ElementAt(5).Text = "-3000"; Press(Controls(f).OfType<Button>().First(b => b.Text == "Enregistrer")); f.DialogResult = DialogResult.Cancel; };
            Click(1, "Ajouter", negative, Reply(DialogResult.OK, "Montant"));
            Assert.Empty(Field<List<EconomicTransaction>>("econRows"));
            Click(1, "Ajouter", purchase);
            Assert.Equal(3000m, EconomicJournal.Totals(Field<List<EconomicTransaction>>("econFiltered")).Purchases);
            var grid = Field<DataGridView>("econGrid"); grid.CurrentCell = grid.Rows[0].Cells["Date"];
            Click(1, "Vérifier / corriger", f => { Controls(f).OfType<ManagerTextBox>().ElementAt(5).Text = "2800"; Press(Controls(f).OfType<Button>().First(b => b.Text == "Enregistrer")); });
            var rows = new EconomicJournalStore(Path.Combine(dir, "economic-journal-v1.sqlite3")).Load();
            Assert.Equal(2800m, rows.Single().Gross); Assert.Equal(-2830m, EconomicJournal.Totals(rows).CashNet);
            Field<ComboBox>("econKind").SelectedIndex = 2; Application.DoEvents();
            Assert.Empty(Field<List<EconomicTransaction>>("econFiltered"));
            Field<ComboBox>("econKind").SelectedIndex = 1; Application.DoEvents();
            Assert.Single(Field<List<EconomicTransaction>>("econFiltered"));
        }

        [Fact]
        public void SilverBookCountsAMailSettledOutsideTheLiveMeasureAndExportsIt()
        {
            Open();
            var at = DateTime.UtcNow.AddMinutes(-10); var meter = new CysaVia.SilverMeter(); meter.Baseline(1000000); meter.Balance(2000000); meter.Balance(1600000);
            var state = meter.Snapshot(10); foreach (var entry in state.Entries) entry.At = at.ToString("o");
            D.SilverReports.Add(new CysaVia.SilverReport { Id = Guid.NewGuid().ToString(), Player = "Alice", Server = "Europe", Started = at.AddMinutes(-5).ToString("o"), Updated = at.ToString("o"), State = state });
            D.MarketMails.Add(new AldeTro.MailRecord { Id = 1, Type = AldeTro.MailRules.Types[1], At = at.AddHours(-2).ToString("o"), Item = "T4_BAG", Quantity = 1, OrderQuantity = 1, Amount = 100, Player = "Alice", Server = "Europe", ImportedAt = at.ToString("o") });
            store.Save();
            var book = Field<TabControl>("silverTabs").TabPages[3];
            Click(book, "Actualiser");
            Assert.Equal(60m, Field<SilverBookResult>("bookResult").Net); Assert.Equal(1, Field<SilverBookResult>("bookResult").Pending);
            var grid = Field<DataGridView>("bookGrid"); grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => Field<List<SilverBookRow>>("bookDisplayed")[r.Index].MailKey != null).Cells["Date"];
            Action<Form> external(string amount) => f => { Controls(f).OfType<ComboBox>().First().SelectedIndex = 2; Controls(f).OfType<ManagerTextBox>().First().Text = amount; Press(f.AcceptButton as Button); if (amount == "0") f.DialogResult = DialogResult.Cancel; };
            Click(book, "Rapprocher le courrier", external("0"), Reply(DialogResult.OK, "Montant incorrect"));
            Click(book, "Rapprocher le courrier", external("90"));
            Assert.Equal("External", Reloaded().Data.MailSettlements.Single().Mode);
            Assert.Equal(150m, Field<SilverBookResult>("bookResult").Net); Assert.Equal(0, Field<SilverBookResult>("bookResult").Pending);
            var csv = Path.Combine(dir, "bilan.csv");
            Click(book, "Exporter ce bilan", File(csv));
            Assert.Contains(";150;", System.IO.File.ReadAllLines(csv)[1]);
            // The mails' cards: a finished buy order counts as a purchase, an expired sale does not.
            D.MarketMails.Add(new AldeTro.MailRecord { Id = 2, Type = AldeTro.MailRules.Types[0], At = at.ToString("o"), Item = "T4_BAG", Quantity = 1, OrderQuantity = 1, Amount = 3500, Player = "Alice", Server = "Europe", ImportedAt = at.ToString("o") });
            D.MarketMails.Add(new AldeTro.MailRecord { Id = 3, Type = AldeTro.MailRules.Types[2], At = at.ToString("o"), Item = "T4_BAG", Quantity = 1, OrderQuantity = 1, Amount = 700, Player = "Alice", Server = "Europe", ImportedAt = at.ToString("o") });
            var kind = Field<ComboBox>("mailKind"); kind.SelectedIndex = 1; kind.SelectedIndex = 0;
            Assert.Equal(3500m.ToString("N2"), Field<Metric>("mailPurchases").Controls[1].Text);
            // The kind filter: "Achats" lists the finished buy order, "Expirations" the expired sale.
            kind.SelectedIndex = 2; Assert.Equal(new long[] { 2 }, Field<List<AldeTro.MailRecord>>("displayedMails").Select(m => m.Id));
            kind.SelectedIndex = 3; Assert.Equal(new long[] { 3 }, Field<List<AldeTro.MailRecord>>("displayedMails").Select(m => m.Id));
        }

        [Fact]
        public void GroupResultsImportAReportRankItsPlayersAndRefuseDuplicatesAndBadFiles()
        {
            Open();
            var path = Path.Combine(dir, "combat.json");
            System.IO.File.WriteAllText(path, "{\"schema\":\"solnera.session.v1\",\"reportId\":\"3f2b9c1e-8a4d-4c1b-9e2f-0a1b2c3d4e5f\",\"character\":\"Zalvi\",\"server\":\"Europe\",\"generatedAtUtc\":\"2026-12-10T18:00:00.0000000Z\",\"combatScope\":\"Groupe\",\"lootScope\":\"Groupe\",\"tradeScope\":\"Personnel\"," +
                "\"combat\":[{\"player\":\"Mira\",\"damage\":80000,\"healing\":90000,\"damageTaken\":12000,\"dps\":266.7,\"hps\":300},{\"player\":\"Zalvi\",\"damage\":120000,\"healing\":5000,\"damageTaken\":30000,\"dps\":400.5,\"hps\":16.7}]," +
                "\"loot\":[{\"player\":\"Korr\",\"estimatedMarketValue\":20000}],\"trades\":{\"salesSilver\":50000,\"purchasesSilver\":10000,\"taxesSilver\":2500}}");
            Click(2, "Importer rapport SOLNERA", File(path));
            Assert.Single(Reloaded().Data.Reports);
            var ranking = Field<DataGridView>("ranking");
            Assert.Equal(new[] { "Zalvi", "Mira", "Korr" }, ranking.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Joueur"].Value));
            Assert.Equal(60m, (decimal)ranking.Rows[0].Cells["Part"].Value);
            Field<TextBox>("playerSearch").Text = "mir"; Application.DoEvents();
            Assert.Equal("Mira", (string)Field<DataGridView>("ranking").Rows.Cast<DataGridViewRow>().Single().Cells["Joueur"].Value);
            Click(2, "Importer rapport SOLNERA", File(path), Reply(DialogResult.OK, "déjà été importé"));
            System.IO.File.WriteAllText(path, "{\"schema\":\"solnera.manual.session.v1\"}");
            Click(2, "Importer rapport SOLNERA", File(path), Reply(DialogResult.OK, "Format attendu"));
            Assert.Single(Reloaded().Data.Reports);
        }

        [Fact]
        public void GatheringAndCraftEntriesAreValuedAndTheCommonPriceMethodIsKept()
        {
            Open();
            Click(-1, "Nouvelle sortie", Fill("Récolte", "Zalvi", "Europe"));
            Click(8, "Ajouter une ressource", Fill("", "T4.0", "1", "0"), Reply(DialogResult.OK, "Renseigne la ressource"));
            Click(8, "Ajouter une ressource", Fill("Bois", "T4.0", "120", "35"));
            Assert.Equal(4200m, Reloaded().Data.Gathering.Single().Total);
            Click(9, "Nouveau projet", Fill("Sacs", "0"), Reply(DialogResult.OK, "Quantité de 1"));
            Click(9, "Nouveau projet", Fill("Sacs", "10", "1000", "0", "15.2", "2000", "0", "6.5", "0"));
            var craft = Reloaded().Data.Crafts.Single(); var result = CraftMath.Calculate(craft);
            Assert.Equal(8480m, result.Materials); Assert.Equal(10220m, result.Profit);
            Assert.Contains(10220m.ToString("N0"), Field<Label>("craftSummary").Text);
            Action<Form> city(string name, bool refused) => f => { Controls(f).OfType<ComboBox>().Single().SelectedIndex = 1; Controls(f).OfType<ManagerTextBox>().Single().Text = name; Press(Controls(f).OfType<Button>().Single()); if (refused) f.DialogResult = DialogResult.Cancel; };
            Click(8, "Prix : Moyenne des 6 villes", city("Paris", true), Reply(DialogResult.OK, "ville royale"));
            Click(8, "Prix : Moyenne des 6 villes", city("Lymhurst", false));
            Assert.Contains("\"City\":\"Lymhurst\"", System.IO.File.ReadAllText(Path.Combine(dir, "valuation-preferences-v1.json")));
        }
    }
}
