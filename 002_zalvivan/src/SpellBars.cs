using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalviVan
{
    /// <summary>Graphique des sorts : une barre par sort et par joueur, couleur du joueur, part du total affiché.</summary>
    public sealed class SpellBars : ScrollableControl
    {
        /// <summary>
        /// Content height is rows × 36 + 8. For example, 10 rows give 368.
        /// </summary>
        const int RowHeight = 36;
        List<SpellBarItem> rows = new List<SpellBarItem>();
        decimal total, maximum; bool casts;

        public SpellBars() { Dock = DockStyle.Fill; BackColor = Theme.Bg; DoubleBuffered = true; ResizeRedraw = true; AutoScroll = true; AccessibleName = "Graphique des sorts"; }

        /// <summary>
        /// A null item list becomes empty. Bars scale to the largest value, and groupTotal is only
        /// used for the percentage text.
        /// </summary>
        public void UpdateRows(IEnumerable<SpellBarItem> items, decimal groupTotal, bool castCount)
        {
            rows = (items ?? new SpellBarItem[0]).ToList(); total = groupTotal; casts = castCount;
            maximum = rows.Select(x => x.Value).DefaultIfEmpty(0).Max();
            // A width of 0 keeps scrolling vertical only.
            AutoScrollMinSize = new Size(0, rows.Count * RowHeight + 8);
            Invalidate();
        }

        public void RefreshIcons() { Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics; int width = ClientSize.Width;
            if (rows.Count == 0) { TextRenderer.DrawText(g, "Aucun sort pour ce choix.", Theme.Font(10f), new Rectangle(12, 12, Math.Max(1, width - 24), 40), Theme.Muted, TextFormatFlags.WordBreak); return; }
            // At width 900: labelWidth 220, barX 264, barWidth 900 − 264 − 150 − 14 = 472.
            int labelWidth = Math.Min(220, width / 3), valueWidth = 150, barX = 44 + labelWidth, barWidth = Math.Max(1, width - barX - valueWidth - 14);
            for (int i = 0; i < rows.Count; i++)
            {
                // AutoScrollPosition.Y is negative once scrolled, which shifts rows up.
                int y = AutoScrollPosition.Y + 4 + i * RowHeight;
                // Rows go down the page in order, so the loop can stop at the first row below the
                // clip.
                if (y + RowHeight < e.ClipRectangle.Top) continue; if (y > e.ClipRectangle.Bottom) break;
                SpellBarItem row = rows[i]; Color colour = CombatColours.For(row.Player);
                SpellIcons.Draw(g, new Rectangle(8, y + 3, 28, 28), row.Spell);
                TextRenderer.DrawText(g, SpellCatalog.Label(row.Spell), Theme.Font(9f, FontStyle.Bold), new Rectangle(42, y, labelWidth, RowHeight - 2), colour, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                CombatColours.Bar(g, new Rectangle(barX, y + 9, barWidth, 16), CombatColours.Fraction(row.Value, maximum), colour);
                string text = casts ? row.Value.ToString("N0") + " lancements" : MeterDisplay.Compact(row.Value) + " · " + Analytics.Share(row.Value, total).ToString("N1") + " %";
                TextRenderer.DrawText(g, text, Theme.Font(9f), new Rectangle(barX + barWidth + 8, y, valueWidth, RowHeight - 2), Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            }
        }
    }
}
