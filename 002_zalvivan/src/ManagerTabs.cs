using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // Tab strip in the theme's colours: the selected tab in light text over a gold underline.
  public class ManagerTabs : TabControl {
    public ManagerTabs() {
      DrawMode=TabDrawMode.OwnerDrawFixed; SizeMode=TabSizeMode.Normal; Padding=new Point(16,6); Font=Theme.Font(9.5f,FontStyle.Regular);
    }
    protected override void OnControlAdded(ControlEventArgs e) {
      var page=e.Control as TabPage; if(page!=null){ page.BackColor=Theme.Panel; page.ForeColor=Theme.Text; page.UseVisualStyleBackColor=false; }
      base.OnControlAdded(e);
    }
    protected override void OnDrawItem(DrawItemEventArgs e) {
      if(e.Index<0 || e.Index>=TabPages.Count) return;
      bool selected=e.Index==SelectedIndex; var r=GetTabRect(e.Index);
      using(var b=new SolidBrush(selected?Theme.Panel:Theme.Bg)) e.Graphics.FillRectangle(b,r);
      if(selected) using(var b=new SolidBrush(Theme.Gold)) e.Graphics.FillRectangle(b,r.X+6,r.Bottom-3,r.Width-12,3);
      TextRenderer.DrawText(e.Graphics,TabPages[e.Index].Text,Font,r,selected?Theme.Text:Theme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine);
      base.OnDrawItem(e);
    }
  }
}
