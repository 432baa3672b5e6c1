/*
 * Draws a ranked, scrollable table of players with a share percentage, a bar scaled to the leading
 * value, an amount, a rate and a duration per row. LiveCombatMeters holds the raw per-player
 * totals and the chosen metric. On each data update or metric change it rebuilds CombatMeterRow
 * values and passes them to CombatMeters.UpdateRows. That call sorts the rows, fixes the share and
 * bar denominators and resizes the canvas. Painting and tooltips then read the same sorted list
 * and the same Header/RowHeight geometry, so a row index maps to the same vertical band in both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ZalviVan {
/// <summary>Compact ordered rows for live totals and batch post-fight comparisons.</summary>
public sealed class CombatMeters : UserControl {
    /// <summary>
    /// Header is the pixel band above the first row and RowHeight the row stride; rows are 42 high,
    /// which leaves a 2-pixel gap.
    /// </summary>
    private const int Header = 50, RowHeight = 44;
    /// <summary>
    /// The canvas is made taller than this panel's client area when there are many rows, and that
    /// is what makes the panel scroll.
    /// </summary>
    private readonly Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Canvas canvas = new Canvas();
    private readonly ToolTip tips = new ToolTip();
    private List<CombatMeterRow> rows = new List<CombatMeterRow>();
    /// <summary>
    /// total is the denominator for share percentages and maximum the denominator for bar length;
    /// callers may pass group-wide values instead of the sums of the shown rows.
    /// </summary>
    private decimal total, maximum; private bool rateMetric; private string metric = "Dégâts";
    /// <summary>
    /// -2 differs from both -1 (outside any row) and every row index, so after a reset the next
    /// ShowTip never returns early and always sets a tooltip.
    /// </summary>
    private int hover = -2;
    public CombatMeters() {
        Dock = DockStyle.Fill; BackColor = Theme.Bg;
        canvas.Owner = this; canvas.Dock = DockStyle.Top;
        canvas.MinimumSize = new Size(560, 0); canvas.BackColor = Theme.Bg;
        scroll.Controls.Add(canvas); Controls.Add(scroll);
        scroll.Resize += (o, e) => LayoutCanvas();
        canvas.MouseMove += (o, e) => ShowTip(e.Y);
        canvas.MouseLeave += (o, e) => { hover = -2; tips.SetToolTip(canvas, ""); };
        // The subscription is to a static event and is removed in Dispose; without that, the event
        // would keep a reference to this control.
        SpellIcons.Changed += IconsChanged;
        AccessibleName = "Classement compact des joueurs";
    }
    protected override void Dispose(bool disposing) {
        if (disposing) { SpellIcons.Changed -= IconsChanged; tips.Dispose(); }
        base.Dispose(disposing);
    }
    private void IconsChanged() {
        // BeginInvoke needs a window handle, so the call is skipped before the handle exists; the
        // catch covers the handle being destroyed between this check and the call, which works
        // whichever thread raises the event.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke((System.Action)(() => { if (!IsDisposed) canvas.Invalidate(); })); }
        catch (System.InvalidOperationException) { }
    }
    public void UpdateRows(IEnumerable<CombatMeterRow> data, string label, bool rates,
        decimal? groupTotal = null, decimal? groupMaximum = null) {
        // Rows are sorted by descending value with ties broken by player name; null input becomes
        // an empty list.
        rows = (data ?? new CombatMeterRow[0]).OrderByDescending(x => x.Value).ThenBy(x => x.Player).ToList();
        // With values 300, 200 and 100, total is 600 and maximum 300, so shares are 50 %, 33.33 %
        // and 16.67 % and the first bar spans the full card.
        total = groupTotal ?? rows.Sum(x => x.Value);
        maximum = groupMaximum ?? rows.Select(x => x.Value).DefaultIfEmpty(0).Max();
        metric = label; rateMetric = rates; hover = -2;
        foreach (CombatMeterRow r in rows) CombatColours.For(r.Player);
        // The accessible description repeats every row as text: player, amount, share, rate and
        // duration.
        AccessibleDescription = label + ". " + string.Join(". ", rows.Select(x =>
            x.Player + " : " + (x.Amount ?? x.Value).ToString("N0") +
            ", " + (CombatColours.Fraction(x.Value, total) * 100m).ToString("N2") + " pour cent, " +
            (x.Rate.HasValue ? x.Rate.Value.ToString("N1") + " par seconde" : "rythme inconnu") +
            ", durée " + MeterDisplay.Duration(x.Seconds)).ToArray());
        LayoutCanvas(); canvas.Invalidate();
    }
    private void LayoutCanvas() {
        // With 10 rows the height is 10 × 44 + 50 + 8 = 498 unless the viewport is taller, in
        // which case the canvas fills it.
        canvas.Height = Math.Max(scroll.ClientSize.Height, rows.Count * RowHeight + Header + 8);
    }
    /// <summary>
    /// Healing metrics map to "HPS" and damage metrics to "DPS"; anything else, such as "Dégâts
    /// subis", becomes "PAR SEC.".
    /// </summary>
    private string RateLabel {
        get { return metric == "Soins" || metric == "HPS" ? "HPS" : metric == "Dégâts" || metric == "DPS" ? "DPS" : "PAR SEC."; }
    }
    /// <summary>
    /// For rate metrics the amount column shows the underlying total, which is healing for HPS and
    /// damage otherwise.
    /// </summary>
    private string AmountLabel { get { return rateMetric ? (metric == "HPS" ? "Soins" : "Dégâts") : metric; } }
    private void ShowTip(int y) {
        // C# integer division truncates toward zero, so y = 10 gives (10 − 50) / 44 = 0; the y <
        // Header test stops the header from mapping to row 0. y = 120 gives 70 / 44 = 1, the
        // second row.
        int i = (y - Header) / RowHeight;
        if (y < Header || i < 0 || i >= rows.Count) i = -1;
        // The tooltip is only replaced when the hovered band changes, not on every mouse move.
        if (i == hover) return; hover = i;
        if (i < 0) { tips.SetToolTip(canvas, "Parts calculées sur le groupe complet ; longueur des barres comparée au premier joueur. Les détails des sorts restent dans leur onglet."); return; }
        CombatMeterRow r = rows[i];
        tips.SetToolTip(canvas, r.Player + "\n" + AmountLabel + " : " + (r.Amount ?? r.Value).ToString("N2") +
            " · part : " + (CombatColours.Fraction(r.Value, total) * 100m).ToString("N2") + " %\n" +
            RateLabel + " : " + (r.Rate.HasValue ? r.Rate.Value.ToString("N2") : "inconnu") + "\n" +
            (r.DurationNote ?? "Durée du relevé") + " : " + MeterDisplay.Duration(r.Seconds) + "\n" +
            (r.Spell.HasValue ? "Sort observé associé à la mesure : " + SpellCatalog.Label(r.Spell.Value) +
            ". L’arme n’est pas relevée." : "Aucun sort représentatif connu ; arme non relevée."));
    }
    /// <summary>
    /// Columns can reach zero or negative width on a narrow canvas, and those are skipped. NoPrefix
    /// keeps an '&amp;' in a player name as literal text.
    /// </summary>
    private static void DrawCell(Graphics g, string text, Rectangle r, Font font, Color ink, bool right = false) {
        if (r.Width <= 0) return;
        TextRenderer.DrawText(g, text, font, r, ink,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | (right ? TextFormatFlags.Right : TextFormatFlags.Left));
    }
    private void PaintRows(Graphics g, int width, Rectangle clip) {
        // Columns are placed from the right edge. At the 560-pixel minimum width, durX = 448,
        // rateX = 336, amountX = 212 and the name column is 72 wide.
        int durX = width - 112, rateX = durX - 112, amountX = rateX - 124, nameX = 130, nameW = amountX - nameX - 10;
        DrawCell(g, metric.ToUpperInvariant() + " · " + rows.Count + " JOUEUR" + (rows.Count == 1 ? "" : "S"),
            new Rectangle(10, 0, width - 20, 25), Theme.Font(8.5f, FontStyle.Bold), Theme.Gold);
        Font small = Theme.Font(8f, FontStyle.Bold);
        DrawCell(g, "PART %", new Rectangle(49, 25, 73, 22), small, Theme.Muted);
        DrawCell(g, "JOUEUR", new Rectangle(nameX, 25, nameW, 22), small, Theme.Muted);
        DrawCell(g, AmountLabel.ToUpperInvariant(), new Rectangle(amountX, 25, 114, 22), small, Theme.Muted, true);
        DrawCell(g, RateLabel, new Rectangle(rateX, 25, 100, 22), small, Theme.Muted, true);
        DrawCell(g, "DURÉE", new Rectangle(durX + 18, 25, 88, 22), small, Theme.Muted);
        if (rows.Count == 0) {
            TextRenderer.DrawText(g, "Les joueurs apparaîtront avec les premiers relevés.", Theme.Font(10f, FontStyle.Regular), new Rectangle(12, 62, Math.Max(1, width - 24), 60), Theme.Muted, TextFormatFlags.WordBreak);
            return;
        }
        for (int i = 0; i < rows.Count; i++) {
            int y = Header + i * RowHeight;
            // Only rows intersecting the clip rectangle are drawn; once a row starts below the
            // clip, all later rows do too, so the loop stops.
            if (y > clip.Bottom) break; if (y + RowHeight < clip.Top) continue;
            CombatMeterRow row = rows[i]; Color teamColour = CombatColours.For(row.Player);
            Rectangle card = new Rectangle(1, y, Math.Max(1, width - 3), 42);
            using (SolidBrush surface = new SolidBrush(i % 2 == 0 ? Color.FromArgb(29, 35, 40) : Color.FromArgb(26, 31, 37))) g.FillRectangle(surface, card);
            // The bar is scaled against maximum, so the leading row fills the card when maximum is
            // its own value; any positive width is raised to at least 2 pixels so small values
            // stay visible.
            int w = (int)(card.Width * CombatColours.Fraction(row.Value, maximum));
            if (w > 0) {
                Rectangle bar = new Rectangle(card.X, card.Y, Math.Max(2, w), card.Height);
                // The horizontal gradient runs from 38 % to 58 % of the player's colour, keeping
                // the bar darker than the 3-pixel accent strip.
                using (LinearGradientBrush b = new LinearGradientBrush(bar,
                    Color.FromArgb((int)(teamColour.R * .38), (int)(teamColour.G * .38), (int)(teamColour.B * .38)),
                    Color.FromArgb((int)(teamColour.R * .58), (int)(teamColour.G * .58), (int)(teamColour.B * .58)), 0f))
                    g.FillRectangle(b, bar);
            }
            using (SolidBrush accent = new SolidBrush(teamColour)) g.FillRectangle(accent, card.X, card.Y, 3, card.Height);
            const int iconSize = 34;
            Rectangle icon = new Rectangle(card.X + 7, y + 4, iconSize, iconSize);
            Image img = row.Spell.HasValue ? SpellIcons.Get(row.Spell.Value) : null;
            if (img != null) g.DrawImage(img, icon);
            else {
                using (SolidBrush placeholder = new SolidBrush(Theme.Panel)) g.FillRectangle(placeholder, icon);
                DrawCell(g, (i + 1).ToString(), icon, Theme.Font(10, FontStyle.Bold), Theme.Muted);
            }
            using (Pen identity = new Pen(Color.FromArgb(155, teamColour))) g.DrawRectangle(identity, icon);
            Font rowFont = Theme.Font(9f, FontStyle.Bold);
            // The share uses total, not maximum, so it can differ from the bar length when a group
            // total was passed in.
            DrawCell(g, (CombatColours.Fraction(row.Value, total) * 100m).ToString("N2") + " %", new Rectangle(Header, y + 1, 74, 40), rowFont, Color.White);
            DrawCell(g, row.Player, new Rectangle(nameX, y + 1, nameW, 40), rowFont, Color.White);
            // Amount is shown when set, otherwise the row's Value.
            DrawCell(g, MeterDisplay.Compact(row.Amount ?? row.Value), new Rectangle(amountX, y + 1, 114, 40), rowFont, Color.White, true);
            DrawCell(g, row.Rate.HasValue ? row.Rate.Value.ToString("N0") + " /s" : "—", new Rectangle(rateX, y + 1, 100, 40), rowFont, Color.White, true);
            // The clock glyph is drawn only for a positive known duration; the duration text below
            // is drawn in every case.
            if (row.Seconds.HasValue && row.Seconds.Value > 0) {
                int cx = durX + 6, cy = y + 21;
                using (Pen clockPen = new Pen(Color.White, 1.5f)) {
                    g.DrawEllipse(clockPen, cx - 6, cy - 6, 12, 12);
                    g.DrawLine(clockPen, cx, cy, cx, cy - 4); g.DrawLine(clockPen, cx, cy, cx + 3, cy + 1);
                }
            }
            DrawCell(g, MeterDisplay.Duration(row.Seconds), new Rectangle(durX + 18, y + 1, 88, 40), Theme.Font(9f, FontStyle.Bold), Color.White);
        }
    }
    private sealed class Canvas : Control {
        public CombatMeters Owner;
        /// <summary>
        /// Double buffering avoids flicker when the canvas is invalidated and repainted.
        /// </summary>
        public Canvas() { DoubleBuffered = true; }
        /// <summary>
        /// Owner must be set before the first paint; the CombatMeters constructor assigns it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); Owner.PaintRows(e.Graphics, Width, e.ClipRectangle); }
    }
}

/// <summary>Local metric/expand controls around the reusable compact rows.</summary>
public sealed class LiveCombatMeters : UserControl {
    /// <summary>
    /// The item order fixes the metric indices used below: 0 Dégâts, 1 Soins, 2 Dégâts subis, 3
    /// DPS, 4 HPS.
    /// </summary>
    private readonly ComboBox choice = new ManagerComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly CombatMeters meters = new CombatMeters();
    private readonly ManagerButton expand = new ManagerButton { Text = "Agrandir", Width = 105, Height = 29, Visible = false };
    private List<LiveCombatRow> rows = new List<LiveCombatRow>(); private decimal seconds;
    private List<SpellStat> spells = new List<SpellStat>();
    public event System.Action ExpandRequested;
    public bool Expandable { set { expand.Visible = value; } }
    /// <summary>
    /// The setter clamps the index to 0–4, the five items added in the constructor.
    /// </summary>
    public int SelectedMetric { get { return choice.SelectedIndex; } set { choice.SelectedIndex = Math.Max(0, Math.Min(4, value)); } }
    public LiveCombatMeters() {
        Dock = DockStyle.Fill;
        TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(body);
        FlowLayoutPanel controls = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        choice.Items.AddRange(new object[] { "Dégâts", "Soins", "Dégâts subis", "DPS", "HPS" });
        choice.SelectedIndex = 0;
        controls.Controls.Add(choice); controls.Controls.Add(expand);
        expand.Click += (o, e) => { if (ExpandRequested != null) ExpandRequested(); };
        Label hint = Theme.Label("Icône : sort observé · durée commune du relevé", 8.5f, Theme.Muted);
        hint.AutoSize = true; hint.Margin = new Padding(8, 9, 0, 0);
        controls.Controls.Add(hint);
        body.Controls.Add(controls, 0, 0); body.Controls.Add(meters, 0, 1);
        // This is hooked after SelectedIndex is set to 0, so building the control does not trigger
        // a refresh with no data.
        choice.SelectedIndexChanged += delegate { RefreshRows(); };
    }
    public void UpdateData(IEnumerable<LiveCombatRow> data, decimal duration, IEnumerable<SpellStat> detail = null) {
        // Null inputs become empty lists; the stored lists and duration are reused whenever the
        // metric changes.
        rows = (data ?? new LiveCombatRow[0]).ToList(); spells = (detail ?? new SpellStat[0]).ToList(); seconds = duration; RefreshRows();
    }
    private void RefreshRows() {
        int m = choice.SelectedIndex;
        // The icon column is 1 for healing metrics, 2 for damage taken and 0 for damage metrics.
        int column = m == 1 || m == 4 ? 1 : (m == 2 ? 2 : 0);
        Dictionary<string, int> icons = MeterDisplay.ObservedIcons(spells, column);
        // Amount is set only for rate metrics (index 3 and up). Damage taken has no per-player
        // rate field, so it is computed as Taken / seconds, for example 6000 over 120 s giving 50.
        // Every rate and duration is null when seconds is not positive.
        meters.UpdateRows(rows.Select(x => new CombatMeterRow {
            Player = x.Name,
            Value = m == 1 ? x.Healing : (m == 2 ? x.Taken : (m == 3 ? x.Dps : (m == 4 ? x.Hps : x.Damage))),
            Amount = m >= 3 ? new decimal?(m == 4 ? x.Healing : x.Damage) : null,
            Rate = seconds > 0 ? new decimal?(m == 1 || m == 4 ? x.Hps : (m == 2 ? x.Taken / seconds : x.Dps)) : null,
            Seconds = seconds > 0 ? new decimal?(seconds) : null,
            DurationNote = "Durée du relevé (commune aux joueurs)",
            Spell = icons.ContainsKey(x.Name) ? new int?(icons[x.Name]) : null
        }), choice.SelectedItem.ToString(), m >= 3);
    }
}
}
