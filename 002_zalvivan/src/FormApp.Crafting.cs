/*
 * Builds and drives the hub, craft, guild and craft-preparation screens of the main form, and
 * persists their settings. InitializeHub runs first: it builds the demand and preparation pages,
 * puts a connection badge in the side layout, and loads the reminder preferences from a JSON file
 * kept next to the main store. Craft plans and guild preferences live in D and are written through
 * Save. Preparation plans live in production and are written atomically through SavePreparations.
 * Each editing path validates a new object before it replaces the stored one, then refreshes its
 * grid and summary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuabeVio;

namespace ZalviVan {
 public partial class FormApp : Form {
  /// <summary>
  /// Walks the whole control tree depth-first and disables every button whose text is exactly
  /// "Lecture visuelle de secours", giving it an explanatory tooltip. Only the outermost call,
  /// where host is the form itself, registers disposal of the shared tooltip when the form closes,
  /// so recursion never adds duplicate handlers.
  /// </summary>
  void ApplyComplianceControls(Control host){
   foreach(Control child in host.Controls){
    var b=child as Button;if(b!=null&&b.Text=="Lecture visuelle de secours"){b.Enabled=false;complianceTips.SetToolTip(b,"Utilise la copie native du registre ou une image choisie manuellement.");}
    ApplyComplianceControls(child);
   }
   if(host==this)FormClosed+=delegate{complianceTips.Dispose();};
  }
  /// <summary>
  /// Keeps the reminder preferences in the same folder as the main store file, so they move with
  /// it.
  /// </summary>
  string ReminderPath{get{return Path.Combine(Path.GetDirectoryName(store.PathName),"call-reminders-v1.json");}}
  /// <summary>
  /// MakeCraftPreparation must run after the demand page exists, because it looks up workspace page
  /// 9 by index.
  /// </summary>
  void InitializeHub(){MakeDemandPage(workspace.AddPage());MakeCraftPreparation();
   connectionBadge=new ManagerButton {Text="Connexions",Dock=DockStyle.Fill,Height=44,Font=Theme.Font(8.5F,FontStyle.Regular)};
   // Assumes the form's first TableLayoutPanel holds another TableLayoutPanel in cell (0,0); the
   // badge replaces whatever sits in row 4 of that inner layout, and the old control is disposed.
   var layout=this.Controls.OfType<TableLayoutPanel>().First().GetControlFromPosition(0,0) as TableLayoutPanel;
   var old=layout.GetControlFromPosition(0,4);layout.Controls.Remove(old);old.Dispose();layout.Controls.Add(connectionBadge,0,4);
   connectionBadge.Click+=async delegate{await ShowConnectionState();};
   try{
    // A file over 1,500,000 bytes is rejected before reading, by jumping to the catch below, as is
    // any file that fails to deserialize or validate.
    if(File.Exists(ReminderPath)){if(new FileInfo(ReminderPath).Length>1500000)throw new Exception();callReminderPrefs=Model.Json().Deserialize<CallReminderPrefs>(File.ReadAllText(ReminderPath));CallReminderRules.Validate(callReminderPrefs);}
   }catch{reminderBlocked=true;callReminderPrefs=new CallReminderPrefs{Enabled=false};}
   UpdateConnectionBadge();
  }
   /// <summary>
   /// Returns early when the badge is not built yet or the form is disposed. The first line shows
   /// game and Discord state, for example "Albion fermé · Discord connecté", and the second line
   /// shows the bot state.
   /// </summary>
   void UpdateConnectionBadge(){if(connectionBadge==null||this.IsDisposed)return;connectionBadge.Text=(gameWatch!=null&&gameWatch.Present?"Albion ouvert":"Albion fermé")+" · "+(playerSession==null?"Discord déconnecté":"Discord connecté")+"\nBot : "+hubBotState;}
  /// <summary>
  /// The dialog edits copies of the current preferences; nothing changes until the save button
  /// builds a fresh CallReminderPrefs and writes it.
  /// </summary>
  void EditCallReminders(){using(var d=HubDialog("Mes rappels de sorties",540)){var b=HubBody(d);
    HubNote(b,"Un rappel pour les calls qui te concernent : inscription, mention personnelle ou rôle Discord. Compagnon doit rester ouvert. Windows peut masquer les notifications selon tes réglages.",72);
    var enabled=new CheckBox{Text="Me rappeler les départs",Checked=callReminderPrefs.Enabled,Width=650,Height=30,ForeColor=Theme.Text};b.Controls.Add(enabled);
    // Only 5, 10, 15, 30 and 60 minutes can be picked; the stored Minutes value preselects the
    // matching entry.
    var delay=HubCombo();delay.Items.AddRange(new object[]{5,10,15,30,60});delay.SelectedItem=callReminderPrefs.Minutes;HubField(b,"Combien de minutes avant le départ ?",delay);
    var sound=new CheckBox{Text="Jouer un son discret",Checked=callReminderPrefs.Sound,Width=650,Height=30,ForeColor=Theme.Text};b.Controls.Add(sound);
    var changes=new CheckBox{Text="M’avertir si l’horaire change ou si le call est annulé",Checked=callReminderPrefs.Changes,Width=650,Height=38,ForeColor=Theme.Text};b.Controls.Add(changes);
    HubNote(b,"Contrôle chaque minute, limité aux 30 calls les plus proches. Aucune inscription automatique et aucun message envoyé dans Discord.",54);
    HubButton(b,"Enregistrer mes rappels",()=>{callReminderPrefs=new CallReminderPrefs{Enabled=enabled.Checked,Minutes=(int)delay.SelectedItem,Sound=sound.Checked,Changes=changes.Checked};SaveReminders();d.Close();status.Text="Rappels de sorties enregistrés.";});
    HubButton(b,"Fermer",()=>d.Close());ManagerStyle.Apply(d);d.ShowDialog(this);}}
  /// <summary>
  /// Validate runs before the atomic write, so preferences that fail validation throw and never
  /// reach the file. A blocked file is never overwritten.
  /// </summary>
  void SaveReminders(){if(reminderBlocked)return;CallReminderRules.Validate(callReminderPrefs);Model.AtomicWrite(ReminderPath,Model.Json().Serialize(callReminderPrefs));}
  /// <summary>
  /// Double-clicking the tray icon and clicking a balloon tip do the same thing: show and restore
  /// the window, then navigate to page 7. The icon is hidden and disposed when the form closes so
  /// it does not linger in the tray.
  /// </summary>
  void EnableHubNotifications(){callTray=new NotifyIcon{Icon=Theme.AppIcon,Text="ZalviVan",Visible=true};callTray.DoubleClick+=delegate{Show();WindowState=FormWindowState.Normal;Activate();Navigate(7);};callTray.BalloonTipClicked+=delegate{Show();WindowState=FormWindowState.Normal;Activate();Navigate(7);};FormClosed+=delegate{callTray.Visible=false;callTray.Dispose();};}
  /// <summary>
  /// Adds two workspace pages. The first is the craft page: an action bar, the plan grid and a
  /// summary. The second has tabs for chests and for guild notes. The guild tab edits three text
  /// fields that are compared with guildPreferences to detect unsaved changes.
  /// </summary>
  void MakeCraftGuildPages(){
   var craft=workspace.AddPage();
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
   layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52F));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100F));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,90F));
   craft.Controls.Add(layout);
   var actions=Flow();Add(actions,"Nouveau projet",AddCraft);Add(actions,"Modifier",EditCraft);Add(actions,"Supprimer",DeleteCraft);Add(actions,"Calculateur connecté",delegate{OpenWeb("https://craft.guild-tools.example/");});
   layout.Controls.Add(actions,0,0);
   layout.Controls.Add(craftGrid,0,1);
   craftSummary.Dock=DockStyle.Fill;craftSummary.Padding=new Padding(4,12,0,0);layout.Controls.Add(craftSummary,0,2);
   // Every selection change in the craft grid rewrites the summary text for the selected plan.
   craftGrid.SelectionChanged+=delegate{CraftDetails();};
   var page=workspace.AddPage();
   var tabs=new ManagerTabs{Dock=DockStyle.Fill};page.Controls.Add(tabs);
   MakeChestPage(Page(tabs,"Coffres et bilan"));
   page=Page(tabs,"Guilde et notes");
   var guild=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
   guild.RowStyles.Add(new RowStyle(SizeType.Absolute,150F));guild.RowStyles.Add(new RowStyle(SizeType.Percent,100F));guild.RowStyles.Add(new RowStyle(SizeType.Absolute,55F));
   page.Controls.Add(guild);
   var card=new Card{Dock=DockStyle.Fill};
   var cardLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,28F));cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,32F));cardLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100F));card.Controls.Add(cardLayout);
   var guildTitle=Theme.Label("TA GUILDE, AVEC SOLNERA MANAGER",12F,Theme.Gold);guildTitle.Dock=DockStyle.Fill;cardLayout.Controls.Add(guildTitle,0,0);
   var guildExplanation=Theme.Label("Le portail vérifie ton compte Discord et les droits du bot. Tes notes restent personnelles.",10F,Theme.Muted);guildExplanation.Dock=DockStyle.Fill;cardLayout.Controls.Add(guildExplanation,0,1);
   var guildActions=Flow();Add(guildActions,"Portail et Discord",delegate{OpenWeb("https://craft.guild-tools.example/compagnon/");});Add(guildActions,"Préparer une composition",delegate{OpenWeb("https://build.guild-tools.example/atelier/");});Add(guildActions,"Ouvrir ma guilde",OpenDiscordGuild);cardLayout.Controls.Add(guildActions,0,2);
   guild.Controls.Add(card,0,0);
   var personal=new Card{Dock=DockStyle.Fill,Margin=new Padding(0,12,0,0)};guild.Controls.Add(personal,0,1);
   var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3};grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,28F));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,45F));grid.RowStyles.Add(new RowStyle(SizeType.Percent,100F));personal.Controls.Add(grid);
   var nameLabel=Theme.Label("NOM DE LA GUILDE",9F,Theme.Muted);nameLabel.Dock=DockStyle.Fill;grid.Controls.Add(nameLabel,0,0);
   var discordLabel=Theme.Label("IDENTIFIANT DISCORD DE LA GUILDE (FACULTATIF)",9F,Theme.Muted);discordLabel.Dock=DockStyle.Fill;grid.Controls.Add(discordLabel,1,0);
   guildName.Dock=DockStyle.Fill;guildName.MaxLength=100;guildDiscord.Dock=DockStyle.Fill;guildDiscord.MaxLength=30;grid.Controls.Add(guildName,0,1);grid.Controls.Add(guildDiscord,1,1);
   guildNotes.Multiline=true;guildNotes.ScrollBars=ScrollBars.Vertical;guildNotes.MaxLength=50000;guildNotes.Dock=DockStyle.Fill;grid.Controls.Add(guildNotes,0,2);grid.SetColumnSpan(guildNotes,2);
   actions=Flow();Add(actions,"Enregistrer mes notes",SaveGuildNotes);guild.Controls.Add(actions,0,2);
   // Fills the guild fields from D before the closing handler below starts comparing them.
   RefreshGuild();
   // When any guild field differs from the saved preferences (null counts as empty), closing the
   // form saves first. A save error is shown and cancels the close, so edits are not lost
   // silently.
   FormClosing+=delegate(object o,FormClosingEventArgs e){if(((guildPreferences.GuildName??"")!=guildName.Text||(guildPreferences.DiscordGuild??"")!=guildDiscord.Text||(guildPreferences.Notes??"")!=guildNotes.Text)){try{SaveGuildNotes();}catch(Exception ex){MessageBox.Show(ex.Message);e.Cancel=true;}}};
  }
  /// <summary>
  /// Hands the URL straight to Process.Start; any failure surfaces to the caller as an exception.
  /// </summary>
  static void OpenWeb(string url){System.Diagnostics.Process.Start(url);}
  /// <summary>
  /// The server identifier must be 1 to 30 digits without a leading zero: "123" passes, "0123" or
  /// an empty field throws with guidance toward the portal instead.
  /// </summary>
  void OpenDiscordGuild(){var d=guildDiscord.Text.Trim();if(!Regex.IsMatch(d,"^[1-9][0-9]{0,29}$"))throw new Exception("Renseigne l’identifiant de ton serveur Discord pour ouvrir directement sa page, ou utilise le portail.");OpenWeb("https://discord.com/channels/"+d);}
  /// <summary>
  /// Reports no changes while guildPreferences is not loaded yet; otherwise compares each field,
  /// treating null stored values as empty strings.
  /// </summary>
  bool GuildDirty(){return guildPreferences!=null&&((guildPreferences.GuildName??"")!=guildName.Text||(guildPreferences.DiscordGuild??"")!=guildDiscord.Text||(guildPreferences.Notes??"")!=guildNotes.Text);}
  void RefreshGuild(){guildPreferences=D.GuildPreferences;guildName.Text=guildPreferences.GuildName??"";guildDiscord.Text=guildPreferences.DiscordGuild??"";guildNotes.Text=guildPreferences.Notes??"";}
  /// <summary>
  /// Unlike opening the guild page, saving accepts an empty identifier. The name is trimmed but the
  /// notes are stored as typed. guildPreferences is replaced only after Save returns, so a failing
  /// Save leaves the form still counting the fields as changed.
  /// </summary>
  void SaveGuildNotes(){var id=guildDiscord.Text.Trim();if(id.Length>0&&!Regex.IsMatch(id,"^[1-9][0-9]{0,29}$"))throw new Exception("Identifiant de serveur Discord invalide.");var next=new GuildPrefs{GuildName=guildName.Text.Trim(),DiscordGuild=id,Notes=guildNotes.Text};D.GuildPreferences=next;Save();guildPreferences=next;status.Text="Notes de guilde enregistrées sur ce PC.";}
  void AddCraft(){CraftDialog(null);}
  void EditCraft(){var p=SelectedCraft();if(p!=null)CraftDialog(p);}
  /// <summary>
  /// Finds the plan through the hidden "Identifiant" column rather than the row index. It returns
  /// null when no row is current or no plan has that Id.
  /// </summary>
  CraftPlan SelectedCraft(){if(craftGrid.CurrentRow==null)return null;var id=Convert.ToString(craftGrid.CurrentRow.Cells["Identifiant"].Value);return D.Crafts.FirstOrDefault(c=>c.Id==id);}
  /// <summary>
  /// Removes the plan only after the user confirms, then saves and rebuilds the grid.
  /// </summary>
  void DeleteCraft(){var p=SelectedCraft();if(p!=null&&ConfirmDelete()){D.Crafts.Remove(p);Save();RefreshCraft();}}
  /// <summary>
  /// A new plan gets a fresh GUID and defaults of quantity 1, 15.2 % return and 6.5 % tax; editing
  /// keeps the original Id so grid lookups stay stable.
  /// </summary>
  void CraftDialog(CraftPlan original){var old=original??new CraftPlan{Id=Guid.NewGuid().ToString(),Quantity=1,ReturnRate=15.2M,Tax=6.5M};
   using(var e=new Editor("Projet de craft — coûts par objet, avant retour",new[]{"Nom du projet","Quantité d’objets produits","Ressources récupérables : coût par objet","Matériaux non récupérables : coût par objet","Retour de ressources (%)","Prix de vente par objet","Frais d’atelier par objet","Taxe de vente (%)","Frais de mise en vente (%)"},new[]{old.Name??"",old.Quantity.ToString(),old.ResourceCost.ToString(),old.FixedMaterials.ToString(),old.ReturnRate.ToString(),old.SalePrice.ToString(),old.StationFee.ToString(),old.Tax.ToString(),old.Listing.ToString()},null,false)){
    // Quantity must be between 1 and 1,000,000, which also makes the later cast to int lossless.
    if(e.ShowDialog(this)!=DialogResult.OK)return;var v=e.Values();long quantity=Whole(v[1]);if(quantity<1||quantity>1000000)throw new Exception("Quantité de 1 à 1 000 000 attendue.");
    // CraftMath.Validate runs before D.Crafts is touched, so a rejected entry leaves the stored
    // list unchanged.
    var next=new CraftPlan{Id=old.Id,Name=v[0],Quantity=(int)quantity,ResourceCost=Number(v[2]),FixedMaterials=Number(v[3]),ReturnRate=Number(v[4]),SalePrice=Number(v[5]),StationFee=Number(v[6]),Tax=Number(v[7]),Listing=Number(v[8])};CraftMath.Validate(next);
    // An edit replaces the original at its own index, keeping the list order; a new plan is
    // appended.
    if(original!=null)D.Crafts[D.Crafts.IndexOf(original)]=next;else D.Crafts.Add(next);Save();RefreshCraft();
   }
  }
  /// <summary>
  /// The grid binds to anonymous rows, so column names come from the property names. Underscores
  /// become spaces in the headers ("Revenu_brut" shows as "Revenu brut"). "Identifiant" is hidden
  /// but kept for SelectedCraft. Every column except the project name is right-aligned with N0
  /// formatting.
  /// </summary>
  void RefreshCraft(){craftGrid.DataSource=D.Crafts.Select(p=>{var r=CraftMath.Calculate(p);return new{Identifiant=p.Id,Projet=p.Name,Quantité=p.Quantity,Matériaux_utiles=r.Materials,Atelier=r.Workshop,Revenu_brut=r.Gross,Frais_et_taxes=r.Fees,Bénéfice=r.Profit};}).ToList();if(craftGrid.Columns.Contains("Identifiant"))craftGrid.Columns["Identifiant"].Visible=false;foreach(DataGridViewColumn c in craftGrid.Columns){c.HeaderText=c.HeaderText.Replace('_',' ');if(c.Name!="Projet"){c.DefaultCellStyle.Format="N0";c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}}CraftDetails();}
  /// <summary>
  /// Shows a help text when nothing is selected. Otherwise it recalculates the selected plan and
  /// reports the return rate to one decimal and the profit as a whole number.
  /// </summary>
  void CraftDetails(){var p=SelectedCraft();if(p==null){craftSummary.Text="Crée un projet pour estimer les coûts et la marge. Le retour de ressources est une moyenne, pas une garantie.\nLes projets ne créent aucune opération économique ni action dans le jeu.";return;}var r=CraftMath.Calculate(p);craftSummary.Text="Retour appliqué uniquement aux ressources récupérables : "+p.ReturnRate.ToString("N1")+" %. Bénéfice estimé : "+r.Profit.ToString("N0")+" silver.\nPrix saisis manuellement • le calculateur connecté propose les prix de marché. Aucun achat ou craft automatique.";}
  string PreparationPath {get{return Path.Combine(Path.GetDirectoryName(store.PathName),"craft-preparations-v1.json");}}
  CraftPreparationPlan SelectedPreparation {get{return preparationChoice.SelectedItem as CraftPreparationPlan;}}
  /// <summary>
  /// Adds the "Préparer un craft" tab to the ManagerTabs found on workspace page 9, so that page
  /// must already exist. It ends by loading production data and selecting the most recent plan.
  /// </summary>
  void MakeCraftPreparation(){
   preparationTabs=workspace.Pages[9].Controls.OfType<ManagerTabs>().First();
   preparationTabs.SelectedIndexChanged+=delegate{UpdateSessionBar();};
   var page=Page(preparationTabs,"Préparer un craft");
   var tl=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(8)};
   tl.RowStyles.Add(new RowStyle(SizeType.Absolute,45F));tl.RowStyles.Add(new RowStyle(SizeType.Absolute,90F));tl.RowStyles.Add(new RowStyle(SizeType.Absolute,52F));
   tl.RowStyles.Add(new RowStyle(SizeType.Percent,100F));tl.RowStyles.Add(new RowStyle(SizeType.Absolute,110F));page.Controls.Add(tl);
   preparationChoice=HubCombo();preparationChoice.SelectedIndexChanged+=delegate{RenderPreparation();};
   var top=new Panel{Dock=DockStyle.Fill};var progress=new ManagerButton{Text="Avancement de ma demande",Dock=DockStyle.Right,Width=240};
   // Starts the progress display without awaiting it.
   progress.Click+=delegate{var pending=ShowDemandProgress();};
   preparationChoice.Dock=DockStyle.Fill;top.Controls.Add(preparationChoice);top.Controls.Add(progress);tl.Controls.Add(top,0,0);
   var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AutoScroll=false};
   // Clears preparationDemand before loading the catalog, so this button always starts a
   // preparation that is not tied to any demand.
   HubButton(actions,"Nouveau craft / recette",delegate{preparationDemand=null;LoadPreparationCatalogAsync();});
   HubButton(actions,"Stock total partagé",EditSharedStock);HubButton(actions,"Réserver le disponible",ReserveSharedStock);HubButton(actions,"Prix communs AODP",delegate{EstimatePreparationPricesAsync();});
   HubButton(actions,"Frais, retour et quantités",EditPreparationCosts);
   AddPreparationMoreActions(actions);
   // Sizes every button in the bar, including those added by AddPreparationMoreActions, to 230 by
   // 34 so they wrap into even rows.
   foreach(Control c in actions.Controls){c.Width=230;c.Height=34;c.Margin=new Padding(0,4,6,4);}
   tl.Controls.Add(actions,0,1);
   var method=Theme.Label("1. Choisis une recette  →  2. Indique ton stock  →  3. Consulte les prix  →  4. Termine ta préparation\nLe besoin brut permet de démarrer le craft. Les retours réduisent le coût attendu, sans réduire le stock initial requis.",10,Theme.Muted);method.Dock=DockStyle.Fill;tl.Controls.Add(method,0,2);
   tl.Controls.Add(preparationGrid,0,3);preparationSummary=Theme.Label("Crée un projet ou utilise Préparer ce craft depuis une demande de guilde.",10,Theme.Gold);preparationSummary.Dock=DockStyle.Fill;tl.Controls.Add(preparationSummary,0,4);
   LoadProduction();ReloadPreparations(null);
  }
  /// <summary>
  /// Refills the selector and reselects the plan with the given Id, falling back to the last plan
  /// when the Id is null or absent. Changing the selection renders the plan through the selector's
  /// event; an empty list calls RenderPreparation directly to clear the grid.
  /// </summary>
  void ReloadPreparations(string id){preparationChoice.Items.Clear();preparationChoice.Items.AddRange(preparationPlans.Cast<object>().ToArray());if(preparationPlans.Count>0)preparationChoice.SelectedItem=preparationPlans.FirstOrDefault(p=>p.Id==id)??preparationPlans.Last();else RenderPreparation();}
  void SavePreparations(){
   if(preparationBlocked)throw new Exception("Les projets précédents sont conservés ; écriture bloquée.");
   // Reconcile runs on the plans before serializing. The UTF-8 size of the JSON is checked against
   // 3,000,000 bytes, so an oversized save throws before any write.
   production.Plans=preparationPlans;ProductionRules.Reconcile(production);string json=Model.Json().Serialize(production);if(System.Text.Encoding.UTF8.GetByteCount(json)>3000000)throw new Exception("Projets trop volumineux.");
   Model.AtomicWrite(ProductionPath,json);
  }
  /// <summary>
  /// With no selected plan, the grid is unbound and the summary keeps its previous text.
  /// </summary>
  void RenderPreparation(){var p=SelectedPreparation;if(p==null){preparationGrid.DataSource=null;return;}
   var t=PreparationMath.Calculate(p);
   preparationGrid.DataSource=p.Materials.Select(m=>new{Ressource=m.Item,Possédé=m.Owned,Réservé=m.Reserved,Utilisé=m.Used,Reste=PreparationMath.Missing(p,m),Valeur_en_stock=m.OwnedValue,Valeur_brute=m.GrossNeed,Coût_estimé=m.EstimatedCost,Prix_unitaire=m.Unit,Retour_possible=m.Return,Marchés=m.Markets,Âge_max=m.Freshness,Source=m.Price}).ToList();
   // Column widths are fixed: 175 for the resource, 170 for markets and 110 elsewhere. Gross value
   // and possible return stay bound but hidden. Long values use N0 and unit price uses N2.
   preparationGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;foreach(DataGridViewColumn c in preparationGrid.Columns){c.Width=c.Name=="Ressource"?175:c.Name=="Marchés"?170:110;if(c.Name=="Valeur_brute"||c.Name=="Retour_possible")c.Visible=false;c.HeaderText=c.HeaderText.Replace('_',' ');if(c.ValueType==typeof(long))c.DefaultCellStyle.Format="N0";if(c.Name=="Prix_unitaire"||c.Name=="Valeur_brute")c.DefaultCellStyle.Format="N2";}
   ArrangePreparationColumns();
   // The summary is prefixed with a notice when older per-plan stock was not carried over.
   // Material cost and margin are nullable and read "incomplet" or ask for fees and prices until
   // every price is known.
   preparationSummary.Text=(production.LegacyStockNotice?"Ancien stock par projet non repris : confirme le Stock total partagé. La copie initiale est conservée.\n":"")+p.Name+" · "+p.Region+" · "+p.Quantity+" objet(s) souhaité(s) · "+PreparationMath.Produced(p)+" produits en "+PreparationMath.Batches(p)+" lot(s) · qualité de vente supposée "+p.Quality+
    "\n"+t.Missing.ToString("N0")+" matériaux à obtenir · "+t.Priced+"/"+t.Types+" prix renseignés · coût matériaux attendu : "+(t.Materials.HasValue?t.Materials.Value.ToString("N0"):"incomplet")+" silvers"+
    "\nMarge estimée : "+(t.Profit.HasValue?t.Profit.Value.ToString("N0")+" silvers":"confirme les frais et tous les prix")+" · retour "+p.ReturnRate+" % · atelier "+t.Workshop.ToString("N0")+" · taxes / transport "+t.Fees.ToString("N0")+
    "\nLes ressources déjà possédées sont valorisées dans le coût. Prix datés, ventes et retours non garantis. Le stock réservé ne peut pas servir à un autre projet. Confirme Stock utilisé après consommation.";
  }
  /// <summary>
  /// Stores the demand, switches to page 9 and selects the third preparation tab before loading the
  /// catalog, so the same load path used by the new-craft button runs with a demand attached.
  /// </summary>
  void PrepareDemandCraft(HubDemand demand){
   preparationDemand=demand;Navigate(9);preparationTabs.SelectedIndex=2;
   LoadPreparationCatalogAsync();
  }
 }
}
