/*
 * Connects this PC's settings and projects to a per-account sync service and keeps a local journal
 * of economic operations, both as pages of the main form. SyncRequest carries every exchange with
 * the server and checks that the same Discord account is signed in before and after the call.
 * ApplySyncDocument writes a received document into local state after first keeping a copy of the
 * old one. RenderDeviceSync compares each sync key's local file with its remembered revision and
 * shows the result. The journal page loads rows from a SQLite store, and RefreshEconomicJournal,
 * FilterEconomicRows and RenderEconomicRows then run in that order, with filter state and the page
 * index shared between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZalviVan {
  public partial class FormApp : Form {
    /// <summary>
    /// A call with consent takes priority over one with pending, and with neither it becomes a read
    /// of one key. Only the two write forms fetch a fresh session to get a CSRF token. That session
    /// must belong to the same actor as the cached playerSession.
    /// </summary>
    async Task<SyncEnvelope> SyncRequest(string key, SyncDocumentMemory pending = null, bool? consent = null) {
      if (playerSession == null) throw new CompanionRequestError("Connecte ton compte Discord avec Connexions.", 401, 60);
      // The cookie is kept so it can be compared again after the reply. Any change in between
      // means another account signed in while the request was in flight.
      string actor = playerSession.actor, cookie = await centralBrowser.RegisterSessionCookie(), csrf = null;
      if (pending != null || consent.HasValue) {
        PlayerSession session = await CompanionHttp.Get<PlayerSession>("/api/manager/session", cookie);
        PlayerConnectionRules.Session(session);
        if (session.actor != actor) throw new Exception("Le compte Discord a changé.");
        csrf = session.csrf;
      }
      // The body of an upload carries BaseRevision and PendingId, so the server can see which
      // revision the edit was made from and which operation it is.
      SyncEnvelope reply = consent.HasValue ? await SyncTransport.Send("/api/manager/sync-consent", cookie, csrf, new { enabled = consent.Value })
        : pending != null ? await SyncTransport.Send("/api/manager/sync", cookie, csrf, new { key = key, body = pending.PendingBody, base_revision = pending.BaseRevision, operation_id = pending.PendingId })
        : await SyncTransport.Send("/api/manager/sync?key=" + key, cookie);
      if (reply == null) throw new Exception("Réponse de synchronisation vide.");
      // The reply's actor and check time are passed to HubRules.Proof along with the expected
      // actor, so a reply for another account is not accepted.
      HubRules.Proof(reply.actor, reply.checked_at, actor);
      // The cookie is read a second time after the network round trip. The reply is dropped if the
      // signed-in session changed during the await.
      if (cookie != await centralBrowser.RegisterSessionCookie()) throw new Exception("Le compte Discord a changé.");
      return reply;
    }
    /// <summary>
    /// DeviceSyncRules.Document checks the key and text before anything is written. The current
    /// local document is then saved to sync-before, even if the apply later throws because a
    /// blocked flag is set.
    /// </summary>
    void ApplySyncDocument(string key, string text) {
      DeviceSyncRules.Document(key, text);
      string before = Path.Combine(DataRoot, "sync-before");
      Directory.CreateDirectory(before);
      // The file name joins a UTC yyyyMMdd-HHmmss stamp, a 32-character GUID and the key. Two
      // snapshots taken in the same second never share a name.
      Model.AtomicWrite(Path.Combine(before, System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + System.Guid.NewGuid().ToString("N") + "-" + key + ".json"), LocalSyncDocument(key));
      // Only the 30 newest snapshots by last write time are kept. With 31 files, the oldest one is
      // deleted.
      foreach (string stale in Directory.GetFiles(before, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Skip(30)) File.Delete(stale);
      // Each case checks its blocked or busy flag before deserializing, so a refused document
      // leaves that part's local state as it was. A key with no case here changes nothing after
      // the snapshot.
      switch (key) {
        case "interface":
          if (statsMemoryBlocked) throw new Exception("Les anciens réglages sont conservés ; restauration nécessaire.");
          SyncedInterface presentation = Model.Json().Deserialize<SyncedInterface>(text);
          dashboardPeriod.SelectedIndex = presentation.DashboardPeriod;
          bookPeriod.SelectedIndex = presentation.SilverPeriod;
          ApplyNavigationChoices(presentation.Navigation);
          break;
        case "prices":
          if (valuationSettingsBlocked) throw new Exception("Anciennes préférences de prix préservées.");
          ValuationSettings prices = Model.Json().Deserialize<ValuationSettings>(text);
          // The file is written first and the in-memory settings are replaced afterwards. A failed
          // write leaves both the file and the running settings unchanged.
          Model.AtomicWrite(ValuationPath, Model.Json().Serialize(prices)); valuationSettings = prices; RefreshValuationSettings(); break;
        case "reminders":
          if (reminderBlocked) throw new Exception("Anciens rappels préservés.");
          SyncedReminders remote = Model.Json().Deserialize<SyncedReminders>(text);
          callReminderPrefs.Minutes = remote.Minutes; callReminderPrefs.Enabled = remote.Enabled; callReminderPrefs.Sound = remote.Sound; callReminderPrefs.Changes = remote.Changes; SaveReminders(); break;
        case "projects":
          if (preparationBusy || preparationBlocked) throw new Exception("Termine la préparation en cours avant de recevoir ces projets.");
          // ProductionRules.Validate runs before the write, so an invalid book never reaches
          // ProductionPath. preparationPlans is then pointed at the new book's Plans.
          ProductionBook book = Model.Json().Deserialize<ProductionBook>(text); ProductionRules.Validate(book); Model.AtomicWrite(ProductionPath, Model.Json().Serialize(book)); production = book; preparationPlans = production.Plans; ReloadPreparations(null); break;
      }
    }
    /// <summary>
    /// Produces the short text shown in the sync grid. Any key other than projects, interface or
    /// prices is read as reminders.
    /// </summary>
    string SyncDescription(string key, string body) {
      if (body == null) return "Aucune donnée";
      // Lists the plan count, the stock type count and the names of at most the first three plans.
      if (key == "projects") { ProductionBook book = Model.Json().Deserialize<ProductionBook>(body); return book.Plans.Count + " projets · " + book.Stock.Count + " types de stock · " + string.Join(", ", book.Plans.Take(3).Select(x => x.Name)); }
      if (key == "interface") { SyncedInterface presentation = Model.Json().Deserialize<SyncedInterface>(body); return (presentation.Navigation.Simple ? "Mode simple" : "Menu complet") + " · " + presentation.Navigation.Favorites.Length + " outils · périodes " + presentation.DashboardPeriod + " / " + presentation.SilverPeriod; }
      if (key == "prices") return Model.Json().Deserialize<ValuationSettings>(body).Description;
      SyncedReminders reminders = Model.Json().Deserialize<SyncedReminders>(body);
      return (reminders.Enabled ? "Rappels actifs" : "Rappels arrêtés") + " · " + reminders.Minutes + " minutes · son " + (reminders.Sound ? "oui" : "non");
    }
    /// <summary>
    /// Returns at once until MakeDevicePage has created syncNotice. Before that, the grid is not on
    /// any page.
    /// </summary>
    void RenderDeviceSync() {
      if (syncNotice == null) return;
      syncShown = DeviceSyncRules.Keys.ToList();
      syncGrid.DataSource = syncShown.Select(key => {
        SyncDocumentMemory memory = deviceSync.Documents.FirstOrDefault(item => item.Key == key); string local;
        // If the local document cannot be read, the key still gets a row, showing the stored
        // revision and no description.
        try { local = LocalSyncDocument(key); } catch { return new {
          Element = DeviceSyncRules.Label(key), Etat = "Fichier local à vérifier", Version = memory == null ? 0 : memory.BaseRevision, Ce_PC = "Indisponible", Autre_version = "" }; }
        bool conflict = syncConflicts.TryGetValue(key, out SyncRow other);
        // A key counts as not synced when it has no memory yet, when the hash of the local text
        // differs from the last base, or when an upload is still waiting for an answer.
        bool pending = memory == null || memory.BaseHash != DeviceSyncRules.Hash(local) || memory.PendingId != null;
        return new {
          Element = DeviceSyncRules.Label(key), Etat = conflict ? "Choix nécessaire" : !deviceSync.Enabled ? "Désactivé" : pending ? "À vérifier / envoyer" : "Synchronisé", Version = memory == null ? 0 : memory.BaseRevision,
          Ce_PC = SyncDescription(key, local), Autre_version = conflict ? SyncDescription(key, other.body) + " · PC " + (other.device ?? "").Substring(0, Math.Min(6, (other.device ?? "").Length)) : ""
        };
      }).ToList();
      syncGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
      // Anonymous-type property names become the column names. Underscores are turned into spaces
      // for the headers, and the two description columns are made wider.
      foreach (DataGridViewColumn column in syncGrid.Columns) { column.HeaderText = column.HeaderText.Replace('_',' '); column.Width = column.Name == "Ce_PC" || column.Name == "Autre_version" ? 300 : 165; }
      // The warning is shown whenever the sync memory belongs to an actor other than the one
      // signed in, including when nobody is signed in.
      syncNotice.Text = ((deviceSync.Actor != null && (playerSession == null || deviceSync.Actor != playerSession.actor)) ? "Connecte le compte Discord associé pour reprendre. Aucune donnée n’est envoyée sous un autre compte.\n" : "") + syncMessage;
    }
    /// <summary>
    /// The four rows hold the intro, the buttons, the grid that fills the rest, and the notice.
    /// syncNotice is assigned here, which turns on RenderDeviceSync.
    /// </summary>
    void MakeDevicePage(Control page) {
      TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(8) };
      table.RowStyles.Add(new RowStyle(SizeType.Absolute, 100)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 86)); table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
      page.Controls.Add(table);
      Label intro = Theme.Label("MES APPAREILS\nRetrouve tes réglages et projets sur un autre PC avec le même compte Discord. Active cette option sur chaque appareil. Les modifications hors connexion sont conservées localement ; les conflits demandent un choix. Les historiques de mesures et registres de guilde restent hors de cette synchronisation.", 10, Theme.Text); intro.Dock = DockStyle.Fill; table.Controls.Add(intro, 0, 0);
      FlowLayoutPanel buttons = Flow(); buttons.WrapContents = true; buttons.AutoScroll = false;
      // Each button starts an async task without awaiting it. The click handler returns at once,
      // and the task's own code must deal with its errors.
      HubButton(buttons, "Activer sur ce PC", () => { Task ignored = EnableDeviceSync(); });
      HubButton(buttons, "Vérifier maintenant", () => { Task ignored = SynchronizeDevice(true); });
      HubButton(buttons, "Désactiver", () => { Task ignored = DisableDeviceSync(); });
      HubButton(buttons, "Conserver ce PC", () => { Task ignored = ResolveSyncConflict(true); });
      HubButton(buttons, "Recevoir l’autre version", () => { Task ignored = ResolveSyncConflict(false); });
      foreach (Control button in buttons.Controls) { button.Width = 230; button.Height = 32; button.Margin = new Padding(0, 0, 6, 4); }
      table.Controls.Add(buttons, 0, 1);
      table.Controls.Add(syncGrid, 0, 2);
      syncNotice = Theme.Label(syncMessage, 10, Theme.Gold); syncNotice.Dock = DockStyle.Fill; table.Controls.Add(syncNotice, 0, 3);
    }
    /// <summary>
    /// Builds a new store on each call, pointing to a SQLite file in the same folder as the main
    /// store's file.
    /// </summary>
    EconomicJournalStore EconomicStore() { return new EconomicJournalStore(Path.Combine(Path.GetDirectoryName(store.PathName), "economic-journal-v1.sqlite3")); }
    void MakeEconomicJournalPage(Control page) {
      TableLayoutPanel t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
      // Six fixed-height rows come before a seventh row that takes the rest of the space for the
      // grid.
      foreach (int h in new[]{ 44, 46,46,100,54,40 }) t.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
      t.RowStyles.Add(new RowStyle(SizeType.Percent,100)); page.Controls.Add(t);
      FlowLayoutPanel a = Flow(); a.AutoScroll = false; a.Padding = Padding.Empty;
      Add(a, "Ajouter", () => EditEconomicRow(null)); Add(a, "Vérifier / corriger", EditSelectedEconomic);
      Add(a, "Importer CSV", ImportEconomicCsv); Add(a, "Exporter CSV", ExportEconomicCsv);
      Add(a, "Actualiser", RefreshEconomicJournal);
      Add(a, "Aide", () => MessageBox.Show(this, "Seules les opérations confirmées entrent dans les totaux. Un courrier est un avis à vérifier, pas un crédit bancaire.\n\nLe coût d’acquisition concerne les objets vendus, frais d’achat inclus. Vide signifie inconnu ; saisis 0 seulement pour une absence de frais confirmée.\n\nLe CSV comprend toutes les lignes des filtres choisis, même sur plusieurs pages. Pour une copie complète, remets tous les personnages, tous les types, l’objet vide et les dates décochées.\n\nCe journal reste local et séparé du portefeuille. Il est inclus dans les sauvegardes locales complètes. Il reste exclu des copies VPS et de la synchronisation entre PC. Conserve aussi un export CSV complet séparé.", "Journal économique"));
      foreach (Button button in a.Controls.OfType<Button>()) { button.Height = 32; }
      t.Controls.Add(a,0,0);
      a = Flow(); a.AutoScroll = false; a.Controls.Add(econOwner); econKind.Items.AddRange(new object[]{"Toutes les opérations","Achats","Ventes","Frais","Remboursements","À qualifier"}); econKind.SelectedIndex=0; a.Controls.Add(econKind); var itemLabel = Theme.Label("Objet",9,Theme.Muted); itemLabel.Width=42; a.Controls.Add(itemLabel); a.Controls.Add(econItem);
      t.Controls.Add(a,0,1);
      a = Flow(); a.AutoScroll = false; var fromLabel = Theme.Label("Du",9,Theme.Muted); fromLabel.Width=26; a.Controls.Add(fromLabel); a.Controls.Add(econFrom); var untilLabel = Theme.Label("au inclus",9,Theme.Muted); untilLabel.Width=65; a.Controls.Add(untilLabel); a.Controls.Add(econUntil);
      Add(a,"Tout l’historique",() => { econFrom.Checked=econUntil.Checked=false; FilterEconomicRows(); });
      foreach (Button button in a.Controls.OfType<Button>()) { button.Height = 30; }
      t.Controls.Add(a,0,2);
      TableLayoutPanel strip = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=4, RowCount=1}; EconomicMetric[] metrics = new[] { econPurchases,econSales,econFees,econProfit }; for (int i=0;i<4;i++) { strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25)); metrics[i].Dock=DockStyle.Fill; metrics[i].Margin=new Padding(3); strip.Controls.Add(metrics[i],i,0); }
      t.Controls.Add(strip,0,3); econStatus.Dock=DockStyle.Fill; econStatus.Padding=new Padding(3,4,3,0); t.Controls.Add(econStatus,0,4);
      // Page suivante is capped at (Count-1)/200. With 401 rows that is 2, so the last page index
      // is 2, the third page. With no rows the cap becomes Max(0, 0) = 0.
      a = Flow(); a.AutoScroll = false; a.Padding = Padding.Empty; Add(a, "Page précédente", () => { econPage = Math.Max(0, econPage - 1); RenderEconomicRows(); }); Add(a, "Page suivante", () => { econPage = Math.Min(Math.Max(0,(econFiltered.Count-1)/200), econPage + 1); RenderEconomicRows(); }); var pageLabel = Theme.Label("200 lignes/page · export de tous les résultats filtrés",9,Theme.Muted); pageLabel.Width=360; pageLabel.Height=32; a.Controls.Add(pageLabel);
      foreach (Button button in a.Controls.OfType<Button>()) { button.Height = 32; }
      t.Controls.Add(a,0,5);
      econGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells; t.Controls.Add(econGrid,0,6);
      // Each filter control re-filters when it changes. Every change therefore sends the view back
      // to page 0.
      econOwner.SelectedIndexChanged += (o,e) => FilterEconomicRows(); econKind.SelectedIndexChanged += (o,e) => FilterEconomicRows(); econItem.TextChanged += (o,e) => FilterEconomicRows(); econFrom.ValueChanged += (o,e) => FilterEconomicRows(); econUntil.ValueChanged += (o,e) => FilterEconomicRows();
      // A RowIndex of -1 is the header row, so a double-click on a header opens no editor.
      econGrid.CellDoubleClick += (o,e)=>{ if(e.RowIndex >= 0) Run(EditSelectedEconomic); };
      // A store that fails to load only sets the status text. The rest of the page is still built.
      try { RefreshEconomicJournal(); } catch (Exception ex) { econStatus.Text = "Journal non chargé : " + ex.Message + " Les autres données restent conservées."; }
    }
    /// <summary>
    /// Any market mails are sent into the store before it loads. The owner list is then rebuilt
    /// with Tous les personnages as entry 0, followed by the distinct owners, compared and sorted
    /// without regard to case.
    /// </summary>
    void RefreshEconomicJournal() { var store = EconomicStore(); if (D.MarketMails.Count>0) store.Sync(D.MarketMails); econRows = store.Load();
      // econUpdating stops the SelectedIndexChanged caused by Clear and AddRange from filtering
      // early. The previous owner is selected again if still present, and the list then filters
      // once.
      string preferred=econOwner.SelectedItem as string; econUpdating=true; try { string[] owners = new[]{"Tous les personnages"}.Concat(econRows.Select(x=>AldeTro.MailRules.Owner(x.Player,x.Server)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x)).ToArray(); econOwner.Items.Clear(); econOwner.Items.AddRange(owners); econOwner.SelectedItem = owners.Contains(preferred)?preferred:owners[0]; } finally { econUpdating=false; } FilterEconomicRows(); }
    /// <summary>
    /// Owner index 0 and kind index 0 mean no filter. Any other kind index i maps to Kinds[i-1].
    /// The Until date moves to midnight of the next day, so a chosen day is included in full. Both
    /// dates are local midnights converted to UTC. On error the list, grid and metrics are cleared
    /// so no stale totals remain.
    /// </summary>
    void FilterEconomicRows() { if (econUpdating || econKind.SelectedIndex<0) return; try { econFilterError=null; econFiltered = EconomicJournal.Filter(econRows, econOwner.SelectedIndex<=0?null:econOwner.SelectedItem as string, econItem.Text, econFrom.Checked?(DateTime?)econFrom.Value.Date.ToUniversalTime():null, econUntil.Checked?(DateTime?)econUntil.Value.Date.AddDays(1).ToUniversalTime():null, econKind.SelectedIndex<=0?null:EconomicJournal.Kinds[econKind.SelectedIndex-1]); econPage=0; RenderEconomicRows(); } catch (Exception ex) { econFiltered.Clear(); econGrid.DataSource=null; econFilterError=ex.Message; foreach (var m in new[]{econPurchases,econSales,econFees,econProfit}) m.UpdateValue("—",Theme.Muted); econStatus.Text=ex.Message; } }
    /// <summary>
    /// The totals cover all filtered rows, but the grid shows only the 200 rows of the current
    /// page. A null profit shows À compléter, and the comparison with zero is false when the profit
    /// is null, so gold is used. The hidden Id column is what EditSelectedEconomic reads. Money
    /// cells show Inconnu for nulls rather than zero.
    /// </summary>
    void RenderEconomicRows() { var totals=EconomicJournal.Totals(econFiltered); econPurchases.UpdateValue(totals.Purchases.ToString("N2"),Theme.Red); econSales.UpdateValue(totals.Sales.ToString("N2"),Theme.Gold); econFees.UpdateValue(totals.KnownFees.ToString("N2")+(totals.UnknownFees>0?" + ?":""),Theme.Gold); econProfit.UpdateValue(totals.RealizedProfit.HasValue?totals.RealizedProfit.Value.ToString("+#,0.00;-#,0.00;0.00"):"À compléter",totals.RealizedProfit<0?Theme.Red:Theme.Gold); econGrid.DataSource=econFiltered.Skip(econPage*200).Take(200).Select(x=>new {
      Id=x.Id, Date=EconomicJournal.Utc(x.At).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), Personnage=x.Player, Serveur=x.Server, Type=EconomicJournal.Label(x.Kind), Objet=x.Item.Length==0?"—":MailItems.Label(x.Item), Quantité=x.Quantity, Prix_unitaire=x.UnitPrice, Brut=x.Gross, Frais=x.Taxes, Coût_achat_vendus=x.AcquisitionCost, Vérification=x.Confirmed?"Confirmé":"À vérifier", Origine=x.Source=="Mail"?"Courrier":x.Source=="Csv"?"Import CSV":"Saisie"
      }).ToList(); if (econGrid.Columns.Contains("Id")) econGrid.Columns["Id"].Visible=false; foreach (DataGridViewColumn c in econGrid.Columns) { c.HeaderText=c.HeaderText.Replace('_',' '); c.MinimumWidth=c.Name=="Objet"?190:c.Name=="Date"?155:90; if (new[]{"Prix_unitaire","Brut","Frais","Coût_achat_vendus"}.Contains(c.Name)) { c.DefaultCellStyle.Format="N4"; c.DefaultCellStyle.NullValue="Inconnu"; } }
      // The page count is (Count+199)/200 with a minimum of 1. For 401 rows that gives 3, and for
      // 0 rows it gives 1.
      string cash=totals.CashNet.HasValue?totals.CashNet.Value.ToString("+#,0.00;-#,0.00;0.00")+" silver":"incomplète (frais inconnus)"; econStatus.Text=econFiltered.Count+" opération(s) · page "+(econPage+1)+"/"+Math.Max(1,(econFiltered.Count+199)/200)+" · "+totals.Pending+" à vérifier, exclue(s) des totaux. Variation de trésorerie : "+cash+".\n"+totals.UnknownFees+" frais inconnus · "+totals.UnknownAcquisition+" vente(s) sans coût d’achat. Aucun coût ni taxe n’est supposé nul.\nJournal local séparé du portefeuille, inclus dans les sauvegardes locales ; hors copies VPS et synchronisation. Export CSV complet conseillé."; }
    /// <summary>
    /// The row is found by its hidden Id in econRows, not by its position in the grid. If the Id is
    /// missing, it asks for a refresh instead of editing stale data.
    /// </summary>
    void EditSelectedEconomic() {
      if (econGrid.CurrentRow==null) throw new Exception("Sélectionne une opération."); string id=Convert.ToString(econGrid.CurrentRow.Cells["Id"].Value); EconomicTransaction row=econRows.FirstOrDefault(x=>x.Id==id); if (row==null) throw new Exception("Actualise le journal."); EditEconomicRow(row); }
  }
}
