using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalviVan {
  public partial class FormApp : Form {
    Control goldLine;
    // The gold rule under the page heading; its right padding keeps it level with the page content beside the scroll bar.
    Control GoldLine { get {
      // Created once on first use and added to the heading, then brought to the front so it docks
      // at the bottom.
      if(goldLine==null){
        var line=new Panel{Dock=DockStyle.Bottom,Height=3,Margin=Padding.Empty};
        // Gradient width leaves out the horizontal padding. It is skipped when the width is zero
        // or less, because the brush rectangle needs a positive width.
        line.Paint+=(o,e)=>{ var r=line.ClientRectangle; int w=r.Width-line.Padding.Horizontal; if(w>0) using(var b=new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(line.Padding.Left,0,w,2),Theme.Gold,Theme.Bg,0f)) e.Graphics.FillRectangle(b,line.Padding.Left,0,w,2); };
        // The gradient spans the whole width, so any resize repaints it.
        line.Resize+=delegate{ line.Invalidate(); };
        goldLine=line; pageTitle.Parent.Controls.Add(line); line.BringToFront();
      }
      return goldLine;
    } }
    // Heading columns: title and subtitle on the left, the heading's buttons right-aligned above the gold rule.
    void LayoutHeading() {
      var heading=pageTitle.Parent; if(heading==null) return;
      GoldLine.Invalidate();
      int right=heading.ClientSize.Width-GoldLine.Padding.Right;
      // Buttons are placed from the last one added, right to left, 8 px apart at y 4, and never
      // left of x 0. Example: width 800, right padding 20, two 100 px buttons give x 680 and 472,
      // leaving right at 364.
      foreach(var button in heading.Controls.OfType<ManagerButton>().Reverse()){ button.Location=new Point(Math.Max(0,right-button.Width),4); right-=button.Width+8; }
      // Title and subtitle end 8 px before the leftmost button but stay at least 200 px wide; 356
      // px in the example above.
      pageTitle.Width=pageSubtitle.Width=Math.Max(200,right-8);
    }
    // Dialog frame of the dark theme: title, client size, centred on the window, fixed border.
    void StyleDialog(Form dialog,string title,int width,int height) {
      dialog.Text=title; dialog.ClientSize=new Size(width,height); dialog.StartPosition=FormStartPosition.CenterParent;
      dialog.FormBorderStyle=FormBorderStyle.FixedDialog; dialog.MaximizeBox=dialog.MinimizeBox=false; dialog.ShowInTaskbar=false;
      dialog.BackColor=Theme.Panel; dialog.ForeColor=Theme.Text; dialog.Font=Theme.Font(10); dialog.Icon=Theme.AppIcon;
      dialog.HandleCreated+=delegate{ ManagerChrome.Caption(dialog); };
    }
    // Unit word agreeing with the quantity.
    static string Plural(long count) { return Math.Abs(count)>=2?"unités":"unité"; }
  }
}
