/*
 * Builds and runs the outing-calls workspace page and the review dialog for a native register
 * page. ConnectOutingCalls moves the page's existing controls into a third tab and adds active and
 * history tabs that share one layout root. ApplyNativeCallFeed and RenderNativeCalls turn fetched
 * calls into expandable cards, and LayoutNativeCallCards stacks them. Card images load
 * asynchronously and are dropped if nativeGeneration changes first. RefreshPlayerConnection and
 * SetPlayerStatus keep the Discord session and the per-account state in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Media;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Linq;
using System.Dynamic;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Data;
namespace ZalviVan {
    public partial class FormApp : System.Windows.Forms.Form {
    /// <summary>
    /// Pauses the native clipboard reader while a dialog lists the pending page for the selected
    /// chest. Only "Ajouter au coffre sélectionné" passes the page on to ReviewChestPage; the other
    /// two buttons just close the dialog.
    /// </summary>
    void ReviewNativePage() {
      GuildChest c = RequireChest(); RequireRegisterOperation(c.DiscordGuildId); if (nativePage == null || nativePageTarget != c.Id) throw new Exception("Aucune copie de registre en attente pour ce coffre.");
      // The page is copied into a local list before the reader is stopped. The enabled flag and
      // the stop epoch are captured so the method can decide afterwards whether to resume.
      List<ChestEntry> page = nativePage.ToList(); bool wasEnabled = nativeEnabled; int stopEpoch = recordingStopEpoch; StopNativeReader(false);
      using (Form dialog = new Form { Text="Registre natif — vérifier le coffre : "+c.Name, Width=1080, Height=650, StartPosition=FormStartPosition.CenterParent,BackColor=Theme.Bg,ForeColor=Theme.Text }) {
        var root = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Padding=new Padding(14) }; root.RowStyles.Add(new RowStyle(SizeType.Absolute,70)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,52)); dialog.Controls.Add(root);
        Label h=Theme.Label(c.Guild+" / "+c.Name+" / "+c.Server+"\n"+page.Count+" mouvements exportés par Albion. Copie en pause pendant cette vérification. Vérifie que cette page appartient bien au coffre sélectionné.",10,Theme.Muted); h.Dock=DockStyle.Fill; root.Controls.Add(h,0,0);
        var grid=Grid(); grid.ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable; grid.DataSource=page.Select(e=>new{e.At,e.Player,e.Item,e.Enchantment,e.Quality,e.Quantity}).ToList(); root.Controls.Add(grid,0,1);
        // TrackRegisterDialog gets the guild id, so the dialog is tied to that guild's register
        // access while it is open.
        var a=Flow(); Add(a,"Annuler",()=>dialog.Close()); Add(a,"Ignorer cette page",()=>dialog.Close()); Add(a,"Ajouter au coffre sélectionné",()=>{dialog.Close();ReviewChestPage(c,page);}); TrackRegisterDialog(dialog,c.DiscordGuildId); root.Controls.Add(a,0,2);
        PaintControls(dialog); dialog.Shown+=(_,__)=>{}; dialog.ShowDialog(this);
      }
      // Reading resumes only if every condition still holds. It was running before, the guild
      // register is still usable, and recordingStopEpoch is unchanged, so no other stop happened
      // during the dialog. The same chest must also still be selected. The current clipboard
      // sequence number is stored as the new baseline before re-enabling.
      if(wasEnabled && CanUseGuildRegister(c.DiscordGuildId) && stopEpoch==recordingStopEpoch && SelectedChest()!=null && SelectedChest().Id==c.Id){nativeTarget=c.Id;nativeSequence=GetClipboardSequenceNumber();nativeEnabled=true;UpdateNativeButton();}
    }
    void ConnectOutingCalls() {
      Panel page = workspace.Pages[7];
      // The existing controls are copied to an array before Clear, so they can be moved into the
      // "Mes sorties enregistrées" tab further down.
      Control[] original = page.Controls.Cast<Control>().ToArray();
      page.Controls.Clear();
      outingTabs = new ManagerTabs { Dock = DockStyle.Fill };
      page.Controls.Add(outingTabs);
      TabPage active = Page(outingTabs, "Calls actifs"); active.Padding = Padding.Empty;
      TableLayoutPanel root = new TableLayoutPanel { Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(8) };
      // There are four rows: account header, state text, scrolling cards, and the "more" button.
      // The last row starts at height 0, and RenderNativeCalls raises it to 44 only when another
      // page of calls exists.
      root.RowStyles.Add(new RowStyle(SizeType.Absolute,92)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,44)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,0)); active.Controls.Add(root); nativeCallsRoot=root;
      TableLayoutPanel actions = new TableLayoutPanel { Dock=DockStyle.Fill,ColumnCount=1,RowCount=2 }; actions.RowStyles.Add(new RowStyle(SizeType.Absolute,30)); actions.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.Controls.Add(actions,0,0);
      nativeCallsAccount=Theme.Label("Connecte ton compte Discord pour retrouver tes calls.",10,Theme.Gold); nativeCallsAccount.Dock=DockStyle.Fill; actions.Controls.Add(nativeCallsAccount,0,0);
      FlowLayoutPanel row = new FlowLayoutPanel { Dock=DockStyle.Fill,WrapContents=true };
      // With no session this opens the connection flow; otherwise RefreshPlayerConnection(true)
      // also ends up opening it. Two known error codes map to French messages, and any other
      // message is shown as is.
      nativeConnectButton = new ManagerButton { Text="Connecter Discord",Width=180 }; nativeConnectButton.Click += async (_,__)=>{ try { if (playerSession==null) await OpenPlayerConnection(); else await RefreshPlayerConnection(true); } catch(Exception ex){ string code=ex.Message=="discord_not_configured" ? "La connexion Discord n'est pas encore disponible sur cette version du bot." : ex.Message=="discord_state_expired" ? "La fenêtre Discord est expirée. Réessaie la connexion." : ex.Message; SetPlayerStatus("Connexion impossible: "+code); } }; row.Controls.Add(nativeConnectButton);
      nativeCallsRefresh = new ManagerButton { Text="Actualiser les calls",Width=190 }; nativeCallsRefresh.Click += async (_,__)=>await RefreshNativeCalls(false,true); row.Controls.Add(nativeCallsRefresh);
      ManagerButton reminders = new ManagerButton { Text="Mes rappels",Width=150 }; reminders.Click += (_,__)=>EditCallReminders(); row.Controls.Add(reminders);
      nativeCallsCollapse = new ManagerButton { Text="Tout replier",Width=145 }; nativeCallsCollapse.Click += (_,__)=>
        { callExpansion.Collapse(CurrentCallsView); LayoutNativeCallCards(); }; row.Controls.Add(nativeCallsCollapse);
      actions.Controls.Add(row,0,1);
      nativeCallsState=Theme.Label("Choisis un call et clique Voir les détails pour retrouver le message, la composition et les inscriptions. Les calls se mettent à jour toutes les 30 secondes.",10,Theme.Muted); nativeCallsState.Dock=DockStyle.Fill; root.Controls.Add(nativeCallsState,0,1);
      nativeCallsCards = new Panel { Dock=DockStyle.Fill,AutoScroll=true,BackColor=Theme.Bg }; root.Controls.Add(nativeCallsCards,0,2);
      nativeCallsMore=new ManagerButton{Text="Afficher les calls suivants",Dock=DockStyle.Fill,Visible=false};nativeCallsMore.Click+=async(_,__)=>await RefreshNativeCalls(true,true);root.Controls.Add(nativeCallsMore,0,3);
      TabPage history = Page(outingTabs, "Historique"); history.Padding = Padding.Empty;
      // Tab index 2 holds the page's original controls, and indexes 0 and 1 are the call views.
      TabPage sessions = Page(outingTabs, "Mes sorties enregistrées"); sessions.Padding = Padding.Empty; foreach(Control c in original) sessions.Controls.Add(c);
      // Tabs 0 and 1 share the single nativeCallsRoot, which is moved into whichever one is
      // selected. Switching clears the cards and resets nativeCallsAfter unless the error backoff
      // (nativeErrorUntil) is still running. nativeViewPending records whether a refresh was
      // already in flight.
      outingTabs.SelectedIndexChanged += (_,__)=> { UpdateSessionBar(); if(outingTabs.SelectedIndex<2) { outingTabs.SelectedTab.Controls.Add(nativeCallsRoot); ClearNativeCalls(); if(DateTime.UtcNow>=nativeErrorUntil)nativeCallsAfter=DateTime.MinValue; nativeCallsState.Text=CurrentCallsView=="active"?"Calls ouverts, à venir ou en cours.":"Calls terminés et annulés dans la période disponible du bot."; nativeViewPending=nativeCallsBusy; } ShowOutingCalls(); };
      nativeCallsTimer.Tick += async (_,__)=>await RefreshNativeCalls(false,false); nativeCallsCards.Resize+=(_,__)=>LayoutNativeCallCards();
    }
    /// <summary>
    /// Index 1 maps to "history"; indexes 0 and 2 both map to "active".
    /// </summary>
    string CurrentCallsView { get { return outingTabs.SelectedIndex == 1 ? "history" : "active"; } }
    /// <summary>
    /// Starts a refresh without awaiting it, only when the feature is on, workspace page 7 is
    /// shown, a call tab is selected and the player connection is enabled.
    /// </summary>
    void ShowOutingCalls() { if(outingCallsEnabled && workspace.Index==7 && outingTabs.SelectedIndex<2 && playerConnectionEnabled){ _=RefreshNativeCalls(false,true); } }
    void ClearNativeCalls() {
      // Incrementing nativeGeneration makes any pending LoadCallImage discard its image. Clearing
      // nativeNext and hiding the button removes paging until the next feed arrives.
      nativeGeneration++; nativeCallRows.Clear(); if(nativeCallsCards!=null&&!nativeCallsCards.IsDisposed){ foreach(Control c in nativeCallsCards.Controls.Cast<Control>().ToArray())c.Dispose(); nativeCallsCards.Controls.Clear(); } nativeNext=null; if(nativeCallsMore!=null) nativeCallsMore.Visible=false;
    }
    /// <summary>
    /// Filters the feed by the view's rule, skips calls already present (SameCall) and caps the
    /// list at 150 rows. For example, with 140 rows and 20 eligible new rows, only 10 are added.
    /// nativeNext then becomes null, so the "more" button disappears. Without append the list is
    /// rebuilt from this feed alone.
    /// </summary>
    void ApplyNativeCallFeed(PlayerCalls data, string actor, string view, bool append) {
      callExpansion.Scope(actor);if(!append)nativeCallRows.Clear();
      foreach(PlayerCall row in data.calls)
        if((view=="active"?PlayerConnectionRules.Active(row):PlayerConnectionRules.History(row))&&nativeCallRows.Count<150&&!nativeCallRows.Exists(SameCall(row)))nativeCallRows.Add(row); nativeNext=nativeCallRows.Count<150?data.next_offset:null;RenderNativeCalls();
    }
    void RenderNativeCalls() {
      // AutoScrollPosition.Y is negative when scrolled, so it is negated to get the offset, which
      // is restored at the end.
      int top=-nativeCallsCards.AutoScrollPosition.Y;callExpansion.Scope(playerSession==null?null:playerSession.actor);nativeCallsCards.SuspendLayout();
      // Existing cards are indexed by Key so they can be reused. ToDictionary throws on duplicate
      // keys, so card keys must be unique.
      var existing=nativeCallsCards.Controls.OfType<NativeCallCard>().ToDictionary(c=>c.Key);int index=0;
      foreach(PlayerCall row in nativeCallRows.Where(r=>CurrentCallsView=="active"?PlayerConnectionRules.Active(r):PlayerConnectionRules.History(r))){
        NativeCallCard card;string key=CallExpansionMemory.Key(CurrentCallsView,row);
        // A reused card is removed from the dictionary, so whatever is left afterwards no longer
        // matches any row. The border paints gold while the card is expanded.
        if(!existing.TryGetValue(key,out card)){card=new NativeCallCard{Key=key,BackColor=Theme.Panel,Margin=new Padding(0,0,0,10)};card.Paint+=(s,e)=>e.Graphics.DrawRectangle(new Pen(((NativeCallCard)s).Expanded?Theme.Gold:System.Drawing.Color.FromArgb(83,74,44)),0.5f,0.5f,((NativeCallCard)s).Width-1,((NativeCallCard)s).Height-1);nativeCallsCards.Controls.Add(card);}else existing.Remove(key);
        // SetChildIndex puts the controls in feed order, and LayoutNativeCallCards stacks them in
        // that order.
        card.Update(row);nativeCallsCards.Controls.SetChildIndex(card,index++);
      }
      // Cards whose call left the list are disposed rather than kept hidden.
      foreach(NativeCallCard remaining in existing.Values)remaining.Dispose();
      // The "more" row is 44 pixels tall when a next offset exists and 0 otherwise.
      nativeCallsMore.Visible=nativeNext.HasValue;((TableLayoutPanel)nativeCallsRoot).RowStyles[3].Height=nativeNext.HasValue?44:0;nativeCallsCards.ResumeLayout();LayoutNativeCallCards();nativeCallsCards.AutoScrollPosition=new Point(0,top);
    }
    /// <summary>
    /// nativeLayingOut stops re-entry, since changing AutoScroll and sizes can raise Resize, which
    /// calls back here. Only children whose Tag holds a PlayerCall are positioned, with 10-pixel
    /// gaps. AutoScrollMinSize is set to the total height before scrolling is re-enabled and the
    /// saved offset restored.
    /// </summary>
    void LayoutNativeCallCards() { if(nativeLayingOut||nativeCallsCards.IsDisposed)return;nativeLayingOut=true;try{int top=-nativeCallsCards.AutoScrollPosition.Y;nativeCallsCards.AutoScroll=false;int y=0;foreach(Control c in nativeCallsCards.Controls){ if(c.Tag is PlayerCall){ LayoutCallCard(c as Panel,(PlayerCall)c.Tag);c.Location=new Point(0,y);y+=c.Height+10;} }nativeCallsCards.AutoScrollMinSize=new Size(0,y);nativeCallsCards.AutoScroll=true;nativeCallsCards.AutoScrollPosition=new Point(0,top);}finally{nativeLayingOut=false;}}
    void LayoutCallCard(Panel panel, PlayerCall row) {
      NativeCallCard card=panel as NativeCallCard;if(card==null)return;
      if(card.PreviewView!=null&&!card.PreviewView.IsDisposed)card.PreviewView.Image=null;
      card.PreviewView=null;
      // Each layout rebuilds the card's children from scratch. The card is at least 330 wide, and
      // the content width leaves 14 pixels on each side. Collapsed cards release their preview
      // image.
      foreach(Control old in card.Controls.Cast<Control>().ToArray())old.Dispose(); card.Controls.Clear(); card.Width=Math.Max(330,nativeCallsCards.ClientSize.Width-25);int y=14,width=card.Width-28;card.Expanded=callExpansion.IsOpen(CurrentCallsView,row);if(!card.Expanded)card.ReleasePreview();
      // The title leaves room for the 156-pixel toggle plus a 12-pixel gap. For a 600-pixel card,
      // width is 572 and titleWidth is 572 − 156 − 12 = 404. The measured title height is at least
      // 34.
      int actionWidth=156,titleWidth=Math.Max(100,width-actionWidth-12);Label title=Theme.Label(DiscordCallText.Display(row.title),12,Theme.Text);title.Font=Theme.Font(12,FontStyle.Bold);title.UseMnemonic=false;title.AutoSize=false;int titleHeight=Math.Max(34,(int)TextRenderer.MeasureText(title.Text,title.Font,new Size(titleWidth,1000),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height+6);title.SetBounds(14,y,titleWidth,titleHeight);card.Controls.Add(title);
      // Toggling flips the remembered expansion state and re-lays out every card, and clicking the
      // title does the same as the button.
      ManagerButton toggle=new ManagerButton{Name="CallToggle",Text=card.Expanded?"▾ Réduire":"▸ Voir les détails",Width=actionWidth,Height=36};toggle.AccessibleName=(card.Expanded?"Réduire ":"Déplier ")+DiscordCallText.Display(row.title);toggle.SetBounds(card.Width-14-actionWidth,y,actionWidth,36);toggle.Click+=(_,__)=>{callExpansion.Toggle(CurrentCallsView,row);LayoutNativeCallCards();};title.Cursor=Cursors.Hand;title.Click+=(_,__)=>toggle.PerformClick();card.Controls.Add(toggle);y+=Math.Max(titleHeight,40)+4;
      // Adds a wrapped label at the current y and moves y down by its measured height, at least 19
      // pixels.
      Action<string,float,Color,bool> line=delegate(string value,float size,Color color,bool bold){ Label l=Theme.Label(DiscordCallText.Display(value),size,color);l.UseMnemonic=false;l.Font=Theme.Font(size,bold?FontStyle.Bold:FontStyle.Regular);int h=Math.Max(19,(int)TextRenderer.MeasureText(l.Text,l.Font,new Size(width,100000),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height+8);l.AutoSize=false;l.SetBounds(14,y,width,h);card.Controls.Add(l);y+=h; };
      line(CallCardSummary.Date(row)+"   ·   "+row.guild+"   ·   "+row.status,10,PlayerConnectionRules.Active(row)?Theme.Gold:Theme.Muted,false);
      // The reason is flattened to one line and shortened past 95 characters. A 120-character
      // reason becomes its first 92 characters plus "…".
      string detail=CallCardSummary.Details(row);string summaryReason=DiscordCallText.Display(row.reason??"").Replace("\r"," ").Replace("\n"," ").Trim();if(summaryReason.Length>95)summaryReason=summaryReason.Substring(0,92)+"…";if(summaryReason.Length>0)detail+=(detail.Length>0?"   ·   ":"")+summaryReason;if(detail.Length>0)line(detail,9,Theme.Muted,false);
      // A collapsed card stops after the summary lines.
      if(!card.Expanded){card.Height=y+9;card.Invalidate();return;}
      y+=7; Panel sep=new Panel{BackColor=System.Drawing.Color.FromArgb(72,65,42)};sep.SetBounds(14,y,width,1);card.Controls.Add(sep);y+=12;
      line("MESSAGE DU CALL",9,Theme.Gold,true);line(row.guild+" · #"+row.channel,9,Theme.Muted,false);if(!string.IsNullOrWhiteSpace(row.reason))line(row.reason,9,Theme.Muted,false);
      if(row.message==null)line(row.text,10,Theme.Text,false);else {
        line(row.message.content,10,Theme.Text,false);
        foreach(CallEmbed embed in row.message.embeds){
          line(embed.title,12,Theme.Text,true);line(embed.description,10,Theme.Text,false);
          // Consecutive inline fields are laid out in a grid of 2 columns when width is below 560,
          // else 3. For width 572, cellWidth is (572 − 12) / 3 = 186, and four inline fields give
          // a row of three and then a row of one. The first label in each cell (blockTop == y) is
          // the gold bold name, and each row takes the height of its tallest cell. The final i--
          // undoes the outer loop's increment, so the first field not yet used is not skipped.
          for(int i=0;i<embed.fields.Length;i++){CallField field=embed.fields[i];if(!field.inline){line(field.name,10,Theme.Gold,true);line(field.display_value??field.value,10,Theme.Text,false);continue;}int columns=width<560?2:3,cellWidth=(width-12)/columns,filled=0,rowHeight=0;for(;i<embed.fields.Length&&embed.fields[i].inline&&filled<columns;i++){CallField block=embed.fields[i];int blockTop=y;foreach(string value in new[]{block.name,block.display_value??block.value}){string display=DiscordCallText.Display(value);Label l=Theme.Label(display,10,blockTop==y?Theme.Gold:Theme.Text);l.UseMnemonic=false;l.Font=Theme.Font(10,blockTop==y?FontStyle.Bold:FontStyle.Regular);l.AutoSize=false;int h=(int)TextRenderer.MeasureText(display,l.Font,new Size(cellWidth-8,10000),TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak).Height+8;l.SetBounds(14+filled*cellWidth,blockTop,cellWidth-8,h);card.Controls.Add(l);blockTop+=h;}rowHeight=Math.Max(rowHeight,blockTop-y);filled++;}y+=rowHeight;i--;}
          line(embed.footer,9,Theme.Muted,false);
        }
      }
      if(row.image!=null && PlayerConnectionRules.Image(row.image)){
        PictureBox preview=new PictureBox{SizeMode=PictureBoxSizeMode.Zoom,BackColor=Theme.Bg};preview.SetBounds(14,y,width,260);card.PreviewView=preview;card.Controls.Add(preview);y+=270;
        // A cached image is reused and a past failure shows a note. Otherwise one load starts per
        // card, guarded by PreviewLoading and tagged with the current generation and preview
        // serial.
        if(card.Preview!=null)preview.Image=card.Preview; else if(card.PreviewFailed)CallImageNote(card,"Image indisponible · ouvre le message dans Discord pour la consulter.");else {CallImageNote(card,"Chargement de la composition…");if(!card.PreviewLoading){card.PreviewLoading=true;_=LoadCallImage(row.image,card,nativeGeneration,card.PreviewSerial);}}
      }
      // Participation and session-association buttons appear only for active calls.
      if(PlayerConnectionRules.Active(row)){ManagerButton respond=new ManagerButton{Text="Ma participation",Width=Math.Min(280,width),Height=38,Primary=true};respond.SetBounds(14,y,respond.Width,38);respond.Click+=async(_,__)=>{try{await CallDialog(row);}catch(Exception ex){MessageBox.Show(this,ex.Message,"Ma participation");}};card.Controls.Add(respond);y+=48;
        ManagerButton link=new ManagerButton{Text="Associer ma session",Width=Math.Min(280,width),Height=36};link.SetBounds(14,y,link.Width,36);link.Click+=async(_,__)=>await AssociateCallAsync(row);card.Controls.Add(link);y+=44;}
      // Only absolute http or https URLs are passed to Process.Start.
      ManagerButton open=new ManagerButton{Text="Ouvrir le call dans Discord",Width=Math.Min(280,width),Height=36};open.SetBounds(14,y,open.Width,36);open.Click+=(_,__)=>{Uri target;if(!string.IsNullOrWhiteSpace(row.url)&&Uri.TryCreate(row.url,UriKind.Absolute,out target)&&(target.Scheme==Uri.UriSchemeHttps||target.Scheme==Uri.UriSchemeHttp))Process.Start(target.AbsoluteUri);};card.Controls.Add(open);y+=50;
      card.Height=y;card.Invalidate();
    }
    void CallImageNote(NativeCallCard card,string value) {
      // Replaces any earlier note shown over the preview box.
      PictureBox preview=card.PreviewView;if(preview==null||preview.IsDisposed)return;foreach(Control old in preview.Controls.Cast<Control>().ToArray())old.Dispose();preview.Controls.Clear();Label note=Theme.Label(value,9,Theme.Muted);note.Dock=DockStyle.Fill;note.TextAlign=System.Drawing.ContentAlignment.MiddleCenter;preview.Controls.Add(note);
    }
    async Task LoadCallImage(string url, NativeCallCard card, int generation, int serial) {
      // After the await, the image is disposed and dropped if the feature was turned off, the list
      // was cleared (generation changed) or the card was disposed.
      try{System.Drawing.Image image=await PlayerConnectionClient.LoadImageAsync(url);if(!outingCallsEnabled||generation!=nativeGeneration||card.IsDisposed){image.Dispose();return;}
        // The image is also dropped if the card's preview box was replaced, its serial changed,
        // the card left its parent, or the visible view no longer matches.
        Panel parent=card.Parent as Panel;PictureBox preview=card.PreviewView;if(preview==null||preview.IsDisposed||preview.Parent!=card||card.PreviewSerial!=serial||parent==null||parent.IsDisposed||!parent.Controls.Contains(card)||CurrentCallsView!=(parent.Parent==activeCalls?"active":"history")){image.Dispose();return;}
        foreach(Control old in preview.Controls.Cast<Control>().ToArray())old.Dispose();preview.Controls.Clear();preview.Image=image;card.Preview=image;preview.Invalidate();
      }catch{CallImageNote(card,"Image indisponible · ouvre le message dans Discord pour la consulter.");card.PreviewFailed=true;}finally{card.PreviewLoading=false;}
    }
    internal async Task InitializePlayerConnection() {
      // Hub notifications are enabled and reminder polling starts on the timer, which is disposed
      // when the form closes. A silent session refresh follows.
      EnableHubNotifications();playerConnectionTimer.Tick+=async(_,__)=>await PollCallRemindersAsync();playerConnectionTimer.Start();FormClosed+=(_,__)=>playerConnectionTimer.Dispose();
      await RefreshPlayerConnection(false);
    }
    void SetPlayerStatus(string value) {
      // When the connected account changes, all per-account data is cleared. The sync timestamps
      // are reset to MinValue so the next poll reloads. demandsSelecting is raised only while the
      // guild list is emptied.
      string actor=playerSession==null?null:playerSession.actor;if(actor!=hubActor){hubActor=actor;ClearNativePrivate();hubContext=null;ClearDemandCards();demandsSelecting=true;if(demandsGuild!=null)demandsGuild.Items.Clear();demandsSelecting=false;hubBotState="Non vérifié";hubLastSync=DateTime.MinValue;remindersAfter=DateTime.MinValue;}
      // Admin data is cleared whenever there is no session or the session is not an operator.
      if(playerSession==null||!playerSession.@operator)ClearAdminPrivate();
      UpdateConnectionBadge();if(nativeCallsAccount!=null) nativeCallsAccount.Text=value; if(nativeConnectButton!=null) nativeConnectButton.Text=playerSession==null?"Connecter Discord":"Vérifier la connexion";
    }
    /// <summary>
    /// With prompt set, this only opens the connection flow. Otherwise it reads the stored cookie,
    /// and with no cookie it shows the disconnected state.
    /// </summary>
    async Task RefreshPlayerConnection(bool prompt) {
      if(prompt){await OpenPlayerConnection();return;}
      string cookie=await centralBrowser.RegisterSessionCookie();
      if(cookie==null){playerSession=null;playerConnectionReady=false;SetPlayerStatus("Connecte ton compte Discord pour retrouver tes calls.");ApplyOutingCallsState();return;}
      PlayerSession session=await CompanionHttp.Get<PlayerSession>("/api/manager/session",cookie);PlayerConnectionRules.Session(session);
      // The cookie is read again after the request. If it changed, the fetched session belongs to
      // another login, so it throws instead of applying it.
      if(cookie!=await centralBrowser.RegisterSessionCookie())throw new Exception("Le compte Discord a changé. Vérifie ta connexion.");
      playerSession=session;SetPlayerStatus("Connecté avec Discord : "+session.name);
      playerConnectionReady=true;ApplyOutingCallsState();
    }
    }
}
