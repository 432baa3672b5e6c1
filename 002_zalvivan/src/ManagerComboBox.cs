/*
 * Owner-draws each entry in the theme colours. Highlighted entries get a Line background with
 * gold-light text, and disabled boxes draw muted text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // Dark drop-down list drawn in the theme's colours, gold for the highlighted entry.
  public class ManagerComboBox : ComboBox {
    public ManagerComboBox() {
      DrawMode=DrawMode.OwnerDrawFixed; FlatStyle=FlatStyle.Flat; BackColor=Theme.Raised; ForeColor=Theme.Text; ItemHeight=22;
    }
    protected override void OnDrawItem(DrawItemEventArgs e) {
      // Excluding ComboBoxEdit keeps the closed box's own field from drawing as highlighted.
      bool selected=(e.State&DrawItemState.Selected)!=0 && (e.State&DrawItemState.ComboBoxEdit)==0;
      using(var b=new SolidBrush(selected?Theme.Line:Theme.Raised)) e.Graphics.FillRectangle(b,e.Bounds);
      // The index is -1 when nothing is selected; the background is still filled, but no text is
      // drawn.
      if(e.Index>=0 && e.Index<Items.Count)
        TextRenderer.DrawText(e.Graphics,GetItemText(Items[e.Index]),Font,new Rectangle(e.Bounds.X+4,e.Bounds.Y,e.Bounds.Width-6,e.Bounds.Height),
          !Enabled?Theme.Muted:selected?Theme.GoldLight:Theme.Text,TextFormatFlags.VerticalCenter|TextFormatFlags.Left|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);
      base.OnDrawItem(e);
    }
  }
}
