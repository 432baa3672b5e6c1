/*
 * Adds in-game session tracking for two activity kinds, harvest on workspace page 8 and craft on
 * page 9, and keeps an archive of those sessions as JSON beside the store file. A reader client
 * produces snapshots, and a timer copies each one into the current session, saves at most every
 * five seconds, and stops the session when the reader fails or ends. All views share one session
 * list, one current session and the dirty and blocked flags. Status text and grids are pushed to
 * every view, and a load failure blocks later saves so the unreadable archive on disk is never
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DorriRel;

namespace ZalviVan
{
    public partial class FormApp
    {
        /// <summary>
        /// One view per activity page; status, grid and dropdown updates loop over all of them.
        /// </summary>
        readonly List<ActivityView> activityViews = new List<ActivityView>();
        /// <summary>
        /// Sessions loaded from disk plus those started in this run; dropdowns and ChosenActivity
        /// look sessions up here by Id.
        /// </summary>
        List<ActivitySession> activitySessions;
        /// <summary>
        /// Session fed by the reader; it stays set after stopping, so RenderActivities keeps
        /// treating it as live and does not overwrite its status text.
        /// </summary>
        ActivitySession activityCurrent;
        CombatReaderClient activityReader;
        Timer activityTimer;
        /// <summary>
        /// Set whenever memory differs from the last write; SaveActivities returns early while it
        /// is false.
        /// </summary>
        bool activityDirty;
        /// <summary>
        /// Set only when the existing archive failed to load; it then blocks starting and saving so
        /// the empty in-memory list never overwrites that file.
        /// </summary>
        bool activityBlocked;
        /// <summary>
        /// True while dropdowns are rebound, so SelectedIndexChanged does not render once per view.
        /// </summary>
        bool activityChanging;
        /// <summary>
        /// UTC time of the last successful write, used by the timer's five-second throttle.
        /// </summary>
        DateTime activitySaved;

        bool ActivityRunning { get { return activityReader != null && activityReader.Running; } }
        string ActivityPath { get { return Path.Combine(Path.GetDirectoryName(store.PathName), "activities-sessions-v1.json"); } }

        /// <summary>
        /// Must run once before any session starts: it builds the views, loads the archive, and
        /// wires the timer and closing handlers.
        /// </summary>
        void ConnectActivities()
        {
            foreach (var kind in new[] { new KeyValuePair<int,string>(8,"harvest"), new KeyValuePair<int,string>(9,"craft") })
            {
                // Existing controls are copied to an array before clearing, then moved into the
                // second tab.
                var host = workspace.Pages[kind.Key]; var old = host.Controls.Cast<Control>().ToArray(); host.Controls.Clear();
                var tabs = new ManagerTabs { Dock = DockStyle.Fill }; host.Controls.Add(tabs);
                var session = Page(tabs, "Session en jeu");
                var records = Page(tabs, kind.Value == "harvest" ? "Mes relevés manuels" : "Mes projets de craft");
                foreach (var c in old) records.Controls.Add(c);
                MakeActivityView(session, kind.Value);
            }

            try
            {
                if (File.Exists(ActivityPath))
                {
                    // A file over 8,000,000 bytes throws into the catch below and is handled like
                    // an unreadable archive.
                    if (new FileInfo(ActivityPath).Length > 8000000) throw new Exception();
                    activitySessions = Model.Json().Deserialize<List<ActivitySession>>(File.ReadAllText(ActivityPath));
                    // A validation failure also lands in the catch, which blocks saving and shows
                    // a restore message.
                    ActivityRules.ValidateArchive(activitySessions);
                }
            }
            catch { activityBlocked = true; activitySessions = new List<ActivitySession>(); foreach (var v in activityViews) v.State.Text = "Ancienne archive illisible conservée : restaure-la avant un nouveau relevé."; }
            RefreshActivityChoices();

            // Each tick reads the latest snapshot, throttles writes and detects a finished reader.
            activityTimer.Tick += delegate
            {
                try
                {
                    ReadActivities();
                    // Example: last save at 10:00:00 and data dirty; a tick at 10:00:03 skips
                    // writing and a tick at 10:00:06 saves.
                    if (activityDirty && DateTime.UtcNow - activitySaved > TimeSpan.FromSeconds(5)) SaveActivities();
                    if (activityReader != null && (activityReader.Failure != null || !activityReader.Running))
                    {
                        // The failure message is captured and written after StopActivities because
                        // that call sets its own 'Sauvegardé' status text.
                        var msg = activityReader.Failure; StopActivities();
                        foreach (var v in activityViews) v.State.Text = msg ?? "Session arrêtée et sauvegardée.";
                    }
                }
                catch (Exception ex) { foreach (var v in activityViews) v.State.Text = "Données conservées en mémoire : " + ex.Message; }
            };
            // Closing stops and saves; if saving throws, the close is cancelled so in-memory data
            // is not lost.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                try { StopActivities(); }
                catch (Exception ex) { e.Cancel = true; MessageBox.Show(this, ex.Message, "Sauvegarde des activités"); }
            };
            FormClosed += delegate { activityTimer.Dispose(); if (activityReader != null) activityReader.Dispose(); };
        }

        static FlowLayoutPanel ActivityFlow() { var f = Flow(); f.Padding = Padding.Empty; return f; }

        /// <summary>
        /// Builds a six-row table: four 44 px rows of controls, a 64 px totals label, and a grid
        /// that fills the rest.
        /// </summary>
        void MakeActivityView(Control host, string kind)
        {
            var v = new ActivityView { Kind = kind }; activityViews.Add(v);
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            foreach (var h in new[] { 44, 44, 44, 44, 64 }) table.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); host.Controls.Add(table);
            var row = ActivityFlow();
            row.Controls.Add(Theme.Label("Personnage", 9, Theme.Muted)); v.Player.Text = RecordingDefaults().Player; row.Controls.Add(v.Player);
            v.Region.Items.AddRange(RecordingRules.Servers); v.Region.SelectedItem = RecordingDefaults().Server; row.Controls.Add(v.Region);
            // Player and server are read at click time, not when the view is built.
            Add(row, "Démarrer la session", delegate { StartActivities(v.Player.Text, v.Region.SelectedItem as string); }); Add(row, "Arrêter", StopActivities);
            table.Controls.Add(row, 0, 0);
            row = ActivityFlow(); v.Choice.DisplayMember = "Value"; v.Choice.ValueMember = "Key"; row.Controls.Add(v.Choice);
            // Pulls the newest snapshot before writing; the write does nothing if nothing is
            // dirty.
            Add(row, "Enregistrer", delegate { ReadActivities(); SaveActivities(); });
            Add(row, "Exporter la session", delegate { ExportActivities(v); });
            table.Controls.Add(row, 0, 1);
            row = ActivityFlow(); row.Controls.Add(ValuationButton());
            // Assumed quality is editable only for craft and sets the star count in the grid.
            var quality = Theme.Label("Qualité supposée", 9, Theme.Muted); quality.AutoSize = true; row.Controls.Add(quality); v.Quality.Items.AddRange(new[] { "1", "2", "3", "4", "5" }); v.Quality.SelectedIndex = 0; v.Quality.Enabled = kind == "craft"; row.Controls.Add(v.Quality);
            Add(row, "Chiffrer l’objet sélectionné", delegate { ValueActivity(v); });
            table.Controls.Add(row, 0, 2);
            row = ActivityFlow();
            if (kind == "craft") Add(row, "Renseigner les coûts", delegate { ActivityCosts(v); });
            table.Controls.Add(row, 0, 3);
            // The status label shares row 3 with the craft-only cost button and tracks the row
            // width, never narrower than 260 px.
            v.State.Dock = DockStyle.None; v.State.Height = 38; v.State.AutoEllipsis = true; v.State.TextAlign = ContentAlignment.MiddleLeft; v.State.Padding = new Padding(4, 0, 0, 0);
            row.Controls.Add(v.State); row.AutoScroll = false;
            FlowLayoutPanel statusRow = row;
            statusRow.Resize += delegate { v.State.Width = Math.Max(260, statusRow.ClientSize.Width - 8); };
            v.Totals.Dock = DockStyle.Fill; table.Controls.Add(v.Totals, 0, 4);
            v.Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells; table.Controls.Add(v.Grid, 0, 5);
            // Skipped while RefreshActivityChoices rebinds, which renders once itself.
            v.Choice.SelectedIndexChanged += delegate { if (!activityChanging) RenderActivities(); };
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected Id no longer exists.
        /// </summary>
        ActivitySession ChosenActivity(ActivityView v) { return activitySessions.FirstOrDefault(s => s.Id == (v.Choice.SelectedValue as string)); }

        /// <summary>
        /// Rebinds every dropdown newest-first, keeps each previous selection if it still exists
        /// and otherwise selects the first entry, then renders once.
        /// </summary>
        void RefreshActivityChoices()
        {
            activityChanging = true;
            try
            {
                foreach (var v in activityViews)
                {
                    string selected = v.Choice.SelectedValue as string;
                    // Entries read as player · server · day/month hour:minute, with the stored UTC
                    // start shown in local time.
                    v.Choice.DataSource = activitySessions.OrderByDescending(x => x.Started).Select(x => new KeyValuePair<string, string>(x.Id, x.Player + " · " + x.Server + " · " + ActivityRules.Utc(x.Started).ToLocalTime().ToString("dd/MM HH:mm"))).ToList();
                    if (selected != null && activitySessions.Any(x => x.Id == selected)) v.Choice.SelectedValue = selected;
                    else if (v.Choice.Items.Count > 0) v.Choice.SelectedIndex = 0;
                }
            }
            finally { activityChanging = false; }
            RenderActivities();
        }

        /// <summary>
        /// If a reader is already running, it only reselects the current session instead of
        /// starting another. Otherwise it first closes and saves any previous session, then
        /// enforces the blocked flag and a cap of 200 sessions before validating input.
        /// </summary>
        void StartActivities(string player, string region)
        {
            if (ActivityRunning) { foreach (var v in activityViews) v.Choice.SelectedValue = activityCurrent.Id; return; }
            StopActivities();
            if (activityBlocked) throw new Exception("L’ancienne archive d’activités n’a pas été remplacée ; restaure-la avant de démarrer.");
            if (activitySessions.Count >= 200) throw new Exception("Archive pleine : exporte tes sessions avant de créer une nouvelle archive.");
            var options = new RecordingOptions { Player = player.Trim(), Server = region, Party = "" };
            RecordingRules.Validate(options, true);
            if (activityReader != null) activityReader.Dispose();
            // Any old reader is disposed before being replaced.
            activityReader = new CombatReaderClient(); activityReader.Start(options.Player, new string[0], "activities", true);
            // The Id is a 32-hex-digit GUID and the start time is a round-trip ISO string; the
            // current outing is linked if one exists.
            var outing = Current(); activityCurrent = new ActivitySession { Id = Guid.NewGuid().ToString("N"), Player = options.Player, Server = options.Server, Started = DateTimeOffset.UtcNow.ToString("o"), OutingId = outing == null ? null : outing.Id, OutingName = outing == null ? null : outing.Name };
            activitySessions.Add(activityCurrent); activityDirty = true;
            // Player and server inputs stay locked until StopActivities re-enables them.
            RefreshActivityChoices(); foreach (var v in activityViews) { v.Choice.SelectedValue = activityCurrent.Id; v.Player.Text = options.Player; v.Region.SelectedItem = options.Server; v.Player.Enabled = v.Region.Enabled = false; v.State.Text = "Actif : change une fois de zone, puis joue normalement."; }
            activityTimer.Start(); RenderGameRecordingState();
        }

        /// <summary>
        /// Does nothing until the reader has a snapshot with activity data.
        /// </summary>
        void ReadActivities()
        {
            if (activityReader == null || activityCurrent == null || activityReader.Latest == null || activityReader.Latest.activities == null) return;
            // Validation runs before assignment, so a bad snapshot throws and leaves the previous
            // state untouched; State is replaced, not added to.
            var snapshot = activityReader.Latest; ActivityRules.Validate(snapshot.activities); activityCurrent.State = snapshot.activities; activityCurrent.Player = snapshot.player; activityCurrent.Updated = DateTimeOffset.UtcNow.ToString("o");
            AcceptVisits(snapshot.visits, activityCurrent);
            activityDirty = true;
            foreach (var v in activityViews) v.State.Text = (snapshot.self_known ? "Suivi actif pour " + snapshot.player : snapshot.message) + (snapshot.activities.Partial ? " · relevé partiel" : "") + "\n" + snapshot.activities.UnmatchedCrafts + " crafts non confirmés · " + snapshot.activities.Invalid + " messages ignorés.";
            RenderActivities();
        }

        /// <summary>
        /// Checks run in order: dirty, blocked, archive validation, size, then an atomic write. The
        /// dirty flag clears only after the write, so a failed save is retried on a later tick.
        /// </summary>
        void SaveActivities()
        {
            if (!activityDirty) return; if (activityBlocked) throw new Exception("Archive précédente préservée ; sauvegarde bloquée."); ActivityRules.ValidateArchive(activitySessions);
            var json = Model.Json().Serialize(activitySessions);
            // Uses the same 8,000,000-byte limit as loading, so a saved archive can always be
            // reloaded by the size check.
            if (Encoding.UTF8.GetByteCount(json) > 8000000) throw new Exception("Archive supérieure à8Mo. Les gains restent en mémoire ; exporte la session.");
            Model.AtomicWrite(ActivityPath, json); activitySaved = DateTime.UtcNow; activityDirty = false;
        }

        /// <summary>
        /// Safe to call with nothing running: it then only stops the timer, unlocks inputs, saves
        /// if dirty and re-renders.
        /// </summary>
        void StopActivities()
        {
            // The timer is stopped first so a tick cannot read or save in the middle of shutdown.
            activityTimer.Stop();
            // A final read after Stop captures the last snapshot before the session is closed.
            if (activityReader != null) { activityReader.Stop(); ReadActivities(); }
            // Each call while a current session exists marks it closed and dirty again, so the
            // archive is rewritten.
            if (activityCurrent != null) { activityCurrent.Closed = true; activityDirty = true; }
            foreach (var v in activityViews) v.Player.Enabled = v.Region.Enabled = true;
            SaveActivities();
            if (activityCurrent != null) foreach (var v in activityViews) v.State.Text = "Sauvegardé · " + activityCurrent.State.UnmatchedCrafts + " crafts non confirmés.";
            RenderActivities(); RenderGameRecordingState();
        }

        decimal? ActivityUnit(ActivitySession s, ActivityTotal row) { return ActivityValuation.Unit(s, row); }

        /// <summary>
        /// For each view, takes the chosen session's totals of that view's kind, ordered by item
        /// index, and keeps them in Displayed for pricing.
        /// </summary>
        void RenderActivities()
        {
            foreach (var v in activityViews)
            {
                var s = ChosenActivity(v);
                // With no session, both grid and Displayed are cleared so pricing sees no rows.
                if (s == null) { v.Grid.DataSource = null; v.Displayed.Clear(); continue; }
                v.Displayed = s.State.Totals.Where(x => x.Kind == v.Kind).OrderBy(x => x.ItemIndex).ToList();
                var rows = v.Displayed;
                // Columns come from these property names: premium bonus is shown doubled, the unit
                // uses the largest of the three amounts, and the star count follows the quality
                // choice (index 2 gives three stars).
                v.Grid.DataSource = rows.Select(x => new
                {
                    Objet = ActivityItems.Label(x.ItemIndex),
                    Index = x.ItemIndex,
                    Base = x.Base,
                    Bonus_récolte = x.Bonus,
                    Bonus_Premium = x.Premium * 2,
                    Total = x.Quantity,
                    Actions = x.Actions,
                    Valeur_estimée = ActivityUnit(s, x),
                    Atelier_annoncé = x.StationFees,
                    Unité = Plural(Math.Max(x.Base, Math.Max(x.Bonus, x.Premium * 2))),
                    Qualité_supposée = "".PadRight(Math.Max(1, v.Quality.SelectedIndex + 1), '★'),
                    Quantité_confirmée = s.State.Partial ? "non confirmée" : ""
                }).ToList();
                foreach (DataGridViewColumn c in v.Grid.Columns)
                {
                    c.HeaderText = c.HeaderText.Replace('_', ' ');
                    // Index stays bound but hidden.
                    if (c.Name == "Index") c.Visible = false;
                    // Integer columns get thousands separators and money columns get two decimals.
                    if (c.ValueType == typeof(long) || c.ValueType == typeof(int)) c.DefaultCellStyle.Format = "N0";
                    if (c.Name == "Valeur_estimée" || c.Name == "Atelier_annoncé") c.DefaultCellStyle.Format = "N2";
                    if (c.Name == "Objet") { c.MinimumWidth = 230; c.Width = 230; c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; }
                    if (c.Name == "Base" || c.Name == "Bonus_récolte" || c.Name == "Bonus_Premium") c.Visible = v.Kind == "harvest";
                    if (c.Name == "Atelier_annoncé" || c.Name == "Qualité_supposée") c.Visible = v.Kind == "craft";
                }
                var result = ActivityValuation.Calculate(s, v.Kind);
                // Minutes are Seconds / 60, so 150 seconds shows as 2.5 min; craft views add a net
                // result only when Net is known.
                v.Totals.Text = rows.Sum(x => x.Quantity).ToString("N0") + " objets · " + rows.Sum(x => x.Actions) + " actions · " + (s.State.Seconds / 60m).ToString("N1") + " min\nValeur " + (result.Complete ? "estimée" : "partielle") + " : " + result.Value.ToString("N0") + " silvers · " + result.Priced + "/" + result.Types + " types chiffrés" + (v.Kind == "craft" ? " · Résultat estimé : " + (result.Net == null ? "renseigne les prix et les coûts" : result.Net.Value.ToString("N0") + " silvers") : "") + "\nLes objets ne sont pas des silvers encaissés. Prix et qualité supposée sont datés.";
                // Only sessions other than the live one get a saved-session status, so live reader
                // text is kept.
                if (s != activityCurrent) v.State.Text = "Session sauvegardée · " + s.Player + " · " + s.Server + (s.Closed ? " · arrêtée" : " · interrompue ou non clôturée") + (s.State.Partial ? " · relevé partiel" : "");
            }
        }

        /// <summary>
        /// Prices the displayed items, then records and shows the result, saves and re-renders.
        /// </summary>
        async void ValueActivity(ActivityView v)
        {
            var selected = ChosenActivity(v); if (selected == null) throw new Exception("Aucune session sélectionnée.");
            // Rows with index 0 or below are dropped and duplicate indexes are summed; rows 5×3
            // and 5×2 become {5: 5}.
            var items = v.Displayed.Where(x => x.ItemIndex > 0).GroupBy(x => x.ItemIndex).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
            if (items.Count == 0) throw new Exception("Sélectionne ou importe une session contenant au moins un objet confirmé, puis vérifie que ses lignes sont affichées.");
            // A null result ends the method without recording anything.
            var result = await PriceFind(v, selected, items); if (result == null) return;
            Record(new { kind = "activity-pricing", id = selected.Id, quantities = items, result }); PriceShow(result);
            SaveActivities(); RenderActivities();
        }

        /// <summary>
        /// Blank fields are stored as null, meaning unknown, rather than zero.
        /// </summary>
        void ActivityCosts(ActivityView v)
        {
            var selected = ChosenActivity(v); if (selected == null) throw new Exception("Aucune session sélectionnée.");
            using (var d = new Editor("Coûts réels de la session — laisser vide si inconnus", new[] { "Matériaux consommés : coût total en silvers", "Taxes de vente / transport / autres coûts : total en silvers" }, new[] { selected.MaterialCosts == null ? "" : selected.MaterialCosts.Value.ToString(), selected.SaleCosts == null ? "" : selected.SaleCosts.Value.ToString() }, null, false))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return; var values = d.Values();
                decimal? materials = string.IsNullOrWhiteSpace(values[0]) ? (decimal?)null : EconomicMoney(values[0], false);
                decimal? sale = string.IsNullOrWhiteSpace(values[1]) ? (decimal?)null : EconomicMoney(values[1], false);
                // Null values pass this check because lifted comparisons with null are false; set
                // values must fall between 0 and 10^12.
                if (materials < 0 || materials > 1000000000000 || sale < 0 || sale > 1000000000000) throw new Exception("Coûts invalides.");
                selected.MaterialCosts = materials; selected.SaleCosts = sale; activityDirty = true; SaveActivities(); RenderActivities();
            }
        }

        /// <summary>
        /// Writes only the selected session; a null path from the save dialog means the user
        /// cancelled.
        /// </summary>
        void ExportActivities(ActivityView v)
        {
            var selected = ChosenActivity(v); if (selected == null) throw new Exception("Aucune session d’activité.");
            var path = PickSave("Session JSON (*.json)|*.json", "SOLNERA-activites-" + selected.Id + ".json"); if (path != null) Model.AtomicWrite(path, Model.Json().Serialize(selected));
        }

        /// <summary>
        /// Whole-number fields start at 1 and decimal fields at 0; value must lie in range, or
        /// NumericUpDown throws.
        /// </summary>
        static NumericUpDown EconomicNumber(decimal value, decimal max, int places)
        {
            return new NumericUpDown { Width = 80, Minimum = places == 0 ? 1 : 0, Maximum = max, Value = value, DecimalPlaces = places, BackColor = Theme.Panel, ForeColor = Theme.Text };
        }

        /// <summary>
        /// The label gets a larger top margin than the input so its text lines up with the input
        /// box.
        /// </summary>
        static void EconomicField(FlowLayoutPanel row, string name, Control input)
        {
            row.AutoScroll = false; row.Padding = Padding.Empty; var label = Theme.Label(name, 9, Theme.Muted); label.AutoSize = true; label.Margin = new Padding(3, 8, 1, 0); input.Margin = new Padding(3, 3, 9, 0);
            row.Controls.Add(label); row.Controls.Add(input);
        }
    }
}
