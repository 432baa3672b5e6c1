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

        // A dialog that closes by itself: closed after 30 s if it has not, so that the test fails instead of waiting for ever.
        protected static void Closes(Form dialog) { var timer = new Timer { Interval = 30000 }; timer.Tick += delegate { timer.Dispose(); if (!dialog.IsDisposed) dialog.Close(); }; timer.Start(); }

        // Opens the window online and signs in through the dialog of Mes sorties (it closes by itself once the session is seen).
        protected void SignIn()
        {
            Open(true);
            Until(() => Field<Label>("nativeCallsAccount").Text.StartsWith("Connecte ton compte Discord"));
            Click(7, "Connecter Discord", Closes);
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
    }
}
