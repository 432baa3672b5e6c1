/*
 * Covers the backup tab, the central browser page and the guild chest summary, plus the one-time
 * automatic recording start. Backups flush every in-memory store to disk, then pack the
 * guild-filtered book, the side files next to the store, an optional economic journal snapshot and
 * the monthly session archives into one archive. Backup preferences and the chest price cache load
 * the same way: a size cap, deserialize, validate, and on any failure a blocked flag. While that
 * flag is set, saving is refused, so the unreadable file on disk is not overwritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// Runs at most once per attempt flag. Setting automaticRecordingAttempted before the try
        /// means a throwing start is not retried on the next sample. Any unknown, absent or
        /// deferred game state, a pending save or a start already in flight skips the call without
        /// consuming the attempt.
        /// </summary>
        void TryAutomaticRecordings(GameSample sample) {
            if (!automaticRecording.Enabled || automaticRecordingBlocked || automaticRecordingAttempted || automaticRecordingStarting || sample == null || !sample.Known || !sample.Present || !gameWatch.Present || gameWatch.Unknown || gameWatch.Deferred || recordingSavePending) return;
            automaticRecordingAttempted = true;
            automaticRecordingStarting = true;
            try {
                // When automatic party is checked, Party is sent empty instead of the stored
                // party.
                RecordingOptions options = new RecordingOptions{Player=D.Recording.Player,Server=D.Recording.Server,Party=combatAutoParty.Checked?"":D.Recording.Party};
                ValidateRecordingChoice(options);
                // The test hook, when assigned, replaces the real start entirely. The notice below
                // then depends only on whatever recordingProblems already holds.
                if (AutomaticAllStartForTest != null) AutomaticAllStartForTest(options); else StartEveryRecording(options,false,null,true,true,true,true);
                automaticRecordingNotice = recordingProblems.Length == 0 ? "Relevés démarrés automatiquement." : "Auto partiel : utilise les options pour vérifier les lecteurs.";
            } catch(Exception ex) { automaticRecordingNotice = "Auto à vérifier : " + ex.Message + " Utilise Commencer ma session."; }
            finally { automaticRecordingStarting = false; }
        }

        string BackupRoot { get { return Path.Combine(Path.GetDirectoryName(store.PathName),"backups-v1"); } }
        string BackupPrefsPath { get { return Path.Combine(Path.GetDirectoryName(store.PathName),"backup-preferences-v1.json"); } }

        void InitializeBackupSystem() {
            // A file over 10000 bytes, a null result, a version other than 1 or an actor failing
            // the Id check all throw. This lands in the catch, which blocks saving and falls back
            // to Local=false. A missing file leaves backupPreferences untouched.
            try { if(File.Exists(BackupPrefsPath)) { if(new FileInfo(BackupPrefsPath).Length>10000) throw new Exception(); backupPreferences=Model.Json().Deserialize<BackupPreferences>(File.ReadAllText(BackupPrefsPath)); if(backupPreferences==null || backupPreferences.Version!=1 || (backupPreferences.Actor!=null && !GuildPermissionRules.Id(backupPreferences.Actor))) throw new Exception(); } }
            catch { backupPrefsBlocked=true; backupPreferences=new BackupPreferences{Local=false}; }
            backupLocalEnabled.Checked=backupPreferences.Local; backupCloudEnabled.Checked=backupPreferences.Cloud; RefreshLocalBackups();
        }

        /// <summary>
        /// While blocked, nothing is written, so the rejected preferences file stays on disk as it
        /// was.
        /// </summary>
        void SaveBackupPreferences() { if(!backupPrefsBlocked) Model.AtomicWrite(BackupPrefsPath,Model.Json().Serialize(backupPreferences)); }

        void MakeBackupPage(Control host) {
            TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(8)};
            // Row heights are 120 for the policy checkboxes, 88 for the action buttons, the
            // remaining space for the copy lists, and 85 for the bottom bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,120f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,88f)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,85f)); host.Controls.Add(layout);
            FlowLayoutPanel policy=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};
            backupLocalEnabled=new CheckBox{Text="Copie automatique sur ce PC · journal économique inclus (5 minutes)",Width=650,Height=28,ForeColor=Theme.Text};
            backupCloudEnabled=new CheckBox{Text="Copie privée sur mon compte VPS · journal économique exclu (15 minutes)",Width=730,Height=28,ForeColor=Theme.Text};
            policy.Controls.Add(backupLocalEnabled); policy.Controls.Add(backupCloudEnabled);
            ManagerButton save=new ManagerButton{Text="Enregistrer mes choix",Width=230}; save.Click+=async delegate {
                try { await ApplyBackupChoices(); Ui("Paramètres de copie enregistrés."); }
                catch(Exception ex) { MessageBox.Show(ex.Message,ProductInfo.Name,MessageBoxButtons.OK,MessageBoxIcon.Warning); backupLocalEnabled.Checked=backupPreferences.Local; backupCloudEnabled.Checked=backupPreferences.Cloud; }
            }; policy.Controls.Add(save); layout.Controls.Add(policy,0,0);
            FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};
            foreach(KeyValuePair<string,Action> item in new[]{new KeyValuePair<string,Action>("Créer une sauvegarde maintenant",delegate { CreateBackup(true,false); }),new KeyValuePair<string,Action>("Exporter une copie complète",delegate { ExportCompleteBackup(); }),new KeyValuePair<string,Action>("Restaurer un fichier",delegate { RestoreBackupFile(); }),new KeyValuePair<string,Action>("Actualiser mes copies privées",delegate { RefreshCloudBackups(); })}) { var button=HubButton(actions,item.Key,item.Value);button.Width=310;button.Height=34; }
            layout.Controls.Add(actions,0,1);
            ManagerTabs files=new ManagerTabs{Dock=DockStyle.Fill}; TabPage localPage=Page(files,"Sur ce PC · 7 copies conservées"),cloudPage=Page(files,"Mon VPS privé · 3 copies conservées"); localPage.Controls.Add(backupLocalList);cloudPage.Controls.Add(backupCloudList);layout.Controls.Add(files,0,2);
            backupLocalList.BackColor=backupCloudList.BackColor=Theme.Panel;backupLocalList.ForeColor=backupCloudList.ForeColor=Theme.Text;
            backupLocalList.DoubleClick+=RestoreLocalBackup; backupCloudList.DoubleClick+=async delegate { await RestoreCloudBackup(); };
            // Tab index 0 is the local list; any other selected tab restores from the cloud list.
            FlowLayoutPanel bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};HubButton(bottom,"Restaurer la copie sélectionnée",async delegate { if(files.SelectedIndex==0) RestoreLocalBackup(null,EventArgs.Empty); else await RestoreCloudBackup(); });
            HubButton(bottom,"Supprimer une copie du VPS",delegate { DeleteCloudBackup(); });
            backupState=Theme.Label("Double-clique une copie pour la vérifier avant restauration. Le journal économique est inclus sur ce PC, exclu des copies VPS. Les profils de connexion et les caches de prix ne sont pas copiés.",9f,Theme.Muted);backupState.Width=850;backupState.Height=38;bottom.Controls.Add(backupState);layout.Controls.Add(bottom,0,3);
        }

        void RefreshLocalBackups() {
            backupLocalList.Items.Clear();
            // Keeps the seven most recently written matching archives, newest first, which matches
            // the "7 copies" tab title. A missing folder leaves the list empty.
            if(Directory.Exists(BackupRoot)) foreach(string f in Directory.GetFiles(BackupRoot,"SOLNERA-*.tbwbackup").OrderByDescending(File.GetLastWriteTimeUtc).Take(7)) backupLocalList.Items.Add(new LocalBackupRow{Path=f});
        }

        void FlushForBackup() {
            // Plan and guild notes are saved only when dirty, while every other store is saved
            // unconditionally. Fame and activities are read before being saved. The archive is
            // built from the files on disk, so anything not flushed here would be missing from it.
            if(PlanDirty()) SavePlan(); if(GuildDirty()) SaveGuildNotes(); SaveCombatLive(); SaveSilver(); ReadFame(); SaveFame(); ReadActivities(); SaveActivities(); SaveJournal(); CapturePlay(false); SaveUniverse(); SaveStatsView(); SavePreparations(); SaveReminders(); ArchiveClosedSessions();
        }

        byte[] BuildBackup(bool includeEconomic=true) {
            FlushForBackup();
            // Only guilds whose register the user may use are exported. excluded counts the
            // accounts and chests dropped by that filter. For example, 5 accounts plus 3 chests in
            // D, with 4 plus 1 exported, gives 8 minus 5, so 3 excluded.
            Data exportedData=GuildPermissionRules.Exportable(D,registerGuilds.Keys.Where(CanUseGuildRegister));int excluded=D.GuildAccounts.Count+D.GuildChests.Count-exportedData.GuildAccounts.Count-exportedData.GuildChests.Count;
            // book.json comes from the filtered data rather than the file, and the economic
            // journal is handled separately. Every other known name is copied as text if present,
            // and any single file over 8000000 bytes aborts the whole backup.
            Dictionary<string,string> files=new Dictionary<string,string>{{"book.json",Model.Json().Serialize(exportedData)}};string directory=Path.GetDirectoryName(store.PathName); foreach(string name in CompleteBackup.Names.Where(x=>x!="book.json" && x!="economic-journal-v1.json")) { string path=Path.Combine(directory,name); if(File.Exists(path)) { if(new FileInfo(path).Length>8000000) throw new Exception("Archive trop volumineuse : "+name); files.Add(name,File.ReadAllText(path)); } }
            // The economic journal is added as a snapshot only when requested and its sqlite file
            // exists. Monthly session files go under a "session-history/" prefix, with the same
            // 8000000-byte cap.
            if(includeEconomic && File.Exists(Path.Combine(directory,"economic-journal-v1.sqlite3"))) files.Add("economic-journal-v1.json",EconomicStore().Snapshot()); foreach(string path in SessionHistory.Files(directory)) { string name="session-history/"+Path.GetFileName(path); if(new FileInfo(path).Length>8000000) throw new Exception("Archive mensuelle trop volumineuse."); files.Add(name,File.ReadAllText(path)); }
            byte[] bytes=CompleteBackup.Pack(files,excluded);
            return bytes;
        }

        async Task ExportCompleteBackup() {
            // The 20000000-byte check runs before the dialog, so an oversized archive is reported
            // without asking for a path. Cancelling the dialog returns without writing or showing
            // a notice. The default file name uses local time down to the minute.
            try { FlushForBackup(); byte[] bytes=BuildBackup();if(bytes.Length>20000000) throw new Exception("Export trop volumineux.");using(SaveFileDialog d=new SaveFileDialog{Title="Exporter une sauvegarde",Filter="Sauvegarde SOLNERA|*.tbwbackup",FileName="SOLNERA-export-"+DateTime.Now.ToString("yyyyMMdd-HHmm"),AddExtension=true}) { if(d.ShowDialog(this)!=DialogResult.OK) return; CompleteBackup.WriteAtomic(d.FileName,bytes); } Ui("Export créé. Il n’a pas été envoyé au VPS ; conserve-le précieusement."); }
            catch(Exception ex) { MessageBox.Show(ex.Message,ProductInfo.Name,MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        }

        async Task RestoreBackupFile() {
            // Surfaces any restore failure as a warning box instead of letting it escape the
            // button handler.
            try { await ChooseBackupRestore(); } catch(Exception ex) { MessageBox.Show(ex.Message,ProductInfo.Name,MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        }





        static Form HubDialog(string title,int height) { return new Form{Text=title,Width=760,Height=height,MinimumSize=new Size(640,480),StartPosition=FormStartPosition.CenterParent,BackColor=Theme.Bg,ForeColor=Theme.Text,Font=Theme.Font(10),MinimizeBox=false,MaximizeBox=false}; }
        static FlowLayoutPanel HubBody(Form form) { var body=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(18)};form.Controls.Add(body);return body; }
        /// <summary>
        /// UseMnemonic is off so an ampersand in the text is shown literally rather than as an
        /// access key.
        /// </summary>
        static Label HubNote(Control body,string text,int height) { Label note=Theme.Label(text,10,Theme.Text);note.Width=675;note.Height=height;note.UseMnemonic=false;body.Controls.Add(note);return note; }
        static ComboBox HubCombo() { return new ManagerComboBox {Width=670,DropDownStyle=ComboBoxStyle.DropDownList};}
        /// <summary>
        /// The caption just added is the last child of body. Storing it in the control's Tag links
        /// each field to its caption label.
        /// </summary>
        static void HubField(Control body,string title,Control control) { HubNote(body,title,24); Control label=body.Controls[body.Controls.Count-1]; control.Tag=label;control.Margin=new Padding(0,0,0,10);body.Controls.Add(control); }
        static ManagerButton HubButton(Control body,string text,Action action) { var button=new ManagerButton{Text=text,Width=315,Height=38,Margin=new Padding(0,4,8,4)};button.Click+=delegate { action(); };body.Controls.Add(button);return button; }
        /// <summary>
        /// Waits until the form is shown. A browser start failure only shows a message, and the
        /// preparation browser and player connection are still attempted afterwards, each with its
        /// own error path.
        /// </summary>
        internal void EnableCentralBrowser() { Shown+=async delegate { try { await centralBrowser.StartAsync(); } catch(Exception ex) { centralBrowser.BrowserMessage("Navigateur central indisponible : "+ex.Message,"Réinstalle le Runtime WebView2 Evergreen, puis rouvre Central. Live, partie et annexes restent utilisables : "+ex.GetType().FullName); } EnablePreparationBrowser(); try { await InitializePlayerConnection(); } catch(Exception ex) { SetPlayerStatus("Connexion impossible: "+ex.Message); } }; }
        void MakeCentralPage()
        {
            Panel centralHost=workspace.AddPage();
            centralBrowser=new CentralBrowser(null,false);
            centralHost.Controls.Add(centralBrowser);
        }
        void OpenManager() { Navigate(11);
            centralBrowser.Navigate("https://craft.portal.example/manager/"); }
        string ChestPricesPath { get { return Path.Combine(Path.GetDirectoryName(store.PathName),"chest-price-references-v1.json"); } }
        void MakeChestSummaryPage(Control host) {
            host.Padding=Padding.Empty;
            TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,44));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,52));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));host.Controls.Add(layout);
            // Both the player filter text and the price location feed the summary, and their
            // handlers are attached further down.
            FlowLayoutPanel top=Flow();top.Padding=Padding.Empty;PlainHints.Cue(chestPlayerSearch,"Filtrer un joueur");top.Controls.Add(chestPlayerSearch);top.Controls.Add(ValuationButton());Add(top,"Prix de référence",EditChestPrices);Add(top,"Exporter le bilan joueurs",ExportChestPlayers);layout.Controls.Add(top,0,0);chestSummaryInfo.Dock=DockStyle.Fill;chestSummaryInfo.Padding=new Padding(3,5,3,0);layout.Controls.Add(chestSummaryInfo,0,1);
            ManagerTabs tabs=new ManagerTabs{Dock=DockStyle.Fill,Margin=Padding.Empty};TabPage chestPage=Page(tabs,"Joueurs × coffres");chestPage.Padding=Padding.Empty;chestPage.Controls.Add(chestPlayers);TabPage playerPage=Page(tabs,"Total par joueur");playerPage.Padding=Padding.Empty;playerPage.Controls.Add(chestPlayerTotals);TabPage storedPage=Page(tabs,"Totaux des coffres");storedPage.Padding=Padding.Empty;storedPage.Controls.Add(chestChestTotals);layout.Controls.Add(tabs,0,2);
            // Clipboard copy is disabled on all three grids, and columns size to the displayed
            // cells.
            foreach(DataGridView grid in new[]{chestPlayers,chestPlayerTotals,chestChestTotals}){grid.ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells;}
            chestPlayerSearch.TextChanged+=delegate { RefreshChestSummary(); };
            chestPriceLocation.TextChanged+=delegate { RefreshChestSummary(); };
            // A cache over 4000000 bytes, or one failing Validate, is treated as unreadable:
            // saving gets blocked and an empty book is used. The book and the save callback are
            // then handed to ChestPrices, so later edits persist through SaveChestPrices.
            try { if(File.Exists(ChestPricesPath)) { if(new FileInfo(ChestPricesPath).Length>4000000) throw new Exception();chestPriceBook=Model.Json().Deserialize<ChestPriceBook>(File.ReadAllText(ChestPricesPath)); ChestPrices.Validate(chestPriceBook); } } catch { chestPricesBlocked=true;chestPriceBook=new ChestPriceBook(); }ChestPrices.Book=chestPriceBook;ChestPrices.Persist=SaveChestPrices;
        }
        List<GuildChest> SummaryChests() {
            GuildChest selected=SelectedChest();
            // Returns an empty list when no chest is selected or the user lacks rights on its
            // guild. The summary then shows its guidance text.
            if(selected==null || !CanUseGuildRegister(selected.DiscordGuildId)) return new List<GuildChest>();
            // Groups every chest of the same Discord guild on the same server as the selected one.
            return D.GuildChests.Where(x=>x.DiscordGuildId==selected.DiscordGuildId && x.Server==selected.Server).ToList();
        }
        Func<GuildChest,ChestEntry,decimal?> ChestPriceLookup(string region) {
            // The price index is built once per call, for the region, the typed location and the
            // current UTC time, and then reused for every lookup.
            var index=ChestPrices.Index(chestPriceBook,region,chestPriceLocation.Text,DateTime.UtcNow);
            // The chest argument is ignored. A variant missing from the index yields null, which
            // counts as an unpriced movement.
            return (chest,entry)=>{decimal unit;return index.TryGetValue(ChestPrices.Variant(entry),out unit)?unit:(decimal?)null;};
        }
        void RefreshChestSummary() {
            var chests=SummaryChests();
            if(chests.Count==0) { chestPlayers.DataSource=null;chestPlayerTotals.DataSource=null;chestChestTotals.DataSource=null;chestSummaryInfo.Text="Choisis un coffre et vérifie tes droits Discord pour afficher le bilan de ses coffres associés.";return; }
            var result=ChestSummary.Calculate(chests,ChestPriceLookup(chests[0].Server),chestPlayerSearch.Text);
            // The search text is passed to Calculate and also applied here to rows and per-player
            // totals. Chest totals are not filtered here.
            Func<ChestSummaryRow,bool> filter=x=>string.IsNullOrWhiteSpace(chestPlayerSearch.Text) || (x.Player??"").IndexOf(chestPlayerSearch.Text,StringComparison.OrdinalIgnoreCase)>=0;
            chestSummaryRows=result.Rows.Where(filter).ToList();
            // The status reads complete only when every movement had a price, for example 12/12;
            // 11/12 shows missing or old prices.
            chestPlayers.DataSource=chestSummaryRows.Select(x=>new {Player=x.Player,Chest=x.ChestName,Dépôts=x.Deposits,Retraits=x.Withdrawals,Variation=x.Net,Valeur=x.NetValue,Prix=x.Priced+"/"+x.Movements,Statut=x.Priced==x.Movements?"Prix complets":"Prix manquants ou anciens"}).ToList();
            chestPlayerTotals.DataSource=result.Players.Where(filter).Select(x=>new {Player=x.Player,Dépôts=x.Deposits,Retraits=x.Withdrawals,Variation=x.Net,Valeur=x.NetValue,Prix=x.Priced+"/"+x.Movements}).ToList();
            chestChestTotals.DataSource=result.Chests.Select(x=>new {Chest=x.ChestName,Dépôts=x.Deposits,Retraits=x.Withdrawals,Variation=x.Net,Valeur=x.NetValue,Prix=x.Priced+"/"+x.Movements}).ToList();
            foreach(DataGridView grid in new[]{chestPlayers,chestPlayerTotals,chestChestTotals})
                foreach(DataGridViewColumn column in grid.Columns) {
                    column.HeaderText=column.HeaderText.Replace('_',' ');
                    if(column.ValueType==typeof(long) || column.ValueType==typeof(decimal) || column.ValueType==typeof(decimal?)) column.DefaultCellStyle.Format="N0";
                    // Null cells, such as an unknown value, display as a dash.
                    column.DefaultCellStyle.NullValue="—";
                }
            var total=result.Total;
            // chests[0] stands for the whole group, which is safe because SummaryChests returns a
            // single guild and server. The net format prints 1234 as "+ 1,234" (separator per
            // culture), -50 as "- 50" and 0 as "0". A null net value reports priced over total
            // movements instead of a silver amount.
            chestSummaryInfo.Text=chests.Count+" coffres de "+chests[0].Guild+(string.IsNullOrWhiteSpace(chestPlayerSearch.Text)?"":" · filtre : "+chestPlayerSearch.Text)+" · "+chests[0].Server+" · dépôts "+total.Deposits.ToString("N0")+" / retraits "+total.Withdrawals.ToString("N0")+" · variation globale "+total.Net.ToString("+ #,0;- #,0;0")+" objets"+"\nValeur nette : "+(total.NetValue.HasValue?total.NetValue.Value.ToString("N0")+" silvers estimés":"incomplète · "+total.Priced+"/"+total.Movements+" mouvements chiffrés")+" · prix de référence à "+chestPriceLocation.Text+", avant frais. Historique partiel, pas le stock réel."+(chestPricesBlocked?" Cache illisible préservé.":"");
        }
        /// <summary>
        /// Validation runs first, and the blocked flag then refuses writing so the unreadable cache
        /// is preserved. The 4000000 UTF-8 byte limit matches the load limit, so any file written
        /// here can be read back.
        /// </summary>
        void SaveChestPrices() { ChestPrices.Validate(chestPriceBook);if(chestPricesBlocked)throw new Exception("Ancien cache des estimations illisible préservé ; nouveaux prix seulement en mémoire.");string text=Model.Json().Serialize(chestPriceBook);if(System.Text.Encoding.UTF8.GetByteCount(text)>4000000)throw new Exception("Cache d’estimations trop grand.");Model.AtomicWrite(ChestPricesPath,text); }
    }
}
