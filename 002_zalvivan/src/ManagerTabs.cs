/*
 * Draws the whole tab strip itself: the parent's background, a separator under the tabs, and each
 * tab's title. The selected tab gets a Panel fill and a gold underline. Pages added at any time
 * receive the panel colours through OnControlAdded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // Tab strip drawn whole in the theme's colours: dark strip, the selected tab in light text over a gold underline.
  public class ManagerTabs : TabControl {
    public ManagerTabs() {
      SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);
      DrawMode=TabDrawMode.OwnerDrawFixed; Padding=new Point(16,6); Font=Theme.Font(9.5f,FontStyle.Regular);
    }
    protected override void OnControlAdded(ControlEventArgs e) {
      var page=e.Control as TabPage; if(page!=null){ page.BackColor=Theme.Panel; page.ForeColor=Theme.Text; page.UseVisualStyleBackColor=false; }
      base.OnControlAdded(e);
    }
    protected override void OnPaint(PaintEventArgs e) {
      var g=e.Graphics; g.Clear(Parent!=null && Parent.BackColor.A==255?Parent.BackColor:Theme.Bg);
      // The separator follows the bottom of tab 0's rectangle and runs the full width of the
      // control.
      if(TabCount>0){ var first=GetTabRect(0); using(var p=new Pen(Theme.Line)) g.DrawLine(p,0,first.Bottom,Width,first.Bottom); }
      for(int i=0;i<TabCount;i++){
        bool selected=i==SelectedIndex; var r=GetTabRect(i);
        if(selected) using(var b=new SolidBrush(Theme.Panel)) g.FillRectangle(b,r);
        // The underline is 3 pixels tall at the bottom of the tab, inset 6 pixels on each side.
        if(selected) using(var b=new SolidBrush(Theme.Gold)) g.FillRectangle(b,r.X+6,r.Bottom-3,r.Width-12,3);
        TextRenderer.DrawText(g,TabPages[i].Text,Font,r,selected?Theme.Text:Theme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine);
      }
    }
  }
}
