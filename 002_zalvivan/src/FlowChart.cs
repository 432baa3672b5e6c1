/*
 * Paints a card showing two bars, Income and Expense, on one shared scale, then as many Entries
 * lines as fit the height. Setting the public fields does not trigger a repaint, so the caller has
 * to invalidate the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // Cash flow of the selected outing: income and expense bars on one scale, then the latest entries.
  public class FlowChart : Card {
    public decimal Income, Expense;
    public List<string> Entries=new List<string>();
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e); var g=e.Graphics; int w=Width-36;
      TextRenderer.DrawText(g,"FLUX DE LA SORTIE",Theme.Font(9f,FontStyle.Bold),new Rectangle(18,14,w,20),Theme.Muted,TextFormatFlags.NoPrefix);
      decimal top=Math.Max(Income,Expense); int y=44;
      foreach(var bar in new[]{Tuple.Create("Recettes",Income,Theme.Green),Tuple.Create("Dépenses",Expense,Theme.Red)}) {
        TextRenderer.DrawText(g,bar.Item1,Theme.Font(9.5f),new Rectangle(18,y,w/2,20),Theme.Text,TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g,bar.Item2.ToString("N0"),Theme.Font(9.5f,FontStyle.Bold),new Rectangle(18,y,w,20),bar.Item3,TextFormatFlags.Right|TextFormatFlags.NoPrefix);
        // Each bar is its value divided by the larger of the two, so the larger bar fills the
        // width: income 300 and expense 150 give fractions 1 and 0.5. When both are 0 or less, the
        // fraction is 0 and only the track shows.
        Bar(g,new Rectangle(18,y+23,w,12),top<=0?0:bar.Item2/top,bar.Item3); y+=50;
      }
      TextRenderer.DrawText(g,"DERNIÈRES OPÉRATIONS",Theme.Font(9f,FontStyle.Bold),new Rectangle(18,y+6,w,20),Theme.Muted,TextFormatFlags.NoPrefix); y+=32;
      if(Entries==null || Entries.Count==0) TextRenderer.DrawText(g,"Aucune opération enregistrée pour cette sortie.",Theme.Font(9.5f),new Rectangle(18,y,w,22),Theme.Muted,TextFormatFlags.NoPrefix);
      else foreach(string line in Entries) {
        // Stops before a line whose 22-pixel box would reach into the last 8 pixels of the card.
        if(y+22>Height-8) break;
        // Lines beginning with "+" are drawn green; long lines end in an ellipsis.
        TextRenderer.DrawText(g,line,Theme.Font(9.5f),new Rectangle(18,y,w,22),line.StartsWith("+")?Theme.Green:Theme.Text,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine); y+=26;
      }
    }
    static void Bar(Graphics g,Rectangle r,decimal fraction,Color colour) {
      using(var b=new SolidBrush(Theme.Raised)) g.FillRectangle(b,r);
      // The fraction is clamped to 0..1, so a negative value draws only the Raised track and a
      // value above 1 never overflows it.
      int width=(int)(r.Width*Math.Max(0,Math.Min(1,fraction))); if(width>0) using(var b=new SolidBrush(colour)) g.FillRectangle(b,r.X,r.Y,width,r.Height);
    }
  }
}
