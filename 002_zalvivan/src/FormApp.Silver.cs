/*
 * Measures a character's silver balance live, keeps each measurement as a saved report, and lets
 * the user browse, annotate, delete or export those reports as CSV. A timer polls a
 * CombatReaderClient, copies its latest snapshot, redraws the page and saves a report at most
 * every five seconds. Reports sit in D.SilverReports under a Guid made when a measurement starts.
 * Each save carries the user's categories and notes from the stored copy onto the fresh snapshot.
 * The silverUpdating flag stops redraws while the history list is rebound, and StopSilver saves
 * one last time when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using System.Web.Script.Serialization;
using System.Globalization;
using LanleTo;
using QuabeVio;
using CysaVia;

namespace ZalviVan
{
 public partial class FormApp : Form
 {
  void ExportSilverBook()
  {
   // RenderSilverBook runs first so bookResult reflects the selected period, and a null result
   // aborts the export with a message. Cancelling the save dialog returns without writing
   // anything.
   RenderSilverBook(); if(bookResult==null) throw new Exception("Aucun bilan à exporter.");
   string path=PickSave("Bilan CSV (*.csv)|*.csv", "SOLNERA-bilan-silvers-"+DateTime.Now.ToString("yyyyMMdd")+".csv"); if(path==null) return;
   StringBuilder sb=new StringBuilder("Periode;Gains_comptes;Depenses_comptees;Net;Courriers_a_verifier;Anciennes_entrees_non_datees;Anciennes_sorties_non_datees\r\n");
   // Writes the summary row: the period label from SilverBook.Periods at the combo's index, then
   // six figures formatted with the invariant culture so decimals use a dot and never clash with
   // the ';' separator. Pending is cast so all six values share the decimal type.
   sb.AppendLine(Csv(SilverBook.Periods[bookPeriod.SelectedIndex])+";"+string.Join(";",new[]{bookResult.Incoming,bookResult.Outgoing,bookResult.Net,(decimal)bookResult.Pending,bookResult.UnknownIncoming,bookResult.UnknownOutgoing}.Select(x=>x.ToString(CultureInfo.InvariantCulture)))); sb.AppendLine("Date_UTC;Source;Variation_comptee;Detail;Etat;Personnage;Cle");
   // A missing Delta leaves its cell empty. The text is prefixed with U+FEFF, a byte-order mark
   // that lets spreadsheet readers detect UTF-8 for the accented labels.
   foreach(SilverBookRow r in bookResult.Rows) sb.AppendLine(Csv(r.At)+";"+Csv(r.Source)+";"+(r.Delta.HasValue?r.Delta.Value.ToString(CultureInfo.InvariantCulture):"")+";"+Csv(r.Detail)+";"+Csv(r.Status)+";"+Csv(r.Owner)+";"+Csv(r.Key)); Model.AtomicWrite(path,"\uFEFF"+sb);
  }
  /// <summary>
  /// Index 3 is the "Bilan des silvers" page, given the order in which MakeSilverPage adds its five
  /// tabs.
  /// </summary>
  internal void RenderSilverBookExample()
  {
   RefreshSilverBook();
   silverTabs.SelectedIndex=3;
   RenderSilverBook();
  }

  void MakeSilverPage(Control host)
  {
   silverTabs=new ManagerTabs{Dock=DockStyle.Fill}; host.Controls.Add(silverTabs);
   silverTabs.SelectedIndexChanged+=delegate{UpdateSessionBar();};
   TabPage saisie=Page(silverTabs,"Silvers en direct");
   TabPage manuelle=Page(silverTabs,"Saisies manuelles");
   FlowLayoutPanel actionsMoney=Flow(); Add(actionsMoney,"Ajouter une opération", AddMovement); Add(actionsMoney,"Supprimer la sélection", DeleteMovement); Add(actionsMoney,"Exporter CSV", ExportCsv);
   AddGrid(manuelle,money,actionsMoney);

   MakeMailPage(Page(silverTabs,"Courriers du marché"));

   MakeSilverBookPage(Page(silverTabs,"Bilan des silvers"));
   MakeEconomicJournalPage(Page(silverTabs,"Journal économique"));
   // Opens on the economic journal, the fifth tab (index 4).
   silverTabs.SelectedIndex=4;
   TableLayoutPanel body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6};
   // Five fixed-height rows hold the toolbars, cards, status and filters, and the sixth row takes
   // all remaining height for the detail grids.
   foreach(int h in new[]{44,44,125,55,42}) body.RowStyles.Add(new RowStyle(SizeType.Absolute,h)); body.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   saisie.Controls.Add(body);
   FlowLayoutPanel start=Flow();
   Label name=Theme.Label("Personnage",10,Theme.Muted); name.Width=90; start.Controls.Add(name); start.Controls.Add(silverPlayer);
   Add(start,"Démarrer",StartSilver); Add(start,"Arrêter",StopSilver); Add(start,"Enregistrer",SaveSilver); body.Controls.Add(start,0,0);
   FlowLayoutPanel report=Flow(); report.Controls.Add(silverHistory); Add(report,"Exporter le bilan",ExportSilver); Add(report,"Catégorie / note",AnnotateSilver); Add(report,"Retirer le rapport",DeleteSilver); body.Controls.Add(report,0,1);
   TableLayoutPanel cards=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1}; Metric[] metrics={silverBalanceCard,silverInCard,silverOutCard,silverNetCard}; for(int i=0;i<4;i++){cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));metrics[i].Dock=DockStyle.Fill;metrics[i].Margin=new Padding(3);cards.Controls.Add(metrics[i],i,0);} body.Controls.Add(cards,0,2);
   silverStatus.Dock=DockStyle.Fill;silverStatus.Padding=new Padding(3,4,3,0);body.Controls.Add(silverStatus,0,3);
   FlowLayoutPanel filters=Flow(); silverFilter.Items.AddRange(new object[]{"Tout","Entrées","Sorties","Raccords"});silverFilter.SelectedIndex=0; filters.Controls.Add(silverFilter); Label search=Theme.Label("Rechercher une catégorie ou une note",9,Theme.Muted);search.Width=250; filters.Controls.Add(search); filters.Controls.Add(silverSearch);body.Controls.Add(filters,0,4);
   TabControl detail=new ManagerTabs{Dock=DockStyle.Fill};
   TabPage changes=Page(detail,"Mouvements du solde"); changes.Controls.Add(silverGrid);
   TabPage pickups=Page(detail,"Ramassages (détail)"); silverPickups.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; pickups.Controls.Add(silverPickups); body.Controls.Add(detail,0,5);
   // Rebinding DataSource in RefreshSilverReports raises SelectedIndexChanged, so the
   // silverUpdating check skips those redraws.
   silverHistory.SelectedIndexChanged+=delegate{ if(!silverUpdating) RenderSilver();};
   silverFilter.SelectedIndexChanged+=delegate{RenderSilver();}; silverSearch.TextChanged+=delegate{RenderSilver();};
   // Each tick with data copies the snapshot, ingests mail, redraws, refreshes the book only while
   // tab 3 is visible, and saves if more than 5 s passed. A reader failure or a reader that
   // stopped on its own calls StopSilver, which clears silverWasRunning so that branch fires once.
   // On an exception silverLastSave is still reset, so the next save attempt waits another 5 s
   // instead of retrying every tick.
   silverTimer.Tick+=delegate{try{ if(silverReader==null)return; if(silverReader.Latest!=null){silverSnapshot=silverReader.Latest;IngestMail();RenderSilver();RenderMailStatus();if(silverTabs.SelectedIndex==3)RefreshSilverBook();if(DateTime.UtcNow-silverLastSave>TimeSpan.FromSeconds(5)){SaveSilver();silverLastSave=DateTime.UtcNow;}} if(silverReader.Failure!=null){string message=silverReader.Failure;StopSilver();silverStatus.Text="Lecture arrêtée : "+message;} else if(silverWasRunning && !silverReader.Running){StopSilver();silverStatus.Text="Lecteur terminé ; bilan conservé. Démarre une nouvelle mesure pour poursuivre.";}}catch(Exception error){silverStatus.Text="Bilan conservé en mémoire ; enregistrement non terminé : "+error.Message;silverLastSave=DateTime.UtcNow;}};
   // StopSilver performs the final save, and if that throws the close is cancelled so an unsaved
   // measurement is not lost. The timer and reader are disposed only once the form has really
   // closed.
   FormClosing+=delegate(object o2,FormClosingEventArgs cl){try{StopSilver();}catch(Exception error){cl.Cancel=true;MessageBox.Show(this,"Le bilan des silvers n’a pas pu être enregistré : "+error.Message,"Silvers");}}; FormClosed+=delegate{silverTimer.Dispose();if(silverReader!=null)silverReader.Dispose();}; RefreshSilverReports();
  }
  void RefreshSilverDefault(){ if(silverPlayer.Text.Length==0&&Current()!=null)silverPlayer.Text=Current().Character??""; RefreshSilverReports();}
  void RefreshSilverReports()
  {
   string selected=silverHistory.SelectedValue as string;
   // With nothing live, the list defaults to the saved report updated most recently, with the
   // later start winning ties.
   if((selected==null || selected=="live") && silverSnapshot==null && silverReader==null)
   {
    var saved=D.SilverReports.OrderByDescending(r=>r.Updated).ThenByDescending(r=>r.Started).FirstOrDefault(); if(saved!=null) selected=saved.Id;
   }
   silverUpdating=true;
   var rows=new List<KeyValuePair<string,string>>{new KeyValuePair<string,string>("live","Mesure en direct / dernière mesure")};
   // Started is stored in round-trip "o" format, so DateTime.Parse reads it back before it is
   // shown in local short format.
   rows.AddRange(D.SilverReports.OrderByDescending(r=>r.Started).Select(r=>new KeyValuePair<string,string>(r.Id,r.Player+" · "+r.Server+" · "+DateTime.Parse(r.Started).ToLocalTime().ToString("g"))));
   // An id that is no longer listed, for example after a deletion, falls back to the live entry.
   silverHistory.DisplayMember="Value";silverHistory.ValueMember="Key";silverHistory.DataSource=rows;silverHistory.SelectedValue=rows.Any(x=>x.Key==selected)?selected:"live"; silverUpdating=false; RenderSilver(); RefreshSilverBook();
  }
  /// <summary>
  /// Returns null both for the live entry and for a key with no matching report, and callers treat
  /// null as "live".
  /// </summary>
  SilverReport SilverSelection(){ var key=silverHistory.SelectedValue as string; return key==null||key=="live"?null:D.SilverReports.FirstOrDefault(r=>r.Id==key); }
  static SilverState WithNotes(SilverState current,SilverState previous)
  {
   // The JSON round trip gives an independent copy, so writing categories onto it does not alter
   // the reader's snapshot object.
   if(current==null) return null; SilverState result=Model.Json().Deserialize<SilverState>(Model.Json().Serialize(current));
   // Annotations move across only when the entry with the same No also has the same Kind, Balance
   // and Delta. If entry 12 is now a different movement, it comes back with no category or note.
   if(previous!=null){var prior=previous.Entries.ToDictionary(x=>x.No); foreach(SilverEntry x in result.Entries) if(prior.TryGetValue(x.No,out SilverEntry old)&&old.Kind==x.Kind&&old.Balance==x.Balance&&old.Delta==x.Delta){x.Category=old.Category;x.Note=old.Note;}}
   return result;
  }
  SilverState DisplayedSilver()
  {
   SilverReport selected=SilverSelection(); if(selected!=null) return selected.State;
   // The live view merges in notes from the saved report of the current measurement, if one has
   // been saved yet.
   return silverSnapshot==null?null:WithNotes(silverSnapshot.silver,D.SilverReports.FirstOrDefault(x=>x.Id==silverReportId)==null?null:D.SilverReports.First(x=>x.Id==silverReportId).State);
  }
  void StartSilver()
  {
   Compliance.RequireNetwork();
   if(silverReader!=null && silverReader.Running) return;
   // Saves the previous measurement before silverReportId is replaced. Otherwise its last changes
   // would be written under the new id or dropped.
   SaveSilver();
   string player=silverPlayer.Text.Trim();
   // Rejects blank names and names containing control characters before any reader is created.
   if(string.IsNullOrWhiteSpace(player)||player.Any(char.IsControl)) throw new Exception("Entre ton nom exact dans Albion.");
   if(silverReader!=null) silverReader.Dispose();
   silverReader=new CombatReaderClient(); silverReader.Start(player,new string[0],"silver",true);
   silverSnapshot=null;
   mailLastRevision=-1;
   // A fresh Guid means each start produces a new report and never overwrites an older one. The
   // "o" timestamps are what RefreshSilverReports and RenderSilver parse later.
   silverReportId=Guid.NewGuid().ToString(); silverRegion=CaptureServer(); silverStarted=DateTime.UtcNow.ToString("o"); silverLastSave=DateTime.UtcNow; silverWasRunning=true;
   silverPlayer.Enabled=false; silverHistory.SelectedValue="live"; silverStatus.Text="Ouverture du lecteur ; change une fois de zone pour recevoir le solde de départ.";silverTimer.Start();RenderSilver();
  }
  void StopSilver()
  {
   // The timer stops first so no tick runs during shutdown, then the reader's final snapshot is
   // taken before the closing save.
   silverTimer.Stop(); if(silverReader!=null){silverReader.Stop(); if(silverReader.Latest!=null) silverSnapshot=silverReader.Latest;} silverWasRunning=false; silverPlayer.Enabled=true; SaveSilver(); RenderSilver();
  }
  void SaveSilver()
  {
   IngestMail();
   // Nothing is stored until the balance is Known and a measurement id exists, so a reader that
   // never saw a starting balance leaves no report.
   if(silverSnapshot==null||silverSnapshot.silver==null||!silverSnapshot.silver.Known||silverReportId==null) return;
   int index=D.SilverReports.FindIndex(x=>x.Id==silverReportId); SilverReport previous=index<0?null:D.SilverReports[index];
   var report=new SilverReport{Id=silverReportId,Player=silverSnapshot.player,Server=silverRegion??"Non renseigné",Started=silverStarted,Updated=DateTime.UtcNow.ToString("o"),State=WithNotes(silverSnapshot.silver,previous==null?null:previous.State)};
   if(index<0) D.SilverReports.Add(report); else D.SilverReports[index]=report;
   // If writing fails, the list is restored to its previous state before rethrowing, keeping
   // memory in line with what was last saved.
   try{Save();}catch{if(index<0) D.SilverReports.Remove(report); else D.SilverReports[index]=previous;throw;}
   RefreshSilverReports();
  }
  void RenderSilver()
  {
   if(silverUpdating) return;
   SilverState s=DisplayedSilver(); bool known=s!=null && s.Known;
   // The net card always shows a sign and turns red only when negative. With 15,000,000 in and
   // 2,000,000 out it shows +13,000,000.00, or the current culture's equivalent.
   silverBalanceCard.UpdateValue(known?s.Current.ToString("N2"):"—",Theme.Text); silverInCard.UpdateValue(known?s.Incoming.ToString("N2"):"—",Theme.Green); silverOutCard.UpdateValue(known?s.Outgoing.ToString("N2"):"—",Theme.Red); decimal net=known?s.Incoming-s.Outgoing:0;silverNetCard.UpdateValue(known?net.ToString("+#,0.00;-#,0.00;0.00"):"—",net<0?Theme.Red:Theme.Gold);
   if(!known){silverGrid.DataSource=null;silverPickups.DataSource=null;silverStatus.Text=silverSnapshot==null?"Démarre une mesure puis change une fois de zone pour recevoir ton solde de départ.":silverSnapshot.message;return;}
   // The selected row's hidden Identifiant is restored only if the same report is still shown. The
   // scroll offset is kept regardless.
   string selected=SilverSelection()==null?silverReportId:SilverSelection().Id; long restore=silverDisplayedId==selected&&silverGrid.CurrentRow!=null?Convert.ToInt64(silverGrid.CurrentRow.Cells["Identifiant"].Value):-1; silverDisplayedId=selected; int scroll=silverGrid.FirstDisplayedScrollingRowIndex;
   // Filter index 0 shows all entries, and 1 to 3 keep Entrée, Sortie or Raccord. The search is a
   // case-insensitive substring test on category, note and kind, so an empty box matches
   // everything. Reverse puts the newest movement first.
   var entries=s.Entries.Where(x=>(silverFilter.SelectedIndex<=0||(silverFilter.SelectedIndex==1&&x.Kind=="Entrée")||(silverFilter.SelectedIndex==2&&x.Kind=="Sortie")||(silverFilter.SelectedIndex==3&&x.Kind=="Raccord"))&&((x.Category+" "+x.Note+" "+x.Kind).IndexOf(silverSearch.Text,StringComparison.OrdinalIgnoreCase)>=0)).Reverse().ToList();
   silverGrid.DataSource=entries.Select(x=>new{Identifiant=x.No,Date=DateTime.Parse(x.At,null,DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd/MM HH:mm:ss"),Type=x.Kind,Variation=x.Delta,Solde=x.Balance,Catégorie=x.Category,Note=x.Note}).ToList();
   if(silverGrid.Columns.Contains("Identifiant"))silverGrid.Columns["Identifiant"].Visible=false;foreach(DataGridViewColumn c in silverGrid.Columns)if(c.Name=="Variation"||c.Name=="Solde")c.DefaultCellStyle.Format="N4";
   // The scroll offset is reapplied only if it still falls inside the new, possibly shorter, row
   // count.
   foreach(DataGridViewRow row in silverGrid.Rows) if(Convert.ToInt64(row.Cells["Identifiant"].Value)==restore){silverGrid.CurrentCell=row.Cells["Date"];break;} if(scroll>=0&&scroll<silverGrid.RowCount)silverGrid.FirstDisplayedScrollingRowIndex=scroll;
   silverPickups.DataSource=s.Pickups.AsEnumerable().Reverse().Select(x=>new{Date=DateTime.Parse(x.At,null,DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd/MM HH:mm:ss"),Brut_annonce=x.Gross,Taxe_guilde=x.GuildTax,Taxe_zone=x.ClusterTax,Composante_premium=x.Premium?"Oui":"Non"}).ToList();
   // Anonymous-type names use underscores, which are turned into spaces in the headers.
   foreach(DataGridViewColumn c in silverPickups.Columns){c.HeaderText=c.HeaderText.Replace('_',' ');if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format="N4";}
   // The hourly yield is net × 3600 / Seconds and waits for 60 s of data. A net of 13,000,000 over
   // 600 s gives 78,000,000.00 silver/h.
   string yield=s.Seconds>=60?(((s.Incoming-s.Outgoing)*3600)/s.Seconds).ToString("N2")+" silver/h":"rendement après 60 s";
   silverStatus.Text=(SilverSelection()==null?(silverWasRunning?"Lecture active":"Mesure arrêtée"):"Rapport sauvegardé")+" · départ "+s.Initial.ToString("N2")+" · "+yield+" · "+s.Changes+" variations · raccords "+s.Gap.ToString("+#,0.00;-#,0.00;0.00")+"\nRamassages : "+s.PickupCount+" signaux, "+s.LootGross.ToString("N2")+" bruts annoncés (détail séparé, jamais ajouté au bilan).\nJournal : 1 000 derniers mouvements ; écarts entre zones isolés. La nature des mouvements peut être renseignée manuellement.";
  }
  void AnnotateSilver()
  {
   // Works from the hidden Identifiant of the current grid row, which is the entry's No.
   if(silverGrid.CurrentRow==null) throw new Exception("Sélectionne un mouvement du solde.");
   long number=Convert.ToInt64(silverGrid.CurrentRow.Cells["Identifiant"].Value);
   SilverReport selectedReport=SilverSelection();
   // In the live view the measurement is saved first, so the annotation lands on a stored report.
   if(selectedReport==null) {SaveSilver(); selectedReport=D.SilverReports.FirstOrDefault(x=>x.Id==silverReportId);}
   if(selectedReport==null) throw new Exception("Aucun bilan à annoter.");
   var item=selectedReport.State.Entries.FirstOrDefault(x=>x.No==number); if(item==null) throw new Exception("Cette ligne n’est plus dans le journal conservé.");
   using (Editor f=new Editor("Préciser le mouvement — montant observé conservé",new[]{"Catégorie","Note"},new[]{item.Category,item.Note},SilverRules.Categories,false))
   {
    if(f.ShowDialog(this)!=DialogResult.OK) return;var v=f.Values();
    if(v[1].Length>1000) throw new Exception("Note limitée à 1 000 caractères.");
    // The modal dialog keeps the message loop running, so a timer tick may have replaced the
    // report object meanwhile. The entry is looked up again in the current list before writing.
    var saved=D.SilverReports.FirstOrDefault(x=>x.Id==selectedReport.Id);
    item=saved==null?null:saved.State.Entries.FirstOrDefault(x=>x.No==number); if(item==null) throw new Exception("Ce mouvement ne figure plus dans le journal conservé.");
    item.Category=v[0];item.Note=v[1];Save();RenderSilver();
   }
  }
  void DeleteSilver()
  {
   SilverReport report=SilverSelection(); if(report==null) throw new Exception("Sélectionne un rapport sauvegardé.");
   // A running measurement cannot be removed, since the next timed save would recreate it.
   if(silverWasRunning&&report.Id==silverReportId) throw new Exception("Arrête cette mesure avant de retirer son rapport.");
   if(!ConfirmDelete()) return;
   // Also drops every SilverHistory record pointing to this report.
   D.SilverReports.Remove(report); D.SilverHistory.RemoveAll(x=>x.Report==report.Id);
   // When the deleted report is the current measurement, the snapshot, id and reader are cleared
   // so SaveSilver cannot write it back.
   if(report.Id==silverReportId){silverSnapshot=null;silverReportId=null;if(silverReader!=null){silverReader.Dispose();silverReader=null;}}
   Save(); RefreshSilverReports();
  }
  void ExportSilver()
  {
   SilverState s=DisplayedSilver();
   if(s==null||!s.Known) throw new Exception("Aucune mesure de silver à exporter.");
   string path=PickSave("Bilan CSV (*.csv)|*.csv","SOLNERA-bilan-silvers.csv"); if(path==null) return;
   StringBuilder sb=new StringBuilder("Type;Date_UTC;Variation;Solde;Categorie;Note\r\n");
   // Entries are written in stored order, unfiltered and oldest first, unlike the reversed and
   // filtered grid.
   foreach(SilverEntry e in s.Entries) sb.AppendLine(Csv(e.Kind)+";"+Csv(e.At)+";"+e.Delta.ToString(CultureInfo.InvariantCulture)+";"+e.Balance.ToString(CultureInfo.InvariantCulture)+";"+Csv(e.Category)+";"+Csv(e.Note));
   sb.AppendLine("\r\nSolde_initial;Solde_actuel;Entrees;Sorties;Net;Ecarts_reprise;Secondes;Variations_totales");
   // Changes is cast to decimal so the totals row can be formatted in one pass.
   sb.AppendLine(string.Join(";",new[]{s.Initial,s.Current,s.Incoming,s.Outgoing,s.Incoming-s.Outgoing,s.Gap,s.Seconds,(decimal)s.Changes}.Select(x=>x.ToString(CultureInfo.InvariantCulture))));
   sb.AppendLine("\r\nRamassages_detail_separe;Date_UTC;Brut_annonce;Taxe_guilde;Taxe_zone;Composante_premium");
   // Premium is written through bool's own text, not the Oui/Non shown in the grid.
   foreach(SilverPickup p in s.Pickups) sb.AppendLine("Ramassage;"+Csv(p.At)+";"+p.Gross.ToString(CultureInfo.InvariantCulture)+";"+p.GuildTax.ToString(CultureInfo.InvariantCulture)+";"+p.ClusterTax.ToString(CultureInfo.InvariantCulture)+";"+p.Premium);
   Model.AtomicWrite(path,"\uFEFF"+sb);
  }
  internal void RenderSilverExample()
  {
   // Builds a demo report from fixed figures: a ten-minute run starting from 100,000,000, with two
   // balance readings and one pickup.
   silverReportId=Guid.NewGuid().ToString(); silverRegion="Europe"; silverStarted=DateTime.UtcNow.AddMinutes(-10).ToString("o");
   var debug=new SilverMeter(); debug.Baseline(100_000_000); debug.Balance(115_000_000);debug.Balance(113_000_000);
   // The snapshot is given 600 seconds, so the yield line is shown because it is past the
   // 60-second threshold.
   debug.Pickup("demo",15_000_000,0,0,false);silverSnapshot=new LiveCombatSnapshot{player="Joueur fictif",type="snapshot",silver=debug.Snapshot(600)};
   // SaveSilver stores the demo under the new Guid before the live tab is shown and drawn.
   SaveSilver(); silverTabs.SelectedIndex=0;RenderSilver();
  }
 }
}
