/*
 * Gives manager windows a dark look. Caption asks DWM for a dark title bar coloured with the theme
 * panel and text colours. TextBorder and ManagerTextBox draw a one-pixel border in gold when
 * focused and in the line colour otherwise. Arrow draws a small down chevron. Only a missing DLL
 * or entry point is caught; failed attribute calls are ignored apart from the first.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ZalviVan {
  public static class ManagerChrome {
    [DllImport("user32.dll")] static extern IntPtr GetWindowDC(IntPtr window);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window,IntPtr dc);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
    public static void Caption(Form form) {
      try {
        int dark=1;
        // A nonzero result from attribute 20 triggers a retry with attribute 19.
        if(DwmSetWindowAttribute(form.Handle,20,ref dark,4)!=0) DwmSetWindowAttribute(form.Handle,19,ref dark,4);
        int c=ColorTranslator.ToWin32(Theme.Panel); DwmSetWindowAttribute(form.Handle,35,ref c,4);
        c=ColorTranslator.ToWin32(Theme.Text); DwmSetWindowAttribute(form.Handle,36,ref c,4);
      } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
    }
    public static void TextBorder(Control control,bool focused) {
      // Without a handle there is no window DC, and under 3 pixels the rectangle would be empty.
      if(!control.IsHandleCreated || control.Width<3 || control.Height<3) return;
      IntPtr dc;
      try { dc=GetWindowDC(control.Handle); } catch (DllNotFoundException) { return; } catch (EntryPointNotFoundException) { return; }
      if(dc==IntPtr.Zero) return;
      try {
        using(Graphics g=Graphics.FromHdc(dc)) using(Pen p=new Pen(focused?Theme.Gold:Theme.Line)) g.DrawRectangle(p,0,0,control.Width-1,control.Height-1);
      } finally { ReleaseDC(control.Handle,dc); }
    }
    public static void Arrow(Graphics g,Rectangle box,Color color) {
      // For a 20×20 box at 0,0 the centre is (10,10), giving lines (6,8)–(10,12)–(14,8).
      int x=box.Left+box.Width/2,y=box.Top+box.Height/2;
      using(Pen p=new Pen(color,1.5f)){ g.DrawLine(p,x-4,y-2,x,y+2); g.DrawLine(p,x,y+2,x+4,y-2); }
    }
  }
  public class ManagerTextBox : TextBox {
    public ManagerTextBox() { BackColor=Theme.Raised; ForeColor=Theme.Text; BorderStyle=BorderStyle.FixedSingle; }
    protected override void WndProc(ref Message m) {
      base.WndProc(ref m);
      // For these two messages WParam carries the DC to draw into. The other four listed messages
      // redraw through the window DC after the base handling.
      if((m.Msg==0x0317 || m.Msg==0x0318) && m.WParam!=IntPtr.Zero) {
        using(Graphics g=Graphics.FromHdc(m.WParam)) using(Pen p=new Pen(Focused?Theme.Gold:Theme.Line)) g.DrawRectangle(p,0,0,Width-1,Height-1);
      } else if(m.Msg==15 || m.Msg==0x85 || m.Msg==7 || m.Msg==8) ManagerChrome.TextBorder(this,Focused);
    }
  }
}
