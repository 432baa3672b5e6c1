/*
 * Backs the session logbook window: outings, silver movements, manual combat records and prepared
 * routes, plus the shared price-valuation dialog and CSV/JSON/text exports. Every edit works on
 * the in-memory data behind `D`, persists it with `Save`, then calls `RefreshAll`, which rebuilds
 * every grid and summary from that data. Button handlers go through `Run`, which first flushes
 * unsaved plan and guild notes and then snapshots the data, so a failing action is rolled back in
 * memory and reported instead of crashing. The `selected` session Id is the shared state that
 * filters ledger rows, combats, gathering entries and exports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QuabeVio;

namespace ZalviVan {
public partial class FormApp:Form{
void EditValuationSettings(){
// Refuses to open while the old preferences file is flagged unreadable, so saving here cannot
// overwrite it.
if(valuationSettingsBlocked)throw new Exception("L’ancien fichier de préférences de prix a été préservé car il est illisible. La moyenne des villes reste utilisable ; restaure les préférences avant de les modifier.");
using(var dialog=new Form{Text="Prix communs — Récolte, Fabrication et Coffres",Width=690,Height=350,StartPosition=FormStartPosition.CenterParent,BackColor=Theme.Panel,ForeColor=Theme.Text,MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog}){
var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(14)};int[] rows={58,44,44,78,46};foreach(int h in rows)layout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
dialog.Controls.Add(layout);
var text=Theme.Label("Une même méthode pour les trois onglets. Les prix viennent d’Albion Online Data Project et restent séparés par serveur, objet, enchantement et qualité.",10,Theme.Text);text.Dock=DockStyle.Fill;layout.Controls.Add(text,0,0);
var method=new ManagerComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
method.Items.AddRange(new object[]{"Moyenne des six villes royales","Ville ou marché précis"});
// Any stored method other than "average" maps to the city entry, index 1.
method.SelectedIndex=valuationSettings.Method=="average"?0:1;layout.Controls.Add(method,0,1);
var city=new ManagerTextBox{Dock=DockStyle.Fill,Text=valuationSettings.City,MaxLength=100,Enabled=method.SelectedIndex==1};layout.Controls.Add(city,0,2);
// The city box is only editable for the city method; its text is kept but ignored when the average
// is chosen.
method.SelectedIndexChanged+=delegate{city.Enabled=method.SelectedIndex==1;};
text=Theme.Label("Moyenne arithmétique du prix de vente minimum de chaque ville disposant d’un relevé de moins d’une heure. Villes manquantes exclues et nombre indiqué. Hors taxes et transport ; aucune vente ou disponibilité garantie. Qualité des crafts à confirmer dans leur onglet.",9,Theme.Muted);text.Dock=DockStyle.Fill;layout.Controls.Add(text,0,3);
var save=new ManagerButton{Text="Utiliser pour les trois onglets",Dock=DockStyle.Fill,Primary=true};layout.Controls.Add(save,0,4);
// Wrapped in `Run`, so a validation error shows a message and leaves the dialog open for
// correction.
save.Click+=delegate{Run(delegate{
string newMethod=method.SelectedIndex==0?"average":"city";
string newCity=(city.Text??"").Trim();
// The city must match an entry of `CommonValuation.Cities`, ignoring case; blank or unknown names
// are rejected.
if(newMethod=="city"&&(string.IsNullOrWhiteSpace(newCity)||!CommonValuation.Cities.Contains(newCity,StringComparer.OrdinalIgnoreCase)))throw new Exception("Choisis une ville royale dans la liste");
// With the average method the previous city is carried over, so switching back later restores it.
var preference=new ValuationSettings{Method=newMethod,City=newMethod=="city"?newCity:valuationSettings.City,SavedUtc=DateTime.UtcNow.ToString("o")};
// The file is written before the field is replaced, so a failed write leaves the current settings
// in force.
ValuationSettings.Validate(preference);Model.AtomicWrite(ValuationPath,Model.Json().Serialize(preference));
valuationSettings=preference;
RefreshValuationSettings();
RefreshGuildAccounts();
// A cancellation from resetting the hub context is swallowed so the dialog still closes after a
// successful save.
try{ResetHubContext();}catch(OperationCanceledException){}
dialog.DialogResult=DialogResult.OK;dialog.Close();
});};
ManagerStyle.Apply(dialog);dialog.ShowDialog(this);}
}
Data D=>store.Data;
static DataGridView Grid(){return new ManagerGrid{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,BackgroundColor=PanelColor,BorderStyle=BorderStyle.None,AutoGenerateColumns=true};}
static FlowLayoutPanel Flow(){return new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new Padding(0,5,0,0),WrapContents=false,AutoScroll=true};}
static TabPage Page(TabControl t,string name){var p=new TabPage(name){BackColor=Theme.Panel,ForeColor=Foreground,Padding=new Padding(10)};t.TabPages.Add(p);return p;}
/// <summary>
/// Button colour is chosen from the label's prefix: "Supprimer"/"Retirer" mark danger, creation or
/// save verbs mark primary. Width is the bold text width plus 32 pixels of padding.
/// </summary>
void Add(Control p,string name,Action action){var b=new ManagerButton{Text=name,Width=TextRenderer.MeasureText(name,Theme.Font(10,FontStyle.Bold)).Width+32,Height=38,Danger=name.StartsWith("Supprimer")||name.StartsWith("Retirer"),Primary=name.StartsWith("Démarrer")||name.StartsWith("Activer")||name.StartsWith("Ajouter")||name.StartsWith("Nouve")||name.StartsWith("Enregistrer")};b.Click+=delegate{Run(action);};p.Controls.Add(b);}
/// <summary>
/// Pending plan and guild edits are saved before the snapshot, so a rollback never undoes them. If
/// the action throws after changing the data, `store.Data` is replaced by the deserialized snapshot
/// in memory only and the whole UI is rebuilt.
/// </summary>
void Run(Action action){string before=null;try{if(PlanDirty())SavePlan();if(GuildDirty())SaveGuildNotes();before=Model.Json().Serialize(D);action();}catch(Exception ex){if(before!=null&&Model.Json().Serialize(D)!=before){store.Data=Model.Json().Deserialize<Data>(before);RefreshAll();}MessageBox.Show(this,ex.Message,"ZalviVan",MessageBoxButtons.OK,MessageBoxIcon.Warning);status.Text="Action non terminée : "+ex.Message;}}
static void PaintControls(Control p){ManagerStyle.Apply(p);}
static void AddGrid(Control p,DataGridView g,Control actions){var tl=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1};tl.RowStyles.Add(new RowStyle(SizeType.Absolute,50));tl.RowStyles.Add(new RowStyle(SizeType.Percent,100));tl.Controls.Add(actions,0,0);tl.Controls.Add(g,0,1);p.Controls.Add(tl);}
/// <summary>
/// Returns null when no session is selected or the Id no longer exists.
/// </summary>
Outing Current(){return D.Sessions.FirstOrDefault(x=>x.Id==selected);}
Outing Require(){var s=Current();if(s==null)throw new Exception("Crée une sortie pour cette saisie : ouvre Accueil, puis Résumé d’une sortie et Nouvelle sortie.");return s;}
/// <summary>
/// Null build or notes count as empty text, so a fresh session with empty boxes is not dirty.
/// </summary>
bool PlanDirty(){var s=Current();return s!=null&&((s.Build??"")!=build.Text||(s.Notes??"")!=notes.Text);}
void Save(){store.Save();status.Text="Enregistré à "+DateTime.Now.ToString("HH:mm:ss")+" • Données locales";}
/// <summary>
/// `refreshing` stays true while the data sources are rebound, letting handlers tell refreshes from
/// user edits.
/// </summary>
void RefreshAll(){refreshing=true;
session.DataSource=D.Sessions.Select(x=>new{x.Id,Title=x.Name+" — "+x.Character+(string.IsNullOrEmpty(x.Ended)?" • ouverte":" • clôturée")}).ToList();session.DisplayMember="Title";session.ValueMember="Id";
// With nothing selected, the most recently added session becomes current.
if(selected==null&&D.Sessions.Count>0)selected=D.Sessions.Last().Id;if(selected!=null)session.SelectedValue=selected;
var s=Current();var rows=D.Ledger.Where(x=>x.Session==selected).ToList();decimal net=Model.Net(rows);string rate="—";
// An open session is measured up to now. The hourly rate is shown only after one minute: for
// example a net of 120000 over 30 minutes gives 120000 / 0.5 = 240,000 silver/h. Income and
// expense totals are split by `Model.Income` on the kind.
if(s!=null){var d=(string.IsNullOrEmpty(s.Ended)?DateTime.UtcNow:DateTime.Parse(s.Ended,null,System.Globalization.DateTimeStyles.RoundtripKind))-DateTime.Parse(s.Started,null,System.Globalization.DateTimeStyles.RoundtripKind);if(d.TotalMinutes>=1)rate=(net/(decimal)d.TotalHours).ToString("N0")+" silver/h";}totals.Text=s==null?"Bienvenue dans ton carnet SOLNERA. Crée une session pour suivre ta prochaine sortie.\nPrépare aussi tes itinéraires manuels et conserve une sauvegarde régulière.":"Flux net saisi : "+net.ToString("N0")+" silver    |    Recettes : "+rows.Where(x=>Model.Income(x.Kind)).Sum(x=>x.Amount).ToString("N0")+"    |    Dépenses : "+rows.Where(x=>!Model.Income(x.Kind)).Sum(x=>x.Amount).ToString("N0")+"\nRendement de la session : "+rate+"    •    Loot estimé séparément : "+D.Combats.Where(x=>x.Session==selected).Sum(x=>x.Loot).ToString("N0")+" silver";
// The Id column is bound but hidden; `DeleteMovement` reads it to find the row.
money.DataSource=rows.Select(x=>new{Identifiant=x.Id,Date=DateTime.Parse(x.At,null,System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("g"),Type=x.Kind,Montant=x.Amount,Description=x.Note}).ToList();if(money.Columns.Contains("Identifiant"))money.Columns["Identifiant"].Visible=false;
// Dividing by `Seconds` relies on combats being added with at least one second, as `AddCombat`
// enforces.
combat.DataSource=D.Combats.Where(x=>x.Session==selected).Select(x=>new{Joueur=x.Player,Degats=x.Damage,Soins=x.Healing,SubisEstimes=x.Taken,Duree=x.Seconds,DPS=Math.Round((decimal)x.Damage/x.Seconds,1),HPS=Math.Round((decimal)x.Healing/x.Seconds,1),LootEstime=x.Loot}).ToList();
routes.DataSource=D.Routes.Select(x=>new{x.Name,x.Resource,x.Stops,x.Notes}).ToList();
build.Text=s==null?"":(s.Build??"");notes.Text=s==null?"":(s.Notes??"");RefreshGuildAccounts();
RefreshDashboard();
RefreshStatistics();
RefreshCraft();
RefreshGuild();RefreshChests();RefreshCombatDefault();RefreshSilverDefault();RefreshMailFilters();RefreshSilverBook();mailLastRevision=-1;refreshing=false;}
/// <summary>
/// All three fields are required; the new session becomes `selected` so the refresh shows it.
/// </summary>
void NewSession(){if(PlanDirty())SavePlan();using(var d=new Editor("Nouvelle sortie",new[]{"Nom de la sortie","Personnage Albion","Serveur"},new[]{"","","Europe"},null,false)){if(d.ShowDialog(this)!=DialogResult.OK)return;var v=d.Values();if(v.Any(string.IsNullOrWhiteSpace))throw new Exception("Renseigne le nom, le personnage et le serveur.");var s=new Outing{Id=Guid.NewGuid().ToString(),Name=v[0],Character=v[1],Server=v[2],Started=DateTime.UtcNow.ToString("o")};D.Sessions.Add(s);selected=s.Id;Save();RefreshAll();}}
/// <summary>
/// `SavePlan` also persists the new end time, since it saves the whole store.
/// </summary>
void CloseSession(){var s=Require();if(!string.IsNullOrEmpty(s.Ended))throw new Exception("Cette session est déjà clôturée.");if(MessageBox.Show("Clôturer cette session et figer sa durée ? Les corrections restent possibles.","Session",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;s.Ended=DateTime.UtcNow.ToString("o");SavePlan();RefreshAll();}
/// <summary>
/// `Number` accepts zero, so the stricter positive check is repeated here.
/// </summary>
void AddMovement(){var s=Require();using(var d=new Editor("Opération en silver",new[]{"Type","Montant positif (silver)","Description"},new[]{"Vente","",""},Model.Kinds,false)){if(d.ShowDialog(this)!=DialogResult.OK)return;var v=d.Values();decimal amt=Number(v[1]);if(amt<=0)throw new Exception("Le montant doit être supérieur à zéro.");D.Ledger.Add(new Movement{Id=Guid.NewGuid().ToString(),Session=s.Id,At=DateTime.UtcNow.ToString("o"),Kind=v[0],Amount=amt,Note=v[2]});Save();RefreshAll();}}
/// <summary>
/// Tries the current culture, then invariant; only a decimal point is allowed, so signs and
/// thousands separators fail. Under a comma-decimal culture "1,5" and "1.5" both give 1.5. Values
/// above 1,000,000,000,000 are refused.
/// </summary>
static decimal Number(string value){decimal n;if(!decimal.TryParse(value,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.CurrentCulture,out n)&&!decimal.TryParse(value,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out n))throw new Exception("Nombre invalide : utilise un montant positif sans séparateur de milliers.");if(n<0||n>1000000000000m)throw new Exception("Valeur hors limites.");return n;}
/// <summary>
/// "12.0" yields 12, while "12.5" is rejected.
/// </summary>
static long Whole(string value){decimal n=Number(value);if(n!=decimal.Truncate(n))throw new Exception("Un nombre entier est attendu.");return (long)n;}
bool ConfirmDelete(){return MessageBox.Show("Supprimer la ligne sélectionnée ?","Suppression",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;}
/// <summary>
/// Removes every ledger entry sharing the hidden Id of the current row.
/// </summary>
void DeleteMovement(){if(money.CurrentRow==null)return;string id=Convert.ToString(money.CurrentRow.Cells["Identifiant"].Value);if(ConfirmDelete()){D.Ledger.RemoveAll(x=>x.Id==id);Save();RefreshAll();}}
/// <summary>
/// The player defaults to the session's character; the duration is capped at 31,536,000 seconds
/// before the cast to int.
/// </summary>
void AddCombat(){var s=Require();using(var d=new Editor("Relevé manuel — ajouter des valeurs non encore comptées",new[]{"Joueur","Dégâts","Soins","Dégâts subis","Durée en secondes","Valeur du loot estimée"},new[]{s.Character,"0","0","0","60","0"},null,false)){if(d.ShowDialog(this)!=DialogResult.OK)return;var v=d.Values();if(string.IsNullOrWhiteSpace(v[0]))throw new Exception("Renseigne le joueur.");long seconds=Whole(v[4]);if(seconds<1||seconds>31536000)throw new Exception("Durée attendue : 1 à 31 536 000 secondes.");D.Combats.Add(new Combat{Session=s.Id,Player=v[0],Damage=Whole(v[1]),Healing=Whole(v[2]),Taken=Whole(v[3]),Seconds=(int)seconds,Loot=Number(v[5])});Save();RefreshAll();}}
/// <summary>
/// The grid row index is mapped onto the same session filter used to bind the grid, so both lists
/// must keep the same order.
/// </summary>
void DeleteCombat(){if(combat.CurrentRow==null)return;var rows=D.Combats.Where(x=>x.Session==selected).ToList();int index=combat.CurrentRow.Index;if(ConfirmDelete()){D.Combats.Remove(rows[index]);Save();RefreshAll();}}
void SavePlan(){var s=Require();s.Build=build.Text;s.Notes=notes.Text;Save();}
void AddRoute(){RouteDialog(null);}
/// <summary>
/// Like deletion, this assumes grid rows follow `D.Routes` order one to one.
/// </summary>
void EditRoute(){if(routes.CurrentRow!=null)RouteDialog(D.Routes[routes.CurrentRow.Index]);}
/// <summary>
/// A null route means creation: a new one is appended before its fields are filled, so both paths
/// share the assignments.
/// </summary>
void RouteDialog(Route r){using(var d=new Editor("Itinéraire préparé manuellement — aucune localisation",new[]{"Nom","Ressource / objectif","Étapes dans l'ordre (une par ligne)","Notes"},r==null?new[]{"","","",""}:new[]{r.Name,r.Resource,r.Stops,r.Notes},null,true)){if(d.ShowDialog(this)!=DialogResult.OK)return;var v=d.Values();if(string.IsNullOrWhiteSpace(v[0])||string.IsNullOrWhiteSpace(v[2]))throw new Exception("Renseigne le nom et les étapes.");if(r==null){r=new Route();D.Routes.Add(r);}r.Name=v[0];r.Resource=v[1];r.Stops=v[2];r.Notes=v[3];Save();RefreshAll();}}
void DeleteRoute(){if(routes.CurrentRow!=null&&ConfirmDelete()){D.Routes.RemoveAt(routes.CurrentRow.Index);Save();RefreshAll();}}
/// <summary>
/// Returns null when the user cancels; callers stop on null.
/// </summary>
string PickSave(string filter,string name){using(var d=new SaveFileDialog{Filter=filter,FileName=name,OverwritePrompt=true})return d.ShowDialog(this)==DialogResult.OK?d.FileName:null;}
/// <summary>
/// Values starting with a formula-like character get a leading apostrophe, then quotes are doubled
/// and the value is quoted: `=A1` becomes `"'=A1"`, and null becomes `""`.
/// </summary>
static string Csv(string value){if(!string.IsNullOrEmpty(value)&&"=+-@\t\r\n".Contains(value[0]))value="'"+value;return "\""+(value??"").Replace("\"","\"\"")+"\"";}
/// <summary>
/// Semicolon-separated with a byte-order mark and CRLF line endings; amounts use invariant
/// formatting while text fields go through `Csv`. `Require` only enforces that a session exists.
/// </summary>
void ExportCsv(){Require();string path=PickSave("Tableur CSV (*.csv)|*.csv","SOLNERA-operations.csv");if(path==null)return;var lines=new List<string>{"Date;Type;Montant;Description"};lines.AddRange(D.Ledger.Where(x=>x.Session==selected).Select(x=>Csv(x.At)+";"+Csv(x.Kind)+";"+x.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)+";"+Csv(x.Note)));Model.AtomicWrite(path,"\ufeff"+string.Join("\r\n",lines));status.Text="Opérations exportées : "+path;}
/// <summary>
/// Writes a JSON report and a text summary sharing one base name, the text file using a .txt
/// extension. Gathered value is the sum of quantity times unit value, kept separate from net flow
/// and loot.
/// </summary>
void ExportReport(){var s=Require();if(PlanDirty())SavePlan();string path=PickSave("Rapport JSON (*.json)|*.json","SOLNERA-rapport-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".json");if(path==null)return;var movements=D.Ledger.Where(x=>x.Session==selected).ToList();var fights=D.Combats.Where(x=>x.Session==selected).ToList();var payload=new{Schema="solnera.manual.session.v1",Id=Guid.NewGuid().ToString(),Created=DateTime.UtcNow.ToString("o"),Source="ZalviVan — saisie manuelle",Session=s,Transactions=movements,Net=Model.Net(movements),FightSummaries=fights,EstimatedLoot=fights.Sum(x=>x.Loot),PlayerSummaries=Analytics.Players(fights),Gathering=D.Gathering.Where(x=>x.Session==selected).ToList(),GatheredValue=D.Gathering.Where(x=>x.Session==selected).Sum(x=>x.Quantity*x.UnitValue)};Model.AtomicWrite(path,Model.Json().Serialize(payload));var text=new StringBuilder();text.AppendLine("ZalviVan — rapport manuel");text.AppendLine(s.Name+" | "+s.Character+" | "+s.Server);text.AppendLine("Début UTC : "+s.Started+" | Fin : "+(s.Ended??"en cours"));text.AppendLine("Flux net saisi : "+Model.Net(movements).ToString("N0")+" silver (hors loot estimé)");text.AppendLine("Loot estimé : "+fights.Sum(x=>x.Loot).ToString("N0")+" silver");foreach(var p in fights.GroupBy(x=>x.Player))text.AppendLine(p.Key+" : dégâts "+p.Sum(x=>x.Damage).ToString("N0")+", soins "+p.Sum(x=>x.Healing).ToString("N0"));text.AppendLine("Récolte estimée : "+D.Gathering.Where(x=>x.Session==selected).Sum(x=>x.Quantity*x.UnitValue).ToString("N0")+" silver (hors recettes et loot de combat)");text.AppendLine("\nComposition :\n"+s.Build+"\nNotes :\n"+s.Notes);Model.AtomicWrite(Path.ChangeExtension(path,"txt"),text.ToString());status.Text="Rapports JSON et texte créés. Joins le fichier texte dans Discord pour le partager.";MessageBox.Show("Rapports enregistrés :\n"+path+"\n"+Path.ChangeExtension(path,"txt")+"\n\nTu peux joindre le fichier texte à ton salon Discord.","Export terminé");}
}}
