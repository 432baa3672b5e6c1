/*
 * WinForms panel that shows per-spell statistics for one report. It has a filter bar (player,
 * metric, search, CSV export), three tabs (bar chart, table, cast log with the newest first) and a
 * footer note. `UpdateData` stores the data and rebuilds the player list. `RefreshRows` recomputes
 * the visible rows, binds both grids to anonymous-type lists, restyles their columns, restores the
 * scroll position and feeds the chart; every filter change runs it. `PaintCell` draws spell icons
 * in place of the IDs the grids hold, and `SpellIcons.Changed` triggers a repaint on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ZalviVan
{
    public sealed class SpellDetails : UserControl
    {
        /// <summary>
        /// Both grids are supplied by the caller. This control places them in its tabs, hooks their
        /// paint and binding events and replaces their DataSource on each refresh.
        /// </summary>
        private readonly DataGridView grid;
        private readonly DataGridView journal;
        /// <summary>
        /// Measured duration in seconds. At zero or below, the per-second column is left empty
        /// (null).
        /// </summary>
        private decimal seconds;
        /// <summary>
        /// Set while the player list is rebuilt, so the selection events raised along the way don't
        /// refresh against a half-filled list.
        /// </summary>
        private bool updating;
        private readonly ComboBox player = new ManagerComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        private readonly ComboBox metric = new ManagerComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        private readonly TextBox search = new ManagerTextBox { Width = 150 };
        private readonly Label note = Theme.Label("", 9, Theme.Muted);
        private readonly SpellBars chart = new SpellBars();
        /// <summary>
        /// `rows` and `casts` hold everything passed in. `visible` and `visibleCasts` are the lists
        /// bound to the grids, in the same order, so grid row i matches element i.
        /// </summary>
        private List<SpellStat> rows = new List<SpellStat>();
        private List<SpellStat> visible = new List<SpellStat>();
        private List<SpellCast> casts = new List<SpellCast>();
        private List<SpellCast> visibleCasts = new List<SpellCast>();

        public SpellDetails(DataGridView detailGrid, DataGridView castGrid)
        {
            grid = detailGrid; journal = castGrid;
            Dock = DockStyle.Fill; BackColor = Theme.Bg;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            Controls.Add(root);
            var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(3, 4, 0, 0) };
            filters.Controls.Add(player);
            // The order of these items sets the metric index used everywhere: 0 damage, 1 healing,
            // 2 taken, 3 casts. `RefreshRows` uses 1, 2 and 3 for its headers and column
            // visibility.
            metric.Items.AddRange(new object[] { "Dégâts", "Soins", "Dégâts subis", "Lancements" }); metric.SelectedIndex = 0;
            filters.Controls.Add(metric);
            var searchLabel = Theme.Label("Rechercher", 9, Theme.Muted); searchLabel.Width = 80;
            filters.Controls.Add(searchLabel); filters.Controls.Add(search);
            var export = new ManagerButton { Text = "Exporter CSV", AutoSize = true };
            export.Click += (o, e) => Export(); filters.Controls.Add(export);
            root.Controls.Add(filters, 0, 0);
            var tabs = new ManagerTabs { Dock = DockStyle.Fill };
            var chartTab = new TabPage("Graphique des sorts") { Padding = Padding.Empty };
            var tableTab = new TabPage("Tableau") { Padding = Padding.Empty };
            var logTab = new TabPage("Derniers lancements") { Padding = Padding.Empty };
            tabs.TabPages.Add(chartTab); tabs.TabPages.Add(tableTab); tabs.TabPages.Add(logTab);
            chartTab.Controls.Add(chart); tableTab.Controls.Add(grid); logTab.Controls.Add(journal);
            root.Controls.Add(tabs, 0, 1);
            note.Dock = DockStyle.Fill; note.Padding = new Padding(4, 4, 0, 0);
            root.Controls.Add(note, 0, 2);
            player.SelectedIndexChanged += (o, e) => RefreshRows();
            metric.SelectedIndexChanged += (o, e) => RefreshRows();
            search.TextChanged += (o, e) => RefreshRows();
            grid.CellPainting += PaintCell; journal.CellPainting += PaintCell;
            grid.DataBindingComplete += (o, e) => ApplyTips();
            SpellIcons.Changed += IconsChanged;
        }

        /// <summary>
        /// The handler on the static `SpellIcons.Changed` event is removed here; otherwise that
        /// event would keep referencing this control after it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) SpellIcons.Changed -= IconsChanged; base.Dispose(disposing); }

        private void IconsChanged()
        {
            // `BeginInvoke` needs a window handle, so the call is skipped before the handle exists
            // or after disposal. The `catch` covers a handle destroyed between this check and the
            // call, and the inner test covers disposal before the queued action runs.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => { if (!IsDisposed) { grid.Invalidate(); journal.Invalidate(); chart.RefreshIcons(); } })); }
            catch (InvalidOperationException) { }
        }

        public void UpdateData(IEnumerable<SpellStat> data, IEnumerable<SpellCast> history, decimal duration)
        {
            // Null inputs become empty lists.
            rows = (data ?? new SpellStat[0]).ToList(); casts = (history ?? new SpellCast[0]).ToList(); seconds = duration;
            // The list is "Tous les joueurs" followed by the distinct player names in sorted
            // order.
            var old = player.SelectedItem as string; var names = new[] { "Tous les joueurs" }.Concat(rows.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)).ToArray();
            // The combo box is rebuilt only when the names change. The previous choice is kept if
            // it still exists, otherwise "Tous les joueurs" is selected: an old "Alice" with new
            // names [Tous les joueurs, Bob] selects "Tous les joueurs".
            if (!player.Items.Cast<string>().SequenceEqual(names)) { updating = true; player.Items.Clear(); player.Items.AddRange(names); player.SelectedItem = names.Contains(old) ? old : names[0]; updating = false; }
            RefreshRows();
        }

        private IEnumerable<SpellStat> Filtered()
        {
            var name = player.SelectedItem as string;
            // Index 0 (or no selection) means every player. The search text is matched
            // case-insensitively against the label, the detail and the numeric ID together; an
            // empty search matches every row, since `IndexOf` returns 0 for an empty string.
            return rows.Where(x => (player.SelectedIndex <= 0 || x.Name == name) && (SpellCatalog.Label(x.Spell) + " " + SpellCatalog.Detail(x.Spell) + " " + x.Spell).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void ApplyTips()
        {
            if (!grid.Columns.Contains("Sort")) return;
            // The `Math.Min` bound keeps the index valid in both the grid rows and `visible`.
            for (int i = 0; i < Math.Min(grid.Rows.Count, visible.Count); i++)
            {
                grid.Rows[i].Height = 34;
                grid.Rows[i].Cells["Sort"].ToolTipText = SpellCatalog.Detail(visible[i].Spell) + " · ID " + visible[i].Spell;
                if (grid.Columns.Contains("Icône")) grid.Rows[i].Cells["Icône"].ToolTipText = SpellCatalog.Icon(visible[i].Spell) == null ? "Icône non identifiée" : SpellCatalog.Label(visible[i].Spell) + " · icône Albion";
            }
        }

        private void PaintCell(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // This handler serves both grids and reads the player from whichever list is bound to
            // the sender. Header cells, whose index is -1, are left to default painting.
            var g = (DataGridView)sender; if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var column = g.Columns[e.ColumnIndex].Name;
            var player = g == grid ? (e.RowIndex < visible.Count ? visible[e.RowIndex].Name : "") : (e.RowIndex < visibleCasts.Count ? visibleCasts[e.RowIndex].Name : "");
            if (column == "Icône")
            {
                e.PaintBackground(e.ClipBounds, true);
                // The cell value is the spell ID. The icon is at most 28 px square, centred
                // horizontally and 2 px from the top; a 34 px row gives 28.
                int spell = Convert.ToInt32(e.Value), size = Math.Min(28, e.CellBounds.Height - 4);
                SpellIcons.Draw(e.Graphics, new Rectangle(e.CellBounds.X + (e.CellBounds.Width - size) / 2, e.CellBounds.Y + 2, size, size), spell);
                // `Handled` stops the default painting, so the numeric ID is never drawn as text.
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Border); e.Handled = true;
            }
            else if (column == "Joueur") e.CellStyle.ForeColor = CombatColours.For(player);
        }

        private void RefreshRows()
        {
            // Skipped while the player list is being rebuilt, or when no metric is selected.
            if (updating || metric.SelectedIndex < 0) return;
            // Scroll positions are saved because rebinding resets them; they are restored near the
            // end of this method.
            int gridFirstRow = grid.FirstDisplayedScrollingRowIndex, journalFirstRow = journal.FirstDisplayedScrollingRowIndex;
            int m = metric.SelectedIndex;
            // Only rows with a positive value for the metric are shown, highest first, with ties
            // ordered by spell ID.
            visible = Filtered().Where(x => SpellStatistics.Value(x, m) > 0).OrderByDescending(x => SpellStatistics.Value(x, m)).ThenBy(x => x.Spell).ToList();
            // The total uses the player filter only, without the search or the zero filter, so the
            // share is measured against the player's whole total rather than against the rows
            // shown.
            decimal total = rows.Where(x => player.SelectedIndex <= 0 || x.Name == player.SelectedItem as string).Sum(x => SpellStatistics.Value(x, m));
            // Property names become column names. `Icône` carries the spell ID for `PaintCell`.
            // Example: value 100 with 2 hits over 2 s gives an average of 50 and 50 per second.
            grid.DataSource = visible.Select(x => new
            {
                ID = x.Spell, Joueur = x.Name, Sort = SpellCatalog.Label(x.Spell), Icône = x.Spell, Lancements = (long)x.Casts,
                Impacts = SpellStatistics.Hits(x, m), Total = SpellStatistics.Value(x, m), Moyenne = SpellStatistics.Hits(x, m) == 0 ? 0 : SpellStatistics.Value(x, m) / SpellStatistics.Hits(x, m),
                Maximum = SpellStatistics.Max(x, m), Par_seconde = seconds <= 0 ? (decimal?)null : SpellStatistics.Value(x, m) / seconds, Part = Math.Round(Analytics.Share(SpellStatistics.Value(x, m), total), 1)
            }).ToList();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.ColumnHeadersHeight = 30; grid.RowTemplate.Height = 34;
            foreach (DataGridViewRow r in grid.Rows) r.Height = 34;
            foreach (DataGridViewColumn c in grid.Columns)
            {
                // Underscores in names such as `Par_seconde` become spaces in the headers.
                c.HeaderText = c.HeaderText.Replace('_', ' ');
                if (c.Name == "Part") c.HeaderText = "Part (%)";
                if (c.Name == "Total") c.HeaderText = m == 3 ? "Lancements" : metric.SelectedItem.ToString();
                if (c.Name == "Par_seconde") c.HeaderText = m == 1 ? "HPS" : m == 2 ? "Subis / s" : "DPS";
                // The casts metric hides the hit, average, maximum and per-second columns. The
                // next line always hides `Lancements` and `ID`.
                c.Visible = m == 3 ? c.Name != "Impacts" && c.Name != "Moyenne" && c.Name != "Maximum" && c.Name != "Par_seconde" && c.Name != "Lancements" : true;
                if (c.Name == "Lancements" || c.Name == "ID") c.Visible = false;
                // Percentages, rates and averages show one decimal; other numbers show none.
                if (c.Name != "ID" && c.Name != "Icône" && c.ValueType != typeof(string)) c.DefaultCellStyle.Format = c.Name == "Part" || c.Name == "Par_seconde" || c.Name == "Moyenne" ? "N1" : "N0";
                // The player column appears only when all the data, not just the filtered rows,
                // holds more than one distinct name.
                if (c.Name == "Joueur") c.Visible = rows.Select(x => x.Name).Distinct().Count() > 1;
                if (c.Name == "Sort") { c.MinimumWidth = 135; c.FillWeight = 190; } else c.FillWeight = c.Name == "Joueur" ? 115 : 75;
                // The icon column has a fixed 38 px width and no header text.
                if (c.Name == "Icône") { c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None; c.Width = 38; c.HeaderText = ""; }
            }
            for (int i = 0; i < visible.Count; i++)
            {
                grid.Rows[i].Cells["Sort"].ToolTipText = SpellCatalog.Detail(visible[i].Spell) + " · ID " + visible[i].Spell;
                grid.Rows[i].Cells["Icône"].ToolTipText = SpellCatalog.Icon(visible[i].Spell) == null ? "Icône non identifiée" : SpellCatalog.Label(visible[i].Spell) + " · icône Albion";
            }
            // Uses the same player and search filter as the table. `Reverse` puts the last entry
            // of the history first.
            visibleCasts = casts.Where(x => (player.SelectedIndex <= 0 || x.Name == player.SelectedItem as string) && (SpellCatalog.Label(x.Spell) + " " + SpellCatalog.Detail(x.Spell) + " " + x.Spell).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).Reverse().ToList();
            // Seconds are shown as hh:mm:ss; 3725 s gives 01:02:05.
            journal.DataSource = visibleCasts.Select(x => new { Icône = x.Spell, Seconde = TimeSpan.FromSeconds((double)x.Seconds).ToString(@"hh\:mm\:ss"), Joueur = x.Name, Nom = SpellCatalog.Label(x.Spell), ID = x.Spell }).ToList();
            journal.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; journal.RowTemplate.Height = 34; foreach (DataGridViewRow r in journal.Rows) r.Height = 34;
            if (journal.Columns.Contains("Icône")) { journal.Columns["Icône"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None; journal.Columns["Icône"].Width = 38; journal.Columns["Icône"].HeaderText = ""; }
            if (journal.Columns.Contains("ID")) journal.Columns["ID"].Visible = false;
            // Saved positions are restored only if they still fall inside the new row count.
            if (gridFirstRow >= 0 && gridFirstRow < grid.RowCount) grid.FirstDisplayedScrollingRowIndex = gridFirstRow;
            if (journalFirstRow >= 0 && journalFirstRow < journal.RowCount) journal.FirstDisplayedScrollingRowIndex = journalFirstRow;
            // The chart gets the same rows and total as the table; the last argument is true for
            // the casts metric.
            chart.UpdateRows(visible.Select(x => new SpellBarItem { Player = x.Name, Spell = x.Spell, Value = SpellStatistics.Value(x, m) }), total, m == 3);
            note.Text = rows.Count == 0 ? "Le détail apparaîtra pendant une nouvelle mesure. Les anciens rapports gardent leurs totaux." : "Couleur = joueur · ? = icône indisponible · activations ≠ impacts · soins observés, sursoins non déduits.";
        }

        /// <summary>
        /// Wraps the text in quotes and doubles any inner quotes; null becomes an empty quoted
        /// field. `a"b` becomes `"a""b"`.
        /// </summary>
        private static string Csv(string text) { return "\"" + (text ?? "").Replace("\"", "\"\"") + "\""; }
        private void Export()
        {
            using (var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "SOLNERA-detail-sorts.csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Fields are separated by semicolons. Numbers use the invariant culture, so
                // decimals always use a dot.
                var csv = new System.Text.StringBuilder("Joueur;ID;Sort;Lancements;Impacts_degats;Degats;Max_degats;Impacts_soins;Soins;Max_soins;Impacts_subis;Subis;Max_subis\r\n");
                // Exports `Filtered()`: the player and search filters apply, but the metric and
                // zero-value filtering do not, so every statistic column is written.
                foreach (var x in Filtered()) csv.AppendLine(Csv(x.Name) + ";" + x.Spell + ";" + Csv(SpellCatalog.Label(x.Spell)) + ";" + x.Casts + ";" + x.DamageHits + ";" + x.Damage.ToString(CultureInfo.InvariantCulture) + ";" + x.MaxDamage.ToString(CultureInfo.InvariantCulture) + ";" + x.HealingHits + ";" + x.Healing.ToString(CultureInfo.InvariantCulture) + ";" + x.MaxHealing.ToString(CultureInfo.InvariantCulture) + ";" + x.TakenHits + ";" + x.Taken.ToString(CultureInfo.InvariantCulture) + ";" + x.MaxTaken.ToString(CultureInfo.InvariantCulture));
                // The text is prefixed with a byte order mark.
                Model.AtomicWrite(dialog.FileName, "\uFEFF" + csv);
            }
        }
    }

    /// <summary>
    /// One chart bar: a player's value for a single spell under the current metric.
    /// </summary>
    public sealed class SpellBarItem { public string Player; public int Spell; public decimal Value; }
}
