/*
 * Builds the chest-register tab of the main form and the dialogs behind it. The tab has a chest
 * picker with a management menu, tabs for balance, history and per-player totals, and footer
 * actions; most actions pass through WithRegisterRights with ChestRegisterScope, and edits call
 * RequireRegisterOperation before changing data. chestChoice holds the selected chest.
 * RefreshChests rebinds it while changingChest is set, so its selection handler stays quiet, and
 * RefreshChestDetails fills the grids according to the user's rights. The same file holds the
 * item-price dialog, which fetches up to ten prices one at a time and cancels on close, plus the
 * CSV exports, the collapsible display panels whose state is saved in statsView.CollapsedPanels,
 * and the loading of shared valuation settings from a JSON file beside the store.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ZalviVan
{
public partial class FormApp : Form
{
  /// <summary>
  /// Shows a modal grid of every distinct item variant across the summary chests, with its stored
  /// price for one guild, region and location. Guild and region come only from the first chest, and
  /// the method throws when no chest is available.
  /// </summary>
  void EditChestPrices()
  {
    var chests = SummaryChests();
    if (chests.Count == 0) throw new Exception("Vérifie tes droits et choisis une guilde.");
    // Copies Method and City from the current settings, so Validate checks this copy; location is
    // read from it before validation.
    var policy=new ValuationSettings{Method=valuationSettings.Method,City=valuationSettings.City};
    string guild=chests[0].DiscordGuildId; string region=chests[0].Server;
    string location=policy.Location; ValuationSettings.Validate(policy);
    // Keeps the first entry for each ChestPrices.Variant key and sorts by item, enchantment and
    // quality, so grid row i in render matches entries[i].
    var entries = chests.SelectMany(c => c.Entries).GroupBy(ChestPrices.Variant).Select(g => g.First())
      .OrderBy(x => x.Item).ThenBy(x => x.Enchantment).ThenBy(x => x.Quality).ToList();
    var dialog = new Form { Text = "Prix indicatifs des objets — " + location, Width = 1030,
      Height = 620, StartPosition = FormStartPosition.CenterParent,
      BackColor = Theme.Panel, ForeColor = Theme.Text };
    try {
      // shown records which list the grid rows currently mirror: entries after render, or the
      // fetch targets after a fetch. The manual handler indexes shown by the selected row, so both
      // must change together.
      Action render=null; ManagerButton fetch=null; var shown=entries;
      // Cancelled when the dialog closes, which stops any fetch still waiting.
      CancellationTokenSource cancel=new CancellationTokenSource();
      TrackRegisterDialog(dialog,guild);
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
        Padding = new Padding(10) }; layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      dialog.Controls.Add(layout);
      var info=Theme.Label("Prix AODP indicatifs, hors transport et taxes. Jusqu’à 10 objets par clic ; prix manuel possible pour les autres.",9f,Theme.Muted);
      info.Dock=DockStyle.Fill; layout.Controls.Add(info,0,0);
      var buttons=Flow(); buttons.Padding=Padding.Empty; layout.Controls.Add(buttons,0,1);
      var grid=Grid(); grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells;
      grid.ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable; layout.Controls.Add(grid,0,2);
      foreach(var h in new[]{"Objet","Enchantement","Qualité","Prix unitaire","Mis à jour","Source"}) grid.Columns.Add(h,h);
      // Rebuilds the grid from all entries. A missing quote shows "—". A stale quote gets the
      // "Date inconnue" prefix. The source reads "manuel" when there is no quote or the quote was
      // set by hand, and "AODP" otherwise.
      render=()=>{ shown=entries; grid.Rows.Clear(); foreach(var e in entries){ var q=ChestPrices.Get(guild,region,location,e);
        grid.Rows.Add(e.Item,ChestPrices.Name(e.Enchantment),ChestPrices.Name(e.Quality),
          q==null?"—":(q.Stale?"Date inconnue ":"")+ChestPrices.Format(q.Amount),
          q==null?"—":q.Updated,q==null||q.Set?"manuel":"AODP"); } };
      fetch=new ManagerButton{Text="Actualiser 10 objets avec AODP",Width=285}; buttons.Controls.Add(fetch);
      var manual=new ManagerButton{Text="Renseigner le prix sélectionné",Width=280}; buttons.Controls.Add(manual);
      // After a cancel, the fetch handler's finally leaves both buttons disabled, so a closed
      // dialog is not touched again.
      dialog.FormClosed+=delegate{cancel.Cancel();};
      fetch.Click+=async delegate{ Cursor=Cursors.WaitCursor;
        // Takes the first ten supported entries in sorted order, so every click picks the same
        // ten. The grid then lists only these rows, and a manual edit applies to targets.
        var targets=entries.Where(x=>ChestPrices.SupportsAutomatic(location,x)).Take(10).ToList(); shown=targets;
        fetch.Enabled=false; manual.Enabled=false; info.ForeColor=Theme.Muted;
        info.Text="Actualisation de "+targets.Count+" objets, patientez…"; status.Text=info.Text;
        // Placeholder rows are added in the order of targets, so row i is updated by fetch i.
        grid.Rows.Clear();
        foreach(var e in targets) grid.Rows.Add(e.Item,ChestPrices.Name(e.Enchantment),
          ChestPrices.Name(e.Quality),"actualisation","—","AODP");
        // Fetches run one after another. A failure on one item writes its message into that row
        // and the loop moves on, while errors that escape the loop are shown in info and the
        // status bar.
        try{ for(int i=0;i<targets.Count;i++){ var e=targets[i];
          info.Text="Actualisation AODP "+(i+1)+"/"+targets.Count+" : "+e.Item+"…"; status.Text=info.Text;
          try{ var q=await ChestPrices.Fetch(guild,region,location,e,cancel.Token);
            grid.Rows[i].Cells[3].Value=q.Stale?"Date inconnue "+ChestPrices.Format(q.Amount):ChestPrices.Format(q.Amount);
            grid.Rows[i].Cells[4].Value=q.Updated; grid.Rows[i].Cells[5].Value="AODP";
          } catch(Exception ex){ grid.Rows[i].Cells[3].Value=ex.Message; grid.Rows[i].Cells[5].Value="AODP indisponible"; }
        }
        info.ForeColor=Theme.Text; info.Text="Terminé. Les prix non listés restent manuels.";
        status.Text="Prix indicatifs actualisés ("+location+").";
        } catch(Exception ex){ info.ForeColor=Theme.Warn; info.Text=ex.Message; status.Text=OperationErrors.Display(ex);
        } finally{ if(!cancel.IsCancellationRequested){ fetch.Enabled=true; manual.Enabled=true; } Cursor=Cursors.Default; }
      };
      // Uses the selected row's index into shown, so it edits the variant visible on that row
      // whether the grid holds all entries or only fetch targets. After saving, render brings back
      // the full list.
      manual.Click+=delegate{ if(grid.SelectedRows.Count==0) return; int i=grid.SelectedRows[0].Index;
        var edit=new Editor("Prix manuel (sans taxe)",
          new[]{"Prix par 100 unités en argent (XXXX.YY)"},new[]{""});
        // Set marks the quote as manual, so render labels it "manuel". Parse or save errors appear
        // in a message box and leave the grid unchanged.
        try{ if(edit.ShowDialog(this)!=DialogResult.OK) return; var q=ChestPrices.Parse(edit.Values()[0],false);
          q.Set=true; ChestPrices.Save(guild,region,location,shown[i],q); render(); }
        catch(Exception ex){ MessageBox.Show(this,ex.Message,ProductInfo.Name);}
        finally{ edit.Dispose();}
      };
      // Fills the grid before the blocking ShowDialog; the outer finally disposes the dialog
      // however it closes.
      render(); ManagerStyle.Apply(dialog); dialog.ShowDialog(this);
    } finally{ dialog.Dispose(); }
  }
  /// <summary>
  /// Writes per-player deposits, withdrawals and net change as a semicolon CSV in UTF-8. The
  /// default file name uses the first chest's sanitized region and a local timestamp in the form
  /// yyyy-MM-dd-HHmm.
  /// </summary>
  void ExportChestPlayers()
  {
    var chests=SummaryChests(); if(chests.Count==0) throw new Exception("Aucun coffre autorisé."); string guild=chests[0].DiscordGuildId; string region=chests[0].Server;
    WithRegisterRights(ChestRegisterScope,delegate{
      string path=PickSave("Tableur CSV (*.csv)|*.csv","ZalviVan-bilan-joueurs-coffre-"+SafeName(region)+"-"+DateTime.Now.ToString("yyyy-MM-dd-HHmm")+".csv"); if(path==null) return;
      // Player names pass through Csv; the three numeric columns are written as they are.
      var board=ChestSummary.Calculate(chests,null,""); var lines=new List<string>{"Joueur;Entree_coffre;Sortie_coffre;Variation"};
      foreach(var r in board.Players)lines.Add(Csv(r.Player)+";"+r.Deposits+";"+r.Withdrawals+";"+r.Net);
      // Rights are checked again after the save dialog, right before the file is written.
      RequireRegisterOperation(guild);File.WriteAllLines(path,lines,Encoding.UTF8);status.Text="Bilan exporté.";
    },false,false);
  }
  /// <summary>
  /// Four rows: a 52 px toolbar, a 64 px info label, tabs filling the rest, and a 50 px footer.
  /// </summary>
  void MakeChestPage(Control page)
  {
    var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,52f));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,64f));
    root.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute,50f));
    page.Controls.Add(root);
    var top = Flow(); top.Padding=Padding.Empty; top.AutoScroll=false;
    chestChoice.Width=230; top.Controls.Add(chestChoice);
    Add(top,"Vérifier mes droits",CheckRegisterAccess);
    Add(top,"Activer la copie Albion",
      delegate{WithRegisterRights(ChestRegisterScope,ToggleNativeReader,false,true);});
    // Takes the last control in top, which is the button Add just appended, so nativeToggle stays
    // tied to the copy toggle only while nothing else is added between the two calls.
    nativeToggle=(ManagerButton)top.Controls[top.Controls.Count-1]; nativeToggle.Width=210;
    var manage = new ManagerButton { Text = "▾ Gérer", Width = 100, Height = 38 }; top.Controls.Add(manage);
    root.Controls.Add(top,0,0);
    var management=new ContextMenuStrip { BackColor=Theme.Panel, ForeColor=Theme.Text,
      ShowImageMargin=false };
    management.Items.Add("Ajouter un coffre",null,delegate{
      Run(delegate{AddTypedRegisterGuild(NewChestWithDiscord);});});
    management.Items.Add("Renommer le coffre",null,delegate{
      Run(delegate{WithRegisterRights(ChestRegisterScope,RenameChest,false,true);});});
    manage.Click += delegate(object o, EventArgs e) {
      management.MinimumSize=new Size(manage.Width,0);manage.UpdateTheme();
      management.Show(manage,new Point(0,manage.Height)); };
    // changingChest is true while RefreshChests rebinds the list, which skips this handler. A
    // selection made by the user stops both readers, drops the pending visual page and redraws.
    chestChoice.SelectedIndexChanged+=delegate{ if(!changingChest){ StopNativeReader(true); StopVisualReader(); pendingVisualPage=null; RefreshChestDetails();} };
    chestInfo.Dock=DockStyle.Fill; chestInfo.Padding=new Padding(4,7,4,0);
    root.Controls.Add(chestInfo,0,1);
    var tabs = new ManagerTabs { Dock = DockStyle.Fill };
    Page(tabs,"Bilan des objets").Controls.Add(chestBalance);
    Page(tabs,"Noms et mouvements").Controls.Add(chestHistory);
    var playerTab=Page(tabs,"Bilan par joueur");
    MakeChestSummaryPage(playerTab);
    // The per-player summary is recomputed only when its tab becomes the selected one.
    tabs.SelectedIndexChanged+=delegate{if(tabs.SelectedTab==playerTab)RefreshChestSummary();};
    root.Controls.Add(tabs,0,2);
    var footer = Flow(); footer.Padding=Padding.Empty; footer.AutoScroll=false;
    Add(footer,"Vérifier les lignes reçues",
      delegate{WithRegisterRights(ChestRegisterScope,ReviewCapturedPage,false,true);});
    Add(footer,"Coller le registre",delegate{WithRegisterRights(ChestRegisterScope,ReadCurrentNativeClipboard,false,true);});
    Add(footer,"Exporter le bilan",delegate{WithRegisterRights(ChestRegisterScope,ExportChestBalance,false,true);});
    var more = new ManagerButton { Text = "▾ Autres actions", Width = 160, Height = 38 };
    footer.Controls.Add(more); root.Controls.Add(footer,0,3);
    var menu = new ContextMenuStrip { BackColor = Theme.Panel, ForeColor = Theme.Text, ShowImageMargin=false };
    menu.Items.Add("Importer un registre",null,delegate{ Run(delegate{WithRegisterRights(ChestRegisterScope,ImportChestFile,false,true); }); });
    menu.Items.Add("Stock initial",null,delegate{ Run(delegate{WithRegisterRights(ChestRegisterScope,SetChestBaseline,false,true); }); });
    menu.Items.Add("Lire une capture",null,delegate{ Run(delegate{WithRegisterRights(ChestRegisterScope,ImportChestCapture,false,true); }); });
    // captureToggle is not placed in the layout here. Its Text is the label copied into visualItem
    // each time the menu opens, so the menu item follows the toggle's state.
    captureToggle=new ManagerButton{Text="Lecture visuelle de secours",Enabled=false};
    var visualItem=menu.Items.Add(captureToggle.Text,null,delegate{ Run(delegate{WithRegisterRights(ChestRegisterScope,ToggleVisualReader,false,true); }); });
    menu.Opening+=delegate(object o,System.ComponentModel.CancelEventArgs e) {
      menu.MinimumSize=new Size(more.Width,0);more.UpdateTheme(); visualItem.Text=captureToggle.Text; };
    more.Click += delegate(object o, EventArgs e) {
      menu.MinimumSize=new Size(more.Width,0);more.UpdateTheme();
      // A mouse click opens the menu at the cursor; keyboard activation opens it below the button.
      if(e is MouseEventArgs){ var me=(MouseEventArgs)e; menu.Show(more,me.X,me.Y);} else menu.Show(more,new Point(0,more.Height)); };
    InitVisualReader();
    // Closing the main form stops both readers.
    FormClosed+=delegate{StopNativeReader(false);StopVisualReader();};
  }
  /// <summary>
  /// SelectedValue is a chest Id because ValueMember is "Id". Returns null when nothing is selected
  /// or no chest has that Id.
  /// </summary>
  GuildChest SelectedChest()
  {
    string id=chestChoice.SelectedValue as string;
    return D.GuildChests.FirstOrDefault(c=>c.Id==id);
  }
  GuildChest RequireChest()
  {
    var c=SelectedChest(); if(c==null) throw new Exception("Ajoute ou sélectionne un coffre.");
    return c;
  }
  /// <summary>
  /// Rights are checked before the editor and again after it closes, because it stays open while
  /// the user types. Server is lowercased, e.g. "Europe" becomes "europe", and Validate runs before
  /// the chest joins D.GuildChests; Save then selects it.
  /// </summary>
  void NewChestWithDiscord(string discordGuild,string discordName)
  {
    RequireRegisterOperation(discordGuild);
    var e=new Editor("Identifier le coffre",new[]{"Guilde","Serveur : europe, americas ou asia","Nom du coffre"},new[]{discordName,"europe",""});
    try{if(e.ShowDialog(this)!=DialogResult.OK)return;var v=e.Values();
      var c=new GuildChest{DiscordGuildId=discordGuild,Guild=v[0],Server=v[1].ToLowerInvariant(),Name=v[2]};RequireRegisterOperation(discordGuild);ChestLedger.Validate(c);D.GuildChests.Add(c);Save();RefreshChests(c.Id);
    }finally{e.Dispose();}
  }
  void RenameChest()
  {
    // The new name is checked by ChestLedger.Validate before Save, and the list reselects the same
    // chest Id.
    var c=RequireChest(); RequireRegisterOperation(c.DiscordGuildId); var e=new Editor("Nom du coffre",new[]{"Nom"},new[]{c.Name});
    try{if(e.ShowDialog(this)!=DialogResult.OK)return;c.Name=e.Values()[0];ChestLedger.Validate(c);Save();RefreshChests(c.Id);
    }finally{e.Dispose();}
  }
  void RefreshChests()
  {
    RefreshChests(null);
  }
  /// <summary>
  /// select wins over the current selection. Changing chests stops both readers and clears the
  /// visual page state. The list is rebuilt with changingChest set, using titles such as "Guild /
  /// Name · europe", and the Id is selected again.
  /// </summary>
  void RefreshChests(string select)
  {
    // Returns early when chestChoice has not been created.
    if(chestChoice==null)return;
    string previous=chestChoice.SelectedValue as string; string id=select??previous;
    if(id!=previous) {
      StopNativeReader(true); StopVisualReader(); pendingVisualPage=null;
      lastVisualPage="";
    }
    changingChest=true; chestChoice.DisplayMember="Title"; chestChoice.ValueMember="Id";
    chestChoice.DataSource=D.GuildChests.Select(c=>new{
      c.Id,Title=c.Guild+" / "+c.Name+" · "+c.Server}).ToList();
    if(id!=null) chestChoice.SelectedValue=id;
    changingChest=false;RefreshChestDetails();
  }
  void RefreshChestDetails()
  {
    // The summary is refreshed first, whatever the selection is.
    RefreshChestSummary();
    chestPlayers.ClipboardCopyMode=chestBalance.ClipboardCopyMode=chestHistory.ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable;
    var c=SelectedChest();
    // Three states: no chest, a chest without rights (grids cleared so no data is shown), or the
    // full view.
    if(c==null){
      chestBalance.DataSource=null;chestHistory.DataSource=null; chestPlayers.DataSource=null;
      chestInfo.Text="Commence par Gérer → Ajouter un coffre. Ouvre ensuite son registre dans Albion et clique sur Copier.\nReviens ici, colle le registre et vérifie les lignes avant de les enregistrer.";
    } else if(!CanUseGuildRegister(c.DiscordGuildId)){
      chestBalance.DataSource=null;chestHistory.DataSource=null; chestPlayers.DataSource=null;
      chestInfo.Text=registerPermissionMessage+"\n"+(string.IsNullOrEmpty(c.DiscordGuildId)
        ?"Clique Coller le registre pour associer ce coffre à sa guilde Discord."
        :"Chef de guilde ou Officier requis sur le Discord associé.");
    } else {
      // A negative enchantment or quality shows as unknown, and a null stock as not computed. N0
      // groups thousands, e.g. 12345 shows as "12,345" in an English culture.
      chestBalance.DataSource=ChestLedger.Balance(c).Select(b=>new{b.Item,
        Enchantment=b.Enchantment<0?"Inconnu":b.Enchantment.ToString(),
        Quality=b.Quality<0?"Inconnue":b.Quality.ToString(),
        Deposited=b.Deposited,Withdrawn=b.Withdrawn,Connu=b.Change,
        Stock=b.Stock.HasValue?b.Stock.Value.ToString("N0"):"Non calculé"}).ToList();
      // Newest first, by ordinal comparison of the raw At strings.
      chestHistory.DataSource=c.Entries.OrderByDescending(e=>e.At,StringComparer.Ordinal).Select(e=>new{
        Date=ChestLedger.Utc(e.At).ToString("yyyy-MM-dd HH:mm:ss"),Joueur=e.Player,Objet=e.Item,
        Enchantement=e.Enchantment,Qualité=e.Quality,
        Quantité=e.Quantity}).ToList();
      // Underscores in generated column headers become spaces.
      foreach(var v in new[]{chestBalance,chestHistory,chestPlayers}) foreach(DataGridViewColumn col in v.Columns)col.HeaderText=col.HeaderText.Replace('_',' ');
      bool baseline=!string.IsNullOrEmpty(c.BaselineAt);
      // The second line of notes picks one message: visual entries first, then whether a baseline
      // exists; visualReaderState follows.
      chestInfo.Text=c.Entries.Count+" mouvements connus · historique partiel · dernière lecture : "+
        (string.IsNullOrEmpty(c.LastRead)?"aucune":ChestLedger.Utc(c.LastRead).ToString("yyyy-MM-dd HH:mm:ss")+" UTC")+
        "\n"+(c.Entries.Any(e=>e.Visual)?"Lecture visuelle : variations par libellé ; dates à la minute, variantes inconnues et stock absolu non calculé.":
          baseline?"Stock estimé depuis le relevé initial. Une page manquante ou un mouvement à la même seconde rend le stock incertain.":"Variation connue uniquement. Un stock initial est nécessaire pour estimer l’inventaire.")+
        "\n"+visualReaderState;
    }
  }
  /// <summary>
  /// Files over 1,000,000 bytes are refused before reading. Parsed entries are merged with the
  /// current UTC time in "o" format, and the count MergePage returns goes to the status bar.
  /// </summary>
  void ImportChestFile()
  {
    var c=RequireChest(); RequireRegisterOperation(c.DiscordGuildId); var d=new OpenFileDialog{Filter="Registre Albion (*.txt;*.csv;*.tsv)|*.txt;*.csv;*.tsv"};
    try{ if(d.ShowDialog(this)!=DialogResult.OK)return; if(new FileInfo(d.FileName).Length>1000000)throw new Exception("Fichier trop volumineux.");
      var entries=ChestLedger.ParseNative(File.ReadAllText(d.FileName)); int added=ChestLedger.MergePage(c,entries,DateTime.UtcNow.ToString("o")); Save(); RefreshChestDetails(); status.Text=added+" nouveaux mouvements · pages répétées ignorées.";
    }finally{d.Dispose();}
  }
  void SetChestBaseline()
  {
    // Writes the current baseline as Item;Enchantment;Quality;Quantity lines to prefill the
    // editor.
    var c=RequireChest(); RequireRegisterOperation(c.DiscordGuildId); string lines=string.Join("\r\n",c.Baseline.Select(b=>b.Item+";"+b.Enchantment+";"+b.Quality+";"+b.Quantity));
    var e=new Editor("Stock initial observé — aucune lecture du coffre dans ce formulaire",
      new[]{"Date du relevé en UTC (yyyy-MM-dd HH:mm:ss)","Une ligne par objet : Nom;Enchantement;Qualité;Quantité. Vide = coffre vérifié vide."},
      new[]{string.IsNullOrEmpty(c.BaselineAt)?DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"):ChestLedger.Utc(c.BaselineAt).ToString("yyyy-MM-dd HH:mm:ss"),lines},null,true);
    // The date must match the exact invariant pattern and is read as UTC; a time later than now is
    // rejected.
    try{if(e.ShowDialog(this)!=DialogResult.OK)return;var v=e.Values();DateTime when;if(!DateTime.TryParseExact(v[0],"yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out when)||when>DateTime.UtcNow)throw new Exception("Date UTC invalide ou future.");
      // Each non-blank line must split into exactly four fields, so a name containing ';' is
      // rejected. "Sac;1;2;15" gives enchantment 1, quality 2, quantity 15. Any bad line aborts
      // before the chest changes, and empty text gives an empty list.
      var items=new List<ChestStock>();foreach(var line in v[1].Replace("\r","").Split('\n')){if(string.IsNullOrWhiteSpace(line))continue;var p=line.Split(';');int en,q;long n;if(p.Length!=4||!int.TryParse(p[1],out en)||!int.TryParse(p[2],out q)||!long.TryParse(p[3],out n))throw new Exception("Ligne attendue : Nom;Enchantement;Qualité;Quantité.");items.Add(new ChestStock{Item=p[0],Enchantment=en,Quality=q,Quantity=n});}
      // BaselineAt is stored in round-trip "o" format, which Utc reads back for display.
      c.BaselineAt=when.ToString("o");c.Baseline=items;ChestLedger.Validate(c);Save();RefreshChestDetails();
    }finally{e.Dispose();}
  }
  /// <summary>
  /// Builds the rows before the rights check. A null stock becomes an empty cell, numbers use the
  /// invariant culture, and every row ends with the same note on the limits. The write runs inside
  /// WithRegisterRights with a second operation check.
  /// </summary>
  void ExportChestBalance()
  {
    var c=RequireChest();RequireRegisterOperation(c.DiscordGuildId);var path=PickSave("Tableur CSV (*.csv)|*.csv","SOLNERA-bilan-coffre.csv");if(path==null)return;
    var lines=new List<string>{"Guilde;Serveur;Coffre;Objet;Enchantement;Qualite;Depots;Retraits;Variation connue;Stock estime;Limites"};
    foreach(var b in ChestLedger.Balance(c)) lines.Add(string.Join(";",Csv(c.Guild),Csv(c.Server),Csv(c.Name),Csv(b.Item),b.Enchantment,b.Quality,b.Deposited,b.Withdrawn,b.Change,b.Stock.HasValue?b.Stock.Value.ToString(System.Globalization.CultureInfo.InvariantCulture):"",Csv("Historique partiel ; stock dépend des pages reçues et du relevé initial")));
    WithRegisterRights(ChestRegisterScope,delegate{RequireRegisterOperation(c.DiscordGuildId);File.WriteAllLines(path,lines);},false,false);
  }
  /// <summary>
  /// The initial collapsed state comes from statsView.CollapsedPanels. Toggling stores the list
  /// returned by Collapse only when it is not null, and then saves.
  /// </summary>
  void AddDisplayPanel(string key,TableLayoutPanel root,int[] rows,string title,RowStyle ownerStyle=null)
  {
    var panel=new CollapsibleRows(root,rows,title,PanelDisplayRules.Collapsed(statsView.CollapsedPanels,key),ownerStyle);
    displayPanels.Add(key,panel);
    panel.Changed+=delegate(bool collapsed){
      var order=PanelDisplayRules.Collapse(statsView.CollapsedPanels,key,collapsed);
      if(order!=null)statsView.CollapsedPanels=order;
      Save();
    };
  }
  /// <summary>
  /// Mirrors the source's text and colour into the collapsed summary label. Each mouse entry
  /// creates a tooltip, and the leave handler disposes it and removes itself.
  /// </summary>
  void BindPanelSummary(string key,Control source)
  {
    Label target=displayPanels[key].Summary;
    source.TextChanged+=delegate{target.Text=source.Text;};
    source.ForeColorChanged+=delegate{target.ForeColor=source.ForeColor;};
    target.MouseEnter+=delegate{
      ToolTip tip=new ToolTip{AutoPopDelay=12000,InitialDelay=250,ReshowDelay=180};
      tip.SetToolTip(target,"Panneau réduit : "+target.Text);
      EventHandler close=null; close=delegate{tip.Dispose();target.MouseLeave-=close;};
      target.MouseLeave+=close;
    };
    target.Text=source.Text; target.ForeColor=source.ForeColor;
  }
  void InitializeCollapsiblePanels()
  {
    // Row 1 is set to 53 px before rows 1 and 2 are wrapped into the session panel.
    mainLayout.RowStyles[1].Height=53f;
    AddDisplayPanel("session",mainLayout,new[]{1,2},"Session & relevés");
    BindPanelSummary("session",gameStatus);
    // The dashboard summary joins owner and period, is refreshed when either changes, and is
    // seeded once.
    AddDisplayPanel("dashboard",simpleHome.Controls.OfType<TableLayoutPanel>().First(),new[]{0},"Filtres & objectifs");
    Action dashboard=()=>displayPanels["dashboard"].Summary.Text=dashboardOwner.Text+" · "+dashboardPeriod.Text;
    dashboardOwner.TextChanged+=delegate{dashboard();}; dashboardPeriod.TextChanged+=delegate{dashboard();}; dashboard();
    // The cast assumes the control's grandparent is a TableLayoutPanel; any other parent type
    // throws.
    AddDisplayPanel("silver",(TableLayoutPanel)silverPlayer.Parent.Parent,new[]{0,1},"Réglages des silvers");
    BindPanelSummary("silver",silverHistory);
    // Each activity's Kind is its dictionary key, so two views sharing a Kind would make
    // displayPanels.Add throw.
    foreach(ActivityView activity in activityViews) {
      AddDisplayPanel(activity.Kind,(TableLayoutPanel)activity.Player.Parent.Parent,new[]{0,1,2},"Session & prix");
      BindPanelSummary(activity.Kind,activity.Choice);
    }
    AddDisplayPanel("fame",(TableLayoutPanel)famePlayer.Parent.Parent,new[]{0,1},"Réglages de la Fame");
    BindPanelSummary("fame",fameChoice);
    AddDisplayPanel("combat",(TableLayoutPanel)combatHistory.Parent.Parent,new[]{0,1},"Mesures & actions");
    BindPanelSummary("combat",combatHistory);
    UpdateSessionBar();
  }
  /// <summary>
  /// The preferences file sits in the same directory as the store file.
  /// </summary>
  string ValuationPath { get { return Path.Combine(Path.GetDirectoryName(store.PathName),"valuation-preferences-v1.json"); } }
  ManagerButton ValuationButton()
  {
    // Registered in valuationButtons so RefreshValuationSettings can update every label.
    var b=new ManagerButton{Width=255,Text="Prix : "+valuationSettings.Description,AccessibleName="Prix communs récolte fabrication et coffres"};
    b.Click+=delegate{Run(EditValuationSettings);}; valuationButtons.Add(b); return b;
  }
  /// <summary>
  /// A file over 10,000 bytes, or one that fails to deserialize or validate, sets
  /// valuationSettingsBlocked and resets to defaults. A missing file keeps the current settings,
  /// and the refresh runs in every case.
  /// </summary>
  void InitializeCommonValuation()
  {
    try{
      if(File.Exists(ValuationPath)){
        if(new FileInfo(ValuationPath).Length>10000)throw new Exception();
        valuationSettings=Model.Json().Deserialize<ValuationSettings>(File.ReadAllText(ValuationPath));
        ValuationSettings.Validate(valuationSettings);
      }
    } catch {
      valuationSettingsBlocked=true;
      valuationSettings=new ValuationSettings();
    }
    RefreshValuationSettings();
  }
  void RefreshValuationSettings()
  {
    // Pushes the description and location to every button, the chest price label and each activity
    // view, then recomputes the summary.
    foreach(ManagerButton button in valuationButtons) button.Text="Prix : "+valuationSettings.Description;
    chestPriceLocation.Text=valuationSettings.Location;
    foreach(ActivityView view in activityViews) view.Location.Text=valuationSettings.Location;
    RefreshChestSummary();
  }
}
}
