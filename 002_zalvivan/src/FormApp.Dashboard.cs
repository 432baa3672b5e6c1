/*
 * Builds and drives the summary dashboard page and the activity journal, plus a few
 * preparation-plan actions that edit a copy and save it. MakeSummaryHome lays out the page once.
 * InitializeDashboard loads the journal file and starts a timer that repeatedly calls
 * RefreshLiveDashboard and RefreshProgressSummary. RefreshLiveDashboard rebuilds the owner list,
 * fills six summary cards from fame, session, journal, silver and combat data, and rebinds the
 * journal grid only when its key changes. Journal edits set journalDirty; SaveJournal writes only
 * when dirty and not blocked, from user actions, the timer (at most every five seconds) or form
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DorriRel;
using QuabeVio;
using CysaVia;
namespace ZalviVan {
public partial class FormApp{
void EditPreparationStock(){EditSharedStock();} void UsePreparationGathering(){UseSharedGathering();} void EditPreparationCosts(){
// Does nothing while preparations are busy or when no plan is selected.
if(preparationBusy||SelectedPreparation==null)return;
try{using(var v=new Editor("Quantités et coûts — montants en silvers",new[]{"Quantité d’objets","Retour de ressources attendu (%)","Atelier : coût réel par objet","Taxe de vente (%)","Mise en vente (%)","Transport / autres frais : total","Prix de vente par objet (vide si inconnu)"},new[]{SelectedPreparation.Quantity.ToString(),SelectedPreparation.ReturnRate.ToString(),SelectedPreparation.Workshop.ToString(),SelectedPreparation.SaleTax.ToString(),SelectedPreparation.ListingTax.ToString(),SelectedPreparation.Transport.ToString(),SelectedPreparation.Sale.HasValue?SelectedPreparation.Sale.Value.ToString():""})){
if(v.ShowDialog(this)!=DialogResult.OK)return;var x=v.Values();
// A JSON round trip gives an independent copy, so a parse or validation failure below leaves the
// stored plan untouched.
var p=Model.Json().Deserialize<CraftPreparationPlan>(Model.Json().Serialize(SelectedPreparation));
// The checked cast throws OverflowException when the entered quantity does not fit in an int; the
// catch below shows the message.
p.Quantity=checked((int)Whole(x[0]));p.ReturnRate=Number(x[1]);p.Workshop=Number(x[2]);p.SaleTax=Number(x[3]);p.ListingTax=Number(x[4]);p.Transport=Number(x[5]);p.CostsConfirmed=true;
p.Sale=string.IsNullOrWhiteSpace(x[6])?(decimal?)null:Number(x[6]);
// Only a changed sale price gets a new observation time and a manual-entry source; an unchanged
// price keeps its earlier stamp.
if(p.Sale!=SelectedPreparation.Sale){p.SaleObserved=DateTime.UtcNow.ToString("o");p.SaleMarkets="Saisie manuelle";}
// The validated copy replaces the original at the same list index, then the list is saved and
// reloaded with the edited plan selected again.
PreparationMath.Validate(p);preparationPlans[preparationPlans.IndexOf(SelectedPreparation)]=p;SavePreparations();ReloadPreparations(p.Id);
}}catch(Exception ex){MessageBox.Show(this,ex.Message);}}
/// <summary>
/// The id is captured first so the removal predicate does not depend on the selection while the
/// production data changes.
/// </summary>
void DeletePreparation(){if(SelectedPreparation==null||!ConfirmDelete())return;var id=SelectedPreparation.Id;ChangeProduction(p=>p.Plans.RemoveAll(x=>x.Id==id));}
/// <summary>
/// The journal file sits in the same folder as the main store file.
/// </summary>
string JournalPath{get{return Path.Combine(Path.GetDirectoryName(store.PathName),"activities-journal-v1.json");}}
void MakeSummaryHome(){
var page=workspace.AddPage();
// Two full-size panels share one page: the simple dashboard starts visible and the session view
// hidden, and ShowSessionHome switches between them.
simpleHome=new Panel{Dock=DockStyle.Fill};
sessionHome=new Panel{Dock=DockStyle.Fill,Visible=false};
page.Controls.Add(simpleHome);page.Controls.Add(sessionHome);
var sessionLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
sessionLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
sessionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
sessionHome.Controls.Add(sessionLayout);
var sessionBody=new Panel{Dock=DockStyle.Fill};
sessionLayout.Controls.Add(sessionBody,0,0);
MakeSessionDashboard(sessionBody);
var backHome=new ManagerButton{Text="Revenir au tableau de bord",Dock=DockStyle.Fill};
backHome.Click+=(o,e)=>ShowSessionHome(false);
sessionLayout.Controls.Add(backHome,0,1);
var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5};
// Fixed row heights for the top bar, the card grid, the notice and the button bar; the fifth row,
// the journal grid, takes the remaining height.
var rows=new[]{44,202,44,44};foreach(var h in rows)layout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
simpleHome.Controls.Add(layout);
var top=Flow();top.Padding=Padding.Empty;
top.Controls.Add(dashboardOwner);dashboardPeriod.Items.AddRange(SilverBook.Periods);dashboardPeriod.SelectedIndex=0;top.Controls.Add(dashboardPeriod);
Add(top,"Résumé manuel des sorties",()=>ShowSessionHome(true));layout.Controls.Add(top,0,0);
var cards=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=2,Margin=Padding.Empty};
for(int i=0;i<3;i++)cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333333f));
for(int i=0;i<2;i++)cards.RowStyles.Add(new RowStyle(SizeType.Percent,50f));
var summaryCards=new[]{dashSilver,dashFame,dashDps,dashHarvest,dashCraft,dashActivities};
// Cards fill three columns, then wrap to a second row; for example, index 3 (dashHarvest) lands in
// column 0, row 1.
for(int i=0;i<summaryCards.Length;i++){cards.Controls.Add(summaryCards[i],i%3,i/3);summaryCards[i].Cursor=Cursors.Hand;}
layout.Controls.Add(cards,0,1);
dashSilver.Click+=(o,e)=>Navigate(1);
dashFame.Click+=(o,e)=>Navigate(15);
dashDps.Click+=(o,e)=>Navigate(2);
dashHarvest.Click+=(o,e)=>Navigate(8);
dashCraft.Click+=(o,e)=>Navigate(9);
dashboardNotice.Dock=DockStyle.Fill;dashboardNotice.Padding=new Padding(3,4,3,0);
layout.Controls.Add(dashboardNotice,0,2);
top=Flow();top.Padding=Padding.Empty;
Add(top,"Ajouter une activité faite",AddJournalEntry);
Add(top,"Exclure / rétablir",ToggleJournalEntry);
Add(top,"Exporter mes activités",ExportJournal);
layout.Controls.Add(top,0,3);
layout.Controls.Add(dashboardJournal,0,4);
dashboardJournal.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
// Owner changes are ignored while dashboardChanging is set, which happens while
// RefreshLiveDashboardOwners rebinds the list.
dashboardOwner.SelectedIndexChanged+=(o,e)=>{if(!dashboardChanging)RefreshLiveDashboard();};
dashboardPeriod.SelectedIndexChanged+=(o,e)=>RefreshLiveDashboard();
}
void InitializeDashboard(){
try{if(File.Exists(JournalPath)){
 const int maxJournalBytes=8000000;
 // Files over the same 8,000,000-byte limit that SaveJournal enforces are treated as unreadable.
 if(new FileInfo(JournalPath).Length>maxJournalBytes)throw new Exception();
 journalBook=Model.Json().Deserialize<TeldaRen.JournalBook>(File.ReadAllText(JournalPath));
 TeldaRen.JournalRules.Validate(journalBook);
}}catch{journalBlocked=true;journalBook=new TeldaRen.JournalBook();}
dashboardReady=true;RefreshLiveDashboard();RefreshProgressSummary();
dashboardTimer.Tick+=(o,e)=>{try{
 RefreshLiveDashboard();RefreshProgressSummary();
 // Dirty journal changes are written at most once every five seconds after the last save.
 if(journalDirty&&DateTime.UtcNow-journalSaved>TimeSpan.FromSeconds(5))SaveJournal();
}catch(Exception ex){dashboardNotice.Text="Données conservées : "+ex.Message;}};
Shown+=(o,e)=>dashboardTimer.Start();
// If the final save fails, closing is cancelled so unsaved journal changes are not lost.
FormClosing+=(o,e)=>{try{SaveJournal();}catch(Exception ex){e.Cancel=true;MessageBox.Show(this,ex.Message,"Sauvegarde des activités");}};
FormClosed+=(o,e)=>dashboardTimer.Dispose();
}
void RefreshLiveDashboardOwners(){
 // Collects every known character and server pair from combat reports, silver reports, fame
 // history, sessions, the journal and the recording defaults.
 var owners=D.Reports.Select(x=>new DashboardOwner{Player=x.Character,Server=RecordingRules.Server(x.Server)})
  .Concat(D.SilverReports.Select(x=>new DashboardOwner{Player=x.Player,Server=RecordingRules.Server(x.Server)}))
  .Concat(fameHistory.Select(x=>new DashboardOwner{Player=x.Player,Server=RecordingRules.Server(x.Server)}))
  .Concat(activitySessions.Select(x=>new DashboardOwner{Player=x.Player,Server=x.Server}))
  .Concat(journalBook.Entries.Select(x=>new DashboardOwner{Player=x.Player,Server=x.Server}))
  .Concat(new[]{new DashboardOwner{Player=RecordingDefaults().Player,Server=RecordingDefaults().Server}})
  .Where(x=>!string.IsNullOrWhiteSpace(x.Player)&&x.Server!=null)
  .GroupBy(x=>x.Key,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).OrderBy(x=>x.Player).ToList();
 // The joined keys act as a fingerprint: the combo box is rebound only when the set of owners
 // changes.
 var key=string.Join("|",owners.Select(x=>x.Key));if(key==dashboardOwnersKey)return;
 dashboardOwnersKey=key;string previous=dashboardOwner.SelectedValue as string;dashboardChanging=true;
 dashboardOwner.DisplayMember="Title";dashboardOwner.ValueMember="Key";
 dashboardOwner.DataSource=owners;
 // The earlier selection is restored only if that owner still exists; otherwise the binding's
 // default selection stays.
 if(previous!=null&&owners.Any(x=>x.Key==previous))dashboardOwner.SelectedValue=previous;
 dashboardChanging=false;
}
SilverBookResult DashboardSilvers(DashboardOwner owner){
 // Works on a copy so the live report substitution below never changes D.SilverReports.
 var reports=D.SilverReports.ToList();
 // Ce rapport courant repasse sous la règle unique de SilverBook, jamais dans un total séparé.
 if(silverSnapshot!=null&&silverSnapshot.silver!=null&&silverSnapshot.silver.Known&&silverReportId!=null){
  var previous=reports.FirstOrDefault(x=>x.Id==silverReportId);
  // The stored report with the live id is replaced by one built from the live snapshot, keeping
  // the notes from the previous state.
  reports.RemoveAll(x=>x.Id==silverReportId);
  reports.Add(new SilverReport{Id=silverReportId,Player=silverSnapshot.player,Server=silverRegion??"Non renseigné",Started=silverStarted,
   Updated=DateTime.UtcNow.ToString("o"),State=WithNotes(silverSnapshot.silver,previous==null?null:previous.State)});
 }
 return SilverBook.Build(reports,D.SilverHistory,D.MarketMails,D.MailSettlements,owner.Key,dashboardPeriod.SelectedIndex,DateTime.UtcNow);
}
LiveCombatSnapshot DashboardCombat(string player,string server,DateTime? from=null){
 // The live snapshot is used only for the same player and region, compared case-insensitively, and
 // only if combat is running, no cutoff is given, or a stored report for that owner is newer than
 // the cutoff.
 if(combatSnapshot!=null&&string.Equals(combatSnapshot.player,player,StringComparison.OrdinalIgnoreCase)
  &&string.Equals(combatRegion,server,StringComparison.OrdinalIgnoreCase)
  &&(CombatRunning||!from.HasValue||D.Reports.Any(r=>r.Character==player&&r.Server==server&&DateTime.Parse(r.Generated).ToUniversalTime()>from.Value)))return combatSnapshot;
 // Otherwise falls back to the stored report with the highest Generated value for that owner.
 var report=D.Reports.Where(x=>x.Character==player&&x.Server==server).OrderByDescending(x=>x.Generated).FirstOrDefault();
 if(report==null||report.MeasuredSeconds<=0)return null;
 return new LiveCombatSnapshot{
  player=report.Character,seconds=report.MeasuredSeconds,
  manual_players=report.Rows.Select(x=>x.Player).ToArray(),
  rows=report.Rows.Select(x=>new LiveCombatRow{Name=x.Player,Damage=x.Damage,Dps=x.Dps??x.Damage/report.MeasuredSeconds,Healing=x.Healing,Hps=x.Hps??x.Healing/report.MeasuredSeconds}).ToArray()};
}
void RefreshLiveDashboard(){
 // Timer ticks and combo events before InitializeDashboard finishes are ignored.
 if(!dashboardReady)return;RefreshLiveDashboardOwners();
 var owner=dashboardOwner.SelectedItem as DashboardOwner;
 if(owner==null){dashboardNotice.Text="Indique ton personnage avec Commencer le suivi pour retrouver tes chiffres ici. Les fins de donjon et coffres ouverts s’ajoutent avec Ajouter une activité faite.";return;}
 var now=DateTime.UtcNow;
 var summary=DashboardRules.Calculate(fameHistory,activitySessions,journalBook,owner.Player,owner.Server,dashboardPeriod.SelectedIndex,now);
 // Les montants précis viennent du livre officiel ; l’état brut récent ne crée donc pas de doublon.
 var silvers=DashboardSilvers(owner);
 // Net silver shows red when negative and green otherwise; pending mails are listed for checking.
 dashSilver.Update(silvers.Net.ToString("N0"),"Entrées "+silvers.Incoming.ToString("N0")+" · sorties "+silvers.Outgoing.ToString("N0")+" · "+silvers.Pending+" courriers à vérifier",silvers.Net<0?Theme.Red:Theme.Green);
 dashFame.Update(summary.Fame.ToString("N0"),"Progression · PvP : "+summary.PvpFame.ToString("N0")+" renommée"+(summary.Partial?" · relevé partiel":""),Theme.Gold);
 var cutoff=SilverBook.From(dashboardPeriod.SelectedIndex,now);
 // The period start becomes the cutoff that decides whether the live combat snapshot still counts.
 var combat=DashboardCombat(owner.Player,owner.Server,cutoff);
 var leader=DashboardRules.Leader(combat);
 // The combat details are read only when a leader exists; "en cours" appears only when the shown
 // snapshot is the live one and combat is running.
 dashDps.Update(leader==null?"—":leader.Dps.ToString("N1")+" / s",leader==null?"Aucune mesure de dégâts":leader.Name+" · "+(ReferenceEquals(combat,combatSnapshot)&&CombatRunning?"en cours":"dernière mesure")+(combat.auto_party&&!combat.party_known?" · groupe non reçu":""),Theme.GoldLight);
 dashHarvest.Update(summary.Harvest.ToString("N0"),"Unités reçues · bonus inclus",Theme.Green);
 dashCraft.Update(summary.Crafts.ToString("N0"),"Objets produits · aucun gain encaissé déduit",Theme.Gold);
 dashActivities.Update("DJ "+summary.Completed+" · Coffres "+summary.Chests,"Déclarés · "+summary.Visits+" entrées de donjon observées",Theme.GoldLight);
 dashboardNotice.Text=(journalBlocked?"Ancien journal illisible préservé : ajout bloqué. ":"")+(summary.Partial||silvers.UnknownIncoming>0||silvers.UnknownOutgoing>0?"Période partiellement couverte par les relevés disponibles. ":"")+"Entrées de DJ aléatoires et Brumes observées ; fins de DJ et coffres déclarés manuellement. DPS : dernière mesure, repos inclus.";
 // The grid is rebound only when the owner, period, entry count or excluded count changes, for
 // example "Player|Server|0|12|1" to "Player|Server|0|12|2" after one toggle.
 var rowsKey=owner.Key+"|"+dashboardPeriod.SelectedIndex+"|"+journalBook.Entries.Count+"|"+journalBook.Entries.Count(x=>x.Excluded);
 if(rowsKey==journalRowsKey)return;journalRowsKey=rowsKey;
 // displayedJournal keeps the entries in grid order so ToggleJournalEntry can map a grid row back
 // to its entry.
 displayedJournal=summary.Journal;
 dashboardJournal.DataSource=displayedJournal.Select(x=>new{
  Date=TeldaRen.JournalRules.Utc(x.At).ToLocalTime().ToString("dd/MM HH:mm"),
  Activité=TeldaRen.JournalRules.Label(x.Kind),Nombre=x.Quantity,Source=x.Source=="Auto"?"Entrée observée":"Déclaré",
  Statut=x.Excluded?"Exclu":"Compté"}).ToList();
}
void AcceptVisits(TeldaRen.VisitState state,ActivitySession session){
 // Observed visits are dropped while the journal is blocked, so the preserved file is never
 // overwritten.
 if(state==null||journalBlocked)return;
 // Only a real change from Ingest marks the journal dirty; the timer saves it later.
 if(TeldaRen.JournalRules.Ingest(journalBook,state,session.Id,session.Player,session.Server))journalDirty=true;
}
void SaveJournal(){
 if(!journalDirty)return;
 if(journalBlocked)throw new Exception("Ancien journal d’activités conservé ; écriture bloquée.");
 TeldaRen.JournalRules.Validate(journalBook);
 // The size check matches the loading limit, so a saved journal can always be read back.
 var text=Model.Json().Serialize(journalBook);if(Encoding.UTF8.GetByteCount(text)>8000000)throw new Exception("Journal trop grand : exporte-le avant de continuer.");
 // Writes through AtomicWrite, then clears the dirty flag and records the save time used by the
 // timer throttle.
 Model.AtomicWrite(JournalPath,text);journalDirty=false;journalSaved=DateTime.UtcNow;
}
void AddJournalEntry(){
 if(journalBlocked)throw new Exception("L’ancien journal illisible a été préservé : restaure-le avant d’ajouter des activités.");
 // New entries are refused at 10000 entries.
 if(journalBook.Entries.Count>=10000)throw new Exception("Journal plein : exporte tes activités avant de créer une nouvelle archive.");
 var owner=dashboardOwner.SelectedItem as DashboardOwner;var d=RecordingDefaults();
 // The player and server default to the selected owner, or to the recording defaults when none is
 // selected.
 using(var v=new Editor("Activité terminée — ajout manuel",new[]{"Activité","Personnage","Serveur : Europe, Americas ou Asia","Nombre"},
  new[]{"Donjon terminé",owner==null?d.Player:owner.Player,owner==null?d.Server:owner.Server,"1"},new[]{"Donjon terminé","Coffre ouvert","Autre activité"})){
  if(v.ShowDialog(this)!=DialogResult.OK)return;var a=v.Values();int qty;
  // The quantity must be a whole number from 1 to 100.
  if(!int.TryParse(a[3],out qty)||qty<1||qty>100)throw new Exception("Indique un nombre de 1 à 100.");
  var e=new TeldaRen.JournalEntry{Id=Guid.NewGuid().ToString("N"),At=DateTimeOffset.UtcNow.ToString("o"),Player=a[1],
   Server=RecordingRules.Server(a[2]),Kind=a[0]=="Donjon terminé"?"dungeon_complete":a[0]=="Coffre ouvert"?"chest_open":"other",
   Source="Manuel",Quantity=qty};var candidate=new TeldaRen.JournalBook{Entries=new List<TeldaRen.JournalEntry>{e}};
  // The entry is validated alone in a temporary book before being added, so an invalid entry never
  // reaches journalBook.
  TeldaRen.JournalRules.Validate(candidate);
  journalBook.Entries.Add(e);journalDirty=true;SaveJournal();RefreshLiveDashboard();
 }
}
void ToggleJournalEntry(){
 // The row index is checked against displayedJournal, the list the grid was last bound to.
 if(dashboardJournal.CurrentRow==null||dashboardJournal.CurrentRow.Index>=displayedJournal.Count)throw new Exception("Choisis une activité dans le journal.");
 // The entry is flipped in place; the changed excluded count alters the rows key, so the refresh
 // rebinds the grid.
 var entry=displayedJournal[dashboardJournal.CurrentRow.Index];entry.Excluded=!entry.Excluded;journalDirty=true;SaveJournal();RefreshLiveDashboard();
}
/// <summary>
/// Export validates the whole book and writes a separate file; it does not clear journalDirty or
/// change the saved journal.
/// </summary>
void ExportJournal(){var file=PickSave("Journal JSON (*.json)|*.json","SOLNERA-mes-activites.json");if(file!=null){TeldaRen.JournalRules.Validate(journalBook);Model.AtomicWrite(file,Model.Json().Serialize(journalBook));}}
}}
