/*
 * Builds and drives two parts of the main form: a session-history page and a live combat page. The
 * history page lists archived and current play sessions in pages of 200, compares the silver flow
 * of two months and exports one month to JSON. History loads run the SessionHistory query on a
 * worker thread, and a request counter lets only the newest result reach the grid. The combat page
 * starts a reader client and polls its latest snapshot on a timer, rendering meters, grids and
 * totals and saving about every five seconds. Closing the form stops and saves the measure, and
 * cancels the close if that fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// Folder that holds the store file; archive files and history queries are resolved
        /// relative to it.
        /// </summary>
        string DataRoot { get { return Path.GetDirectoryName(store.PathName); } }
        /// <summary>
        /// Passes the current session list to SessionHistory.Archive with the current UTC time. If
        /// the same list instance comes back, nothing was archived and nothing is saved. Otherwise
        /// the new list is swapped in and saved. If the save throws, the old list reference is put
        /// back and the exception is rethrown, while universeDirty stays true.
        /// </summary>
        void ArchiveClosedSessions()
        {
            // Same guard as LoadSessionHistory: nothing is archived while the universe is blocked.
            if (universeBlocked) return;
            var before = universe.Sessions;
            var after = SessionHistory.Archive(DataRoot, before, DateTime.UtcNow);
            // This is a reference comparison, not a content comparison, so it depends on Archive
            // returning its input unchanged when it has nothing to move.
            if (ReferenceEquals(before, after)) return;
            universe.Sessions = after;
            universeDirty = true;
            try { SaveUniverse(); }
            catch { universe.Sessions = before; throw; }
            // Play choices are refreshed only after a successful save.
            RefreshPlayChoices();
        }
        /// <summary>
        /// Five rows: filters (45), status text (52), the grid filling the remaining height, paging
        /// buttons (45) and the month comparison (132).
        /// </summary>
        void MakeHistoryPage(Control page)
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(8) };
            foreach (int height in new[] { 45, 52 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
            page.Controls.Add(layout);

            var filters = Flow();
            historyMonth.Width = 170;
            historySearch.Width = 270;
            filters.Controls.Add(historyMonth);
            filters.Controls.Add(historySearch);
            // Searching goes back to page one. The returned task is kept in a discarded local, so
            // the click handler does not await it.
            HubButton(filters, "Rechercher", delegate { historyOffset = 0; var loading = LoadSessionHistory(); });
            // Only Button children are resized, so the month combo and search box keep the widths
            // set above.
            foreach (var button in filters.Controls.OfType<Button>())
            {
                button.Width = 220;
                button.Height = 32;
                button.Margin = new Padding(0, 0, 6, 0);
            }
            layout.Controls.Add(filters, 0, 0);

            historyState = Theme.Label("Sessions terminées archivées automatiquement par mois. Recherche par personnage, serveur, call ou date. Les mesures restent sur ce PC.", 10, Theme.Muted);
            historyState.Dock = DockStyle.Fill;
            layout.Controls.Add(historyState, 0, 1);
            layout.Controls.Add(historyGrid, 0, 2);

            var pages = Flow();
            // Steps back 200 rows, clamped at zero. For example, offset 200 becomes 0, and offset
            // 0 stays 0.
            historyPrevious = HubButton(pages, "Précédent", delegate { historyOffset = Math.Max(0, historyOffset - 200); var loading = LoadSessionHistory(); });
            // Advances 200 rows with no upper bound; RenderHistoryRows disables this button when
            // no row exists beyond the current page.
            historyNext = HubButton(pages, "Suivant", delegate { historyOffset += 200; var loading = LoadSessionHistory(); });
            // Month lists are rebuilt before reloading, so a month file created by archiving
            // appears in the selectors.
            HubButton(pages, "Archiver maintenant", delegate { Run(delegate { ArchiveClosedSessions(); RefreshHistoryMonths(); var loading = LoadSessionHistory(); }); });
            HubButton(pages, "Exporter ce mois", delegate { Run(ExportHistoryMonth); });
            foreach (Control control in pages.Controls)
            {
                control.Width = 165;
                control.Height = 32;
                control.Margin = new Padding(0, 0, 6, 0);
            }
            layout.Controls.Add(pages, 0, 3);

            var comparison = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            comparison.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            comparison.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var selectors = Flow();
            compareMonthA.Width = 150;
            compareMonthB.Width = 150;
            selectors.Controls.Add(compareMonthA);
            selectors.Controls.Add(compareMonthB);
            // Awaited comparison inside an async delegate; its exceptions are caught here and
            // shown in a message box.
            HubButton(selectors, "Comparer les mois", async delegate { try { await CompareHistoryMonths(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Comparer les mois"); } });
            selectors.Padding = Padding.Empty;
            foreach (var button in selectors.Controls.OfType<Button>())
            {
                button.Height = 32;
                button.Margin = new Padding(0, 0, 6, 0);
            }
            comparison.Controls.Add(selectors, 0, 0);
            historyComparison = Theme.Label("Choisis deux mois pour comparer leurs relevés. Les flux de silvers ne sont pas une rentabilité.", 10, Theme.Gold);
            historyComparison.Dock = DockStyle.Fill;
            comparison.Controls.Add(historyComparison, 0, 1);
            layout.Controls.Add(comparison, 0, 4);

            // Reloads only once the form has been shown and not while RefreshHistoryMonths is
            // repopulating the combo, which itself raises SelectedIndexChanged.
            historyMonth.SelectedIndexChanged += delegate { if (!historyReady || historyRefreshing) return; historyOffset = 0; var loading = LoadSessionHistory(); };
            // Each keystroke restarts the debounce timer, so the query runs only after typing
            // pauses for the timer's interval.
            historySearch.TextChanged += delegate { historyDebounce.Stop(); historyDebounce.Start(); };
            // Stopping on the first tick makes the debounce timer fire once per pause.
            historyDebounce.Tick += delegate { historyDebounce.Stop(); historyOffset = 0; var loading = LoadSessionHistory(); };
            Shown += delegate { historyReady = true; };
            // Clearing historyReady stops month-change events from starting loads after close; the
            // debounce timer is then disposed.
            FormClosed += delegate
            {
                historyReady = false;
                historyDebounce.Dispose();
            };

            // Fills the selectors once while the page is built. historyReady is still false here,
            // so the selection change does not trigger a load.
            RefreshHistoryMonths();
        }
        /// <summary>
        /// Merges month names taken from archive file names (extension removed) with the months of
        /// in-memory sessions, removes duplicates and sorts them descending. The previous selection
        /// is kept if it still exists; otherwise "Tous les mois" at index 0 is selected, which
        /// loads treat as no month filter. Comparison box A gets the first month and box B the
        /// second; with a single month, both boxes show it.
        /// </summary>
        void RefreshHistoryMonths()
        {
            // Returns early when called before the history page has been built.
            if (historyState == null) return;
            historyRefreshing = true;
            try
            {
                var months = SessionHistory.Files(DataRoot)
                    .Select(Path.GetFileNameWithoutExtension)
                    .Concat(universe.Sessions.Select(SessionHistory.Month))
                    .Distinct()
                    .OrderByDescending(x => x)
                    .ToArray();
                string current = historyMonth.SelectedItem as string;
                historyMonth.Items.Clear();
                historyMonth.Items.Add("Tous les mois");
                historyMonth.Items.AddRange(months);
                historyMonth.SelectedItem = current != null && historyMonth.Items.Contains(current) ? current : "Tous les mois";
                foreach (var box in new[] { compareMonthA, compareMonthB }) { box.Items.Clear(); box.Items.AddRange(months); }
                if (months.Length > 0) { compareMonthA.SelectedIndex = 0; compareMonthB.SelectedIndex = Math.Min(1, months.Length - 1); }
            }
            catch (Exception ex) { historyState.Text = "Archives conservées : " + ex.Message; }
            finally { historyRefreshing = false; }
        }
        /// <summary>
        /// Increments historyRequest and captures offset, month and query before the await. The
        /// query then runs on the thread pool, and the rows from the offset onward go to
        /// RenderHistoryRows. That method drops them if a newer request has started. For example,
        /// two quick searches get sequences 5 and 6; if 5 finishes last, its rows are ignored.
        /// </summary>
        async Task LoadSessionHistory()
        {
            // Throws instead of returning; callers that discard the task never see this exception.
            if (universeBlocked) throw new InvalidOperationException("L’archive de sessions est ignorée tant que l’univers est verrouillé.");
            int sequence = ++historyRequest;
            int offset = Math.Max(0, historyOffset);
            // Index 0 ("Tous les mois") or -1 (nothing selected) means no month filter.
            string month = historyMonth.SelectedIndex <= 0 ? null : historyMonth.SelectedItem as string;
            string query = historySearch.Text.Trim();
            historyState.Text = "Archive du mois sélectionnée, puis plages de 200 lignes seulement. Les sessions d’aujourd’hui restent les plus rapides.";
            var monthly = await Task.Run(delegate { return SessionHistory.Query(DataRoot, universe.Sessions, month, query); });
            // Keeps every row after the offset, not just 200, so the renderer can tell whether a
            // next page exists.
            var rows = monthly.Skip(offset).ToList();
            RenderHistoryRows(sequence, offset, rows);
        }
        /// <summary>
        /// Requires a specific month and exports only that month's sessions that have Ended set.
        /// The archive is validated before the save dialog opens; a cancelled dialog (null path)
        /// writes nothing.
        /// </summary>
        void ExportHistoryMonth()
        {
            string month = historyMonth.SelectedIndex <= 0 ? null : historyMonth.SelectedItem as string;
            if (month == null) throw new Exception("Choisis un mois précis avant de l’exporter.");
            var archive = new HistoryMonth
            {
                Month = month,
                Sessions = SessionHistory.Query(DataRoot, universe.Sessions, month, null).Where(x => x.Ended != null).ToList(),
            };
            SessionHistory.Validate(archive);
            string path = PickSave("Archive mensuelle JSON (*.json)|*.json", "SOLNERA-sessions-" + month + ".json");
            if (path != null) Model.AtomicWrite(path, Model.Json().Serialize(archive));
        }
        /// <summary>
        /// Receives rows starting at the offset. Next is enabled only when more than 200 remain, so
        /// exactly 200 rows disables it. The first 200 rows are projected into anonymous objects
        /// whose property names become the grid columns.
        /// </summary>
        void RenderHistoryRows(int sequence, int offset, List<PlaySession> rows)
        {
            if (sequence != historyRequest || IsDisposed) return;
            historyNext.Enabled = rows.Count > 200;
            historyPrevious.Enabled = offset > 0;
            historyGrid.DataSource = rows.Take(200).Select(s =>
            {
                var totals = s.Totals();
                // Start time is converted from UTC to local time for display. Etat is "En cours"
                // without Ended; "Partiel" if ended and interrupted or its totals are partial;
                // otherwise "Terminé".
                return new { Started = UniverseRules.Utc(s.Started).ToLocalTime().ToString("dd/MM/yyyy HH:mm"), s.Player, s.Server, Call = s.CallTitle ?? "Session personnelle", totals.Fame, totals.Harvest, totals.Crafts, totals.SilverIn, totals.SilverOut, Etat = s.Ended == null ? "En cours" : ((s.Interrupted || totals.Partial) ? "Partiel" : "Terminé") };
            }).ToList();
            historyGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // The Call column is 200 wide and every other column 135; underscores in headers
            // become spaces.
            foreach (DataGridViewColumn column in historyGrid.Columns) { column.Width = column.Name == "Call" ? 200 : 135; column.HeaderText = column.HeaderText.Replace('_', ' '); }
            // Page number is offset / 200 + 1, so offset 400 shows page 3.
            historyState.Text = "Page " + (offset / 200 + 1) + " · " + Math.Min(rows.Count, 200) + " session(s) affichée(s). Archives mensuelles selon le mois UTC. Aucun relevé ajouté pendant l’absence de lecture.";
        }
        /// <summary>
        /// Loads sessions from every month on a worker thread and keeps those whose month is either
        /// selected one. For each month, SilverIn minus SilverOut is summed over sessions whose
        /// Started text begins with that month's string. Delta is B minus A, as a percentage of
        /// |A|, or "n/a" when |A| is below 0.01. Example: A = 1000 and B = 1500 give Δ +500 and
        /// +50.0%; A = -200 and B = -100 give Δ +100 and +50.0%.
        /// </summary>
        async Task CompareHistoryMonths()
        {
            string left = compareMonthA.SelectedItem as string, right = compareMonthB.SelectedItem as string;
            // Both comparison boxes are empty when no month exists.
            if (left == null || right == null) throw new Exception("Aucun mois archivé à comparer.");
            var loaded = await Task.Run(delegate { return SessionHistory.Query(DataRoot, universe.Sessions, null, null).Where(x => SessionHistory.Month(x) == left || SessionHistory.Month(x) == right).ToList(); });
            decimal a = loaded.Where(x => x.Started.StartsWith(left, StringComparison.Ordinal)).Sum(x => x.Totals().SilverIn - x.Totals().SilverOut);
            decimal b = loaded.Where(x => x.Started.StartsWith(right, StringComparison.Ordinal)).Sum(x => x.Totals().SilverIn - x.Totals().SilverOut);
            decimal delta = b - a;
            string percent = Math.Abs(a) < 0.01M ? "n/a" : ((delta / Math.Abs(a)) * 100M).ToString("+0.0;-0.0") + "%";
            historyComparison.Text = "Solde des silvers : " + left + " → " + a.ToString("N0") + " ; " + right + " → " + b.ToString("N0") + " (Δ " + delta.ToString("+0;-0") + ", " + percent + "). Ce flux ne valeur pas profit.";
        }
        /// <summary>
        /// Modal dialog whose text is a fixed header followed by three embedded resources. Any
        /// resource that is not found is skipped silently. The using block disposes the dialog
        /// after ShowDialog returns.
        /// </summary>
        void ShowLicenses()
        {
            using (var dialog = new Form { Text = "Licences et sources — SOLNERA Manager", Width = 900, Height = 650, StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Panel, ForeColor = Theme.Text })
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(14) };
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
                dialog.Controls.Add(layout);
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, BackColor = Theme.Panel, ForeColor = Theme.Text, Font = Theme.Font(10, FontStyle.Regular) };
                string value = "SOLNERA Manager — GPL-3.0-or-later\r\nSources correspondantes : https://releases.example/compagnon/releases/ZalviVan.source-0.7.0.0.zip\r\n\r\n";
                // These strings are used as exact manifest resource names.
                foreach (string resource in new[] { "AppLicense", "SdkLicense", "SdkNotice" })
                {
                    using (var stream = GetType().Assembly.GetManifestResourceStream(resource))
                        if (stream != null) using (var reader = new StreamReader(stream)) value += reader.ReadToEnd() + "\r\n\r\n";
                }
                text.Text = value;
                layout.Controls.Add(text, 0, 0);
                var actions = Flow();
                // UseShellExecute lets the operating system open the address with its default
                // handler.
                Add(actions, "Ouvrir les sources de cette version", delegate { Process.Start(new ProcessStartInfo("https://releases.example/compagnon/releases/ZalviVan.source-0.7.0.0.zip") { UseShellExecute = true }); });
                Add(actions, "Fermer", delegate { dialog.Close(); });
                layout.Controls.Add(actions, 0, 1);
                PaintControls(dialog);
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Two section tabs: the live counter and a grid of manual records. Live-tab rows are:
        /// measure selector (38), action buttons (44), state text (76), totals (28), and inner tabs
        /// filling the rest. The character and party settings panel is built first and later placed
        /// in the "Réglages" tab.
        /// </summary>
        void MakeLiveCombatPage(Control host)
        {
            var tabs = new ManagerTabs { Dock = DockStyle.Fill };
            host.Controls.Add(tabs);
            combatSectionTabs = tabs;
            // Switching sections refreshes the session bar.
            tabs.SelectedIndexChanged += delegate { UpdateSessionBar(); };
            var liveTab = Page(tabs, "Compteur en direct");
            var manualTab = Page(tabs, "Relevés manuels");
            var manualButtons = Flow();
            Add(manualButtons, "Ajouter un relevé", AddCombat);
            Add(manualButtons, "Supprimer", DeleteCombat);
            AddGrid(manualTab, combat, manualButtons);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            liveTab.Controls.Add(layout);
            var historyRow = Flow();
            historyRow.Padding = Padding.Empty;
            historyRow.Controls.Add(Theme.Label("Mes mesures", 10, Theme.Muted));
            historyRow.Controls.Add(combatHistory);
            layout.Controls.Add(historyRow, 0, 0);
            // Picking a measure re-renders the view, except while combatHistoryUpdating is set
            // during a programmatic refresh of the list.
            combatHistory.SelectedIndexChanged += delegate { if (!combatHistoryUpdating) RenderLiveCombat(); };

            var configuration = Flow();
            var label = Theme.Label("Personnage", 10, Theme.Muted); label.Width = 90;
            configuration.Controls.Add(label);
            configuration.Controls.Add(combatPlayer);
            label = Theme.Label("Groupe manuel", 9, Theme.Muted); label.Width = 135;
            configuration.Controls.Add(label);
            configuration.Controls.Add(combatParty);
            configuration.Controls.Add(combatAutoParty);
            // The manual party box is editable only when automatic party is off and no measure is
            // running.
            combatAutoParty.CheckedChanged += delegate { combatParty.Enabled = !combatAutoParty.Checked && !CombatRunning; };
            // The first flow panel is kept for the settings tab, and the variable is reused for
            // the action buttons.
            var settings = configuration;
            configuration = Flow();
            configuration.Padding = Padding.Empty;
            configuration.AutoScroll = false;
            Add(configuration, "Démarrer une mesure", StartCombatLive);
            Add(configuration, "Arrêter", StopCombatLive);
            Add(configuration, "Enregistrer", SaveCombatLive);
            Add(configuration, "Voir le classement", ShowDisplayedCombatReport);
            layout.Controls.Add(configuration, 0, 1);

            combatLiveState.Dock = DockStyle.Fill;
            combatLiveState.Padding = new Padding(3, 3, 3, 0);
            layout.Controls.Add(combatLiveState, 0, 2);
            combatLiveTotals.Dock = DockStyle.Fill;
            combatLiveTotals.Padding = new Padding(3, 3, 3, 0);
            layout.Controls.Add(combatLiveTotals, 0, 3);
            combatTabs = new ManagerTabs { Dock = DockStyle.Fill };
            var playersTab = Page(combatTabs, "Joueurs");
            playersTab.Padding = Padding.Empty;
            playersTab.Controls.Add(liveMeters);
            liveMeters.Expandable = true;
            // The expand request on the player meters opens a separate meter window.
            liveMeters.ExpandRequested += new Action(OpenCombatMeterWindow);
            Page(combatTabs, "Chiffres").Controls.Add(combatLiveGrid);
            var spellTab = Page(combatTabs, "Sorts et lancements");
            spellTab.Padding = Padding.Empty;
            liveSpellDetails = new SpellDetails(Grid(), Grid());
            spellTab.Controls.Add(liveSpellDetails);
            Page(combatTabs, "Membres suivis").Controls.Add(combatPartyGrid);
            Page(combatTabs, "Réglages").Controls.Add(settings);
            layout.Controls.Add(combatTabs, 0, 4);

            // Does nothing without a reader. A new snapshot is rendered, and saved when more than
            // 5 s have passed since the last save. A failure, a stall, or a reader that stopped
            // after running calls CombatInterrupted. Its reason is the failure text first, then
            // the stall message, then EndReason. Otherwise a running reader marks recovery
            // healthy. On an exception, combatLastSave is reset so a failing save is retried after
            // another 5 s, not on every tick.
            combatLiveTimer.Tick += delegate
            {
                try
                {
                    if (combatReader == null) return;
                    var update = combatReader.Latest;
                    if (update != null)
                    {
                        combatSnapshot = update;
                        RenderLiveCombat();
                        if (DateTime.UtcNow - combatLastSave > TimeSpan.FromSeconds(5)) { SaveCombatLive(); combatLastSave = DateTime.UtcNow; }
                    }
                    if (combatReader.Failure != null || combatReader.Stalled || (combatWasRunning && !combatReader.Running))
                        CombatInterrupted(combatReader.Failure ?? (combatReader.Stalled ? "Lecteur sans réponse depuis 15 s." : combatReader.EndReason));
                    else if (combatReader.Running) combatRecovery.Healthy(DateTime.UtcNow);
                }
                catch (Exception problem) { combatLiveState.Text = "Mesure conservée en mémoire ; enregistrement non terminé : " + problem.Message; combatLastSave = DateTime.UtcNow; }
            };
            // Stops and saves the measure before closing. If that throws, the close is cancelled
            // and the message shown, so the window stays open.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                try { StopCombatLive(); }
                catch (Exception problem) { e.Cancel = true; MessageBox.Show(this, "La mesure n’a pas pu être enregistrée : " + problem.Message, "Compteur de combat"); }
            };
            // Timer and reader are disposed only after the form has closed.
            FormClosed += delegate { combatLiveTimer.Dispose(); if (combatReader != null) combatReader.Dispose(); };
        }
        /// <summary>
        /// Fills the character name from the recording defaults only when the box is empty, then
        /// refreshes the measure list with no preferred selection.
        /// </summary>
        void RefreshCombatDefault()
        {
            if (combatPlayer.Text.Length == 0) combatPlayer.Text = RecordingDefaults().Player;
            RefreshCombatHistory(null);
        }
        /// <summary>
        /// Runs the network compliance check first and does nothing if a reader is already running.
        /// The previous measure is saved before being replaced. The name must be non-empty with no
        /// control characters. In manual mode, the party is split on commas and semicolons, trimmed
        /// and deduplicated ignoring case, so "Ana, bob;ANA" gives Ana and bob. At most 48 names
        /// are allowed, each up to 100 characters.
        /// </summary>
        void StartCombatLive()
        {
            Compliance.RequireNetwork();
            if (combatReader != null && combatReader.Running) return;
            SaveCombatLive();
            var name = combatPlayer.Text.Trim();
            if (name.Length == 0 || name.Any(char.IsControl)) throw new Exception("Entre ton nom exact dans Albion.");
            var members = combatAutoParty.Checked ? new string[0] : combatParty.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (members.Length > 48 || members.Any(x => x.Length > 100 || x.Any(char.IsControl))) throw new Exception("Liste de groupe invalide (48 noms maximum).");
            // The old reader is disposed before its replacement is created.
            if (combatReader != null) combatReader.Dispose();
            combatReader = new CombatReaderClient();
            combatReader.Start(name, members, "combat", combatAutoParty.Checked);
            // Clears the snapshot and both detail views so the new measure starts empty.
            combatSnapshot = null;
            liveSpellDetails.UpdateData(null, null, 0);
            liveMeters.UpdateData(null, 0, null);
            combatRegion = CaptureServer();
            // Each measure gets a fresh GUID report id.
            combatReportId = Guid.NewGuid().ToString();
            // Selects the "live" entry; RenderLiveCombat treats any other selected value as a
            // saved measure.
            RefreshCombatHistory("live");
            // Lets the timer notice when the reader stops by itself.
            combatWasRunning = true;
            combatRecoveryPlayer = name;
            combatRecoveryServer = combatRegion;
            // Recovery records the start time and whether this start is a resume.
            combatRecovery.Started(DateTime.UtcNow, combatResuming);
            combatLastSave = DateTime.UtcNow;
            // Inputs stay locked while measuring; StopCombatLive unlocks them.
            combatPlayer.Enabled = false;
            combatParty.Enabled = false;
            combatAutoParty.Enabled = false;
            combatLiveGrid.DataSource = null; combatPartyGrid.DataSource = null;
            combatLiveTotals.Text = "Nouvelle mesure · en attente des premiers événements";
            combatLiveState.Text = "Ouverture du lecteur… Si ton personnage n’est pas identifié, change une fois de zone.";
            combatLiveTimer.Start();
        }
        /// <summary>
        /// combatRecovery.Stop is skipped when the stop comes from a fault or a resume. The timer
        /// is stopped before the reader, so no tick runs against a stopped reader. The reader's
        /// last snapshot is kept, and a fault stop marks it partial before it is saved and
        /// rendered.
        /// </summary>
        void StopCombatLive()
        {
            if (!combatFaultStop && !combatResuming) combatRecovery.Stop();
            combatLiveTimer.Stop();
            if (combatReader != null)
            {
                combatReader.Stop();
                if (combatReader.Latest != null) combatSnapshot = combatReader.Latest;
            }
            if (combatFaultStop && combatSnapshot != null) combatSnapshot.partial = true;
            combatWasRunning = false;
            combatPlayer.Enabled = true;
            // Manual party is re-enabled only when automatic party is off.
            combatParty.Enabled = !combatAutoParty.Checked;
            combatAutoParty.Enabled = true;
            SaveCombatLive();
            RenderLiveCombat();
        }
        /// <summary>
        /// Shows whatever DisplayedCombat returns; null clears every view. A selected value other
        /// than "live" means a saved measure, which uses its saved description as the state text. A
        /// live measure shows a partial prefix, group status, message and event counts.
        /// </summary>
        void RenderLiveCombat()
        {
            RefreshProgressSummary();
            var shown = DisplayedCombat();
            RefreshFloatingCombat();
            if (shown == null)
            {
                liveMeters.UpdateData(null, 0, null); liveSpellDetails.UpdateData(null, null, 0); combatLiveGrid.DataSource = null; combatPartyGrid.DataSource = null; combatLiveTotals.Text = "Aucune nouvelle mesure";
                return;
            }
            bool saved = combatHistory.SelectedValue as string != "live";
            liveMeters.UpdateData(shown.rows, shown.seconds, shown.spells);
            liveSpellDetails.UpdateData(shown.spells, shown.casts, shown.seconds);
            combatLiveState.Text = saved ? SavedCombatDescription() :
                ((shown.partial ? "Relevé partiel après interruption réseau. " : "") + CombatGroupStatus.Describe(shown) + "\n" + shown.message + " · " + shown.accepted + " événements retenus · " + shown.invalid + " messages ignorés.");
            // && binds tighter than ||, so the text is muted for saved measures or when neither
            // the snapshot nor the group status is partial, and gold otherwise.
            combatLiveState.ForeColor = saved || !shown.partial && !CombatGroupStatus.Partial(shown) ? Theme.Muted : Theme.Gold;
            // Totals are summed over every player row; the cast count comes from the spell list.
            combatLiveTotals.Text = shown.rows.Sum(r => r.Damage).ToString("N0") + " dégâts  ·  " + shown.rows.Sum(r => r.Healing).ToString("N0") + " soins  ·  " + shown.rows.Sum(r => r.Taken).ToString("N0") + " subis  ·  " + shown.seconds.ToString("N1") + " s  ·  " + shown.spells.Sum(x => x.Casts) + " lancements";
            combatLiveGrid.DataSource = shown.rows.Select(r => new { Joueur = r.Name, Guilde = r.Guild, DPS = r.Dps, HPS = r.Hps, Dégâts = r.Damage, Soins = r.Healing, Subis = r.Taken }).ToList();
            // Lists the union of active party and manual players, deduplicated ignoring case.
            // Someone found in both lists is labelled "groupe et manuel", otherwise "manuel" or
            // "groupe".
            combatPartyGrid.DataSource = shown.active_party.Concat(shown.manual_players).Distinct(StringComparer.OrdinalIgnoreCase).Select(x => new { Joueur = x, Suivi = shown.manual_players.Contains(x) && shown.active_party.Contains(x, StringComparer.OrdinalIgnoreCase) ? "groupe et manuel" : (shown.manual_players.Contains(x) ? "manuel" : "groupe") }).ToList();
            foreach (DataGridViewColumn column in combatPartyGrid.Columns) column.HeaderText = column.HeaderText.Replace('_', ' ');
            // DPS and HPS show one decimal place; other numeric columns are whole numbers with
            // group separators; the Joueur column keeps its text.
            foreach (DataGridViewColumn column in combatLiveGrid.Columns) if (column.Name != "Joueur" && column.Name != "Suivi") column.DefaultCellStyle.Format = column.Name == "DPS" || column.Name == "HPS" ? "N1" : "N0";
        }
    }
}
