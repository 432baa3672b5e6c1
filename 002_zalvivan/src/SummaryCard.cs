/*
 * Shows a heading, a large value and a caption on a rounded panel. Update replaces the value,
 * caption and colour, refreshes the accessible description and forces a repaint. OnPaint draws the
 * panel, then the three text rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
    public class SummaryCard : Control {
        public string Heading, ValueText = "—", Caption = "";
        public Color Ink = Theme.Gold;
        public SummaryCard(string title) {
            Heading = title; Dock = DockStyle.Fill; Margin = new Padding(3); DoubleBuffered = true;
            AccessibleName = title;
        }
        public void Update(string value, string caption, Color color) {
            ValueText = value; Caption = caption; Ink = color;
            // The value and caption are copied into the accessible description so assistive tools
            // read what is drawn.
            AccessibleDescription = value + ". " + caption; Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); var g = e.Graphics;
            using (var card = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 9))
            using (var b = new SolidBrush(Theme.Panel)) using (var pen = new Pen(Theme.Line)) { g.FillPath(b, card); g.DrawPath(pen, card); }
            TextRenderer.DrawText(g, Heading, Theme.Font(8.5f, FontStyle.Bold), new Rectangle(12, 8, Width - 24, 18), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The value font starts at 21 and drops one size at a time until the text fits within
            // Width minus 24, stopping at 11. Text still too wide at 11 is cut off with an
            // ellipsis.
            float emSize = 21;
            while (emSize > 11 && TextRenderer.MeasureText(ValueText, Theme.Font(emSize, FontStyle.Bold)).Width > Width - 24) emSize--;
            TextRenderer.DrawText(g, ValueText, Theme.Font(emSize, FontStyle.Bold), new Rectangle(12, 29, Width - 24, 29), Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The caption wraps and is given at least 18 pixels of height even on short cards.
            TextRenderer.DrawText(g, Caption, Theme.Font(8.5f, FontStyle.Regular), new Rectangle(12, 61, Width - 24, Math.Max(18, Height - 66)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
}
