using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // A rounded panel of the dark theme; pages put their layouts in it (base of EconomicMetric, FlowChart, ActionTile).
  public class Card : Panel {
    public Card() { DoubleBuffered=true; ResizeRedraw=true; BackColor=Theme.Panel; ForeColor=Theme.Text; Padding=new Padding(14); Margin=new Padding(3); }
    protected override void OnPaintBackground(PaintEventArgs e) {
      e.Graphics.Clear(Parent!=null && Parent.BackColor.A==255?Parent.BackColor:Theme.Bg);
      PageScroll.Card(e.Graphics,new Rectangle(0,0,Width,Height),true,9);
    }
  }
  // The same look for controls that paint their own background.
  public static class PageScroll {
    public static void Card(Graphics g,Rectangle r,bool border,int radius) {
      var box=new Rectangle(r.X,r.Y,r.Width-1,r.Height-1); if(box.Width<2 || box.Height<2) return;
      var mode=g.SmoothingMode; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      using(var path=Theme.Round(box,radius)) using(var b=new SolidBrush(Theme.Panel)) { g.FillPath(b,path); if(border) using(var p=new Pen(Theme.Line)) g.DrawPath(p,path); }
      g.SmoothingMode=mode;
    }
  }
  // A small metric: heading and a whole amount in its colour, drawn as a summary card.
  public class CompactMetric : SummaryCard {
    public CompactMetric():base("") { }
    public void ShowValue(long value,Color colour) { Update(value.ToString("N0"),"",colour); }
  }
}
