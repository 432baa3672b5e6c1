/*
 * Filters, displays and exports locally cached market orders, builds an admin page whose buttons
 * start hub requests, and turns clipboard copies made from the game window into a pending page of
 * chest movements. RenderMarket rebuilds marketDisplayed from marketBook using the current
 * filters, and ExportMarket and ClearMarket depend on that list and book. Once a window handle
 * exists, WndProc receives clipboard notifications, and with the reader switched on by
 * ToggleNativeReader it defers to TryReadNativeClipboard. That method merges the parsed lines into
 * nativePage, which stays tied to nativePageTarget until it is reviewed or cleared. Admin actions
 * first check the session's operator flag with RequireNativeAdmin and clear private grids when the
 * check fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        void RenderMarket()
        {
            // Nothing is rendered while a filter change is in progress or while the region or side
            // combo has no selection.
            if (marketChanging || marketRegion.SelectedIndex < 0 || marketSide.SelectedIndex < 0) return;
            DateTime now = DateTime.UtcNow;
            // Freshness selection index 1 gives a 1 hour window, index 2 gives 0.25 hours (15
            // minutes), and any other index gives 24 hours.
            double hours = marketFresh.SelectedIndex == 1 ? 1 : marketFresh.SelectedIndex == 2 ? 0.25 : 24;
            // A null server means no region filter, which is the case for selection 0 or any index
            // above 3.
            string server = marketRegion.SelectedIndex == 1 ? "europe" : marketRegion.SelectedIndex == 2 ? "americas" : marketRegion.SelectedIndex == 3 ? "asia" : null;
            string place = marketLocation.SelectedValue as string, search = marketSearch.Text.Trim();
            // An order is kept if it was observed within the window or has an expiry still in the
            // future. For example, with the 1 hour window an order seen 3 hours ago that expires
            // tomorrow is still shown. The search text matches the raw item id or its label,
            // ignoring case, and the newest observations come first.
            marketDisplayed = marketBook.Orders.Where(r => (marketSide.SelectedIndex == 0 || r.Side == (marketSide.SelectedIndex == 1 ? "sell" : "buy")) && (search.Length == 0 || (r.Item + " " + MailItems.Label(r.Item)).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) && (server == null || r.Region == server) && (string.IsNullOrEmpty(place) || r.Location == place) && ((now - LanleTo.MarketRules.Utc(r.Observed)).TotalHours <= hours || r.Expires != null && LanleTo.MarketRules.Utc(r.Expires) > now)).OrderByDescending(r => r.Observed).ToList();
            // Only the first 1500 rows are bound to the grid, but marketDisplayed keeps every
            // match, so the totals line and the CSV export cover rows the grid does not show.
            marketGrid.DataSource = marketDisplayed.Take(1500).Select(r => new
            {
                Objet = MailItems.Label(r.Item),
                Serveur = LanleTo.MarketRules.RegionName(r.Region),
                Lieu = LanleTo.MarketRules.LocationName(r.Location),
                Sens = r.Side == "sell" ? "Vente" : "Achat",
                Enchantement = r.Enchantment,
                Qualite = r.Quality,
                Prix_unitaire = r.Price,
                Quantite = r.Quantity,
                Releve = LanleTo.MarketRules.Utc(r.Observed).ToLocalTime().ToString("dd/MM HH:mm:ss"),
                Ordre_ID = r.Id
            }).ToList();
            // One summary row per item, region, location, quality and enchantment combines the
            // cheapest sell offer and the highest buy offer found among the filtered orders.
            marketBest.DataSource = marketDisplayed.GroupBy(r => new { r.Item, r.Region, r.Location, r.Quality, r.Enchantment })
                .Select(g =>
                {
                    // The lowest RawPrice wins, and ties go to the most recent observation. When
                    // the group has no sell order, the column shows empty.
                    var sell = g.Where(r => r.Side == "sell").OrderBy(r => r.RawPrice).ThenByDescending(r => r.Observed).FirstOrDefault();
                    // The highest RawPrice wins, and ties again go to the most recent observation.
                    var buy = g.Where(r => r.Side == "buy").OrderByDescending(r => r.RawPrice).ThenByDescending(r => r.Observed).FirstOrDefault();
                    return new
                    {
                        Objet = MailItems.Label(g.Key.Item),
                        Vente_min = sell == null ? (decimal?)null : sell.Price,
                        Achat_max = buy == null ? (decimal?)null : buy.Price,
                        Lieu = LanleTo.MarketRules.LocationName(g.Key.Location), Niveau = "." + g.Key.Enchantment + " · " + new[] { "", "Normale", "Bonne", "Remarquable", "Excellente", "Chef-d’œuvre" }[g.Key.Quality],
                        Serveur = LanleTo.MarketRules.RegionName(g.Key.Region),
                        Vente_releve = sell == null ? "—" : LanleTo.MarketRules.Utc(sell.Observed).ToLocalTime().ToString("dd/MM HH:mm:ss"),
                        Achat_releve = buy == null ? "—" : LanleTo.MarketRules.Utc(buy.Observed).ToLocalTime().ToString("dd/MM HH:mm:ss"),
                        Annonces = g.Count()
                    };
                }).Take(1500).ToList();
            // Column headers come from the anonymous type's property names, so underscores become
            // spaces and price columns get a grouped format with up to four decimals.
            foreach (DataGridView table in new[] { marketGrid, marketBest })
                foreach (DataGridViewColumn column in table.Columns)
                {
                    column.HeaderText = column.HeaderText.Replace('_', ' ');
                    if (column.Name == "Objet") column.MinimumWidth = 200;
                    if (column.Name == "Prix_unitaire" || column.Name == "Vente_min" || column.Name == "Achat_max") column.DefaultCellStyle.Format = "#,0.####";
                }
            // Stop stays enabled while the cache has unsaved changes, even when the capture is not
            // running.
            marketStart.Enabled = !MarketRunning; marketStop.Enabled = MarketRunning || marketDirty;
            marketTotals.Text = marketDisplayed.Count + " offres filtrées · " + marketBook.Orders.Count + " conservées" + (marketLast == null ? "" : " · " + marketLast.pages + " pages reçues · " + marketLast.invalid + " offres ignorées") + (marketBook.Removed > 0 ? " · " + marketBook.Removed + " anciennes offres retirées du cache" : "") + (marketSaveBlocked ? " · enregistrement du cache bloqué" : "");
        }
        void ExportMarket()
        {
            // The view is rendered again first so the export uses the current filters rather than
            // a stale list.
            RenderMarket(); if (marketDisplayed.Count == 0) throw new Exception("Aucun prix pour ces filtres. Consulte quelques offres dans Albion avec le relevé actif.");
            string target = PickSave("Prix CSV (*.csv)|*.csv", "SOLNERA-prix-marche.csv"); if (target == null) return;
            // Fields are separated by semicolons, and the header names the columns in the same
            // order as the values written below.
            StringBuilder b = new StringBuilder("Serveur;Lieu_ID;Lieu;Objet_ID;Objet;Sens;Enchantement;Qualite;Prix_unitaire_silvers;Quantite;Releve_UTC;Expiration_UTC;Ordre_ID\r\n");
            // The price is written with the invariant culture, so the decimal separator is a dot
            // whatever the user's locale.
            foreach (var r in marketDisplayed) b.AppendLine(string.Join(";", Csv(r.Region), Csv(r.Location), Csv(LanleTo.MarketRules.LocationName(r.Location)), Csv(r.Item), Csv(MailItems.Label(r.Item)), Csv(r.Side), r.Enchantment, r.Quality, r.Price.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Quantity, Csv(r.Observed), Csv(r.Expires), Csv(r.Id)));
            // The leading byte order mark lets spreadsheet programs detect the file's Unicode
            // encoding.
            Model.AtomicWrite(target, "\uFEFF" + b);
        }
        void ClearMarket()
        {
            // Clearing is refused while capture runs, so incoming orders cannot be written into a
            // book that is being replaced.
            if (MarketRunning) throw new Exception("Arrête le relevé avant de vider les anciens prix.");
            if (MessageBox.Show(this, "Vider les prix locaux ? Une copie du fichier actuel sera conservée. Cela ne change rien dans Albion.", "Prix du marché", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // A copy of the existing cache is kept beside it, with a millisecond timestamp suffix
            // so repeated clears do not overwrite each other.
            if (File.Exists(MarketPath)) File.Copy(MarketPath, MarketPath + ".before-clear-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            // The dirty flag makes SaveMarket write the empty book, and the save block is lifted
            // so the write is attempted.
            LanleTo.MarketBook old = marketBook; marketBook = new LanleTo.MarketBook(); marketDirty = true; marketSaveBlocked = false;
            try { SaveMarket(); }
            catch { marketBook = old; throw; }
            RefreshMarketLocations(); RenderMarket(); marketState.Text = "Prix locaux vidés. Démarre le relevé puis consulte le marché dans Albion.";
        }
        void ClearNativePrivate()
        {
            if (backupCloudList != null) backupCloudList.Items.Clear();
            // Cloud backup is shown as on only when a session exists and the saved preference
            // belongs to that same actor.
            if (backupCloudEnabled != null) backupCloudEnabled.Checked = playerSession != null && backupPreferences.Cloud && backupPreferences.Actor == playerSession.actor;
            ClearAdminPrivate();
        }
        void ClearAdminPrivate()
        {
            // Both cached admin results are dropped along with the grid bindings, so a later
            // session cannot see the previous operator's data.
            nativeAdminAccounts = null;
            nativeAdminSubscriptions = null;
            adminAccountsGrid.DataSource = null;
            adminSubscriptionsGrid.DataSource = null;
            if (nativeAdminState != null) nativeAdminState.Text = "Connecte le compte administrateur SOLNERA pour utiliser cet espace.";
        }
        void MakeNativeAdminPage(Control host)
        {
            // The layout has three rows: a fixed status row, a fixed action row and a tab area
            // that takes the remaining height.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            host.Controls.Add(root);
            nativeAdminState = Theme.Label("Espace réservé à l’administrateur SOLNERA. Les droits sont vérifiés par le serveur à chaque lecture et modification.", 10F, Theme.Gold);
            nativeAdminState.Dock = DockStyle.Fill;
            root.Controls.Add(nativeAdminState, 0, 0);
            FlowLayoutPanel actions = Flow();
            // The handlers discard the returned task, so the button click returns at once and any
            // exception remains inside the task instead of reaching the click handler.
            HubButton(actions, "Vérifier les services", delegate { var task = RefreshNativeAdminHealth(); });
            HubButton(actions, "Actualiser mes données", delegate { var task = RefreshNativeAdmin(); });
            root.Controls.Add(actions, 0, 1);
            ManagerTabs tabs = new ManagerTabs { Dock = DockStyle.Fill };
            root.Controls.Add(tabs, 0, 2);
            TabPage accounts = Page(tabs, "Comptes et accès");
            TabPage subs = Page(tabs, "Abonnements · consultation");
            TableLayoutPanel comptes = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            comptes.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            comptes.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            comptes.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            accounts.Controls.Add(comptes);
            FlowLayoutPanel search = Flow();
            search.Controls.Add(adminSearch);
            ManagerButton find = new ManagerButton { Text = "Rechercher", Width = 150 };
            // A new search always starts again at page 0.
            find.Click += async delegate { nativeAdminPage = 0; await RefreshNativeAdmin(); };
            search.Controls.Add(find);
            comptes.Controls.Add(search, 0, 0);
            comptes.Controls.Add(adminAccountsGrid, 0, 1);
            FlowLayoutPanel pager = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            foreach (KeyValuePair<string, Action> action in new[]
            {
                new KeyValuePair<string, Action>("Page précédente", delegate { if (nativeAdminPage > 0) nativeAdminPage--; var task = RefreshNativeAdmin(); }),
                new KeyValuePair<string, Action>("Page suivante", delegate { if (nativeAdminAccounts != null && nativeAdminAccounts.more) { nativeAdminPage++; var task = RefreshNativeAdmin(); } }),
                new KeyValuePair<string, Action>("Suspendre / rétablir l’accès", delegate { var task = SetNativeAdminRestricted(false); }),
                new KeyValuePair<string, Action>("Déconnecter le compte", delegate { var task = SetNativeAdminRestricted(true); })
            })
            {
                ManagerButton button = HubButton(pager, action.Key, action.Value);
                button.Width = 245;
                button.Height = 34;
            }
            comptes.Controls.Add(pager, 0, 2);
            TableLayoutPanel subscriptions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            subscriptions.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); subscriptions.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); subscriptions.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            subs.Controls.Add(subscriptions);
            Label note = Theme.Label("Plans et statuts enregistrés dans SOLNERA. Cet écran ne déclenche aucun paiement et ne modifie pas les contrats.", 10F, Theme.Muted);
            note.Dock = DockStyle.Fill; subscriptions.Controls.Add(note, 0, 0);
            subscriptions.Controls.Add(adminSubscriptionsGrid, 0, 1);
            FlowLayoutPanel subscriptionPager = Flow();
            HubButton(subscriptionPager, "Abonnements précédents", delegate { if (subscriptionPage > 0) subscriptionPage--; var task = RefreshSubscriptions(); });
            HubButton(subscriptionPager, "Abonnements suivants", delegate { if (nativeAdminSubscriptions != null && nativeAdminSubscriptions.more) { subscriptionPage++; var task = RefreshSubscriptions(); } });
            subscriptions.Controls.Add(subscriptionPager, 0, 2);
            // Subscriptions are loaded lazily the first time their tab is selected, and they are
            // not loaded again on later switches while a result is held.
            tabs.SelectedIndexChanged += delegate { if (tabs.SelectedIndex == 1 && nativeAdminSubscriptions == null) { subscriptionPage = 0; var task = RefreshSubscriptions(); } };
        }
        void RequireNativeAdmin()
        {
            // Private admin data is cleared before the exception, so losing operator rights also
            // empties the screen.
            if (playerSession == null || !playerSession.@operator) { ClearNativePrivate(); throw new Exception("Connecte le compte administrateur SOLNERA. Cet espace n’est pas accessible aux autres joueurs."); }
        }
        async Task RefreshNativeAdminHealth()
        {
            RequireNativeAdmin();
            var health = await HubGet<NativeAdmin>("/api/manager/native-admin?kind=health&page=0");
            // The response's actor and check time are passed to HubRules.Proof with the session's
            // actor before any health field is displayed.
            HubRules.Proof(health.actor, health.checked_at, playerSession.actor);
            nativeAdminState.Text = "Services : site " + (health.web ? "joignable" : "non confirmé") + ", bot Discord " + (health.connected ? "connecté" : "indisponible") + ", sauvegardes " + (health.backups ? "disponibles" : "non confirmées") + ", paiements " + (health.live_billing_enabled ? "actifs" : "inactifs") + ", " + health.guilds + " guilde(s).";
        }
        internal void RenderNativeForTest(string path)
        {
            // A fixed two-line sample page, one positive and one negative quantity, is installed
            // for the selected chest so that ReviewChestPage renders to the given path.
            GuildChest chest = RequireChest(); nativePage = new List<ChestEntry> { new ChestEntry { At = "2026-10-26T18:35:16.0000000Z", Player = "Joueur fictif", Item = "Canne de l’expert", Quantity = 1, Enchantment = 1, Quality = 2 }, new ChestEntry { At = "2026-10-26T06:50:26.0000000Z", Player = "Artisan fictif", Item = "Sac de l’adepte", Quantity = -2, Quality = 1 } }; nativePageTarget = chest.Id; nativeRenderPath = path;
            // The finally block restores the reader state even if rendering throws, so the sample
            // never stays as a pending page.
            try { ReviewChestPage(chest, nativePage); } finally { nativeRenderPath = null; nativePage = null; nativePageTarget = null; }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The handle is stored because the listener is registered for that exact handle and
            // must be removed with it later.
            clipboardWindow = Handle;
            try { clipboardListener = AddClipboardFormatListener(clipboardWindow); } catch (EntryPointNotFoundException) { clipboardListener = false; } // absent sous Mono : « Coller le registre » reste disponible
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The listener is unregistered before the base call destroys the window, while the
            // stored handle is still the registered one.
            if (clipboardListener) { RemoveClipboardFormatListener(clipboardWindow); clipboardListener = false; }
            clipboardWindow = IntPtr.Zero;
            base.OnHandleDestroyed(e);
        }
        static bool IsGameWindow(IntPtr window)
        {
            // A null handle or a window whose owning thread id cannot be resolved counts as not
            // belonging to the game.
            if (window == IntPtr.Zero) return false;
            uint id;
            GetWindowThreadProcessId(window, out id);
            if (id == 0) return false;
            try
            {
                // Any failure to open the process, for example because it has already exited, is
                // treated as a different window.
                using (Process process = Process.GetProcessById((int)id))
                    return process.ProcessName.Equals("Albion-Online", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        protected override void WndProc(ref Message message)
        {
            // Every message is handled by the base class first. Only the filtered clipboard
            // message continues, and none does once the form is disposed.
            base.WndProc(ref message);
            if (message.Msg != 0x031D || IsDisposed) return;
            // While guild clipboard mode is active, it takes every notification and the chest
            // reader does not run.
            if (guildClipboardActive != null)
            {
                GuildClipboardChanged();
                return;
            }
            if (!nativeEnabled) return;
            uint sequence = GetClipboardSequenceNumber();
            // The clipboard sequence number removes duplicate notifications for the same clipboard
            // content.
            if (sequence == nativeSequence) return;
            nativeSequence = sequence;
            // The copy is accepted only if the game owns the clipboard or is the foreground
            // window.
            if (!IsGameWindow(GetClipboardOwner()) && !IsGameWindow(GetForegroundWindow())) return;
            // The target is captured so that the deferred explicit read is skipped if the user
            // switches chest or stops the reader in the meantime.
            string target = nativeTarget;
            // Reading is posted instead of done inside WndProc. The passive read merges the page,
            // and then a second posted explicit read opens the review when a chest is still
            // selected.
            BeginInvoke(new Action(delegate { TryReadNativeClipboard(false); if (nativeEnabled && target == nativeTarget && SelectedChest() != null) BeginInvoke(new Action(ReadCurrentNativeClipboard)); }));
        }
        void StopNativeReader(bool clearPage)
        {
            nativeEnabled = false;
            // With clearPage false, lines already received stay pending for the same chest.
            if (clearPage)
            {
                nativePage = null;
                nativePageTarget = null;
            }
            UpdateNativeButton();
        }
        void UpdateNativeButton()
        {
            if (nativeToggle == null) return;
            nativeToggle.Text = nativeEnabled ? "Arrêter la copie Albion" : "Activer la copie Albion";
            nativeToggle.Primary = nativeEnabled;
            nativeToggle.Invalidate();
        }
        void ToggleNativeReader()
        {
            // The two clipboard modes exclude each other, so guild mode is stopped before the
            // native reader is toggled either way.
            StopGuildClipboard();
            if (nativeEnabled)
            {
                StopNativeReader(false);
                visualReaderState = "Copie Albion arrêtée.";
                RefreshChestDetails();
                return;
            }
            GuildChest chest = RequireChest();
            RequireRegisterOperation(chest.DiscordGuildId);
            // A chest that already holds image readings is refused, so the same movements are not
            // recorded twice by both methods.
            if (chest.Entries.Any(e => e.Visual)) throw new Exception("Ce suivi contient des lectures d’image. Crée un suivi distinct pour les registres natifs afin d’éviter les doublons.");
            if (!clipboardListener) throw new Exception("La surveillance des copies n’est pas disponible. Utilise « Coller le registre ».");
            StopVisualReader();
            nativeTarget = chest.Id;
            // The current sequence is recorded so that text already on the clipboard when the
            // reader starts is not read as a new copy.
            nativeSequence = GetClipboardSequenceNumber();
            nativeEnabled = true;
            UpdateNativeButton();
            CaptureStatus.Write("native_enabled", "En attente d’une copie Albion.");
            visualReaderState = "Copie Albion activée pour " + chest.Name + ". Dans le registre, clique sur Copier après avoir choisi la page.\nLe texte exporté est lu localement ; seule ta confirmation ajoute les lignes au coffre.";
            RefreshChestDetails();
        }
        void TryReadNativeClipboard(bool explicitRead)
        {
            try
            {
                GuildChest chest = RequireChest(); RequireRegisterOperation(chest.DiscordGuildId);
                // Passive reads are dropped when the reader is off or points at another chest.
                // Explicit reads skip this check.
                if (!explicitRead && (!nativeEnabled || chest.Id != nativeTarget)) return;
                if (!Clipboard.ContainsText()) return;
                string raw = Clipboard.GetText(TextDataFormat.UnicodeText);
                List<ChestEntry> found = ChestLedger.ParseNative(raw);
                // Pending lines are reused only if they belong to this chest. They are copied into
                // a candidate, so a failed merge or an overflow leaves nativePage unchanged.
                GuildChest candidate = new GuildChest { Name = chest.Name, Guild=chest.Guild, Server=chest.Server, Entries = nativePage != null && nativePageTarget == chest.Id ? nativePage.ToList() : new List<ChestEntry>() };
                ChestLedger.MergePage(candidate, found, DateTime.UtcNow.ToString("o"));
                // Example: 4 990 pending lines plus 20 new ones gives 5 010, which is rejected
                // before being stored.
                if (candidate.Entries.Count > 5000) throw new Exception("Valide les pages déjà reçues avant d’en copier d’autres (5 000 lignes maximum en attente).");
                nativePage = candidate.Entries;
                nativePageTarget = chest.Id;
                CaptureStatus.Write("native_ready", nativePage.Count + " mouvements natifs à vérifier.");
                visualReaderState = nativePage.Count + " lignes natives reçues. Vérifie le coffre puis ajoute la page au bilan.";
                status.Text = visualReaderState;
                RefreshChestDetails();
                if (explicitRead) ReviewNativePage();
            }
            catch (ExternalException)
            {
                visualReaderState = "Le presse-papiers est occupé. Réessaie Copier dans Albion ou « Coller le registre ».";
                RefreshChestDetails();
            }
            catch (Exception error)
            {
                // For an explicit paste the error goes to the caller. For a passive copy it is
                // only shown in the reader status.
                if (explicitRead) throw;
                visualReaderState = "Copie reçue, mais le format du registre n’est pas reconnu : " + error.Message;
                RefreshChestDetails();
            }
        }
        void ReadCurrentNativeClipboard() { TryReadNativeClipboard(true); }
        void ReviewCapturedPage()
        {
            // A pending native page takes priority. The image-based review runs only when no
            // native lines are waiting.
            if (nativePage != null) ReviewNativePage();
            else ReviewVisualPage();
        }
    }
}
