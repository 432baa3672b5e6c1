/*
 * Draws a clickable home-page tile and lets the keyboard use it like the mouse. Hovering, gaining
 * focus or losing focus repaints the tile so its accent outline follows the state. Enter or Space
 * fires the same Click event as a mouse click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  // A home-page card that opens a page: glyph and heading in its accent colour, description below.
  public class ActionTile : Card {
    public string Heading="", Description="";
    public int Glyph=-1;
    public Color Accent=Theme.Gold;
    /// <summary>
    /// Set while the pointer is over the tile; OnPaint reads it with Focused to decide whether to
    /// draw the outline.
    /// </summary>
    bool hover;
    public ActionTile() { Dock=DockStyle.Fill; Margin=new Padding(6); Cursor=Cursors.Hand; SetStyle(ControlStyles.Selectable,true); TabStop=true; }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover=false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Lets a tile reached with Tab open its page without a mouse.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { if(e.KeyCode==Keys.Enter || e.KeyCode==Keys.Space) OnClick(EventArgs.Empty); base.OnKeyDown(e); }
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e); var g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      if(hover || Focused) using(var path=Theme.Round(new Rectangle(0,0,Width-1,Height-1),9)) using(var p=new Pen(Accent)) g.DrawPath(p,path);
      // Accent bar on the left edge, inset 12 px top and bottom; clamped to zero height on very
      // short tiles.
      using(var b=new SolidBrush(Accent)) g.FillRectangle(b,0,12,3,Math.Max(0,Height-24));
      // With a glyph the heading moves right to x=52 to clear it; without one it starts at x=20.
      int x=20; if(Glyph>=0){ NavigationGlyph.Draw(g,Glyph,new Rectangle(20,20,20,20),Accent); x=52; }
      TextRenderer.DrawText(g,Heading,Theme.Font(13,FontStyle.Bold),new Rectangle(x,16,Width-x-16,28),Accent,TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine);
      // The description always starts at x=20 under the glyph row and wraps, ending in an ellipsis
      // when it overflows.
      TextRenderer.DrawText(g,Description,Theme.Font(10),new Rectangle(20,52,Width-36,Math.Max(20,Height-64)),Theme.Muted,TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak|TextFormatFlags.EndEllipsis);
    }
  }
}
