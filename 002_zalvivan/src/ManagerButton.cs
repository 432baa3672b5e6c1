/*
 * Owner-drawn button whose look is chosen in OnPaint from its flags and the mouse state. Every
 * property setter and mouse handler invalidates, so the next paint reflects the change. Navigation
 * buttons put left-aligned text after an optional glyph, and a gold side bar when active; all
 * other buttons centre their text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalviVan {
  /// <summary>
  /// Used only by the two-argument constructor: Primary sets the Primary flag, and Secondary leaves
  /// it false.
  /// </summary>
  public enum ManagerButtonRole { Secondary, Primary }
  // Owner-drawn button: plain, Primary (gold), Danger (red), Navigation (menu entry with its glyph), Active (current page or group).
  public class ManagerButton : Button {
    /// <summary>
    /// hover and pressed follow the mouse; a glyph of -1 means none is drawn.
    /// </summary>
    bool primary,danger,active,navigation,hover,pressed; int glyph=-1;
    public bool Primary { get { return primary; } set { primary=value; Invalidate(); } }
    public bool Danger { get { return danger; } set { danger=value; Invalidate(); } }
    public bool Active { get { return active; } set { active=value; Invalidate(); } }
    public bool Navigation { get { return navigation; } set { navigation=value; Invalidate(); } }
    public int Glyph { get { return glyph; } set { glyph=value; Invalidate(); } }
    public ManagerButton() {
      SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);
      FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0; Font=Theme.Font(10,FontStyle.Bold); Height=38; Cursor=Cursors.Hand;
      UpdateTheme();
    }
    public ManagerButton(ManagerButtonRole role,string text):this() { Text=text; Primary=role==ManagerButtonRole.Primary; }
    // Back to the resting look (after a menu opened from the button took the mouse), in the current colours.
    public void UpdateTheme() { hover=pressed=false; BackColor=Theme.Bg; ForeColor=Theme.Text; Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover=pressed=false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left mouse button counts as a press.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { pressed=e.Button==MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed=false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnPaint(PaintEventArgs e) {
      var g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      // A parent colour that is not fully opaque is replaced by Theme.Panel before clearing.
      Color back=Parent!=null?Parent.BackColor:Theme.Bg; if(back.A<255) back=Theme.Panel;
      g.Clear(back);
      Color fill,border,ink;
      // The checks run in order: disabled overrides every flag, then navigation, then primary,
      // then danger. A button that is both Primary and Danger therefore paints as primary.
      if(!Enabled){ fill=Theme.Panel; border=Theme.Line; ink=Theme.Muted; }
      else if(navigation){ fill=active?Theme.Raised:hover?Color.FromArgb(28,32,39):back; border=fill; ink=active?Theme.GoldLight:hover?Theme.Text:Theme.Muted; }
      else if(primary){ fill=pressed?Theme.Gold:hover?Theme.GoldLight:Theme.Gold; border=fill; ink=Theme.Bg; }
      else if(danger){ fill=hover?Color.FromArgb(58,30,32):Theme.Raised; border=Theme.Red; ink=Theme.Red; }
      else { fill=active?Color.FromArgb(44,40,30):hover||pressed?Color.FromArgb(42,47,57):Theme.Raised; border=active||Focused&&ShowFocusCues?Theme.Gold:Theme.Line; ink=active?Theme.GoldLight:Theme.Text; }
      // The box is one pixel smaller so the right and bottom pen strokes stay inside the client
      // area.
      var box=new Rectangle(0,0,Width-1,Height-1);
      using(var path=Theme.Round(box,7)) using(var b=new SolidBrush(fill)) using(var p=new Pen(border)) { g.FillPath(b,path); g.DrawPath(p,path); }
      var text=new Rectangle(10,0,Width-20,Height); var flags=TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine;
      if(navigation){
        // A 3-pixel gold bar on the left edge, inset 6 pixels top and bottom.
        if(active) using(var b=new SolidBrush(Theme.Gold)) g.FillRectangle(b,0,6,3,Height-12);
        // The 20-pixel glyph is centred vertically; at the default height of 38 its top is at y 9.
        // The text then starts at x 42 to clear it.
        if(glyph>=0){ NavigationGlyph.Draw(g,glyph,new Rectangle(12,(Height-20)/2,20,20),active?Theme.Gold:ink); text=new Rectangle(42,0,Width-48,Height); }
        else text=new Rectangle(14,0,Width-20,Height);
        flags|=TextFormatFlags.Left;
      } else flags|=TextFormatFlags.HorizontalCenter;
      TextRenderer.DrawText(g,Text,Font,text,ink,flags);
    }
  }
}
