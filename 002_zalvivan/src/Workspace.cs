using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalviVan {
  // The page area of the main window: one panel per page (in pageNames order), one shown at a time.
  public class Workspace : Panel {
    public readonly List<Panel> Pages=new List<Panel>();
    public int Index { get; private set; }
    public Workspace() { Dock=DockStyle.Fill; Margin=Padding.Empty; Padding=Padding.Empty; Index=-1; }
    public Panel AddPage() {
      var page=new Panel{Dock=DockStyle.Fill,Visible=false,Margin=Padding.Empty};
      Pages.Add(page); Controls.Add(page);
      if(Index<0) Show(0);
      return page;
    }
    public void Show(int index) {
      SuspendLayout();
      try { Pages[index].Visible=true; Pages[index].BringToFront(); for(int i=0;i<Pages.Count;i++) if(i!=index) Pages[i].Visible=false; Index=index; }
      finally { ResumeLayout(true); }
    }
  }
}
