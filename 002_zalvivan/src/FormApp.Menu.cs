/*
 * Builds a collapsible side menu of page buttons and a dialog for picking favourite tools. It also
 * sets up a page that queues viewed market offers for the user's sites, and restores and saves the
 * statistics display choices. RebuildNavigation reads statsView.Navigation, clears the host and
 * re-adds the two fixed buttons plus the groups made by AddNavigationGroup, and RenderNavGroup
 * sizes each group from its Expanded flag. ApplyNavigationChoices saves new preferences through
 * SaveStatsView, puts the old ones back if saving fails, and then rebuilds. InitializeStatsMemory
 * loads the JSON view file under a restoring flag and only afterwards hooks change events and a
 * timer that keep saving it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LanleTo;
using Matrix = System.Drawing.Drawing2D.Matrix;

namespace ZalviVan {
    public partial class FormApp : Form {
        /// <summary>
        /// Creates one button per navigation slot, taking its text and tooltip from pageNames and
        /// subtitles at the same index, so both arrays must be at least as long as navigation. The
        /// host panel is kept so RebuildNavigation can re-lay the menu later.
        /// </summary>
        private void AddAccordionMenu(FlowLayoutPanel nav) {
            navigationHost = nav;
            for (int i = 0; i < navigation.Length; i++) {
                // A C# for-loop shares one variable across iterations, so each handler needs its
                // own copy; capturing i directly would make every button navigate to
                // navigation.Length.
                int index = i;
                navigation[i] = new ManagerButton { Text = pageNames[i], Name="navigation-"+i, Navigation = true, Width = 174, Height = 36, Margin = new Padding(0, 0, 0, 2), Font = Theme.Font(9.5f), Glyph = i };
                navigation[i].Click += delegate { Navigate(index); };
                navigationTips.SetToolTip(navigation[i], subtitles[i]);
            }
            customizeTools = new ManagerButton { Text = "Personnaliser mes outils", Name="customize-tools", Width = 174, Height = 36, Font = Theme.Font(9f), Margin = new Padding(0,0,0,4) };
            // The dialog is disposed by the using block as soon as ShowDialog returns.
            customizeTools.Click += delegate { Run(delegate { using(Form form = MakeToolChoices()) form.ShowDialog(this); }); };
            changeNavigationMode = new ManagerButton { Width = 174, Height = 32, Font = Theme.Font(8.5f), Margin = new Padding(0,0,0,6) };
            // Flips only the Simple flag; Favorites is copied with ToArray so the new preferences
            // object does not share its array with the current one.
            changeNavigationMode.Click += delegate { Run(delegate { ApplyNavigationChoices(new NavigationPreferences { Simple = !statsView.Navigation.Simple, Favorites = statsView.Navigation.Favorites.ToArray() }); }); };
            RebuildNavigation();
            FormClosed += delegate { navigationTips.Dispose(); navigation[15].Dispose(); navigation[6].Dispose(); };
        }
        private void InitializeSimpleNavigation() { RebuildNavigation(); }
        /// <summary>
        /// Does nothing until AddAccordionMenu has set the host. Each group's Expanded state is
        /// captured by title before the old groups are thrown away, so a rebuild keeps what the
        /// user had opened or closed.
        /// </summary>
        private void RebuildNavigation() {
            if (navigationHost == null) return;
            Dictionary<string,bool> state = navGroups.ToDictionary(x=>x.Title,x=>x.Expanded);
            // Layout is suspended during the rebuild and resumed in the finally block even if
            // validation throws.
            navigationHost.SuspendLayout();
            try {
                // Page buttons are detached from the old group bodies first, because disposing a
                // WinForms panel also disposes its child controls, which would destroy buttons
                // that are reused below.
                foreach(ManagerButton button in navigation) if (button.Parent != null) button.Parent.Controls.Remove(button);
                foreach(NavGroup group in navGroups){ navigationHost.Controls.Remove(group.Panel); group.Panel.Dispose(); }
                // The two fixed buttons are always the first controls in the host, above every
                // group.
                navGroups.Clear(); navigationHost.Controls.Clear(); navigationHost.Controls.Add(customizeTools); navigationHost.Controls.Add(changeNavigationMode);
                NavigationPreferences preferences = statsView.Navigation; NavigationPreferences.Validate(preferences);
                changeNavigationMode.Text = preferences.Simple ? "Afficher tous les outils" : "Revenir au mode simple";
                changeNavigationMode.AccessibleDescription = preferences.Simple ? "Mode simple actif. Les autres fonctions sont dans Plus d’outils." : "Menu complet actif. Tous les outils restent disponibles.";
                // In simple mode "MES OUTILS" is always open, while "PLUS D’OUTILS" opens only if
                // it was open before this rebuild and is closed otherwise.
                if (preferences.Simple) {
                    AddNavigationGroup("MES OUTILS", NavigationPreferences.PrimaryPages(preferences), true);
                    AddNavigationGroup("PLUS D’OUTILS", NavigationPreferences.More(preferences), state.ContainsKey("PLUS D’OUTILS") && state["PLUS D’OUTILS"]);
                } else {
                    // Full mode uses four fixed groups of page indices; every index must be below
                    // navigation.Length. Indices 6 and 15 are not placed in any group in this
                    // mode.
                    string[] names = {"MA PARTIE", "MA GUILDE", "MES SORTIES", "PLUS D’OUTILS"};
                    int[][] pages = {new[]{0,1,2,8,9,17,22,23},new[]{10,12,13,16},new[]{3,7,18,4},new[]{14,11,19,21,20,5}};
                    // A group keeps its previous state; on the first build only the first group,
                    // "MA PARTIE", starts open.
                    for(int i=0;i<pages.Length;i++) AddNavigationGroup(names[i], pages[i], state.ContainsKey(names[i]) ? state[names[i]] : i==0);
                }
                // Runs after the groups exist, so the group holding the current page is forced
                // open even if its saved state was closed.
                HighlightNavigation(workspace.Index);
                for(int i=0;i<navigation.Length;i++){ navigation[i].Active=i==workspace.Index; navigation[i].Invalidate(); }
            } finally { navigationHost.ResumeLayout(true); }
        }
        /// <summary>
        /// Each group is a panel with a 34 px header and a body placed at y = 38. The body height
        /// allows 38 px per page (a 36 px button plus its 2 px bottom margin), so 4 pages give 152
        /// px and an open panel of 38 + 152 = 190 px.
        /// </summary>
        private void AddNavigationGroup(string title, int[] pages, bool expanded) {
            NavGroup group = new NavGroup { Title = title, Pages = pages, Expanded = expanded,
                Panel = new Panel { Width = 174, Margin = new Padding(0,3,0,3) },
                Header = new ManagerButton { Width = 174, Height = 34, Font = Theme.Font(9f, FontStyle.Bold), AccessibleRole = AccessibleRole.PushButton },
                Body = new FlowLayoutPanel { Left = 0, Top = 38, Width = 174, Height = pages.Length * 38, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty }
            };
            navGroups.Add(group); group.Panel.Controls.Add(group.Header); group.Panel.Controls.Add(group.Body);
            // Adding a control to another collection moves it out of its previous parent, so a
            // page listed in two groups ends up only in the last one.
            foreach(int page in pages) group.Body.Controls.Add(navigation[page]);
            // Clicking the header toggles only this group and reports the new state in the status
            // bar; the handler keeps its own group and title.
            group.Header.Click += delegate { group.Expanded = !group.Expanded; RenderNavGroup(group); status.Text = title + (group.Expanded ? " · déplié" : " · replié"); };
            navigationHost.Controls.Add(group.Panel);
            RenderNavGroup(group);
        }
        private void RenderNavGroup(NavGroup group) {
            group.Header.Text = (group.Expanded ? "▾ " : "▸ ") + group.Title;
            group.Header.AccessibleName = group.Title + (group.Expanded ? ", déplié" : ", replié");
            // A closed group shrinks to the 38 px header area and its body is hidden.
            group.Body.Visible = group.Expanded; group.Panel.Height = 38 + (group.Expanded ? group.Body.Height : 0);
            group.Header.Invalidate();
        }
        /// <summary>
        /// Marks as active every header whose group contains the page and opens those groups; other
        /// groups keep their state and are never closed here.
        /// </summary>
        private void HighlightNavigation(int page) { foreach(NavGroup group in navGroups){ group.Header.Active = group.Pages.Contains(page); if (group.Header.Active) group.Expanded = true; RenderNavGroup(group); } }
        /// <summary>
        /// Validates first, then refuses to write when the stored file could not be read at
        /// startup, so that file is left as it was. Preferences are saved before the menu is
        /// rebuilt; if saving throws, the previous preferences are restored and the error is
        /// rethrown, so the menu never shows choices that were not stored.
        /// </summary>
        private void ApplyNavigationChoices(NavigationPreferences choices) {
            NavigationPreferences.Validate(choices);
            if (statsMemoryBlocked) throw new Exception("Les anciens réglages sont illisibles et ont été conservés. Restaure une sauvegarde pour les modifier.");
            NavigationPreferences previous = statsView.Navigation; statsView.Navigation = choices;
            try { SaveStatsView(); } catch { statsView.Navigation = previous; throw; }
            // RebuildNavigation copies Expanded by title, so closing "PLUS D’OUTILS" here makes it
            // reappear closed after the change.
            foreach(NavGroup group in navGroups) if (group.Title == "PLUS D’OUTILS") group.Expanded = false;
            RebuildNavigation();
            status.Text = choices.Simple ? "Mode simple · tes outils sont enregistrés. Les autres restent dans Plus d’outils." : "Menu complet · tous les outils sont disponibles. Tes favoris sont conservés.";
        }
        /// <summary>
        /// Returns an unshown dialog that the caller must show and dispose. Its four rows are a 62
        /// px intro, a 35 px mode checkbox, a list that fills the remaining space and a 48 px
        /// action bar.
        /// </summary>
        private Form MakeToolChoices() {
            Form form = HubDialog("Mes outils — Companion", 690);
            form.Name = "tool-choices"; TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            form.Controls.Add(root);
            Label info = Theme.Label("Garde tes outils utiles sous la main.\nLes autres fonctions restent disponibles dans Plus d’outils.", 11f, Theme.Text); info.Dock = DockStyle.Fill; root.Controls.Add(info,0,0);
            CheckBox simple = new CheckBox { Text="Utiliser le mode simple", Name="simple-mode", Checked=statsView.Navigation.Simple, Dock=DockStyle.Fill, ForeColor=Theme.Gold, Font=Theme.Font(10f,FontStyle.Bold) }; root.Controls.Add(simple,0,1);
            FlowLayoutPanel list = new FlowLayoutPanel { Dock=DockStyle.Fill, AutoScroll=true, FlowDirection=FlowDirection.TopDown, WrapContents=false, Padding=new Padding(0,6,0,0) }; root.Controls.Add(list,0,2);
            Dictionary<int,CheckBox> boxes = new Dictionary<int,CheckBox>();
            // One row per page in NavigationPreferences.All that is also in Tools, in the order of
            // All.
            foreach(int i in NavigationPreferences.All.Where(x => NavigationPreferences.Tools.Contains(x))) {
                Panel row = new Panel { Height=68, Width=660, Margin=new Padding(0,0,0,6), BackColor=Theme.Panel };
                // Checkboxes are keyed by page index so the save and default handlers can map
                // ticks back to pages.
                CheckBox box = new CheckBox { Text=pageNames[i], UseMnemonic=false, Name="favorite-"+i, Checked=statsView.Navigation.Favorites.Contains(i), Left=12, Top=6, Width=620, Height=25, ForeColor=Theme.Text, Font=Theme.Font(10f,FontStyle.Bold), Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right }; boxes.Add(i,box); row.Controls.Add(box);
                Label sub = Theme.Label(subtitles[i],9f,Theme.Muted); sub.SetBounds(34,32,600,29); sub.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; row.Controls.Add(sub);
                list.Controls.Add(row);
            }
            // Keeps rows at least 420 px wide and their children at least 380 px; for example, a
            // 600 px client width gives rows of 586 px and children of 532 px.
            list.Resize += delegate { int width=Math.Max(420,list.ClientSize.Width-14); foreach(Control item in list.Controls){ item.Width=width; foreach(Control child in item.Controls){ child.Width=Math.Max(380,width-54);}} };
            FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Padding=new Padding(0,7,0,0)}; root.Controls.Add(actions,0,3);
            // Only the first 10 ticked pages are kept as favourites and further ticks are dropped.
            // The dialog closes only if ApplyNavigationChoices returns without throwing.
            ManagerButton save=new ManagerButton{Text="Enregistrer mes choix",Name="save-tools",Width=210,Height=34,Primary=true}; save.Click+=delegate{ Run(delegate{ ApplyNavigationChoices(new NavigationPreferences{Simple=simple.Checked,Favorites=boxes.Where(x=>x.Value.Checked).Select(x=>x.Key).Take(10).ToArray()}); form.DialogResult=DialogResult.OK; form.Close();});}; actions.Controls.Add(save);
            // Applies fixed favourites 0, 1, 22, 3 and 13 in simple mode. Each of these indices
            // must be a key in boxes, which means it must be in Tools, or the indexer throws
            // before anything is saved.
            ManagerButton defaults=new ManagerButton{Text="Choix conseillés",Name="default-tools",Width=150,Height=34}; defaults.Click+=delegate{ Run(delegate{ simple.Checked=true; foreach(CheckBox box in boxes.Values) box.Checked=false; boxes[0].Checked=boxes[1].Checked=boxes[22].Checked=boxes[3].Checked=boxes[13].Checked=true; ApplyNavigationChoices(new NavigationPreferences{Simple=true,Favorites=new[]{0,1,22,3,13}}); form.DialogResult=DialogResult.OK; form.Close();});}; actions.Controls.Add(defaults);
            // Its DialogResult lets the modal dialog close without saving anything.
            ManagerButton cancel=new ManagerButton{Text="Annuler",Name="cancel-tools",Width=100,Height=34,DialogResult=DialogResult.Cancel}; actions.Controls.Add(cancel);
            // Enter triggers save and Escape triggers cancel.
            form.AcceptButton=save; form.CancelButton=cancel; ManagerStyle.Apply(form); return form;
        }
        private void MakeSiteMarketPage(Control host) {
            FlowLayoutPanel root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20) };
            host.Controls.Add(root);
            Label title = Theme.Label("Mes prix pour Craft, Îles et Builds", 18f, Theme.Gold); title.AutoSize = true; root.Controls.Add(title);
            // The checkbox starts from the stored ShareMarketWithSites setting.
            siteMarketEnabled = new CheckBox { Text = "Synchroniser mes prix avec les sites SOLNERA", Checked = D.Recording.ShareMarketWithSites, AutoSize = true, ForeColor = Theme.Text, Padding = new Padding(0,15,0,15) };
            root.Controls.Add(siteMarketEnabled);
            Label info = Theme.Label("Connecte le Compagnon au même compte Discord que tes sites.\nLes nouvelles offres consultées en jeu seront envoyées à ton espace privé SOLNERA, au plus une fois toutes les 30 secondes.\nSeuls objet, marché, serveur, qualité, sens, prix, quantité, date, expiration et identifiant d’offre sont transmis.\nAucun nom de personnage, combat ou position n’est ajouté. Le partage public avec AODP reste réglé séparément.\nLes sites croisent ces observations personnelles non vérifiées avec Albion Data ; ils ne garantissent pas le stock disponible.", 10f, Theme.Text);
            info.AutoSize = true; root.Controls.Add(info);
            siteMarketStatus = Theme.Label("Synchronisation arrêtée. Tes prix locaux restent conservés.", 10f, Theme.Muted); siteMarketStatus.AutoSize = true; root.Controls.Add(siteMarketStatus);
            ManagerButton connect = new ManagerButton { Text = "Connecter mon compte Discord", Width = 290, Height = 40 };
            // Errors are caught inside this async handler and written to a crash report. A null
            // playerSession after the await is reported as an unconfirmed connection, not as a
            // failure.
            connect.Click += async delegate {
                try {
                    await OpenPlayerConnection();
                    siteMarketStatus.Text = playerSession == null ? "Connexion Discord non confirmée. Tes prix locaux restent conservés." : "Connecté avec Discord : " + playerSession.name + ". Les offres consultées seront envoyées à tes sites.";
                } catch (Exception error) {
                    siteMarketStatus.Text = "La connexion a échoué sans compromettre tes prix. Réessaie dans un instant.";
                    WriteCrashReport("Connexion locale des offres", error);
                }
            };
            root.Controls.Add(connect);
            ManagerButton sync = new ManagerButton { Text = "Synchroniser mes prix récents", Width = 290, Height = 40 };
            sync.Click += delegate { SendSiteMarketNow(); };
            root.Controls.Add(sync);
            // Each toggle is written to the store at once. The pending queue and its owner are
            // cleared, so no offers queued under the old setting are sent later.
            siteMarketEnabled.CheckedChanged += delegate {
                D.Recording.ShareMarketWithSites = siteMarketEnabled.Checked;
                store.Save();
                siteMarketPending.Clear(); siteMarketActor = null;
                siteMarketStatus.Text = siteMarketEnabled.Checked ? "Prêt. Connecte Discord, démarre le relevé et consulte les objets au marché." : "Synchronisation arrêtée ; aucun nouvel envoi.";
            };
            // The timer is stopped while a flush is awaited so ticks cannot overlap. It is
            // restarted after the try/catch, so a failed flush only updates the status text.
            siteMarketTimer.Tick += async delegate { siteMarketTimer.Stop(); try { await FlushSiteMarket(); } catch (Exception error) { siteMarketStatus.Text = "La synchronisation a été ignorée sans effacer tes prix : " + error.Message; } siteMarketTimer.Start(); };
            // The flush timer starts only once the form has been shown.
            Shown += delegate { siteMarketTimer.Start(); };
            FormClosed += delegate { siteMarketTimer.Dispose(); };
        }
        /// <summary>
        /// Quietly ignores offers unless the market page has been built, sync is ticked and a
        /// player session exists. When the session actor changes, the queue is emptied so offers
        /// gathered under one account are not sent under another.
        /// </summary>
        private void QueueSiteMarket(IEnumerable<MarketOrder> rows, bool live) {
            if (siteMarketEnabled == null || !siteMarketEnabled.Checked || playerSession == null) return;
            if (siteMarketActor != playerSession.actor) { siteMarketPending.Clear(); siteMarketActor = playerSession.actor; }
            foreach (MarketOrder row in rows) {
                try {
                    // Offers for which SiteMarketRules.Map throws are left out of the queue; the
                    // rest are kept.
                    SiteMarketRules.Map(row, DateTime.UtcNow);
                    // The key is region plus offer id, so seeing the same offer again replaces the
                    // earlier copy instead of adding a duplicate.
                    siteMarketPending[row.Region + "|" + row.Id] = row;
                } catch { }
            }
            // Caps the queue at 1000 offers and keeps the most recently observed ones; with 1003
            // queued, the 3 oldest are removed. The keys are copied with ToArray before removal,
            // so the dictionary is not changed while it is being enumerated.
            if (siteMarketPending.Count > 1000) foreach (string key in siteMarketPending.OrderByDescending(r=>r.Value.Observed).Skip(1000).Select(r=>r.Key).ToArray()) siteMarketPending.Remove(key);
        }
        /// <summary>
        /// The view file is kept in the same folder as the main store file.
        /// </summary>
        private string StatsMemoryPath { get { return Path.Combine(Path.GetDirectoryName(store.PathName), "statistics-view-v1.json"); } }
        /// <summary>
        /// A non-null force replaces the current selection. Reports are sorted newest first by
        /// their parsed UTC time, and DateTime.Parse throws on a malformed Generated value. The
        /// "live" entry comes first once a measurement exists and last otherwise, so the list is
        /// never empty and entries[0] is always valid.
        /// </summary>
        private void RefreshCombatHistory(string force) {
            string key = force ?? combatHistory.SelectedValue as string;
            List<ImportedReport> reports = D.Reports.Where(CombatMemory.Available).OrderByDescending(x => DateTime.Parse(x.Generated).ToUniversalTime()).ToList();
            List<KeyValuePair<string,string>> entries = new List<KeyValuePair<string,string>>();
            if (combatReportId != null) entries.Add(new KeyValuePair<string,string>("live", CombatRunning ? "Mesure en cours" : "Dernière mesure de cette ouverture"));
            entries.AddRange(reports.Select(x => new KeyValuePair<string,string>(x.Id, x.Character+" · "+x.Server+" · "+DateTime.Parse(x.Generated).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"))));
            if (combatReportId == null) entries.Add(new KeyValuePair<string,string>("live", "Nouvelle mesure · pas encore démarrée"));
            combatHistoryUpdating = true;
            // Keeps the previous key if it is still listed and otherwise falls back to the first
            // entry; the updating flag is cleared in the finally block even if binding throws.
            try { combatHistory.DisplayMember="Value"; combatHistory.ValueMember="Key"; combatHistory.DataSource=entries; combatHistory.SelectedValue=entries.Any(x=>x.Key==key)?key:entries[0].Key; }
            finally { combatHistoryUpdating=false; }
            RenderLiveCombat();
        }
        /// <summary>
        /// A null or "live" selection returns the current snapshot, which may itself be null. A
        /// saved report is restored only when CombatMemory.Available accepts it, and otherwise the
        /// result is null.
        /// </summary>
        private LiveCombatSnapshot DisplayedCombat() {
            string key=combatHistory.SelectedValue as string;
            if (key==null || key=="live") return combatSnapshot;
            ImportedReport report=D.Reports.FirstOrDefault(x=>x.Id==key); return CombatMemory.Available(report)?CombatMemory.Restore(report):null;
        }
        private void ShowDisplayedCombatReport() {
            // The live measurement is saved first so that "live", mapped to combatReportId, can be
            // found in D.Reports.
            SaveCombatLive(); string id=combatHistory.SelectedValue as string; if(id=="live") id=combatReportId;
            if(!D.Reports.Any(x=>x.Id==id)) throw new Exception("Choisis une mesure sauvegardée ou attends les premiers événements.");
            SelectReport(id);
        }
        /// <summary>
        /// Any selection that is not a saved report id, "live" included, gives the "none selected"
        /// text.
        /// </summary>
        private string SavedCombatDescription() {
            ImportedReport report=D.Reports.FirstOrDefault(x=>x.Id==combatHistory.SelectedValue as string);
            return report==null?"Aucune mesure sauvegardée sélectionnée.":"Mesure sauvegardée · "+report.Character+" · "+report.Server+" · "+DateTime.Parse(report.Generated).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")+"\n"+(CombatRunning?"Une nouvelle mesure continue en arrière-plan ; choisis Mesure en cours pour la voir.":"Lecture arrêtée. Tes dégâts, soins et sorts restent disponibles. Démarrer crée une nouvelle mesure sans effacer celle-ci.");
        }
        private void InitializeStatsMemory() {
            statsMemoryRestoring=true;
            // A file over 64 KiB counts as unreadable. On any load or validation failure,
            // statsMemoryBlocked is set and defaults are used, which makes ApplyNavigationChoices
            // refuse to write over the old file.
            try { if(File.Exists(StatsMemoryPath)){ if(new FileInfo(StatsMemoryPath).Length>65536) throw new Exception(); statsView=Model.Json().Deserialize<StatsViewMemory>(File.ReadAllText(StatsMemoryPath)); StatsViewMemory.Validate(statsView);} }
            catch { statsMemoryBlocked=true; statsView=new StatsViewMemory(); status.Text="Les anciennes préférences d’affichage sont conservées. Les statistiques restent accessibles."; }
            try {
                dashboardPeriod.SelectedIndex=statsView.DashboardPeriod; bookPeriod.SelectedIndex=statsView.SilverPeriod;
                ChooseCombo(dashboardOwner,statsView.DashboardOwner); if(statsView.SilverOwner!=null && bookOwner.Items.Contains(statsView.SilverOwner)) bookOwner.SelectedItem=statsView.SilverOwner;
                // A remembered "live" selection is dropped when there is no live snapshot, so the
                // history list falls back to its first entry.
                string combatReport=statsView.Combat; if(combatReport=="live" && combatSnapshot==null) combatReport=null; RefreshCombatHistory(combatReport);
                if(statsView.Silver=="live" && silverSnapshot==null) statsView.Silver=null; ChooseCombo(silverHistory,statsView.Silver);
                ChooseCombo(fameChoice,statsView.Fame); foreach(ActivityView view in activityViews) ChooseCombo(view.Choice,statsView.Activity);
                if(statsView.CombatPlayer!=null) combatPlayer.Text=statsView.CombatPlayer; if(statsView.SilverPlayer!=null) silverPlayer.Text=statsView.SilverPlayer; if(statsView.FamePlayer!=null) famePlayer.Text=statsView.FamePlayer;
                LiveCombatSnapshot currentCombat=DisplayedCombat(); if(combatPlayer.Text.Length==0 && currentCombat!=null) combatPlayer.Text=currentCombat.player;
                // Tab indices are clamped to the last tab; for example, a stored CombatTab of 5
                // with 3 tabs selects tab 2.
                silverTabs.SelectedIndex=statsView.SilverTab; progressTabs.SelectedIndex=Math.Min(progressTabs.TabCount-1,statsView.CombatTab);
                combatTabs.SelectedIndex=Math.Min(combatTabs.TabCount-1,statsView.DetailsTab);
                rankMetric.SelectedIndex=statsView.StatisticMetric;
                // With no stored source, this picks the report with the greatest Generated string,
                // compared as text.
                string statisticsReport=statsView.StatisticSource; if(statisticsReport==null) statisticsReport=D.Reports.OrderByDescending(x=>x.Generated).Select(x=>x.Id).FirstOrDefault();
                ChooseCombo(statisticSource,statisticsReport);
                RenderSilver(); RenderFame(); RenderActivities(); RenderLiveCombat(); RefreshLiveDashboard();
            } finally { statsMemoryRestoring=false; statsMemoryReady=true; }
            // Change handlers are attached only after the restore, so setting the saved selections
            // above does not trigger RememberStatsView.
            foreach(ComboBox box in new[]{combatHistory,silverHistory,fameChoice,dashboardOwner,dashboardPeriod,bookOwner,bookPeriod,statisticSource,rankMetric}.Concat(activityViews.Select(v=>v.Choice))) box.SelectedIndexChanged+=delegate{RememberStatsView();};
            foreach(TabControl tabs in new[]{silverTabs,progressTabs,combatTabs}) tabs.SelectedIndexChanged+=delegate{RememberStatsView();};
            // A periodic save failure is only reported in the status bar and the next tick tries
            // again.
            statsMemoryTimer.Tick+=delegate{try{SaveStatsView();}catch(Exception error){status.Text="Statistiques conservées ; options d’affichage non enregistrées : "+error.Message;}};
            Shown+=delegate{statsMemoryTimer.Start();};
            // If the final save fails, closing is cancelled, the timer restarts and a message is
            // shown, so the form stays open while saving keeps failing.
            FormClosing+=delegate(object sender, FormClosingEventArgs e){statsMemoryTimer.Stop();try{RememberStatsView();SaveStatsView();}catch(Exception error){e.Cancel=true;statsMemoryTimer.Start();MessageBox.Show(this,"Les options n’ont pas pu être enregistrées : "+error.Message,"Sauvegarde");}};
            FormClosed+=delegate{statsMemoryTimer.Dispose();};
            // Records the restored state once, because the handlers above did not see the restore.
            RememberStatsView();
        }
    }
}
