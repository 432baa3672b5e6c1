/*
 * This part of FormApp builds the player connection dialog, the tools context menu and the "Mes
 * outils" preferences dialog. OpenPlayerConnection hosts an embedded browser on a Discord sign-in
 * page and polls it every two seconds for a session cookie. Once a cookie yields a server session,
 * the dialog closes, and connection state and register permissions are refreshed. BuildToolMenu
 * wires a button to a menu that edits the navigation groups and layout, saving changes through
 * Run. OpenToolPreferences lists every navigation entry under its group heading and passes the
 * checked page indexes to ApplyNavigationChoices.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZalviVan {
public partial class FormApp : Form {

/// <summary>
/// The playerLoginOpen flag keeps a second dialog from opening while one is shown. It is cleared in
/// the outer finally, so even a thrown refresh lets the dialog open again later.
/// </summary>
async System.Threading.Tasks.Task OpenPlayerConnection() {
  if (playerLoginOpen || IsDisposed) return;
  playerLoginOpen=true;
  try {
  using(Form dialog=new Form()) {
    dialog.Text="Connecter ZalviVan à Discord";
    dialog.Width=940; dialog.Height=760; dialog.StartPosition=FormStartPosition.CenterParent;
    dialog.BackColor=Theme.Panel; dialog.ForeColor=Theme.Text; dialog.MinimizeBox=false; dialog.MaximizeBox=false;
    var root=new TableLayoutPanel {
      Dock=DockStyle.Fill,
      ColumnCount=1,
      RowCount=3,
      Padding=new Padding(12)
    };
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
    root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
    dialog.Controls.Add(root);
    var message=Theme.Label("Une seule connexion Discord pour tes calls et les sites SOLNERA dans Compagnon. Tes droits de guilde restent vérifiés. Tu peux fermer cette fenêtre et continuer tes relevés hors ligne.",10,Theme.Text);
    message.Dock=DockStyle.Fill; root.Controls.Add(message,0,0);
    var login=new CentralBrowser(null,true);
    root.Controls.Add(login,0,1);
    login.Navigate("https://bot.portal.example/auth/discord?manager=1"); login.Enable();
    var close=new ManagerButton {Text="Continuer sans connexion",Dock=DockStyle.Fill};
    close.Click+=(o,e)=>dialog.Close();
    root.Controls.Add(close,0,2);
    // The async Tick handler can outlive the 2-second interval, so checking stops overlapping
    // polls. After any failure, nextCheck pauses polling for 60 seconds: a failure at 10:00:00
    // means ticks return early until 10:01:00.
    bool checking=false; DateTime nextCheck=DateTime.MinValue;
    var timer=new Timer {Interval=2000};
    timer.Tick+=async delegate {
      if(checking || dialog.IsDisposed || DateTime.UtcNow<nextCheck) return;
      checking=true;
      try {
        string session=await login.RegisterSessionCookie();
        // A null cookie means the user has not finished signing in, so the tick just waits for the
        // next one. The finally block still resets checking.
        if(session==null) return;
        var connected=await CompanionHttp.Get<PlayerSession>("/api/manager/session",session);
        // The session fetched with the cookie is handed to PlayerConnectionRules.Session before
        // the dialog closes with OK. Any exception from either call falls into the 60-second
        // backoff.
        PlayerConnectionRules.Session(connected);
        if(!dialog.IsDisposed) { dialog.DialogResult=DialogResult.OK; dialog.Close(); }
      } catch { nextCheck=DateTime.UtcNow.AddSeconds(60); } finally { checking=false; }
    };
    dialog.Shown+=delegate { login.Focus(); timer.Start(); };
    // Disposing the timer on close stops further ticks. A tick already awaiting is guarded by the
    // dialog.IsDisposed check before it closes the dialog.
    dialog.FormClosed+=delegate { timer.Dispose(); };
    dialog.ShowDialog(this);
  }
  // Both refreshes run whether the user signed in or chose to continue without a connection.
  if(IsDisposed) return; await RefreshPlayerConnection(false);
  await RefreshRegisterPermissions(false);
  } finally { playerLoginOpen=false; }
}

void BuildToolMenu(ManagerButton button) {
  var menu=new ContextMenuStrip {
    BackColor=Theme.Panel,
    ForeColor=Theme.Text,
    Font=new Font("Segoe UI",9.5f),
    ShowImageMargin=false,
    ShowCheckMargin=false,
    Padding=new Padding(6),
    GripStyle=ToolStripGripStyle.Hidden
  };
  menu.Renderer=new ToolStripProfessionalRenderer(new ManagerMenuColors());
  menu.Items.Add("Modifier le classement", null, delegate { OpenToolPreferences(); });
  // The caption is chosen from preferences.Simple when the menu is built. The saved preferences
  // flip Simple and keep the current Favorites unchanged.
  menu.Items.Add(preferences.Simple ? "Passer en disposition dynamique" : "Passer en disposition simple", null, delegate {
    Run(async delegate { await SaveNavigationPreferences(new NavigationPreferences {Simple=!preferences.Simple,Favorites=preferences.Favorites}); });
  });
  menu.Items.Add("Tout replier", null, delegate {
    // Only the Expanded flags change here, so RenderNavigation must redraw the navigation to show
    // the collapse.
    foreach(NavGroup group in GetNavGroups()) group.Expanded=false;
    RenderNavigation();
  });
  menu.Items.Add("Remettre les groupes par défaut", null, delegate {
    // Each default group is copied with its own Pages array and Expanded set to true, so later
    // edits do not touch DefaultNavGroups. navGroup is then remapped from each page index to its
    // new group before the layout is saved.
    NavigationGroups=DefaultNavGroups.Select(g=>new NavGroup {Title=g.Title,Expanded=true,Pages=g.Pages.ToArray()}).ToArray();
    foreach(NavGroup group in NavigationGroups) foreach(int page in group.Pages) navGroup[page]=group;
    Run(async delegate { await SaveSharedNavigation(); });
  });
  menu.Items.Add(new ToolStripSeparator());
  menu.Items.Add("Voir toutes les sections", null, delegate { Navigate(OverviewPage); });
  // The menu opens just below the button's bottom-left corner.
  button.Click+=delegate { menu.Show(button,new Point(0,button.Height)); };
  FormClosed+=delegate { menu.Dispose(); };
}

void OpenToolPreferences() {
  using(Form form=new Form {
    Text="Mes outils",
    Icon=Icon,
    Width=780,
    Height=620,
    MinimumSize=new Size(680,520),
    StartPosition=FormStartPosition.CenterParent,
    BackColor=Theme.Panel,
    ForeColor=Theme.Text
  }) {
    var root=new TableLayoutPanel {
      Dock=DockStyle.Fill,
      Padding=new Padding(18),
      ColumnCount=1,
      RowCount=3
    };
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,104));
    root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
    form.Controls.Add(root);
    var intro=Theme.Label("Coche les outils que tu veux voir. « Toujours visible » permet de compléter une liste simple ; les cases grisées restent visibles dans l’aperçu.",9.5f,Theme.Text);
    intro.Dock=DockStyle.Fill;
    root.Controls.Add(intro,0,0);
    var simple=new CheckBox {
      Text="Disposition simple : afficher les outils choisis sans les quatre boutons de groupes.",
      Dock=DockStyle.Top,
      Height=38,
      Checked=preferences.Simple,
      ForeColor=Theme.Text
    };
    var list=new FlowLayoutPanel {
      Dock=DockStyle.Fill,
      AutoScroll=true,
      WrapContents=false,
      FlowDirection=FlowDirection.TopDown,
      Padding=new Padding(4),
      BackColor=Theme.Panel
    };
    var boxes=new Dictionary<int,CheckBox>();
    string last=null;
    // A heading is inserted whenever the group title differs from the previous entry's, so entries
    // from one group need to be adjacent. The first heading gets no top margin; later ones get 12
    // pixels.
    foreach(NavEntry entry in NavEntries) {
      if(entry.Group.Title!=last) {
        var heading=Theme.Label(entry.Group.Title,9.5f,Theme.Gold,true);
        heading.Margin=new Padding(4,last==null?0:12,4,8);
        list.Controls.Add(heading);
        last=entry.Group.Title;
      }
      var check=new CheckBox {
        Text=pageNames[entry.Index],
        Tag=entry.Index,
        Checked=preferences.Favorites.Contains(entry.Index),
        AutoSize=false,
        Height=34,
        Width=Math.Max(300,list.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-40),
        ForeColor=Theme.Text,
        Margin=new Padding(6,2,6,2)
      };
      boxes[entry.Index]=check;
      list.Controls.Add(check);
    }
    list.Resize+=delegate { foreach(Control control in list.Controls) control.Width=Math.Max(300,list.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-5); };
    var defaults=new ManagerButton {Text="Tout décocher",Width=150,Dock=DockStyle.Left};
    defaults.Click+=delegate {
      var defaultChoice=new NavigationPreferences();
      // Resetting turns simple layout on and checks only the pages that a fresh
      // NavigationPreferences lists as favorites.
      simple.Checked=true; foreach(var pair in boxes) pair.Value.Checked=defaultChoice.Favorites.Contains(pair.Key);
    };
    var cancel=new ManagerButton {Text="Fermer",Width=110,Dock=DockStyle.Right,DialogResult=DialogResult.Cancel};
    var save=new ManagerButton {Text="Enregistrer la sélection",Width=230,Primary=true,Dock=DockStyle.Right,Margin=new Padding(8,0,0,0)};
    // If ApplyNavigationChoices throws, its message is shown and the dialog stays open with the
    // current choices.
    save.Click+=delegate {
      try {
        ApplyNavigationChoices(new NavigationPreferences {
          Simple=simple.Checked,
          Favorites=boxes.Where(x=>x.Value.Checked).Select(x=>x.Key).ToArray()
        });
        form.DialogResult=DialogResult.OK;
        form.Close();
      } catch(Exception ex) { MessageBox.Show(form,ex.Message,"Mes outils"); }
    };
    var buttons=new FlowLayoutPanel {Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
    buttons.Controls.Add(cancel); buttons.Controls.Add(save);
    var middle=new Panel {Dock=DockStyle.Fill};
    // The Top-docked checkbox is added after the Fill-docked list, so it is docked first and the
    // list fills the space below it.
    middle.Controls.Add(list); middle.Controls.Add(simple);
    var bottom=new Panel {Dock=DockStyle.Fill};
    bottom.Controls.Add(buttons); bottom.Controls.Add(defaults);
    root.Controls.Add(middle,0,1);
    root.Controls.Add(bottom,0,2);
    // Enter saves the selection and Escape closes without saving.
    form.AcceptButton=save; form.CancelButton=cancel;
    form.ShowDialog(this);
  }
}
}
}
