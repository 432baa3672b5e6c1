/*
 * Drives the main window through its guild features as a user would, against the shared guild
 * server fixture. A test signs in through Connecter Discord, opens pages with Show, presses
 * buttons with Click and answers the dialogs they open with handlers, Reply and Fill. It then
 * polls with Until, since most actions finish asynchronously. The server's state is shared with
 * GuildServerTests and between tests, so helpers such as Join accept what an earlier test left
 * behind. Tests that switch the Discord account switch it back in finally. Reflection resets the
 * form's next-run times to skip its timers' waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalviVan.Tests
{
    // The window's guild jobs, signed in as a user does: "Connecter Discord" opens the central browser (the WebView2 stand-in,
    // stubs/webview2) on the guild-server stand-in's Discord sign-in, and the main window's browser then holds the session.
    [Collection("GuildServer")]
    public class GuildWindowTests : WindowDriver
    {
        /// <summary>
        /// The same fixture instance GuildServerTests uses, so both classes see one server and one
        /// state folder.
        /// </summary>
        readonly GuildServerFixture server;
        public GuildWindowTests(GuildServerFixture server) : base("zalvivan-guild-window-") { this.server = server; }
        /// <summary>
        /// The page text of a browser control is its single TextBox. Single throws if there is none
        /// or more than one.
        /// </summary>
        static TextBox Page(Control browser) { return Controls(browser).OfType<TextBox>().Single(); }

        // Presses a button of a dialog once its answer has returned (what the button opens is then answered in turn).
        protected static void Later(Form dialog, string name) { dialog.BeginInvoke((Action)(() => Press(dialog, name))); }

        // Opens page PAGE from the menu, as a user does ("Afficher tous les outils" first).
        protected void Show(int page)
        {
            // A visible navigation button is pressed directly.
            var entry = Controls(form).OfType<ManagerButton>().FirstOrDefault(b => b.Name == "navigation-" + page && b.Visible);
            // Otherwise all tools are shown and every collapsed header (text starting with ▸) is
            // expanded so the entry exists. The first button with that name is then taken, whether
            // it is visible or not.
            if (entry == null) { Press(form, "Afficher tous les outils"); foreach (var header in Controls(form).OfType<ManagerButton>().Where(b => b.Text.StartsWith("▸ ")).ToArray()) Press(header); entry = Controls(form).OfType<ManagerButton>().First(b => b.Name == "navigation-" + page); }
            // DoEvents lets the page switch finish before the caller looks at the page's controls.
            Press(entry); Application.DoEvents();
        }

        // Opens the window online and signs in through the dialog of Mes sorties (it closes by itself once the session is seen).
        protected void SignIn()
        {
            Open(true); Connect();
        }
        protected void Connect(string name = "Joueur test")
        {
            Show(7);
            // Waiting for the sign-in prompt first ensures the button is pressed only once the
            // window knows it has no session. The final wait checks which Discord account the
            // server signed in: NAME is Autre joueur when the plain member is active.
            Until(() => Field<Label>("nativeCallsAccount").Text.StartsWith("Connecte ton compte Discord"));
            Click(7, "Connecter Discord", f => { }); // the dialog closes by itself once signed in
            Until(() => Field<Label>("nativeCallsAccount").Text == "Connecté avec Discord : " + name);
        }

        [Fact]
        public void ConnectDiscordSignsInThroughTheBrowserAndTheSitesUseTheSession()
        {
            SignIn();
            var sites = Field<CentralBrowser>("centralBrowser");
            // Each site's page text shows the site and the Discord account it signed in with.
            Click(11, "Îles");
            Until(() => Page(sites).Text.Contains("craft.portal.example/island · connecté avec Discord : Joueur test"));
            Click(11, "Builds"); // the builds site signs in with the browser's Discord account and keeps a session of its own
            Until(() => Page(sites).Text.Contains("build.portal.example/atelier/ · connecté avec Discord : Joueur test"));
            // A site outside the allowed list is not loaded. A label explains the refusal instead.
            sites.Navigate("https://example.org/");
            Assert.Contains("ne fait pas partie des sites SOLNERA autorisés", Controls(sites).OfType<Label>().First().Text);
            var badge = Field<ManagerButton>("connectionBadge"); Assert.Contains("Discord connecté", badge.Text);
            // The badge's own text names the button. The dialog it opens gets Vérifier le bot
            // pressed, and the answer must report two reachable servers.
            Click(-1, badge.Text, f => Later(f, "Vérifier le bot"), Reply(DialogResult.OK, "2 serveur(s) accessible(s)."));
            // After expire, the window only notices at its next calls check. Resetting
            // nativeCallsAfter lets Actualiser les calls check at once. The cleared session then
            // brings the sign-in prompt back.
            server.Run("expire", server.State);
            typeof(FormApp).GetField("nativeCallsAfter", Any).SetValue(form, DateTime.MinValue); // the next check, without waiting for the calls' timer
            Click(7, "Actualiser les calls");
            Until(() => Field<PlayerSession>("playerSession") == null);
            Assert.Equal("Connecte ton compte Discord pour retrouver tes calls.", Field<Label>("nativeCallsAccount").Text);
        }

        [Fact]
        public void MesSortiesListsTheCallsJoinsASlotAndRemindsOfTheCall()
        {
            SignIn();
            var cards = Field<Panel>("nativeCallsCards");
            Until(() => Controls(cards).OfType<NativeCallCard>().Any());
            // Cards start collapsed, and their action buttons appear only after Voir les détails.
            Click(cards, "▸ Voir les détails");
            Join(cards);
            // With no session started yet, associating only answers with a message asking the user
            // to begin a shared session.
            Click(cards, "Associer ma session", Reply(DialogResult.OK, "Commence ta session commune"));
            // Enables reminders 30 minutes ahead, wider than the 25 minutes the fixture gave the
            // call.
            Click(7, "Mes rappels", f => { Controls(f).OfType<CheckBox>().First().Checked = true; Controls(f).OfType<ComboBox>().First().SelectedItem = 30; Later(f, "Enregistrer mes rappels"); });
            Assert.Equal("Rappels de sorties enregistrés.", Field<Label>("status").Text);
            Assert.Equal(30, Field<CallReminderPrefs>("callReminderPrefs").Minutes);
            // The next check (each minute) reminds of the call, which starts in less than 30 minutes.
            typeof(Timer).GetMethod("OnTick", Any).Invoke(Field<Timer>("playerConnectionTimer"), new object[] { EventArgs.Empty });
            // Invoking the timer's protected OnTick runs one check at once. The reminder counts as
            // done once some Seen entry has a non-empty field after its '|'.
            Until(() => Field<CallReminderPrefs>("callReminderPrefs").Seen.Values.Any(v => v.Split('|')[1] != ""));
        }

        // "Ma participation": the shared call's only slot, unless this account took it in an earlier test.
        void Join(Panel cards)
        {
            // The slot may already be taken, because tests share the server. Only when the card
            // does not show 1/1 does this pick the second entry of the first list, enter a player
            // name and save, answering the confirmation with OK.
            if (!Controls(cards).OfType<Label>().Any(l => l.Text == "1/1")) Click(cards, "Ma participation", f => { Controls(f).OfType<ComboBox>().First().SelectedIndex = 1; Controls(f).OfType<ManagerTextBox>().Last().Text = "Testeur"; Later(f, "Gérer mes choix"); }, Reply(DialogResult.OK));
            Until(() => Controls(cards).OfType<Label>().Any(l => l.Text == "1/1"));
        }

        [Fact]
        public void MesSortiesShowsTheNextCallsOfTheHistory()
        {
            // Adds 31 finished calls, one to 31 days old, with ids E0000000 to E000001E built from
            // seven hex digits. They stay in the shared state for the tests that follow.
            for (int i = 0; i < 31; i++) server.Run("add", server.State, "calls", "{\"id\":\"E" + i.ToString("X7") + "\",\"guild_id\":\"" + GuildServerFixture.Guild + "\",\"title\":\"Ancien call " + i + "\",\"status\":\"Terminée\",\"start\":\"" + DateTime.UtcNow.AddDays(-1 - i).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}");
            SignIn();
            var cards = Field<Panel>("nativeCallsCards");
            Field<ManagerTabs>("outingTabs").SelectedIndex = 1; // Historique
            // The history shows 30 cards at first, so the 31st appears only after Afficher les
            // calls suivants.
            Until(() => Controls(cards).OfType<NativeCallCard>().Count() == 30);
            typeof(FormApp).GetField("nativeCallsAfter", Any).SetValue(form, DateTime.MinValue); // the list's own 25 s pause between two loads, skipped
            Click(7, "Afficher les calls suivants");
            Until(() => Controls(cards).OfType<NativeCallCard>().Count() == 31);
        }

        [Fact]
        public void DemandesListsTheGuildsCreatesADemandTakesAShareAndPreparesItsCraft()
        {
            SignIn(); Show(16);
            var guilds = Field<ComboBox>("demandsGuild");
            // The guild list fills from the server, so both entries must be there before the first
            // is chosen.
            Until(() => guilds.Items.Count == 2);
            guilds.SelectedIndex = 0;
            // The three replies answer, in order, the dialogs that follow creation. The first must
            // be the confirmation that names the guild and its calls channel.
            Click(16, "Nouvelle demande", f => { Controls(f).OfType<ComboBox>().First().SelectedIndex = 0; Later(f, "Créer la demande dans Discord"); }, Reply(DialogResult.OK, "Publier cette demande dans Guilde test / calls"), Reply(DialogResult.OK), Reply(DialogResult.OK, "Demande publiée"));
            var cards = Field<Panel>("demandCards");
            Until(() => Controls(cards).OfType<Button>().Any(b => b.Text == "▸ Voir les détails"));
            Click(cards, "▸ Voir les détails");
            // Takes a share as Testeur, and Yes confirms saving it.
            Click(cards, "Voir / participer", f => { Controls(f).OfType<ManagerTextBox>().First().Text = "Testeur"; Later(f, "Prendre / modifier ma part"); }, Reply(DialogResult.Yes, "Enregistrer ta part"), Reply(DialogResult.OK));
            Until(() => Controls(cards).OfType<Label>().Any(l => l.Text.StartsWith("Ma part : 1")));
            // The craft prepared from the demand (Fabrication), and its progress.
            Click(cards, "Préparer ce craft", f => Later(f, "Charger la recette"));
            Until(() => Field<List<CraftPreparationPlan>>("preparationPlans").Count == 1);
            string progress = null;
            // The progress dialog's labels are joined into one string so the share and the
            // confirmed receptions can be checked, then the dialog is closed.
            Click(9, "Avancement de ma demande", f => { progress = string.Join(" ", Controls(f).OfType<Label>().Select(l => l.Text)); Later(f, "Fermer"); });
            Assert.Contains("Ma part : 1 · réceptions confirmées : 0", progress);
            Show(16);
            // Back on the demands page, confirming the reception raises the received count to 1 of
            // 1.
            Click(cards, "Voir / participer", f => Later(f, "Confirmer cette réception"), Reply(DialogResult.Yes, "réellement reçu"), Reply(DialogResult.OK));
            Until(() => Controls(cards).OfType<Label>().Any(l => l.Text.StartsWith("Reçu : 1 / 1")));
        }

        [Fact]
        public void SauvegardesGoToMyPrivateCopyByThemselvesAreListedPreviewedAndDeleted()
        {
            Open(true); Show(19);
            var cloud = Field<CheckBox>("backupCloudEnabled"); cloud.Checked = true;
            // Cloud copies need Discord. Without a session the box is unticked again and the
            // settings are not saved.
            Click(19, "Enregistrer mes choix", Reply(DialogResult.OK, "Connecte ton compte Discord avant"));
            Assert.False(cloud.Checked); Assert.NotEqual("Paramètres de copie enregistrés.", Field<Label>("status").Text);
            // Connect signs in without reopening the window, and the same checkbox is ticked
            // again.
            Connect(); Show(19); cloud.Checked = true;
            Click(19, "Enregistrer mes choix", Reply(DialogResult.Yes, "Envoyer les relevés"));
            Until(() => Field<Label>("status").Text == "Paramètres de copie enregistrés.");
            var list = Field<ListBox>("backupCloudList");
            Until(() => list.Items.Count == 1); // the automatic private copy, sent as soon as it is allowed
            Click(19, "Créer une sauvegarde maintenant", Reply(DialogResult.OK, "Sauvegarde complète")); // on this PC; the next private copy waits 15 minutes
            // The second tab of the backup page lists the private copies. Selecting the first one
            // is what restore and delete act on.
            Controls(form).OfType<TabControl>().Single(t => t.TabPages.Cast<TabPage>().Any(p => p.Text.StartsWith("Mon VPS privé"))).SelectedIndex = 1; list.SelectedIndex = 0;
            // Restoring is declined at its confirmation, so only the question's text is checked.
            Click(19, "Restaurer la copie sélectionnée", Reply(DialogResult.No, "Vérifier avant de restaurer"));
            Click(19, "Supprimer une copie du VPS", Reply(DialogResult.Yes, "Supprimer cette copie privée"));
            Until(() => list.Items.Count == 0);
        }

        [Fact]
        public void AdministrationListsAccountsAndPlansChecksTheServicesSuspendsAnAccountAndRefusesAPlayer()
        {
            SignIn(); Show(20);
            Click(20, "Actualiser mes données");
            var grid = Field<DataGridView>("adminAccountsGrid");
            // The accounts grid fills with the two accounts the server knows.
            Until(() => grid.Rows.Count == 2);
            Click(20, "Vérifier les services");
            Until(() => Field<Label>("nativeAdminState").Text.StartsWith("Services : site joignable"));
            var tabs = Controls(Field<Workspace>("workspace").Pages[20]).OfType<TabControl>().First(); tabs.SelectedIndex = 1;
            var plans = Field<DataGridView>("adminSubscriptionsGrid"); Until(() => plans.Rows.Count > 0);
            // Every subscription row shows unpaid.
            Assert.All(plans.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("unpaid", r.Cells["État"].Value));
            tabs.SelectedIndex = 0;
            // The row is found by account name in the Compte column.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Compte"].Value == "Autre joueur").Cells[0];
            // An empty reason is refused in the window with a length rule of 1 to 300 characters.
            Click(20, "Suspendre / rétablir l’accès", Fill(""));
            Assert.Equal("Indique un motif de 1 à 300 caractères.", Field<Label>("nativeAdminState").Text); // nothing was sent
            // Suspending takes a reason and a confirmation. The account list then marks the
            // account as blocked.
            Click(20, "Suspendre / rétablir l’accès", Fill("essai"), Reply(DialogResult.Yes, "Suspendre l’accès de « Autre joueur »"));
            Until(() => Field<NativeAdmin>("nativeAdminAccounts").rows.Single(a => a.name == "Autre joueur").blocked);
            // The row is looked up again by name before the second press rather than reused.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Compte"].Value == "Autre joueur").Cells[0];
            Click(20, "Suspendre / rétablir l’accès", Fill("retour"), Reply(DialogResult.Yes, "Rétablir l’accès"));
            Until(() => !Field<NativeAdmin>("nativeAdminAccounts").rows.Single(a => a.name == "Autre joueur").blocked);
            // A player who is no operator: the Discord account of this browser is now the other one.
            server.Run("discord", server.State, "100000000000000002");
            try
            {
                // Vérifier la connexion picks up the new account. Its administration refresh is
                // then refused.
                Click(7, "Vérifier la connexion", f => { });
                Until(() => Field<PlayerSession>("playerSession")?.actor == "100000000000000002");
                Click(20, "Actualiser mes données");
                Assert.StartsWith("Connecte le compte administrateur SOLNERA", Field<Label>("nativeAdminState").Text);
            }
            finally { server.Run("discord", server.State, GuildServerFixture.Me); }
        }

        [Fact]
        public void MesAppareilsSynchronizeTwoDataFoldersResolveAConflictAndStop()
        {
            SignIn(); Show(21);
            // The first data folder saves reminders at 30 and turns sync on. The notice then shows
            // a completed check.
            SetReminders(30);
            Click(21, "Activer sur ce PC", Reply(DialogResult.Yes, "Activer la synchronisation pour « Joueur test »"));
            Until(() => Field<Label>("syncNotice").Text.StartsWith("Dernière vérification"), () => Field<Label>("syncNotice").Text);
            // The same PC, another data folder, whose reminders differ from the default and from the account's: a conflict to resolve.
            Open(true, Directory.CreateDirectory(Path.Combine(dir, "second")).FullName);
            Until(() => Field<PlayerSession>("playerSession") != null); Show(21);
            // Reminders at 10 differ from the account's 30, so activating here reports one
            // document that needs a choice.
            SetReminders(10);
            Click(21, "Activer sur ce PC", Reply(DialogResult.Yes, "Activer la synchronisation"));
            Until(() => Field<Label>("syncNotice").Text.StartsWith("Un choix est nécessaire pour 1 document(s)"), () => Field<Label>("syncNotice").Text);
            // The reminders row is found through syncShown, whose index is used as the grid row.
            var grid = Field<DataGridView>("syncGrid"); grid.CurrentCell = grid.Rows[Field<List<string>>("syncShown").IndexOf("reminders")].Cells[0];
            // Receiving the other version takes the account's 30 minutes into this folder.
            Click(21, "Recevoir l’autre version", Reply(DialogResult.Yes, "Rappels"));
            Until(() => Field<CallReminderPrefs>("callReminderPrefs").Minutes == 30, () => Field<Label>("syncNotice").Text);
            Click(21, "Désactiver");
            Assert.Matches("^(Arrêt immédiat sur ce PC|Synchronisation désactivée pour ce compte)", Field<Label>("syncNotice").Text); // the account is told now or at the next check
        }

        [Fact]
        public void PreparerUnCraftLoadsTheGuildRecipeAndEstimatesItsPrices()
        {
            SignIn(); Show(9);
            // Chooses T4_BAG among the catalog items and loads its recipe, which gives one plan
            // whose materials are T4_CLOTH and T4_LEATHER.
            Click(9, "Nouveau craft / recette", f => { var products = Controls(f).OfType<ComboBox>().First(); products.SelectedItem = products.Items.Cast<CraftCatalogItem>().First(i => i.id == "T4_BAG"); Later(f, "Charger la recette"); });
            var plans = Field<List<CraftPreparationPlan>>("preparationPlans");
            Until(() => plans.Count == 1);
            var loaded = plans[0]; Assert.Equal(new[] { "T4_CLOTH", "T4_LEATHER" }, loaded.Materials.Select(m => m.Item));
            // AODP takes one request each 10 s: each click fetches the next price, until the estimate is offered.
            for (bool offered = false; !offered; )
            {
                // Each dialog either offers the estimate, answered Yes, or names the next allowed
                // AODP request, answered OK. Any other text fails the test.
                Click(9, "Prix communs AODP", f => { offered = Describe(f).Contains("matériaux avec un prix de moins d’une heure"); Assert.True(offered || Describe(f).Contains("Prochaine requête AODP autorisée"), Describe(f)); f.DialogResult = offered ? DialogResult.Yes : DialogResult.OK; });
                // After an OK, the loop waits 10.5 s, just over the 10 s limit, before clicking
                // again.
                var wait = System.Diagnostics.Stopwatch.StartNew(); if (!offered) Until(() => wait.ElapsedMilliseconds > 10500);
            }
            // The plan object is replaced, so comparing references shows the estimate was saved.
            Until(() => plans[0] != loaded); // the estimate is kept in the project
        }


        [Fact]
        public void SitesEtProjetsReceiveTheMarketPricesReadInTheGame()
        {
            // The market reader's input is the file named by ZALVIVAN_MARKET_ORDERS: a location
            // line, then one sell order at 4321. The variable's old value is put back in finally.
            string orders = Path.Combine(dir, "orders.jsonl"), saved = Environment.GetEnvironmentVariable("ZALVIVAN_MARKET_ORDERS");
            System.IO.File.WriteAllText(orders, "{\"kind\":\"location\",\"location\":\"3008\",\"region\":\"europe\"}\n{\"id\":1001,\"item\":\"T4_BAG\",\"side\":\"sell\",\"price\":4321,\"quantity\":3,\"expires\":\"" + DateTime.UtcNow.AddDays(2).ToString("o") + "\"}\n");
            Environment.SetEnvironmentVariable("ZALVIVAN_MARKET_ORDERS", orders);
            try
            {
                SignIn(); Show(14);
                Controls(Field<Workspace>("workspace").Pages[14]).OfType<TabControl>().First().SelectedIndex = 1; Application.DoEvents();
                // The queued reply answers the message that opening the tab shows, and Until waits
                // until it has been used.
                answers.Enqueue(Reply(DialogResult.OK, "Consulte d’abord les prix AODP.")); // "Pistes à vérifier" opened before any AODP price
                Field<ManagerTabs>("economyTabs").SelectedIndex = 2; Until(() => answers.Count == 0);
                Click(14, "Démarrer le relevé");
                // Starting the reader loads the file's one order into the market book.
                Until(() => Field<LanleTo.MarketBook>("marketBook").Orders.Count == 1);
                Click(14, "Arrêter");
                Click(14, "Synchroniser mes prix récents"); // sharing off: nothing is sent
                Assert.Equal("Active la synchronisation avant cet envoi.", Field<Label>("siteMarketStatus").Text);
                // With sharing off, the server's state file still lacks the price.
                Assert.DoesNotContain("\"price\":4321", System.IO.File.ReadAllText(Path.Combine(server.State, "state.json")));
                Field<CheckBox>("siteMarketEnabled").Checked = true;
                Click(14, "Synchroniser mes prix récents");
                // Once the box is ticked, the same button sends the one offer, and its price
                // appears in the server's state.
                Until(() => Field<Label>("siteMarketStatus").Text.StartsWith("1 offre(s) synchronisée(s)"), () => Field<Label>("siteMarketStatus").Text);
                Assert.Contains("\"price\":4321", System.IO.File.ReadAllText(Path.Combine(server.State, "state.json")));
                // Sharing on, what the reader reads next goes by the page's timer (at most once each 30 s: that wait is skipped).
                typeof(FormApp).GetField("siteMarketAfter", Any).SetValue(form, DateTime.MinValue);
                Click(14, "Démarrer le relevé");
                // An order appended while the reader runs reaches the server through the page's
                // timer, with no click needed.
                System.IO.File.AppendAllText(orders, "{\"id\":1002,\"item\":\"T4_BAG\",\"side\":\"sell\",\"price\":4444,\"quantity\":1,\"expires\":\"" + DateTime.UtcNow.AddDays(2).ToString("o") + "\"}\n");
                Until(() => System.IO.File.ReadAllText(Path.Combine(server.State, "state.json")).Contains("\"price\":4444"));
                Click(14, "Arrêter");
            }
            finally { Environment.SetEnvironmentVariable("ZALVIVAN_MARKET_ORDERS", saved); }
        }

        [Fact]
        public void FamePvpOfASavedSessionIsKeptOnThisPc()
        {
            // A saved session started an hour ago and already identified, written to the archive
            // before the window opens so it is loaded with it.
            var saved = new ValleTia.FameSession { Id = Guid.NewGuid().ToString("N"), Player = "Tueur test", Server = "Europe", Started = DateTimeOffset.UtcNow.AddHours(-1).ToString("o"), State = new ValleTia.FameState { Identified = true } };
            string archive = Path.Combine(dir, "fame-sessions-v1.json"); System.IO.File.WriteAllText(archive, Model.Json().Serialize(new[] { saved }));
            Open(); Show(2);
            // Refreshing reconciles the session with the killboard.
            Click(form, "Actualiser le PvP");
            Until(() => Field<Dictionary<string, string>>("famePvpInfo")[saved.Id] == "Vérifié sur le killboard public.");
            // The archive on disk then holds the kill that was found.
            Assert.Contains("Victime B", System.IO.File.ReadAllText(archive)); // not only in memory
        }

        [Fact]
        public void MesSessionsLinksTheSessionToTheCallAndSharesItsResult()
        {
            // The game, as the app sees it: a process named Albion-Online.
            string game = Path.Combine(dir, "Albion-Online"); System.IO.File.Copy("/bin/sleep", game);
            // A copy of sleep named Albion-Online runs for 600 s so the app sees the game process.
            // finally kills it even when the test fails.
            using (var albion = System.Diagnostics.Process.Start(game, "600"))
                try
                {
                    SignIn();
                    var cards = Field<Panel>("nativeCallsCards");
                    Until(() => Controls(cards).OfType<NativeCallCard>().Any());
                    Click(cards, "▸ Voir les détails");
                    Join(cards);
                    // Starts a session for Testeur, which becomes the current one.
                    Click(18, "Commencer ma session", f => { Controls(f).OfType<ManagerTextBox>().First().Text = "Testeur"; Later(f, "Démarrer les relevés"); });
                    Until(() => Field<PlaySession>("playCurrent") != null);
                    Show(7);
                    // With a current session and a joined slot, associating now asks to link
                    // Testeur's session to the call and confirms it.
                    Click(cards, "Associer ma session", Reply(DialogResult.Yes, "Associer la session de Testeur au call « Avalonien T8 »"), Reply(DialogResult.OK, "Session associée."));
                    Click(18, "Terminer ma session");
                    // Ending the session sets Ended. Sharing the result then sends it, and the
                    // server's state file holds the session's id.
                    Until(() => Field<PlaySession>("playCurrent").Ended != null);
                    Click(18, "Partager le bilan du call", Reply(DialogResult.Yes, "Publier dans le salon du call ?"));
                    Until(() => System.IO.File.ReadAllText(Path.Combine(server.State, "state.json")).Contains(Field<PlaySession>("playCurrent").Id));
                }
                finally { albion.Kill(); }
        }

        // A register's page as Albion's "Copier" gives it: the chest's six columns, or the guild accounts' four.
        const string ChestPage = "Date\tPlayer\tItem\tEnchantment\tQuality\tAmount\n\"12/01/2026 10:00:00\"\t\"Alice\"\t\"T4_BAG\"\t\"0\"\t\"1\"\t\"3\"\n\"12/01/2026 11:00:00\"\t\"Bob\"\t\"T4_BAG\"\t\"0\"\t\"1\"\t\"-1\"\n";
        /// <summary>
        /// Four tab-separated, unquoted columns. One player deposits 5000 and later withdraws 500
        /// while another withdraws 2000, so the first player's net is 4500 and two rows are
        /// withdrawals.
        /// </summary>
        const string AccountPage = "Date\tJoueur\tRaison\tQuantité\n2026-12-01 10:00:00\tAlice\tDépôt\t5000\n2026-12-02 11:00:00\tBob\tRetrait\t-2000\n2026-12-03 12:00:00\tAlice\tRetrait\t-500\n";
        /// <summary>
        /// Ticks the dialog's single checkbox, then saves the lines once the dialog is running.
        /// </summary>
        Action<Form> Confirm { get { return f => { Controls(f).OfType<CheckBox>().Single().Checked = true; Later(f, "Enregistrer ces lignes"); }; } }
        /// <summary>
        /// Returns every grid on a workspace page in control order. The tests read [0] as the
        /// movements and [1] as the per-player balances.
        /// </summary>
        DataGridView[] Grids(int page) { return Controls(Field<Workspace>("workspace").Pages[page]).OfType<DataGridView>().ToArray(); }
        /// <summary>
        /// Single throws unless exactly one row matches, so a missing or duplicated row fails the
        /// test.
        /// </summary>
        static DataGridViewRow Row(DataGridView grid, string column, string value) { return grid.Rows.Cast<DataGridViewRow>().Single(r => Equals(r.Cells[column].Value, value)); }

        [Fact]
        public void CoffresTakeTheRegisterPricesItReadACaptureAndGoIntoTheBackup()
        {
            SignIn(); Show(10);
            // Adds a chest named Coffre principal. Fill answers the prompts, the third value being
            // the name.
            Click(10, "▾ Gérer", "Ajouter un coffre", Reply(DialogResult.OK), Fill(null, null, "Coffre principal"));
            Clipboard.SetText(ChestPage);
            // Pastes the two-row chest register: a deposit of 3 and a withdrawal of 1 of the same
            // item.
            Click(10, "Coller le registre", f => Later(f, "Ajouter au coffre sélectionné"), f => Later(f, "Enregistrer"));
            Assert.Equal(2, Field<DataGridView>("chestHistory").Rows.Count);
            string csv = Path.Combine(dir, "bilan.csv"), page = Path.Combine(dir, "page.txt");
            Click(10, "Exporter le bilan", File(csv)); Until(() => System.IO.File.Exists(csv)); // written once the rights are read again
            Assert.Contains("\"Coffre principal\";\"T4_BAG\";0;1;3;1;2;", System.IO.File.ReadAllText(csv)); // deposited 3, withdrawn 1
            // The same page plus one new row for another item. The import counts only that row and
            // skips the repeated ones.
            System.IO.File.WriteAllText(page, ChestPage + "\"12/02/2026 10:00:00\"\t\"Alice\"\t\"T5_BAG\"\t\"1\"\t\"2\"\t\"2\"\n");
            Click(10, "▾ Autres actions", "Importer un registre", File(page));
            Assert.Equal("1 nouveaux mouvements · pages répétées ignorées.", Field<Label>("status").Text);
            // Bilan par joueur: a reference price for T4_BAG (150000 for 100 units), Alice's movements then half priced.
            string source = null;
            // Selects the first row of the single prices grid and presses the manual button. Fill
            // answers the price prompt with 150000, and the row's source column then reads manuel.
            Click(10, "Prix de référence", f => f.BeginInvoke((Action)(() => { var prices = Controls(f).OfType<DataGridView>().Single(); prices.Rows[0].Selected = true; Press(f, "Renseigner le prix sélectionné"); source = (string)prices.Rows[0].Cells[5].Value; f.Close(); })), Fill("150000"));
            Assert.Equal("manuel", source);
            Field<TextBox>("chestPlayerSearch").Text = "Alice";
            // That player's two movements are the T4_BAG deposit of 3 and the new deposit of 2, so
            // deposits total 5. Only the first has a price, giving 1/2 priced.
            Assert.Contains("dépôts 5 / retraits 0", Field<Label>("chestSummaryInfo").Text); Assert.Contains("1/2 mouvements chiffrés", Field<Label>("chestSummaryInfo").Text);
            // After "Actualiser 10 objets avec AODP" the list holds the items AODP knows only: the manual price goes to the row selected (T4_BAG), not to the unknown item before it.
            System.IO.File.WriteAllText(page, "Date\tPlayer\tItem\tEnchantment\tQuality\tAmount\n\"12/03/2026 10:00:00\"\t\"Bob\"\t\"Objet inconnu\"\t\"0\"\t\"1\"\t\"1\"\n");
            Click(10, "▾ Autres actions", "Importer un registre", File(page));
            string price = null;
            Click(10, "Prix de référence", f => {
                // A 50 ms timer waits for the manual button to be enabled again after the AODP
                // refresh. It then selects row 0, presses the button and reads the T4_BAG row by
                // item name.
                var prices = Controls(f).OfType<DataGridView>().Single(); var manual = Controls(f).OfType<Button>().First(b => b.Text == "Renseigner le prix sélectionné"); var refreshed = new Timer { Interval = 50 };
                refreshed.Tick += delegate { if (!manual.Enabled) return; refreshed.Dispose(); prices.Rows[0].Selected = true; Press(manual); price = (string)Row(prices, "Objet", "T4_BAG").Cells[3].Value; f.Close(); };
                Press(f, "Actualiser 10 objets avec AODP"); refreshed.Start(); }, Fill("200000"));
            // 200000 for 100 units is 2000 a unit, compared in N2 form in the current culture.
            Assert.Equal(2000m.ToString("N2"), price);
            // A capture of the register, read by the chest reader, goes to a chest of its own (no native rows beside visual ones).
            Click(10, "▾ Gérer", "Ajouter un coffre", Reply(DialogResult.OK), Fill(null, null, "Coffre visuel"));
            string png = Path.Combine(dir, "capture.png");
            using (var image = new System.Drawing.Bitmap(1000, 240))
            {
                using (var g = System.Drawing.Graphics.FromImage(image)) using (var font = new System.Drawing.Font("DejaVu Sans", 16))
                {
                    // A 1000×240 white image with four columns 240 px apart and three rows 60 px
                    // apart: a heading, then two movements of -5 and 12.
                    g.Clear(System.Drawing.Color.White); var rows = new[] { new[] { "Horodatage", "Joueur", "Objet", "Quantité" }, new[] { "03/11/2026 22:18", "Alice", "Pierre", "-5" }, new[] { "04/11/2026 09:05", "Bob", "Bois", "12" } };
                    for (int r = 0; r < rows.Length; r++) for (int c = 0; c < 4; c++) g.DrawString(rows[r][c], font, System.Drawing.Brushes.Black, 30 + c * 240, 30 + r * 60);
                }
                image.Save(png);
            }
            Click(10, "▾ Autres actions", "Lire une capture", File(png), f => Later(f, "Valider les lignes corrigées"));
            // The capture's two rows go to the new chest, and the first one keeps -5 as a number.
            Until(() => Field<DataGridView>("chestHistory").Rows.Count == 2);
            Assert.Equal(-5L, Row(Field<DataGridView>("chestHistory"), "Joueur", "Alice").Cells["Quantité"].Value);
            // The backup keeps the registers the rights allow; restoring it brings back the chest's old name.
            string backup = Path.Combine(dir, "sauvegarde.json");
            // Saves a backup, then renames the chest, so that restoring can be seen to bring the
            // old name back.
            Click(5, "Sauvegarder mes données", File(backup)); Until(() => System.IO.File.Exists(backup));
            Click(10, "▾ Gérer", "Renommer le coffre", Fill("Coffre renommé"));
            Click(5, "Restaurer une sauvegarde", File(backup), Reply(DialogResult.Yes, "Une copie de l’état actuel sera conservée"));
            Until(() => Reloaded().Data.GuildChests.Select(c => c.Name).SequenceEqual(new[] { "Coffre principal", "Coffre visuel" })); // once the rights are read again
        }

        [Fact]
        public void TresoreriePastesTheRegisterGivesEachPlayersBalanceFiltersAndExports()
        {
            SignIn(); Show(12);
            Click(12, "Ajouter ma guilde", Reply(DialogResult.OK), Fill());
            Clipboard.SetText(AccountPage);
            Click(12, "Coller le registre", Confirm);
            // Three movements are listed, and the first player's balance is 5000 − 500 = 4500.
            var grids = Grids(12); Assert.Equal(3, grids[0].Rows.Count);
            Assert.Equal(4500L, Row(grids[1], "Player", "Alice").Cells["Net"].Value);
            // Index 2 of the movement type filter keeps only the two withdrawals.
            Controls(Field<Workspace>("workspace").Pages[12]).OfType<ComboBox>().Single(c => c.AccessibleName == "Type de mouvement").SelectedIndex = 2; // Sorties
            Assert.Equal(2, grids[0].Rows.Count);
            var period = Controls(Field<Workspace>("workspace").Pages[12]).OfType<ComboBox>().Single(c => c.AccessibleName == "Période du registre"); period.SelectedItem = "Choisir mes dates"; Application.DoEvents();
            // Choosing custom dates shows the date row. The check fails if that row is hidden or
            // cut off.
            var dates = Controls(Field<Workspace>("workspace").Pages[12]).OfType<DateTimePicker>().First().Parent; Assert.True(dates.Visible && dates.Height >= dates.PreferredSize.Height, "dates du registre cachées"); // its row grows with it
            // Back to all dates, so only the type filter limits what is exported.
            period.SelectedItem = "Toutes les dates";
            string csv = Path.Combine(dir, "tresorerie.csv");
            Click(12, "Enregistrer pour Excel", File(csv), Reply(DialogResult.OK, "Excel"));
            Assert.Equal(3, System.IO.File.ReadAllLines(csv).Length); // the heading and the two withdrawals
        }

        [Fact]
        public void EnergieSiphonneeImportsARegisterFileOnceAndGivesEachPlayersBalance()
        {
            SignIn(); Show(13);
            Click(13, "Ajouter ma guilde", Reply(DialogResult.OK), Fill());
            // A semicolon-separated file in which one player deposits 17 and another withdraws 10.
            string file = Path.Combine(dir, "energie.csv"); System.IO.File.WriteAllText(file, "Date;Joueur;Raison;Quantité\n2026-12-01 10:00:00;Alice;Dépôt;17\n2026-12-01 11:00:00;Bob;Retrait;-10\n");
            Click(13, "Autres actions", "Ouvrir un fichier de registre…", File(file), Confirm);
            Assert.Equal(-10L, Row(Grids(13)[1], "Player", "Bob").Cells["Net"].Value);
            // Importing the same file again adds nothing: both lines are recognized as already
            // counted.
            Click(13, "Autres actions", "Ouvrir un fichier de registre…", File(file), Confirm);
            Assert.Equal(2, Grids(13)[0].Rows.Count); Assert.Contains(Controls(Field<Workspace>("workspace").Pages[13]).OfType<Label>(), l => l.Text == "0 mouvements ajoutés ; 2 lignes déjà comptées ignorées.");
        }

        [Fact]
        public void RegistersRefuseAPlayerWhoIsNoOfficer()
        {
            // As the plain member, adding a guild and checking chest rights are both refused, and
            // no guild account is saved. finally switches back to Me.
            server.Run("discord", server.State, "100000000000000002"); // a plain member of Guilde test
            try
            {
                Open(true); Connect("Autre joueur"); Show(12);
                Click(12, "Ajouter ma guilde", Reply(DialogResult.OK, "Il faut le rôle Chef de guilde ou Officier"));
                Click(10, "Vérifier mes droits", Reply(DialogResult.OK, "Accès réservé aux rôles Discord Chef de guilde et Officier."));
                Assert.Empty(Reloaded().Data.GuildAccounts);
            }
            finally { server.Run("discord", server.State, GuildServerFixture.Me); }
        }

        /// <summary>
        /// Turns reminders on at MINUTES before a call and saves them through the dialog.
        /// </summary>
        void SetReminders(int minutes) { Click(7, "Mes rappels", f => { Controls(f).OfType<CheckBox>().First().Checked = true; Controls(f).OfType<ComboBox>().First().SelectedItem = minutes; Later(f, "Enregistrer mes rappels"); }); }
    }
}
