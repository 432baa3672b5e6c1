using System;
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
        readonly GuildServerFixture server;
        public GuildWindowTests(GuildServerFixture server) : base("zalvivan-guild-window-") { this.server = server; }
        static TextBox Page(Control browser) { return Controls(browser).OfType<TextBox>().Single(); }

        // Presses a button of a dialog once its answer has returned (what the button opens is then answered in turn).
        protected static void Later(Form dialog, string name) { dialog.BeginInvoke((Action)(() => Press(dialog, name))); }

        // Opens page PAGE from the menu, as a user does ("Afficher tous les outils" first).
        protected void Show(int page)
        {
            var entry = Controls(form).OfType<ManagerButton>().FirstOrDefault(b => b.Name == "navigation-" + page && b.Visible);
            if (entry == null) { Press(form, "Afficher tous les outils"); foreach (var header in Controls(form).OfType<ManagerButton>().Where(b => b.Text.StartsWith("▸ ")).ToArray()) Press(header); entry = Controls(form).OfType<ManagerButton>().First(b => b.Name == "navigation-" + page); }
            Press(entry); Application.DoEvents();
        }

        // Opens the window online and signs in through the dialog of Mes sorties (it closes by itself once the session is seen).
        protected void SignIn()
        {
            Open(true); Show(7);
            Until(() => Field<Label>("nativeCallsAccount").Text.StartsWith("Connecte ton compte Discord"));
            Click(7, "Connecter Discord", f => { }); // the dialog closes by itself once signed in
            Until(() => Field<Label>("nativeCallsAccount").Text == "Connecté avec Discord : Joueur test");
        }

        [Fact]
        public void ConnectDiscordSignsInThroughTheBrowserAndTheSitesUseTheSession()
        {
            SignIn();
            var sites = Field<CentralBrowser>("centralBrowser");
            Click(11, "Îles");
            Until(() => Page(sites).Text.Contains("craft.portal.example/island · connecté avec Discord : Joueur test"));
            sites.Navigate("https://example.org/");
            Assert.Contains("ne fait pas partie des sites SOLNERA autorisés", Controls(sites).OfType<Label>().First().Text);
            server.Run("expire", server.State);
            typeof(FormApp).GetField("nativeCallsAfter", Any).SetValue(form, DateTime.MinValue); // the next check, without waiting for the calls' timer
            Click(7, "Actualiser les calls");
            Until(() => Field<PlayerSession>("playerSession") == null);
            Assert.Equal("Connecte ton compte Discord pour retrouver tes calls.", Field<Label>("nativeCallsAccount").Text);
        }

        [Fact]
        public void MesSortiesListsTheCallsJoinsASlotAndSetsTheReminders()
        {
            SignIn();
            var cards = Field<Panel>("nativeCallsCards");
            Until(() => Controls(cards).OfType<NativeCallCard>().Any());
            Click(cards, "▸ Voir les détails");
            Click(cards, "Ma participation", f => { Controls(f).OfType<ComboBox>().First().SelectedIndex = 1; Controls(f).OfType<ManagerTextBox>().Last().Text = "Testeur"; Later(f, "Gérer mes choix"); }, Reply(DialogResult.OK));
            Until(() => Controls(cards).OfType<Label>().Any(l => l.Text == "1/1"));
            Click(cards, "Associer ma session", Reply(DialogResult.OK, "Commence ta session commune"));
            Click(7, "Mes rappels", f => { Controls(f).OfType<CheckBox>().First().Checked = true; Controls(f).OfType<ComboBox>().First().SelectedItem = 30; Later(f, "Enregistrer mes rappels"); });
            Assert.Equal("Rappels de sorties enregistrés.", Field<Label>("status").Text);
            Assert.Equal(30, Field<CallReminderPrefs>("callReminderPrefs").Minutes);
        }

        [Fact]
        public void DemandesListsTheGuildsCreatesADemandAndTakesAShare()
        {
            SignIn(); Show(16);
            var guilds = Field<ComboBox>("demandsGuild");
            Until(() => guilds.Items.Count == 2);
            guilds.SelectedIndex = 0;
            Click(16, "Nouvelle demande", f => { Controls(f).OfType<ComboBox>().First().SelectedIndex = 0; Later(f, "Créer la demande dans Discord"); }, Reply(DialogResult.OK, "Publier cette demande dans Guilde test / calls"), Reply(DialogResult.OK), Reply(DialogResult.OK, "Demande publiée"));
            var cards = Field<Panel>("demandCards");
            Until(() => Controls(cards).OfType<Button>().Any(b => b.Text == "▸ Voir les détails"));
            Click(cards, "▸ Voir les détails");
            Click(cards, "Voir / participer", f => { Controls(f).OfType<ManagerTextBox>().First().Text = "Testeur"; Later(f, "Prendre / modifier ma part"); }, Reply(DialogResult.Yes, "Enregistrer ta part"), Reply(DialogResult.OK));
            Until(() => Controls(cards).OfType<Label>().Any(l => l.Text.StartsWith("Ma part : 1")));
            Click(cards, "Voir / participer", f => Later(f, "Confirmer cette réception"), Reply(DialogResult.Yes, "réellement reçu"), Reply(DialogResult.OK));
            Until(() => Controls(cards).OfType<Label>().Any(l => l.Text.StartsWith("Reçu : 1 / 1")));
        }
    }
}
