/*
 * Manages craft preparation projects and personal profit records for the main form, each kept as a
 * JSON file that is read with a size cap and rewritten atomically. A project change deep-copies
 * the in-memory book through a JSON round trip, applies the edit and reconciliation to the copy,
 * writes it, and only then swaps it in and reloads the view. The shared-stock actions all follow
 * that path, passing the selected project's id captured before any dialog or lambda runs. If
 * either file cannot be read, a flag blocks every later write so the unreadable file stays on
 * disk. A small helper runs UI work on the form's thread unless the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DorriRel;
using QuabeVio;

namespace ZalviVan
{
  public partial class FormApp : Form
  {
    void ConnectPreparation(Control host)
    {
      // Snapshot the current children before clearing, because Clear empties the collection being
      // read; they are then moved into the notes tab.
      var existing = host.Controls.Cast<Control>().ToArray();
      host.Controls.Clear();
      var tabs = new ManagerTabs { Dock = DockStyle.Fill };
      host.Controls.Add(tabs);
      var builds = Page(tabs, "Builds et compositions en ligne");
      var notes = Page(tabs, "Mes notes de sortie");
      foreach (var control in existing) notes.Controls.Add(control);
      preparationBrowser = new CentralBrowser(null, false);
      builds.Controls.Add(preparationBrowser);
      preparationBrowser.Navigate("https://build.portal.example/atelier/");
    }
    void EnablePreparationBrowser()
    { if (preparationBrowser != null) preparationBrowser.Enable(); }
    /// <summary>
    /// Stored in the same folder as the store's file, so it moves with that store.
    /// </summary>
    string ProductionPath { get { return Path.Combine(Path.GetDirectoryName(store.PathName), "production-v2.json"); } }

    void AddPreparationMoreActions(Control host)
    {
      // The menu opens below the button on a plain click; the button's ContextMenuStrip also opens
      // it on right-click.
      var menu = new ContextMenuStrip { BackColor = Theme.Panel, ForeColor = Theme.Text, ShowImageMargin = false };
      menu.Items.Add("Libérer mes réservations", null, (o,e) => ReleaseSharedStock());
      menu.Items.Add("Stock utilisé", null, (o,e) => ConsumeSharedStock());
      menu.Items.Add("Reprendre mes récoltes", null, (o,e) => UseSharedGathering());
      menu.Items.Add("Bilan de ce craft", null, (o,e) => { if (SelectedPreparation != null) EditProfit(null, SelectedPreparation); });
      menu.Items.Add("Supprimer ce projet", null, (o,e) => Run(DeletePreparation));
      var button = new ManagerButton { Text = "Autres actions ▾", ContextMenuStrip = menu };
      button.Click += (o,e) => menu.Show(button, new Point(0, button.Height));
      host.Controls.Add(button);
      // Disposal errors while the form closes are ignored.
      FormClosed += (o,e) => { try { menu.Dispose(); } catch { } };
    }

    void ArrangePreparationColumns()
    {
      // Names are the data-bound property names; headers are the shorter labels shown, matched by
      // position.
      string[] names = { "Ressource","Besoin_brut","Réservé_ce_projet","Récoltes_affectées","Reste_à_obtenir","Disponible_non_réservé","Réservé_aux_autres","Stock_total" };
      string[] headers = { "Ressource","Besoin brut","Réservé ici","Récoltes","Manquant","Disponible","Autres projets","Stock total" };
      // Columns missing from the current data source are skipped, so a partial column set still
      // works.
      for (int i = 0; i < names.Length; i++) if (preparationGrid.Columns.Contains(names[i]))
      {
        var col = preparationGrid.Columns[names[i]]; col.DisplayIndex = i;
        // The tooltip keeps the original header text before the shorter label replaces it.
        col.Width = i == 0 ? 150 : 85; col.HeaderCell.ToolTipText = col.HeaderText; col.HeaderText = headers[i];
      }
    }

    void LoadProduction()
    {
      try
      {
        // A file over 3,000,000 bytes is treated as unreadable and sends control to the catch
        // block.
        if (File.Exists(ProductionPath))
        {
          if (new FileInfo(ProductionPath).Length > 3000000) throw new Exception();
          production = Model.Json().Deserialize<ProductionBook>(File.ReadAllText(ProductionPath)); ProductionRules.Validate(production);
        }
        else
        {
          // With no current file, an older list of plans is migrated once and written in the new
          // format, so the next load takes the branch above.
          string old = Path.Combine(Path.GetDirectoryName(store.PathName), "craft-preparations-v1.json");
          if (File.Exists(old))
          {
            if (new FileInfo(old).Length > 3000000) throw new Exception();
            var legacy = Model.Json().Deserialize<List<CraftPreparationPlan>>(File.ReadAllText(old));
            // A null list or more than 100 plans counts as unreadable, like any validation
            // failure.
            if (legacy == null || legacy.Count > 100) throw new Exception();
            foreach (var plan in legacy) PreparationMath.Validate(plan);
            production = ProductionRules.Migrate(legacy); Model.AtomicWrite(ProductionPath, Model.Json().Serialize(production));
          }
        }
        // A deserialized null book makes this line throw, which also lands in the catch block.
        preparationPlans = production.Plans;
      }
      catch
      {
        // The in-memory book is replaced by an empty one but nothing is written, so the unreadable
        // file stays as it was; ChangeProduction refuses every edit while the flag is set.
        preparationBlocked = true; production = new ProductionBook(); preparationPlans = production.Plans;
        preparationSummary.Text = "Les projets précédents sont illisibles et ont été conservés. Restaure une sauvegarde avant de les modifier.";
      }
    }

    void ChangeProduction(Action<ProductionBook> action)
    {
      if (preparationBlocked) throw new Exception("Les anciens projets sont conservés ; modification bloquée.");
      // The serialize/deserialize round trip gives the action a separate copy, so an exception in
      // the action, in Reconcile or in the size check leaves both the current book and the file
      // unchanged.
      var next = Model.Json().Deserialize<ProductionBook>(Model.Json().Serialize(production));
      action(next); ProductionRules.Reconcile(next);
      var text = Model.Json().Serialize(next);
      // Same 3,000,000-byte limit as on load, counted in UTF-8 bytes of the text actually written.
      if (Encoding.UTF8.GetByteCount(text) > 3000000) throw new Exception("Projets trop volumineux.");
      // The file is written before the in-memory swap, so memory never holds a state the disk
      // lacks.
      Model.AtomicWrite(ProductionPath, text);
      // The selected id is read before the swap so the reload can reselect the same project in the
      // new book.
      var id = SelectedPreparation == null ? null : SelectedPreparation.Id;
      production = next; preparationPlans = production.Plans;
      ReloadPreparations(id);
    }

    void EditSharedStock()
    {
      if (preparationBusy || SelectedPreparation == null) return;
      try
      {
        var p = SelectedPreparation;
        // Each material's field starts at its current shared balance in the project's region, or 0
        // when no balance exists yet.
        using (var e = new Editor("Stock total partagé — ne compte pas tes récoltes affectées deux fois", p.Materials.Select(m => m.Name).ToArray(), p.Materials.Select(m => { var b = ProductionRules.Balance(production, p.Region, m.Item); return (b == null ? 0 : b.Quantity).ToString(); }).ToArray(), null, false))
        {
          if (e.ShowDialog(this) != DialogResult.OK) return;
          // Values come back in material order, which SetStock relies on to match them to the
          // project's materials.
          var values = e.Values().Select(Whole).ToArray();
          ChangeProduction(b => ProductionRules.SetStock(b, p.Id, values));
        }
      }
      catch (Exception e) { MessageBox.Show(this, e.Message, "Stock partagé"); }
    }
    void ReserveSharedStock()
    {
      if (SelectedPreparation == null) return;
      // The id is copied out so the edit does not depend on the selection at the time it runs.
      try { string id = SelectedPreparation.Id; ChangeProduction(b => ProductionRules.Reserve(b, id)); }
      catch (Exception e) { MessageBox.Show(this, e.Message, "Réserver mon stock"); }
    }
    void ReleaseSharedStock()
    {
      if (SelectedPreparation == null) return;
      string id = SelectedPreparation.Id;
      // Release asks for confirmation first; a refusal returns before any change.
      if (MessageBox.Show(this, "Libérer les ressources réservées par ce projet ? Le stock déclaré n’est pas consommé.", "Libérer le stock", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
      try { ChangeProduction(b => ProductionRules.Release(b, id)); } catch (Exception e) { MessageBox.Show(this, e.Message); }
    }
    void ConsumeSharedStock()
    {
      if (SelectedPreparation == null) return;
      string id = SelectedPreparation.Id;
      if (MessageBox.Show(this, "Confirmer que les ressources réservées ont été utilisées ? Elles seront retirées du stock disponible, et le projet sera conservé sans réservation. Aucun objet ni argent n’est ajouté automatiquement.", "Stock utilisé", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
      try { ChangeProduction(b => ProductionRules.Consume(b, id)); }
      catch (Exception e) { MessageBox.Show(this, e.Message); }
    }
    void UseSharedGathering()
    {
      if (preparationBusy || SelectedPreparation == null) return;
      try
      {
        // Only sessions with at least one harvest total are offered; null sessions, states or
        // totals are skipped.
        var snapshots = activitySessions.Where(x => x != null && x.State != null && x.State.Totals != null && x.State.Totals.Any(t => t.Kind == "harvest")).ToList();
        if (snapshots.Count == 0) throw new Exception("Aucune récolte disponible sur ce serveur.");
        Action accept = null, cancel = null;
        using (var form = HubDialog("Réserver une récolte pour ce projet", 510))
        {
        var body = HubBody(form);
        HubNote(body, "Seules les ressources exactes sont réservées. La quantité déjà affectée à un autre projet est déduite.\nNe les compte pas aussi dans ton stock total déclaré. Une ressource brute ne remplace pas un matériau raffiné. Après utilisation, confirme Stock utilisé pour retirer la réservation du stock.", 115);
        // The last matching session is preselected.
        var selector = HubCombo(); selector.Items.AddRange(snapshots.Select(x => x.Player + " · " + x.Id).Cast<object>().ToArray()); selector.SelectedIndex = snapshots.Count - 1;
        HubField(body, "Session de récolte", selector);
        // Setting DialogResult closes the modal dialog with that result.
        accept = () => form.DialogResult = DialogResult.OK;
        cancel = () => form.DialogResult = DialogResult.Cancel;
        HubButton(body, "Réserver ces ressources", accept); HubButton(body, "Annuler", cancel); ManagerStyle.Apply(form);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var selected = snapshots[selector.SelectedIndex];
        // Harvest totals are grouped by resolved item key, unknown items (null key) are dropped,
        // and quantities are summed, e.g. two totals of 5 and 7 for one item give 12.
        var values = selected.State.Totals.Where(x => x.Kind == "harvest").GroupBy(x => ActivityItems.Unique(x.ItemIndex)).Where(g => g.Key != null).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        string plan = SelectedPreparation.Id; ChangeProduction(b => ProductionRules.AssignHarvest(b, plan, selected.Id, values));
        }
      }
      catch (Exception e) { MessageBox.Show(this, e.Message, "Récoltes partagées"); }
    }

    void PostProductivityUi(Action action)
    { var ignored = DispatchProductivityUi(action).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnFaulted); }
    Task DispatchProductivityUi(Action action)
    {
      // The action checks IsDisposed again when it actually runs, because the form can close
      // between queuing and execution.
      var scheduled = new Action(() => { if (!this.IsDisposed) action(); });
      var pending = new TaskCompletionSource<bool>();
      // A disposed form skips the action and returns a task already completed with false.
      if (this.IsDisposed) { pending.SetResult(false); return pending.Task; }
      // From another thread the action is queued with BeginInvoke; on the UI thread it runs
      // inline.
      try { if (this.InvokeRequired) this.BeginInvoke(scheduled); else scheduled(); }
      catch (InvalidOperationException) { if (this.IsDisposed || this.Disposing) pending.TrySetResult(false); else throw; }
      return pending.Task;
    }

    void MakeProductivityPages()
    { MakeDevicePage(workspace.AddPage()); MakeHistoryPage(workspace.AddPage()); MakeProfitPage(workspace.AddPage()); try { ArchiveClosedSessions(); } catch (Exception e) { historyState.Text = "Archives préservées : " + e.Message; } RefreshHistoryMonths(); }
    bool ProductivityHelp()
    { if (workspace.Index < 21) return false; string[] h = { "Active Mes appareils avec ton compte Discord sur chaque PC. Menu, périodes, prix, rappels, projets et stock réservé sont privés. Les mesures et registres de guilde ne sont pas synchronisés. Les modifications hors connexion restent locales. En cas de conflit, sélectionne le document puis compare les deux versions avant de choisir. Sur deux PC hors connexion, attends la résolution avant de considérer les réservations comme communes.", "Les sessions terminées des mois passés sont archivées automatiquement. À partir de 250 sessions dans le mois courant, les plus anciennes terminées passent aussi dans son archive. Rien n’est supprimé pour revenir sous 300. Recherche et pages de 200 résultats ; comparaison par mois UTC. Les copies mensuelles sont incluses dans les sauvegardes complètes, dans leurs limites de taille. Les mois absents d’une copie restaurée sont conservés.", "Ajoute un bilan personnel pour récolte, craft, transport ou sortie. L’estimation reste séparée de l’argent reçu. Une recette vide est inconnue, 0 indique aucun argent reçu. Le net est affiché seulement lorsque tous les coûts sont confirmés. Le calcul par heure utilise uniquement les bilans confirmés avec une durée renseignée. Ces bilans ne modifient aucune trésorerie du bot." };
      MessageBox.Show(this, h[workspace.Index - 21], pageNames[workspace.Index]); return true; }

    /// <summary>
    /// Kept under DataRoot, unlike the production file beside the store.
    /// </summary>
    string ProfitPath { get { return Path.Combine(DataRoot, "activity-profit-v1.json"); } }
    void MakeProfitPage(Control page)
    {
      // Same pattern as project loading with an 8,000,000-byte cap: any read or validation failure
      // sets the block flag and starts from an empty book in memory without rewriting the file.
      try { if (File.Exists(ProfitPath)) { if (new FileInfo(ProfitPath).Length > 8000000) throw new Exception(); profitBook = Model.Json().Deserialize<ProfitBook>(File.ReadAllText(ProfitPath)); ProfitRules.Validate(profitBook); } }
      catch { profitBlocked = true; profitBook = new ProfitBook(); }
      var columns = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1, Padding = new Padding(8) };
      // Four fixed-height rows for toolbar, notice, totals and actions; the record grid takes the
      // remaining height.
      columns.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); columns.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); columns.RowStyles.Add(new RowStyle(SizeType.Absolute, 205)); columns.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); columns.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      page.Controls.Add(columns);
      var top = Flow(); profitPeriod.Width = 180; profitPeriod.Items.AddRange(new object[] { "7 derniers jours", "30 derniers jours", "Tout l’historique" }); profitPeriod.SelectedIndex = 0; top.Controls.Add(profitPeriod);
      HubButton(top, "Ajouter un bilan", () => EditProfit(null, null)); HubButton(top, "Exporter les bilans", () => Run(ExportProfit));
      foreach (Button b in top.Controls.OfType<Button>()) { b.Width = 220; b.Height = 32; b.Margin = new Padding(0, 0, 8, 0); }
      columns.Controls.Add(top, 0, 0);
      profitNotice = Theme.Label("Bilans personnels déclarés : estimation et argent reçu sont séparés. Un bénéfice n’est confirmé que si la recette est renseignée et tous les coûts confirmés. Ces bilans ne modifient aucune balance du bot.", 10, Theme.Muted); profitNotice.Dock = DockStyle.Fill; columns.Controls.Add(profitNotice, 0, 1);
      columns.Controls.Add(profitTotals, 0, 2);
      // Edit and delete map the grid's current row index onto shownProfit, which works because the
      // grid is bound to that same list in the same order; delete removes by Id from a deep copy
      // and commits it.
      var actions = Flow(); HubButton(actions, "Modifier le bilan", () => { if (profitRows.CurrentRow != null && profitRows.CurrentRow.Index < shownProfit.Count) EditProfit(shownProfit[profitRows.CurrentRow.Index], null); }); HubButton(actions, "Supprimer le bilan", () => Run(() => { if (profitRows.CurrentRow == null || profitRows.CurrentRow.Index >= shownProfit.Count || !ConfirmDelete()) return; string id = shownProfit[profitRows.CurrentRow.Index].Id; var next = Model.Json().Deserialize<ProfitBook>(Model.Json().Serialize(profitBook)); next.Rows.RemoveAll(x => x.Id == id); CommitProfit(next); })); foreach (Control c in actions.Controls) { c.Height = 32; c.Margin = new Padding(0, 0, 8, 0); }
      columns.Controls.Add(actions, 0, 3);
      columns.Controls.Add(profitRows, 0, 4);
      // The handler is attached after SelectedIndex is set, so RenderProfit is called once
      // directly to fill the page.
      profitPeriod.SelectedIndexChanged += (o,e) => RenderProfit(); RenderProfit();
    }
    void ArrangeProfitColumns()
    { string[] names = { "Activité","Bilans","Net_confirmé","Encaissé_connu","Coûts_connus","Frais_incomplets","Recettes_inconnues","Estimation","Net_par_heure" };
      int[] widths = { 100,55,140,105,100,85,100,110,145 };
      // Missing columns are skipped; widths here override the uniform widths set in RenderProfit.
      for (int i=0;i<names.Length;i++) if (profitTotals.Columns.Contains(names[i])) { var c = profitTotals.Columns[names[i]]; c.DisplayIndex = i; c.Width = widths[i]; }
      // Existing rows are resized as well as the template, since the template only affects rows
      // added later.
      profitTotals.ColumnHeadersHeight = 50; profitTotals.RowTemplate.Height = 30; foreach(DataGridViewRow r in profitTotals.Rows) r.Height = 30; }
    void CommitProfit(ProfitBook book)
    {
      // The book is validated and size-checked before the atomic write, and the field and view
      // change only after the write succeeds.
      if (profitBlocked) throw new Exception("Les anciens bilans illisibles ont été conservés ; modification bloquée.");
      ProfitRules.Validate(book); string text = Model.Json().Serialize(book);
      if (Encoding.UTF8.GetByteCount(text) > 8000000) throw new Exception("Bilans trop volumineux. Exporte une copie avant de continuer.");
      Model.AtomicWrite(ProfitPath, text); profitBook = book; RenderProfit();
    }
    void RenderProfit()
    {
      // Returns until the profit page has created the notice label and the controls it arranges.
      if (profitNotice == null) return;
      // Index 0 keeps the last 7 days, 1 the last 30, anything else everything from
      // DateTime.MinValue.
      DateTime start = profitPeriod.SelectedIndex == 0 ? DateTime.UtcNow.AddDays(-7) : profitPeriod.SelectedIndex == 1 ? DateTime.UtcNow.AddDays(-30) : DateTime.MinValue;
      // Rows are sorted newest first, and this list is the one edit and delete index into.
      shownProfit = profitBook.Rows.Where(x => UniverseRules.Utc(x.At) >= start).OrderByDescending(x => x.At).ToList();
      // Estimation shows "Inconnue" when no shown row of that activity has an estimate, keeping
      // unknown apart from 0; Net shows "—" with no confirmed rows, otherwise the net plus
      // confirmed/total, e.g. 2 of 5 gives "… · 2/5 bilans".
      profitTotals.DataSource = ProfitRules.Totals(shownProfit).Select(t => new { Activité = t.Kind, Bilans = t.Count, Estimation = shownProfit.Any(x => x.Kind == t.Kind && x.Estimated.HasValue) ? t.Estimated.ToString("N0") : "Inconnue", Encaissé_connu = t.Received.ToString("N0"), Coûts_connus = t.Costs.ToString("N0"), Recettes_inconnues = t.UnknownRevenue, Frais_incomplets = t.UnknownCosts, Net_confirmé = t.Confirmed == 0 ? "—" : t.Net.ToString("N0") + " · " + t.Confirmed + "/" + t.Count + " bilans", Net_par_heure = t.Hourly.HasValue ? t.Hourly.Value.ToString("N0") + " · " + t.Timed + " bilans" : "—" }).ToList();
      profitRows.DataSource = shownProfit.Select(x => new { Quand = UniverseRules.Utc(x.At).ToLocalTime().ToString("dd/MM/yyyy HH:mm"), x.Kind, x.Player, x.Server, x.Estimated, x.Received, Coûts = x.Costs, Frais = x.CostsComplete ? "Confirmés" : "À compléter", x.Net, x.Minutes, x.Note }).ToList();
      // Underscores from property names become spaces in headers, and decimal columns, nullable
      // included, are shown without decimals.
      foreach (DataGridView view in new DataGridView[] { profitTotals, profitRows }) { view.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; foreach (DataGridViewColumn c in view.Columns) { c.Width = c.Name == "Note" ? 240 : 145; c.HeaderText = c.HeaderText.Replace('_', ' '); if (c.ValueType == typeof(decimal) || c.ValueType == typeof(decimal?)) c.DefaultCellStyle.Format = "N0"; } }
      ArrangeProfitColumns();
      // Runs after the data is bound so the warning replaces the usual notice text while edits are
      // blocked.
      if (profitBlocked) profitNotice.Text = "Les anciens bilans illisibles sont conservés. Restaure une copie avant de les modifier.";
    }
  }
}
