using System;
using System.Windows.Forms;

namespace ZalviVan {
  // Date picker whose drop-down calendar takes the theme's colours, framed like ManagerTextBox (gold when focused).
  public class ManagerDatePicker : DateTimePicker {
    public ManagerDatePicker() {
      CalendarMonthBackground=Theme.Raised; CalendarForeColor=Theme.Text; CalendarTitleBackColor=Theme.Panel; CalendarTitleForeColor=Theme.Gold; CalendarTrailingForeColor=Theme.Muted;
      ForeColor=System.Drawing.SystemColors.WindowText; // the field itself stays a light system box (Windows draws it so): dark text
    }
    protected override void WndProc(ref Message m) {
      base.WndProc(ref m);
      if(m.Msg==15 || m.Msg==7 || m.Msg==8) ManagerChrome.TextBorder(this,Focused);
    }
  }
}
