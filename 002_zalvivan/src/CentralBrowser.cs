/*
 * Hosts an embedded WebView2 browser inside a WinForms control, with a row of shortcut buttons, a
 * status label and a panel that holds the browser. The browser is created on the first Navigate
 * after Enable, and every target URL must pass CentralPolicy.Allowed, both before loading and for
 * each navigation a page starts. The field next carries the latest accepted URL across calls: the
 * external-browser button opens it, and a start that was deferred or still in progress ends by
 * loading it. Callers can await StartAsync or WaitReady, then read a checked session cookie
 * through RegisterSessionCookie.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using WebViewCore = Microsoft.Web.WebView2.Core;

namespace ZalviVan
{
    public sealed class CentralBrowser : UserControl
    {
        /// <summary>
        /// Process-wide flag guarded by loaderLock, so the native loader folder is set at most once
        /// across all instances.
        /// </summary>
        static bool loaderConfigured;
        static readonly object loaderLock = new object();
        readonly string profileFolder;
        WebView2 browser;
        readonly Label state;
        readonly Panel host;
        /// <summary>
        /// False until Enable; while false, Navigate only records the URL and shows it in the
        /// label.
        /// </summary>
        bool enabled;
        /// <summary>
        /// True while the WebView2 is being created across awaits; further Navigate calls return
        /// early, but their URL has already been stored in next.
        /// </summary>
        bool starting;
        string next;
        static string DefaultProfile()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviVan", "web-profile-v1");
        }

        /// <summary>
        /// Points WebView2 at the loader DLL folder; this has to happen before the first
        /// CreateAsync, which is why Navigate calls it just before creating the environment.
        /// </summary>
        static void ConfigureLoader()
        {
            lock (loaderLock)
            {
                if (loaderConfigured)
                    return;
                WebViewCore.CoreWebView2Environment.SetLoaderDllFolderPath(WebViewDependencies.Folder);
                loaderConfigured = true;
            }
        }

        readonly ToolTip tip;
        /// <summary>
        /// A null profile falls back to a per-user folder under local application data; compact
        /// drops the five shortcut buttons but keeps the external-browser one.
        /// </summary>
        public CentralBrowser(string profile = null, bool compact = false)
        {
            profileFolder = profile ?? DefaultProfile();
            Dock = DockStyle.Fill;
            BackColor = Theme.Panel;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            var tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true };
            string[] labels = { "Mon espace SOLNERA", "Craft", "Îles", "Builds", "Bot et guildes" };
            string[] urls = { "https://craft.portal.example/manager/", "https://craft.portal.example/", "https://craft.portal.example/island", "https://build.portal.example/atelier/auth/start", "https://bot.portal.example/auth/discord" };
            // With compact the loop bound is 0, so no shortcut button is built.
            for (int i = 0; i < (compact ? 0 : labels.Length); i++)
            {
                // Copied into a loop-local so each click handler captures its own URL.
                string url = urls[i];
                var button = new ManagerButton { Text = labels[i], Width = i == 0 ? 210 : 125, Height = 34 };
                button.Click += (o, e) => Navigate(url);
                tabs.Controls.Add(button);
            }
            var external = new ManagerButton { Text = "Ouvrir dans mon navigateur", Width = 230, Height = 34 };
            // Opens whatever next holds at click time, through the shell's default browser.
            external.Click += (o, e) => Process.Start(new ProcessStartInfo(next) { UseShellExecute = true });
            tabs.Controls.Add(external);
            layout.Controls.Add(tabs, 0, 0);
            // Below 1010 pixels wide the buttons wrap, so the first row grows from 44 to 84;
            // compact always keeps 44.
            Resize += (o, e) => layout.RowStyles[0].Height = compact || Width >= 1010 ? 44 : 84;
            if (compact) layout.RowStyles[1].Height = 28;
            state = Theme.Label("Connecte-toi avec ton compte Discord pour retrouver tes projets et les outils SOLNERA.", 10f, Theme.Muted);
            state.Dock = DockStyle.Fill;
            state.AutoEllipsis = true;
            layout.Controls.Add(state, 0, 1);
            host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel };
            layout.Controls.Add(host, 0, 2);
            next = "https://craft.portal.example/manager/";
            tip = new ToolTip();
        }
        /// <summary>
        /// Marks the control live and loads the last requested URL, which is the manager page
        /// unless another URL was accepted earlier.
        /// </summary>
        public void Enable() { enabled = true; Navigate(next); }
        /// <summary>
        /// Declared async void, so callers cannot await it; exceptions are caught here and shown as
        /// status text.
        /// </summary>
        public async void Navigate(string url)
        {
            if (!CentralPolicy.Allowed(url)) { state.Text = "Ce lien ne fait pas partie des sites SOLNERA autorisés."; return; }
            // Stored before the enabled and starting checks, so a URL requested while disabled or
            // mid-start is the one loaded later at the final Navigate.
            next = url;
            if (!enabled) { state.Text = "Les sites ne sont pas chargés dans les rendus de test. " + url; return; }
            if (starting) return;
            try
            {
                // A control left without a core because an earlier start failed is thrown away and
                // rebuilt.
                if (browser != null && browser.CoreWebView2 == null) { host.Controls.Remove(browser); browser.Dispose(); browser = null; }
                if (browser == null)
                {
                    starting = true;
                    ConfigureLoader();
                    browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.Panel };
                    host.Controls.Add(browser);
                    // A null browser folder selects the installed runtime; the user data folder
                    // keeps cookies and logins between runs.
                    WebViewCore.CoreWebView2Environment environment = await WebViewCore.CoreWebView2Environment.CreateAsync(null, profileFolder, null);
                    await browser.EnsureCoreWebView2Async(environment);
                    WebViewCore.CoreWebView2 core = browser.CoreWebView2;
                    // Turns off script bridges, web messages, dev tools, default menus and saved
                    // credentials for pages in this view.
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.IsWebMessageEnabled = false;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.IsPasswordAutosaveEnabled = false;
                    core.Settings.IsGeneralAutofillEnabled = false;
                    core.NavigationStarting += OnNavigationStarting;
                    // Setting Handled suppresses any new window; user-initiated links that pass
                    // the policy open in this same view instead.
                    core.NewWindowRequested += (o, e) => { e.Handled = true; if (e.IsUserInitiated && CentralPolicy.Allowed(e.Uri)) core.Navigate(e.Uri); else state.Text = "Fenêtre externe bloquée. Utilise ton navigateur habituel pour les liens extérieurs."; };
                    core.PermissionRequested += (o, e) => e.State = WebViewCore.CoreWebView2PermissionState.Deny;
                    core.DownloadStarting += (o, e) => { e.Cancel = true; state.Text = "Pour enregistrer un fichier, clique Ouvrir dans mon navigateur, puis relance le téléchargement."; };
                    core.ServerCertificateErrorDetected += (o, e) => { e.Action = WebViewCore.CoreWebView2ServerCertificateErrorAction.Cancel; state.Text = "Certificat invalide : connexion refusée."; };
                    core.ProcessFailed += (o, e) => { state.Text = "Le navigateur Microsoft s’est interrompu. Réessaie un onglet ou utilise le navigateur externe."; };
                    core.NavigationCompleted += (o, e) => { if (!e.IsSuccess) state.Text = "Page indisponible. Vérifie ta connexion ou utilise le navigateur externe."; };
                }
                // Reached on every successful call, both after a fresh start and when the core
                // already exists.
                browser.CoreWebView2.Navigate(next);
            }
            catch (Exception error)
            {
                state.Text = "Navigateur intégré indisponible. Le bouton Ouvrir dans mon navigateur donne accès aux mêmes outils.";
                tip.SetToolTip(state, error.Message);
                // Dropping the failed control lets the next Navigate attempt a full restart.
                if (browser != null) { browser.Dispose(); browser = null; }
            }
            finally
            {
                // Always cleared, even after a failure, so later calls are not locked out.
                starting = false;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tip.Dispose();
                if (browser != null) browser.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns null unless the core is up and a cookie matches on name, HttpOnly, Secure, host
        /// and path; a leading dot on the domain is stripped, so ".craft.portal.example" also
        /// matches.
        /// </summary>
        internal async Task<string> RegisterSessionCookie()
        {
            if (browser == null || browser.CoreWebView2 == null) return null;
            List<WebViewCore.CoreWebView2Cookie> cookies = await browser.CoreWebView2.CookieManager.GetCookiesAsync("https://craft.portal.example/");
            WebViewCore.CoreWebView2Cookie cookie = cookies.FirstOrDefault(c => c.Name == "craft_session" && c.IsHttpOnly && c.IsSecure && c.Domain.TrimStart('.') == "craft.portal.example" && c.Path == "/");
            // \A and \z anchor the whole value to 32 to 200 letters, digits, underscores or
            // hyphens; a 31-character value, or one containing "=", yields null.
            return cookie == null || !Regex.IsMatch(cookie.Value, @"\A[A-Za-z0-9_-]{32,200}\z") ? null : cookie.Value;
        }

        /// <summary>
        /// Polls every 100 ms up to 100 times, about ten seconds, and stops early if the control is
        /// disposed; ready means a core exists and no start is underway.
        /// </summary>
        internal async Task<bool> WaitReady()
        {
            for (int i = 0; i < 100 && !IsDisposed; i++)
            {
                if (browser != null && browser.CoreWebView2 != null && !starting) return true;
                await Task.Delay(100);
            }
            return false;
        }

        // Démarre le navigateur central (Enable) et signale son absence : l’appelant affiche alors BrowserMessage.
        internal async Task StartAsync() { Enable(); if (!await WaitReady()) throw new InvalidOperationException(state.Text); }
        /// <summary>
        /// Shows a short title in the label and the longer detail as its tooltip.
        /// </summary>
        internal void BrowserMessage(string title, string detail) { state.Text = title; tip.SetToolTip(state, detail); }

        /// <summary>
        /// Disallowed URLs are cancelled and the URI goes into the tooltip; allowed ones become
        /// next, so the external button follows the page, and the label shows the host.
        /// </summary>
        void OnNavigationStarting(object o, WebViewCore.CoreWebView2NavigationStartingEventArgs e) { if (!CentralPolicy.Allowed(e.Uri)) { e.Cancel = true; state.Text = "Navigation externe bloquée : ouvre ce lien dans ton navigateur habituel si tu le souhaites."; tip.SetToolTip(state, e.Uri); } else { next = e.Uri; state.Text = new Uri(e.Uri).Host + " · connexion sécurisée"; } }
    }
}
