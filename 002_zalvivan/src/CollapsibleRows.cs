/*
 * Turns a chosen set of fixed-height rows of a TableLayoutPanel into one collapsible section. The
 * constructor records each row's height and controls, inserts a header row holding a toggle button
 * and a summary label above the topmost chosen row, and moves every control at or below that row
 * down one row. SetCollapsed then hides the controls and zeroes the heights of rows that are
 * collapsed or disabled, and can resize an owning row style. SetRowEnabled takes row indices as
 * they were before the header was inserted.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalviVan
{
    public sealed class CollapsibleRows
    {
        private readonly TableLayoutPanel layout;
        /// <summary>
        /// Indices of the chosen rows after the header insertion: each chosen row is at or below
        /// the insertion point, so it moved down by exactly one.
        /// </summary>
        private readonly int[] rows;
        private readonly float[] heights;
        private readonly Control[][] controls;
        private readonly string title;
        private readonly RowStyle ownerStyle;
        private readonly float ownerHeight;
        private readonly float headerHeight;
        private readonly bool[] enabled;
        public readonly ManagerButton Toggle;
        public readonly Label Summary;
        public bool Collapsed { get; private set; }
        public event Action<bool> Changed;

        public CollapsibleRows(TableLayoutPanel parent, int[] selected, string text, bool collapsed, RowStyle parentStyle = null)
        {
            // Rows must be distinct, in range and of Absolute size, because their heights are
            // later saved and restored as absolute values.
            if (parent == null || selected == null || selected.Length == 0 || selected.Distinct().Count() != selected.Length || selected.Any(r => r < 0 || r >= parent.RowStyles.Count || parent.RowStyles[r].SizeType != SizeType.Absolute)) throw new ArgumentException("Panneau sans lignes fixes.");
            // The header is 34 pixels at 96 DPI, scaled to the screen: at 144 DPI it is 34*144/96
            // = 51.
            layout = parent; title = text; ownerStyle = parentStyle; ownerHeight = parentStyle == null ? 0 : parentStyle.Height; headerHeight = 34 * Dpi(parent) / 96f;
            var first = selected.Min();
            // Positions are captured before any row is inserted, so the row heights and control
            // lists below refer to the original layout.
            var old = parent.Controls.Cast<Control>().Select(c => new {Control = c, Row = parent.GetRow(c)}).ToArray();
            heights = selected.Select(r => parent.RowStyles[r].Height).ToArray();
            controls = selected.Select(r => old.Where(x => x.Row == r).Select(x => x.Control).ToArray()).ToArray();
            rows = selected.Select(r => r + 1).ToArray();
            enabled = selected.Select(r => true).ToArray();
            var header = new TableLayoutPanel{Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty};
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 265 * Dpi(parent) / 96f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Toggle = new ManagerButton{Dock=DockStyle.Fill,Margin=new Padding(0,1,7,3),Font=Theme.Font(9),AccessibleName=text};
            Summary = Theme.Label("", 9, Theme.Muted); Summary.Dock=DockStyle.Fill; Summary.AutoEllipsis=true; Summary.TextAlign=System.Drawing.ContentAlignment.MiddleLeft;
            header.Controls.Add(Toggle,0,0); header.Controls.Add(Summary,1,0);
            parent.SuspendLayout();
            try
            {
                parent.RowCount += 1;
                parent.RowStyles.Insert(first, new RowStyle(SizeType.Absolute, headerHeight));
                // Controls are moved from the bottom up, so a control only moves into a row whose
                // own controls have already moved down.
                foreach (var x in old.Where(x => x.Row >= first).OrderByDescending(x => x.Row)) parent.SetRow(x.Control, x.Row + 1);
                parent.Controls.Add(header, 0, first);
            }
            finally { parent.ResumeLayout(true); }
            Toggle.Click += (o,e) => SetCollapsed(!Collapsed, true);
            // Applies the starting state without raising Changed.
            SetCollapsed(collapsed, false);
        }
        // Control.DeviceDpi is missing from Mono: the DPI of the panel's drawing surface serves on both.
        static float Dpi(Control c) { using (var g = c.CreateGraphics()) return g.DpiX; }
        public void SetCollapsed(bool value, bool notify=false)
        {
            layout.SuspendLayout();
            try
            {
                Collapsed=value;
                for(int i=0;i<rows.Length;i++)
                {
                    foreach(var c in controls[i]) c.Visible = !value && enabled[i];
                    layout.RowStyles[rows[i]].Height = (!value && enabled[i]) ? heights[i] : 0;
                }
                // With ownerHeight 200, hidden heights 60 and 40 and a header of 34, the owner row
                // becomes 134 when collapsed and 234 when expanded; disabled rows do not change
                // this value.
                if(ownerStyle!=null) ownerStyle.Height = headerHeight + (value?ownerHeight - heights.Sum() : ownerHeight);
                Toggle.Text=(value?"▶ ":"▼ ")+title+(value?" · afficher":" · masquer");
                Toggle.AccessibleDescription=value?"Panneau replié. Entrée ou Espace pour afficher les commandes.":"Panneau déplié. Entrée ou Espace pour masquer les commandes.";
            }
            finally { layout.ResumeLayout(true); }
            // Raised after layout has resumed, and only when asked, as the toggle's Click handler
            // does.
            if(notify && Changed!=null) Changed(value);
        }
        /// <summary>
        /// Re-applies the current state so that the change shows at once.
        /// </summary>
        public void SetRowEnabled(int originalRow, bool value){ int i=Array.IndexOf(rows,originalRow+1); if(i<0) throw new ArgumentException("Ligne inconnue."); enabled[i]=value; SetCollapsed(Collapsed, false); }
    }
}
