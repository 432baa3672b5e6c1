/*
 * Builds the main form's admin and history views. It compares two months of play-session history,
 * shows a modal inspector for one live combat snapshot, and loads account, subscription and health
 * pages from the hub's native-admin endpoint. Each hub call runs RequireNativeAdmin first. It then
 * checks the response with HubRules.Proof against the current session's actor before showing
 * anything. On failure the exception message goes into a status label and the matching grid is
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalviVan {
 public partial class FormApp : Form {
  /// <summary>
  /// Returns quietly until both month selectors have a value.
  /// </summary>
  async Task RefreshProductivityCompareAsync() {
   string a=compareMonthA.SelectedItem as string,b=compareMonthB.SelectedItem as string;if(a==null||b==null) return;
   // The JSON round-trip builds a new list of new session objects, so the background queries don't
   // read the collection the UI holds.
   try{var active=Model.Json().Deserialize<List<PlaySession>>(Model.Json().Serialize(universe.Sessions));
   // Both month queries run in one worker task. The IsDisposed check stops the method before it
   // touches controls if the form closed while waiting.
   var rows=await Task.Run(()=>new[]{SessionHistory.Query(DataRoot,active,a,null).ToList(),SessionHistory.Query(DataRoot,active,b,null).ToList()});if(IsDisposed) return;
   // The net flow is SilverIn minus SilverOut: 5,000 in and 1,200 out shows 3,800. The "partiel"
   // marker is added when the totals are flagged partial.
   var x=SessionHistory.Sum(rows[0]);var y=SessionHistory.Sum(rows[1]);Func<string,List<PlaySession>,PlayValues,string> line=(m,r,t)=>m+" · "+r.Count+" sessions · Fame "+t.Fame.ToString("N0")+" · récoltes "+t.Harvest.ToString("N0")+" · crafts "+t.Crafts.ToString("N0")+" · flux net observé "+(t.SilverIn-t.SilverOut).ToString("N0")+(t.Partial?" · partiel":"");
   // The Fame gap is month A minus month B, so it is negative when the second month earned more.
   // Errors are posted to the UI without being awaited.
   await DispatchProductivityUi(()=>{historyComparison.Text=line(a,rows[0],x)+"\n"+line(b,rows[1],y)+"\nÉcart Fame : "+(x.Fame-y.Fame).ToString("N0")+" · Les prix et bénéfices ne sont pas déduits de ces compteurs.";});}catch(Exception ex){PostProductivityUi(()=>historyComparison.Text=ex.Message);}
  }
  /// <summary>
  /// Opens a modal dialog. With saved set, every row is labelled as a saved measurement whatever
  /// its membership.
  /// </summary>
  void ShowLiveCombatInspector(LiveCombatSnapshot s,bool saved=false) {
   using(var dialog=new Form{Text=("Combat direct"),Width=1040,Height=600,BackColor=Theme.Panel,Font=Theme.Font(10),StartPosition=FormStartPosition.CenterParent}) {
    // Five fixed pixel rows hold, in order, the header, damage grid, roster, note and buttons.
    var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(16),BackColor=Theme.Panel};foreach(int h in new[]{74,54,84,54,44})root.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
    var head=new Label{Dock=DockStyle.Fill,Text=(("Joueurs du combat courant"))+"\n"+(("En combat = combat courant. Mes dégâts infligés = moi → autres joueurs ; mes soins = soins reçus par moi. Ce panneau ne remplace pas le tableau Session finalisée."))+"\n"+("Ni champ local, ni copie partagée. Seul l’envai manuel des agrégats modifie l’équipe commune.")+""};
    var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false};
    // Roles are checked in this order: the local player, then the active party, then manual
    // additions, and anything else is a former member. All name checks ignore case.
    grid.DataSource=s.rows.Select(r=>new{Joueur=r.Name,Role=saved?"Mesure sauvegardée":r.Name.Equals(s.player,StringComparison.OrdinalIgnoreCase)?"Moi":s.active_party.Contains(r.Name,StringComparer.OrdinalIgnoreCase)?"Dans le groupe":s.manual_players.Contains(r.Name,StringComparer.OrdinalIgnoreCase)?"Ajout manuel":"Ancien membre",Mesure=r.Damage,Soigné=r.Healing,Reçu=r.Taken,DPS=Math.Round(r.Dps,1),HPS=Math.Round(r.Hps,1)}).ToList();
    // The roster merges party, manual and own names, drops blanks and removes duplicates
    // regardless of case. "Connu" comes from self_known for the player and from visible_players
    // for everyone else.
    var roles=s.active_party.Concat(s.manual_players).Concat(new[]{s.player}).Where(n=>!string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Select(n=>new{Joueur=n,Role=n.Equals(s.player,StringComparison.OrdinalIgnoreCase)?"Moi":s.active_party.Contains(n,StringComparer.OrdinalIgnoreCase)?"Groupe":"Ajout manuel",Connu=n.Equals(s.player,StringComparison.OrdinalIgnoreCase)?s.self_known?"Oui":"En attente":s.visible_players.Contains(n,StringComparer.OrdinalIgnoreCase)?"Oui":"Hors portée ou non encore reçu"}).ToList();var roster=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false};roster.DataSource=roles;
    // The note embeds the death count. Its revision wording changes depending on whether the
    // snapshot carries a revision number.
    var note=new Label{Dock=DockStyle.Fill,ForeColor=Theme.Muted,Text=ExportText.Line("Deaths are separate life/combat events ({0}). This panel never mixes damage, healing, and deaths via automatic capture; complete (C) states them. Copied text contains no Tibia path, identifier, local log, or screenshot.",s.deaths.Count)+(("État sauvegardé et public. Rangée partagée v"+(s.revision.HasValue?"sans écrasement silencieux ("+s.revision+")":" en ajout complémentaire uniquement")+" ; un seul envoi manuel est autorisé."))};
    // The buttons are placed by hand inside a plain panel, with Close at the left and Copy beside
    // it.
    var copy=new ManagerButton(ManagerButtonRole.Secondary,("Copier sans log, chemin ou image"));var actions=new Panel{Dock=DockStyle.Fill};actions.Controls.Add(copy);var close=new ManagerButton(ManagerButtonRole.Primary,("Fermer"));close.Click+=(a,e)=>dialog.Close();close.SetBounds(0,8,120,36);copy.SetBounds(126,8,180,36);actions.Controls.Add(close);
    // ShowDialog blocks until the dialog closes, and the using block then disposes it.
    root.Controls.Add(head,0,0);root.Controls.Add(grid,0,1);root.Controls.Add(roster,0,2);root.Controls.Add(note,0,3);root.Controls.Add(actions,0,4);dialog.Controls.Add(root);ManagerStyle.Apply(dialog);dialog.ShowDialog(this);
   }
  }
   /// <summary>
   /// The busy flag drops overlapping refreshes and is reset in finally. The actor is captured
   /// before the await, so the proof is checked against the caller at request time. More than 50
   /// rows is rejected. The page shown is 1-based: nativeAdminPage 0 displays "page 1".
   /// </summary>
   async Task RefreshNativeAdmin(){if(nativeAdminBusy)return; nativeAdminBusy=true;try{RequireNativeAdmin();var actor=playerSession.actor;NativeAdmin r=await HubGet<NativeAdmin>("/api/manager/native-admin?kind=accounts&page="+nativeAdminPage+"&search="+Uri.EscapeDataString(adminSearch.Text.Trim()));HubRules.Proof(r.actor,r.checked_at,actor);if(r.rows==null||r.rows.Length>50||playerSession==null||!playerSession.@operator)throw new Exception("Comptes non vérifiables.");nativeAdminAccounts=r;adminAccountsGrid.DataSource=r.rows.Select(x=>new{ID=x.id,Compte=x.name,DiscordPublic=x.discord_id,Forfait=x.plan,État=x.blocked?"Suspendu":"Actif",MotifMasqué=x.reason,Version=x.revision}).ToList();nativeAdminState.Text=r.rows.Length+" compte(s) · page "+(nativeAdminPage+1)+" · actualisé à "+DateTime.Now.ToString("HH:mm:ss");}catch(Exception ex){nativeAdminAccounts=null;adminAccountsGrid.DataSource=null;nativeAdminState.Text=ex.Message;}finally{nativeAdminBusy=false;}}
   /// <summary>
   /// This refresh has no busy guard. The due date shows only for a positive Unix timestamp; null
   /// or 0 gives "Non renseignée".
   /// </summary>
   async Task RefreshSubscriptions(){try{RequireNativeAdmin();var r=await HubGet<NativeSubscriptions>("/api/manager/native-admin?kind=subscriptions&page="+subscriptionPage);HubRules.Proof(r.actor,r.checked_at,playerSession.actor);if(r.rows==null||r.rows.Length>50)throw new Exception("Abonnements non vérifiables.");nativeAdminSubscriptions=r;adminSubscriptionsGrid.DataSource=r.rows.Select(x=>new{Propriétaire=x.owner_type,Référence=x.owner_id,Forfait=x.plan,État=x.status,Échéance=x.current_period_end.HasValue&&x.current_period_end.Value>0?DateTimeOffset.FromUnixTimeSeconds(x.current_period_end.Value).LocalDateTime.ToString("g"):"Non renseignée"}).ToList();}catch(Exception ex){nativeAdminSubscriptions=null;adminSubscriptionsGrid.DataSource=null;nativeAdminState.Text=ex.Message;}}
   /// <summary>
   /// The health button reports the web, bot and backup flags as confirmed or not, along with the
   /// check time.
   /// </summary>
   Panel ManageHealth(){var p=new Panel{Dock=DockStyle.Fill};p.Controls.Add(new Label{Left=22,Top=14,Width=980,Height=98,ForeColor=Theme.Text,Font=Theme.Font(10),Text=("L’état d’exploitation utilise ce même admin-service, les jetons de hub-service et le certificat signé côté serveur. Aucun mot de passe, clé, motif brut ou base n’est utilisé dans Manager.")});var b=new ManagerButton(ManagerButtonRole.Primary,("Actualiser l’état signé"));b.Left=22;b.Top=128;b.Width=220;b.Click+=async(a,e)=>{try{RequireNativeAdmin();var r=await HubGet<NativeAdmin>("/api/manager/native-admin?kind=health&page=0");HubRules.Proof(r.actor,r.checked_at,playerSession.actor);nativeAdminState.Text="Site : "+(r.web?"joignable":"non confirmé")+" · Bot Discord : "+(r.connected?"connecté":"indisponible")+" · sauvegardes : "+(r.backups?"service disponible":"non confirmé")+"\nContrôle à "+DateTime.Now.ToString("HH:mm:ss")+". Les données d’abonnement proviennent du registre serveur.";}catch(Exception ex){nativeAdminState.Text=ex.Message;}};p.Controls.Add(b);return p;}
  }
}
