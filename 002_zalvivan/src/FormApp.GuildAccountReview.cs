/*
 * Shows a modal review of register rows pasted from Albion before merging them into the selected
 * guild account. Review pauses clipboard watching, lists the pending rows in a grid and saves them
 * only after the user ticks the confirmation box. On save, the rows are merged into a JSON copy of
 * the stored account, and that copy replaces the stored one only if saving succeeds. Watching
 * resumes afterwards only if nothing else stopped it in the meantime.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ZalviVan {
public partial class FormApp : Form {
/// <summary>
/// Holds one navigation group: its title, page numbers, panel, header button, body and whether it
/// is expanded.
/// </summary>
private class NavGroup {
 public string Title; public int[] Pages; public Panel Panel; public ManagerButton Header; public FlowLayoutPanel Body; public bool Expanded;
}
private sealed partial class GuildAccountView {
 public void Review(string renderPath) {
  // Pending rows must have been pasted for this same account, otherwise the user is told to copy
  // and paste first.
  GuildAccount a=Require(); owner.RequireRegisterOperation(a.DiscordGuildId); if (pending==null || pendingId!=a.Id) throw new Exception("Aucune page reçue. Dans Albion, clique Copier, puis reviens ici et clique Coller le registre.");
  // The stop epoch is recorded before stopping, so the resume step can see whether another stop
  // happened while the dialog was open.
  bool wasWatching=Watching; int epoch=owner.recordingStopEpoch; owner.StopGuildClipboard();
  var rows=pending.ToList();
  Form f=new Form{Text="Vérifier — "+GuildAccounts.Title(kind)+" / "+a.Guild,Width=1100,Height=650,StartPosition=FormStartPosition.CenterParent,BackColor=Theme.Bg,ForeColor=Theme.Text};
  try{
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(16)}; root.RowStyles.Add(new RowStyle(SizeType.Absolute,80)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,62)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,52)); f.Controls.Add(root);
   var info=Theme.Label(a.Guild+" · "+a.Server+" · "+GuildAccounts.Title(kind)+" ("+GuildAccounts.Unit(kind)+")\n"+rows.Count+" lignes à vérifier. L’export Albion ne donne ni la guilde ni la devise.\nLes copies déjà comptées sont ignorées ; des transactions strictement identiques restent indiscernables sans identifiant.",10,Theme.Muted); info.Dock=DockStyle.Fill; root.Controls.Add(info,0,0);
   // Copying out of the grid is disabled, and the grid shows a projection of the rows rather than
   // the rows themselves.
   var grid=FormApp.Grid(); grid.ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable; grid.DataSource=rows.Select(x=>new{x.Date,x.Player,x.Reason,x.Amount}).ToList(); root.Controls.Add(grid,0,1);
   var confirm=new CheckBox{Dock=DockStyle.Fill,Text="Oui, ces lignes appartiennent à "+a.Guild+" / "+a.Server+" / "+GuildAccounts.Title(kind)+".",ForeColor=Theme.Text}; root.Controls.Add(confirm,0,2);
   var actions=FormApp.Flow(); owner.Add(actions,"Annuler",()=>f.Close()); owner.Add(actions,"Enregistrer ces lignes", ()=>owner.WithRegisterRights(Scope,()=>{
    // The checks run again on click because rights or the selected guild may have changed while
    // the dialog was open.
    owner.RequireRegisterOperation(a.DiscordGuildId); if (!confirm.Checked) throw new Exception("Confirme la guilde, le serveur et le type de registre."); if (Selected()==null || Selected().Id!=a.Id) throw new Exception("La guilde sélectionnée a changé.");
    // Daten laden, ändern und erst nach erfolgreichem Speichern sichtbar ersetzen.
    int index=owner.D.GuildAccounts.FindIndex(x=>x.Id==a.Id); if (index<0) throw new Exception("Ce registre n’est plus disponible."); var stored=owner.D.GuildAccounts[index]; var draft=Model.Json().Deserialize<GuildAccount>(Model.Json().Serialize(stored));
    // Merge returns how many rows were new; with 10 rows and 7 added, the notice reads 7 added and
    // 3 ignored.
    int added=GuildAccounts.Merge(draft,rows,DateTime.UtcNow.ToString("o")); owner.D.GuildAccounts[index]=draft;
    // If saving fails, the previous account object is put back and pending is kept, so the user
    // can retry.
    try{owner.Save();}catch{owner.D.GuildAccounts[index]=stored;throw;} pending=null;pendingId=null; notice=added+" mouvements ajoutés ; "+(rows.Count-added)+" lignes déjà comptées ignorées."; Refresh(); f.Close();
   },false,false));
   owner.TrackRegisterDialog(f,a.DiscordGuildId); root.Controls.Add(actions,0,3); PaintControls(f);
   // With a render path, the dialog draws itself to an image file once shown and closes without
   // user input.
   if(renderPath!=null){Action save=()=>{
     Application.DoEvents();
     using(var bitmap=new Bitmap(f.Width,f.Height)){
     f.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));bitmap.Save(renderPath);}
     f.Close();
   };f.Shown+=delegate{save();};}
   f.ShowDialog(owner);
  }finally{if(f!=null)f.Dispose();}
  // The clipboard sequence is reset to the current value, so content already on the clipboard is
  // not read again.
  if(wasWatching && owner.CanUseGuildRegister(a.DiscordGuildId) && epoch==owner.recordingStopEpoch && Selected()!=null && Selected().Id==a.Id){Watching=true;WatchTarget=a.Id;owner.guildClipboardActive=this;owner.guildClipboardSequence=GetClipboardSequenceNumber();RefreshDetails();}
 }
 /// <summary>
 /// Adds a made-up account with one deposit and one withdrawal, sized by kind, then selects it.
 /// </summary>
 public void Example() { var a=new GuildAccount{Guild="Guilde fictive",Kind=kind}; a.Entries.AddRange(new[]{new GuildAccountEntry{Date="2026-11-05 08:00:00",Player="Artisan exemple",Reason="Dépôt",Amount=kind=="silver"?30000000L:17},new GuildAccountEntry{Date="2026-11-05 09:00:00",Player="Responsable exemple",Reason="Retrait",Amount=kind=="silver"?-4470922L:-10}}); owner.D.GuildAccounts.Add(a); Refresh(); choice.SelectedValue=a.Id; }
}
/// <summary>
/// ToString gives list controls the session's title as display text.
/// </summary>
private class PlayChoice { public PlaySession Session; public override string ToString() { return FormApp.PlayTitle(Session); } }
}
}
