/*
 * Drives the form's statistics, session-history and gathering pages, and remembers how the
 * statistics views were last set. `MakeStatisticsPages` builds the three pages and wires their
 * events. `RefreshStatistics` rebuilds the source list while `statUpdating` is set, then calls
 * `RefreshRankings`, which ranks either an imported report or the manual combats of the `selected`
 * session. `RememberStatsView` copies control state into a new `StatsViewMemory` and marks it
 * dirty by comparing its JSON with the last saved text, and `SaveStatsView` writes only when that
 * flag is set. Imports, deletions and edits each call `Save` and then refresh the views; a support
 * diagnostic is also gathered here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace ZalviVan {
public partial class FormApp : Form {
/// <summary>
/// Selects `id` only when it is one of the data source's keys, or matches an item's current-culture
/// text. A null `id`, a combo without a `DataSource`, or an unknown id leaves the current selection
/// unchanged.
/// </summary>
static void ChooseCombo(ComboBox combo, string id) {
    if (id == null || combo.DataSource == null) return;
    var values = combo.DataSource as IEnumerable<KeyValuePair<string,string>>;
    if (values != null && values.Any(x => x.Key == id)) combo.SelectedValue = id;
    else if (combo.Items.Cast<object>().Any(item => Convert.ToString(item, System.Globalization.CultureInfo.CurrentCulture) == id)) combo.SelectedValue = id;
}
/// <summary>
/// Only the listed page numbers are remembered, and nothing is kept before `statsMemoryReady`. The
/// page is stored on `statsView` before `RememberStatsView` runs, so it is kept even when that call
/// returns early because a refresh is under way.
/// </summary>
void RememberStatsPage(int page) {
    if (statsMemoryReady && new[] { 0, 1, 2, 6, 8, 9, 15 }.Contains(page)) { statsView.Page = page; RememberStatsView(); }
}
/// <summary>
/// Returns null for a null value, a value longer than `max`, or any control character. With `max`
/// 100, a 101-character name or a name containing a tab is dropped, so the field is stored as null.
/// </summary>
static string SafeViewText(string value, int max) {
    return value == null || value.Length > max || value.Any(char.IsControl) ? null : value;
}
void RememberStatsView() {
    // Skipped while any refresh or restore is running, because the controls may then hold passing
    // values from a half-rebuilt data source.
    if (!statsMemoryReady || statsMemoryRestoring || combatHistoryUpdating || silverUpdating || activityChanging || dashboardChanging || bookUpdating || statUpdating) return;
    // `CollapsedPanels`, `Navigation` and `Page` come from the current `statsView`; everything
    // else is read from the controls. The `as string` casts give null when a combo has no string
    // value selected.
    var next = new StatsViewMemory {
        CollapsedPanels = statsView.CollapsedPanels,
        Navigation = statsView.Navigation,
        Page = statsView.Page,
        Combat = combatHistory.SelectedValue as string,
        Silver = silverHistory.SelectedValue as string,
        Fame = fameChoice.SelectedValue as string,
        Activity = activityViews.Count == 0 ? null : activityViews[0].Choice.SelectedValue as string,
        DashboardOwner = SafeViewText(dashboardOwner.SelectedValue as string, 250),
        DashboardPeriod = dashboardPeriod.SelectedIndex,
        SilverOwner = SafeViewText(bookOwner.SelectedItem as string, 250),
        SilverPeriod = bookPeriod.SelectedIndex,
        SilverTab = silverTabs.SelectedIndex,
        CombatTab = progressTabs.SelectedIndex,
        DetailsTab = combatTabs.SelectedIndex,
        StatisticSource = statisticSource.SelectedValue as string,
        StatisticMetric = rankMetric.SelectedIndex,
        CombatPlayer = SafeViewText(combatPlayer.Text.Trim(), 100),
        SilverPlayer = SafeViewText(silverPlayer.Text.Trim(), 100),
        FamePlayer = SafeViewText(famePlayer.Text.Trim(), 100)
    };
    // The snapshot is validated before it replaces `statsView`, so the field only ever holds a
    // validated snapshot.
    StatsViewMemory.Validate(next);
    statsView = next;
    // Dirty means the serialized snapshot differs from the text last written. Returning the
    // controls to the saved state therefore clears the flag again.
    statsMemoryDirty = Model.Json().Serialize(statsView) != statsMemorySaved;
}
void SaveStatsView() {
    if (!statsMemoryReady || statsMemoryRestoring || statsMemoryBlocked) return;
    // The snapshot is taken first, so the saved file reflects the controls as they are now.
    RememberStatsView();
    if (!statsMemoryDirty) return;
    string json = Model.Json().Serialize(statsView);
    // `statsMemorySaved` and the dirty flag change only after the write returns. If the write
    // throws, the state stays dirty and a later call tries again.
    Model.AtomicWrite(StatsMemoryPath, json);
    statsMemorySaved = json;
    statsMemoryDirty = false;
}
/// <summary>
/// Setting `SelectedValue` fires the source combo's change handler, which refreshes the rankings
/// when `statUpdating` is clear. The call then switches to page 6.
/// </summary>
internal void SelectReport(string id) { statisticSource.SelectedValue = id; Navigate(6); }
void DeleteImportedReport() {
    // The "manual" source never matches a report id, so it yields null and the removal is refused
    // below. The running-measurement check comes first because it needs a non-null report.
    var report = D.Reports.FirstOrDefault(x => x.Id == statisticSource.SelectedValue as string);
    if (report != null && CombatRunning && report.Id == combatReportId) throw new Exception("Arrête la mesure en cours avant de retirer son rapport.");
    if (report == null) throw new Exception("Sélectionne un rapport importé pour le retirer. Les relevés manuels se corrigent dans Combats & loot.");
    // Only the report is removed from `D.Reports`. The following `RefreshStatistics` no longer
    // finds the removed id, so the source falls back to "manual".
    if (MessageBox.Show("Retirer ce rapport importé du carnet ? Tes sessions et opérations ne seront pas modifiées.", "Rapport importé", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { D.Reports.Remove(report); Save(); RefreshStatistics(); RefreshCombatHistory(null); }
}
/// <summary>
/// Adds three workspace pages in a fixed order: statistics, then history, then gathering.
/// </summary>
void MakeStatisticsPages() {
    Panel statsPage = workspace.AddPage();
    // The five rows are: toolbar (52 px), totals line (36 px), metric and search bar (42 px), tabs
    // (filling the rest) and source note (46 px).
    var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1 }; layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); statsPage.Controls.Add(layout);
    FlowLayoutPanel toolbar = Flow(); toolbar.Controls.Add(statisticSource); Add(toolbar,"Importer rapport SOLNERA",ImportStatistics); Add(toolbar,"Exporter classement",ExportRanking); Add(toolbar,"Retirer rapport",DeleteImportedReport); layout.Controls.Add(toolbar,0,0);
    reportTotals.Dock = DockStyle.Fill; reportTotals.Padding = new Padding(4,6,0,0); layout.Controls.Add(reportTotals,0,1);
    // The item order sets the metric index used everywhere else: 0 damage, 1 healing, 2 damage
    // taken, 3 estimated loot. The index is set before the handlers are attached, so no refresh
    // fires here.
    FlowLayoutPanel control = Flow(); rankMetric.Items.AddRange(new object[] { "Dégâts","Soins","Dégâts subis","Loot estimé"}); rankMetric.SelectedIndex = 0; control.Controls.Add(rankMetric); var search = Theme.Label("Rechercher un joueur", 9, Theme.Muted); search.Width = 150; search.Padding = new Padding(8,4,0,0); control.Controls.Add(search); control.Controls.Add(playerSearch); layout.Controls.Add(control,0,2);
    rankingChart.Dock = DockStyle.Fill; rankingChart.Margin = Padding.Empty; ranking.Margin = Padding.Empty;
    // The tabs show the same ranking as a chart and as a grid, plus the imported report's spells
    // and casts.
    ManagerTabs rankTabs = new ManagerTabs{Dock=DockStyle.Fill}; var rankPage=Page(rankTabs,"Classement"); rankPage.Padding=Padding.Empty; rankPage.Controls.Add(rankingChart); var tablePage=Page(rankTabs,"Chiffres"); tablePage.Padding=Padding.Empty; tablePage.Controls.Add(ranking); var spellPage=Page(rankTabs,"Sorts et lancements"); reportSpellDetails=new SpellDetails(Grid(),Grid()); spellPage.Controls.Add(reportSpellDetails); layout.Controls.Add(rankTabs,0,3);
    sourceNote.Dock = DockStyle.Fill; sourceNote.Padding = new Padding(0,8,0,0); layout.Controls.Add(sourceNote,0,4);
    // Only the source handler checks `statUpdating`, because rebinding the source list raises its
    // change event. The metric and search handlers rely on `RefreshRankings` checking that flag
    // itself.
    statisticSource.SelectedIndexChanged += (o,e) => { if (!statUpdating) RefreshRankings(); }; rankMetric.SelectedIndexChanged += (o,e)=>RefreshRankings(); playerSearch.TextChanged += (o,e)=>RefreshRankings();
    Panel historyPage = workspace.AddPage(); FlowLayoutPanel historyTools = Flow(); Add(historyTools,"Ouvrir la session",OpenHistorySession); Add(historyTools,"Exporter l'historique",ExportHistory); AddGrid(historyPage, history, historyTools);
    // The gathering page has a toolbar row, a totals note row and a grid filling the rest.
    Panel gatherPage = workspace.AddPage(); var gatherLayout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3 }; gatherLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); gatherLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); gatherLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); gatherPage.Controls.Add(gatherLayout);
    FlowLayoutPanel gatherTools = Flow(); Add(gatherTools,"Ajouter une ressource",AddGathering); Add(gatherTools,"Supprimer la sélection",DeleteGathering); Add(gatherTools,"Exporter CSV",ExportGathering); gatherLayout.Controls.Add(gatherTools, 0, 0);
    gatherNote.Dock = DockStyle.Fill; gatherNote.Padding = new Padding(4,8,0,0); gatherLayout.Controls.Add(gatherNote, 0, 1); gatherLayout.Controls.Add(gathering, 0, 2);
}
void RefreshStatistics() {
    // `statisticsSession` records which session the list was built for. When `selected` has
    // changed, the source is reset to "manual".
    statUpdating = true; var key = statisticSource.SelectedValue as string; if (statisticsSession != selected) { key = "manual"; statisticsSession = selected; }
    var sources = new List<KeyValuePair<string,string>> { new KeyValuePair<string,string>("manual","Session sélectionnée • manuel") };
    // Each report is labelled with its character, server and generation time, shown in local time.
    sources.AddRange(D.Reports.Select(x => new KeyValuePair<string,string>(x.Id, x.Character + " · " + x.Server + " • " + DateTime.Parse(x.Generated).ToLocalTime().ToString("dd/MM/yyyy HH:mm"))));
    // Binding raises selection events, which the `statUpdating` guard ignores. The previous key is
    // restored if it is still listed, otherwise "manual" is used.
    statisticSource.DisplayMember="Value"; statisticSource.ValueMember="Key"; statisticSource.DataSource=sources; statisticSource.SelectedValue = sources.Any(x=>x.Key==key)?key:"manual"; statUpdating = false;
    RefreshRankings();
    // Each session's net silver comes from the ledger entries carrying its id. Rows are shown in
    // the reverse of the stored session order.
    history.DataSource = D.Sessions.Select(s => new { Session=s.Name, Personnage=s.Character, Serveur=s.Server, Debut_UTC=s.Started, Fin_UTC=s.Ended, Net_silver=Model.Net(D.Ledger.Where(m=>m.Session==s.Id)), Identifiant=s.Id }).Reverse().ToList();
    // The id column stays in the grid but is hidden, because `OpenHistorySession` reads it from
    // the current row.
    if (history.Columns.Contains("Identifiant")) history.Columns["Identifiant"].Visible = false; history.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
    var loot = D.Gathering.Where(x => x.Session == selected).ToList();
    gathering.DataSource = loot.Select(x => new { Ressource=x.Resource, Palier=x.Tier, Quantite=x.Quantity, Valeur_unitaire=x.UnitValue, Valeur_estimee=x.Total, Identifiant=x.Id }).ToList(); if (gathering.Columns.Contains("Identifiant")) gathering.Columns["Identifiant"].Visible = false;
    // Quantities are summed as `long` so that many rows near the int limit cannot overflow. For
    // example, 3 entries of 1,000,000,000 total 3,000,000,000.
    gatherNote.Text = loot.Sum(x => (long)x.Quantity).ToString("N0") + " unités  ·  " + loot.Sum(x => x.Total).ToString("N0") + " silver estimés — hors recettes et hors loot de combat";
    // Underscores in headers become spaces. Numeric columns are right-aligned, with one decimal
    // for rate, share and minute columns and none for all others.
    foreach (DataGridView grid in new[] { ranking, history, gathering }) foreach (DataGridViewColumn column in grid.Columns) { column.HeaderText = column.HeaderText.Replace('_',' '); if (column.ValueType == typeof(decimal) || column.ValueType == typeof(decimal?) || column.ValueType == typeof(long) || column.ValueType == typeof(int) || column.ValueType == typeof(double)) { column.DefaultCellStyle.Format = (column.Name=="DPS" || column.Name=="HPS" || column.Name=="Part" || column.Name=="Minutes") ? "N1" : "N0"; column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; } }
}
void RefreshRankings() {
    // `UpdateSessionBar` runs even when the method returns early, either during a source rebuild
    // or with no metric selected.
    UpdateSessionBar(); if (statUpdating || rankMetric.SelectedIndex < 0) return;
    var key = statisticSource.SelectedValue as string; var report = D.Reports.FirstOrDefault(x => x.Id == key);
    // With no report (the manual source), the spell details are cleared with nulls and zero
    // seconds.
    reportSpellDetails.UpdateData(report == null ? null : report.Spells, report == null ? null : report.Casts, report == null ? 0 : report.MeasuredSeconds);
    // For the manual source, player rows are built from the selected session's recorded combats.
    currentStats = report == null ? Analytics.Players(D.Combats.Where(x => x.Session == selected)) : report.Rows.ToList();
    // The total covers every player before the search filter is applied, so shares stay
    // group-wide. For example, with a group total of 1,000, a player with 250 shows 25 even when
    // alone in a filtered view. Ties are ordered by player name.
    decimal total = currentStats.Sum(x => Analytics.Value(x, rankMetric.SelectedIndex)); var list = currentStats.Where(x => x.Player.IndexOf(playerSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0).OrderByDescending(x => Analytics.Value(x, rankMetric.SelectedIndex)).ThenBy(x=>x.Player).ToList();
    // Rank is the position in the filtered list. A zero total gives a share of 0 instead of
    // dividing by zero.
    ranking.DataSource = list.Select((x,i)=>new{Rang=i+1,Joueur=x.Player,Dégâts=x.Damage,Soins=x.Healing,Subis=x.Taken,DPS=x.Dps,HPS=x.Hps,Loot_estimé=x.Loot,Part=total==0?0:100*Analytics.Value(x,rankMetric.SelectedIndex)/total}).ToList();
    foreach(DataGridViewColumn column in ranking.Columns){ column.HeaderText=column.HeaderText.Replace('_',' '); if(column.Name=="Part") column.HeaderText="Part (%)"; if(column.Name!="Joueur") column.DefaultCellStyle.Format=(column.Name=="DPS" || column.Name=="HPS" || column.Name=="Part" || column.Name=="Minutes") ? "N1" : "N0";}
    // Maps the metric index to the name of the ranking column that holds its value.
    string selectedMetric = rankMetric.SelectedIndex==1?"Soins":rankMetric.SelectedIndex==2?"Subis":rankMetric.SelectedIndex==3?"Loot_estimé":"Dégâts";
    // Shows rank, player, share and the metric's column, plus DPS for damage or HPS for healing.
    // The player column gets the widest fill weight.
    foreach (DataGridViewColumn column in ranking.Columns) { column.Visible = column.Name=="Rang" || column.Name=="Joueur" || column.Name=="Part" || column.Name==selectedMetric || (rankMetric.SelectedIndex==0 && column.Name=="DPS") || (rankMetric.SelectedIndex==1 && column.Name=="HPS"); column.FillWeight = column.Name=="Joueur"?34:column.Name=="Rang"?12:18; }
    ranking.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    // Icons are looked up only for metrics 0 to 2; loot uses an empty map. Rate is null except for
    // damage and healing, and seconds come only from a report with a positive measured time.
    // `DefaultIfEmpty(0)` makes the maximum 0 for an empty source instead of throwing.
    var icons = rankMetric.SelectedIndex<3 ? MeterDisplay.ObservedIcons(report == null ? null : report.Spells, rankMetric.SelectedIndex) : new Dictionary<string,int>(); rankingChart.UpdateRows(list.Select(x=>new CombatMeterRow{Player=x.Player,Value=Analytics.Value(x,rankMetric.SelectedIndex),Rate=rankMetric.SelectedIndex==0?x.Dps:rankMetric.SelectedIndex==1?x.Hps:null,Seconds=report!=null&&report.MeasuredSeconds>0?report.MeasuredSeconds:(decimal?)null,DurationNote="Durée du rapport",Spell=icons.ContainsKey(x.Player)?icons[x.Player]:(int?)null}),rankMetric.SelectedItem.ToString(),false,total,currentStats.Select(x=>Analytics.Value(x,rankMetric.SelectedIndex)).DefaultIfEmpty(0).Max());
    // Totals are summed over all players of the source and ignore the search text.
    reportTotals.Text = currentStats.Sum(x => x.Damage).ToString("N0") + " dégâts  ·  " + currentStats.Sum(x => x.Healing).ToString("N0") + " soins  ·  " + currentStats.Sum(x => x.Taken).ToString("N0") + " subis  ·  " + currentStats.Count + " joueurs";
    // The note explains how DPS/HPS were obtained. For a report, it also spells out the trade
    // balance from its sales, purchases and taxes.
    sourceNote.Text=report==null?"Saisie manuelle • DPS/HPS = totaux ÷ durées saisies par joueur. Utilise des relevés non superposés.\nLes parts restent calculées sur tout le groupe, même pendant une recherche.":"Rapport importé • combat, loot et commerce peuvent couvrir des périodes différentes. Aucune fusion avec ta session.\nCommerce du rapport : "+report.Sales.ToString("N0")+" ventes − "+report.Purchases.ToString("N0")+" achats − "+report.Taxes.ToString("N0")+" taxes. DPS/HPS conservés tels qu'exportés.";
}
void ImportStatistics() {
    using (var dialog = new OpenFileDialog { Filter = "Rapport SOLNERA JSON (*.json)|*.json" }) {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The size is checked before reading, so a file over 8,000,000 bytes is never loaded.
        if (new FileInfo(dialog.FileName).Length > 8000000L) throw new Exception("Rapport trop volumineux (8 Mo maximum).");
        var report = Analytics.ParseReport(File.ReadAllText(dialog.FileName));
        // Reports are keyed by id, so importing the same report again is refused before anything
        // is added.
        if (D.Reports.Any(x => x.Id == report.Id)) throw new Exception("Ce rapport a déjà été importé : aucun doublon ajouté.");
        // After the list is rebuilt, selecting the new id fires the change handler with the guard
        // clear, which ranks the new report.
        D.Reports.Add(report); Save(); RefreshStatistics(); RefreshCombatHistory(null); statisticSource.SelectedValue = report.Id; status.Text="Rapport importé et conservé séparément des sessions manuelles.";
    }
}
void ExportRanking() {
    string path = PickSave("Classement CSV (*.csv)|*.csv", "SOLNERA-classement.csv"); if (path == null) return;
    var builder = new StringBuilder(); builder.AppendLine("Joueur;Degats;Soins;Subis;DPS;HPS;Loot_estime");
    // Exports `currentStats`, so every player of the source is included whatever the search text,
    // sorted by the chosen metric. Decimal rates and loot use the invariant culture so the decimal
    // point never clashes with the semicolon separator.
    foreach (var item in currentStats.OrderByDescending(x => Analytics.Value(x, rankMetric.SelectedIndex))) builder.AppendLine(Csv(item.Player)+";"+item.Damage+";"+item.Healing+";"+item.Taken+";"+(item.Dps==null?"":item.Dps.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))+";"+(item.Hps==null?"":item.Hps.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))+";"+item.Loot.ToString(System.Globalization.CultureInfo.InvariantCulture));
    // The leading byte order mark lets spreadsheet tools detect the UTF-8 encoding.
    Model.AtomicWrite(path, "\uFEFF" + builder); status.Text = "Classement complet exporté (tous les joueurs de la source).";
}
/// <summary>
/// The source is forced to "manual" under the guard, so the change handler does not rank the old
/// session before `RefreshAll` runs.
/// </summary>
void OpenHistorySession() { if (history.CurrentRow == null) return; selected = Convert.ToString(history.CurrentRow.Cells["Identifiant"].Value); statUpdating = true; statisticSource.SelectedValue = "manual"; statUpdating = false; RefreshAll(); Navigate(6); }
void ExportHistory() { string path=PickSave("Historique CSV (*.csv)|*.csv","SOLNERA-historique.csv"); if(path==null) return;
 // Rows follow the stored session order, not the reversed order shown in the grid. Net silver is
 // recomputed from the ledger.
 var rows=new System.Collections.Generic.List<string>{"Session;Personnage;Serveur;Debut_UTC;Fin_UTC;Net_silver"}; rows.AddRange(D.Sessions.Select(s=>Csv(s.Name)+";"+Csv(s.Character)+";"+Csv(s.Server)+";"+Csv(s.Started)+";"+Csv(s.Ended)+";"+Model.Net(D.Ledger.Where(m=>m.Session==s.Id)).ToString(System.Globalization.CultureInfo.InvariantCulture))); Model.AtomicWrite(path,"\uFEFF"+string.Join("\r\n",rows)); }
/// <summary>
/// Quantity must be between 1 and 1,000,000,000, which fits the int field. The unit value is
/// checked only against its upper bound. The editor is disposed in `finally`, even when validation
/// throws.
/// </summary>
void AddGathering() { var session=Require(); var e=new Editor("Récolte — relevé manuel",new[]{"Ressource (bois, minerai, poisson…)","Palier / enchantement","Quantité","Valeur unitaire estimée en silver"},new[]{"","T4.0","1","0"},null,false); try { if(e.ShowDialog(this)!=DialogResult.OK) return; var v=e.Values(); if(string.IsNullOrWhiteSpace(v[0])) throw new Exception("Renseigne la ressource."); long quantity=Whole(v[2]); if(quantity<1 || quantity>1000000000L) throw new Exception("Quantité invalide."); decimal unit=Number(v[3]); if(unit>1000000000m) throw new Exception("Valeur unitaire trop élevée."); D.Gathering.Add(new GatherEntry { Id=Guid.NewGuid().ToString(), Session=session.Id, Resource=v[0], Tier=v[1], Quantity=(int)quantity, UnitValue=unit }); Save(); RefreshStatistics(); } finally { e.Dispose(); } }
/// <summary>
/// Deletes by the hidden id, after the confirmation prompt.
/// </summary>
void DeleteGathering() { if (gathering.CurrentRow==null) return; string id=Convert.ToString(gathering.CurrentRow.Cells["Identifiant"].Value); if(ConfirmDelete()) { D.Gathering.RemoveAll(x=>x.Id==id); Save(); RefreshStatistics(); } }
/// <summary>
/// `Require` is called only for its check. The estimated value is recomputed as quantity × unit
/// value, e.g. 40 × 12.5 = 500.
/// </summary>
void ExportGathering() { Require(); string path=PickSave("Récolte CSV (*.csv)|*.csv","SOLNERA-recolte.csv"); if(path==null) return; var rows=new System.Collections.Generic.List<string>{"Ressource;Palier;Quantite;Valeur_unitaire;Valeur_estimee"}; rows.AddRange(D.Gathering.Where(x=>x.Session==selected).Select(x=>Csv(x.Resource)+";"+Csv(x.Tier)+";"+x.Quantity+";"+x.UnitValue.ToString(System.Globalization.CultureInfo.InvariantCulture)+";"+(x.Quantity*x.UnitValue).ToString(System.Globalization.CultureInfo.InvariantCulture))); Model.AtomicWrite(path,"\uFEFF"+string.Join("\r\n",rows)); }
/// <summary>
/// Collects environment and recorder state into one record, then adds one advice line for each
/// condition that needs attention.
/// </summary>
SupportDiagnostic CollectSupportDiagnostic() {
    var game = GameProcessProbe.Read();
    // Presence checks look for the SQLite and packet-capture DLLs under the system directory.
    // Reader states combine each reader's latest status, its recovery state, whether it is
    // running, and whether it has reported a failure.
    var diagnostic = new SupportDiagnostic {
        Application = typeof(FormApp).Assembly.GetName().Version.ToString(3),
        CheckedUtc = DateTimeOffset.UtcNow.ToString("o"),
        Windows64 = Environment.Is64BitOperatingSystem,
        SqlitePresent = File.Exists(Path.Combine(Environment.SystemDirectory, "winsqlite3.dll")),
        NpcapPresent = File.Exists(Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll")),
        GameKnown = game.Known, GamePresent = game.Present, DiscordConnected = playerSession != null,
        AutomaticRecording = automaticRecording.Enabled,
        Combat = SupportDiagnostics.Reader(combatReader == null ? null : combatReader.Latest, combatRecovery, CombatRunning, combatReader != null && combatReader.Failure != null),
        Fame = SupportDiagnostics.Reader(fameReader == null ? null : fameReader.Latest, fameRecovery, FameRunning, fameReader != null && fameReader.Failure != null)
    };
    // A 32-bit system or a missing SQLite DLL both produce the same operating-system advice.
    if (!diagnostic.Windows64 || !diagnostic.SqlitePresent) diagnostic.Checks.Add("Windows 10 ou 11 à jour, en 64 bits, est nécessaire pour toutes les fonctions.");
    if (!diagnostic.NpcapPresent) diagnostic.Checks.Add("Installe Npcap depuis son site officiel pour utiliser les relevés du jeu. Les outils manuels restent accessibles.");
    if (!diagnostic.AutomaticRecording) diagnostic.Checks.Add("Active Auto à l’ouverture d’Albion si tu veux démarrer les relevés automatiquement.");
    // Group advice is given only when the game process is present and the combat reader has not
    // yet learned the group.
    if (diagnostic.GamePresent && !diagnostic.Combat.GroupKnown) diagnostic.Checks.Add("Si tu es en groupe, les données du groupe doivent être reçues. Démarre la mesure avant la formation du groupe ; une entrée en zone ensemble peut aider.");
    if (diagnostic.Combat.Partial || diagnostic.Fame.Partial) diagnostic.Checks.Add("Un relevé contient une période non reçue ou non attribuée. Les anciens totaux sont conservés.");
    if (recordingSavePending) diagnostic.Checks.Add("Une sauvegarde reste à terminer. Utilise Tout arrêter pour la reprendre avant de fermer.");
    if (diagnostic.Combat.RecoveryBlocked || diagnostic.Fame.RecoveryBlocked) diagnostic.Checks.Add("Une reprise est suspendue après plusieurs échecs. Vérifie les réglages, puis démarre manuellement.");
    return diagnostic;
}
}}
