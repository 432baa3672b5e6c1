/*
 * Backs two tabs of the main window: a manual economic journal and a Fame recorder. The journal
 * part edits one operation in a modal dialog, exports the currently filtered rows to CSV, imports
 * a CSV after a confirmation preview, and runs a self-check of filters and CSV round-trips. The
 * Fame part builds its page once, loads the JSON archive into fameHistory, and then drives
 * everything from fameTimer. StartFame creates a reader and a new session in fameHistory. Each
 * tick copies the reader's latest snapshot through ReadFame and saves the archive when fameDirty
 * is set. StopFame takes one last snapshot and saves before the form may close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Linq;
using Microsoft.Web.WebView2.WinForms;
using ValleTia;
using QuabeVio;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// With old null a fresh row is built; otherwise the row is a JSON round-trip copy, so the
        /// dialog edits a separate object. Reading the fields back and storing them is left to
        /// EconomicRowSave.OnSaveClick.
        /// </summary>
        void EditEconomicRow(EconomicTransaction old)
        {
            // A new row gets an Id hashed from "manual|" plus a random GUID, so repeated manual
            // additions never share an Id. Its player is the current character's name, or "" when
            // there is none.
            var row = old == null ? new EconomicTransaction { Id = EconomicJournal.Hash("manual|" + Guid.NewGuid().ToString("N")), At = DateTime.UtcNow.ToString("o"), Player = Current() == null ? "" : (Current().Character ?? ""), Server = "Europe", Kind = "Purchase", Quantity = 1 } : Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(old));
            using (var d = new Form { Text = old == null ? "Ajouter une opération" : "Vérifier une opération", Size = new Size(720, 710), MinimumSize = new Size(650, 600), StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Panel, ForeColor = Theme.Text })
            {
                var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                d.Controls.Add(root);
                var p = Theme.Label("Vérifie la date réelle, le montant brut et les frais. Laisse un champ inconnu vide ; saisis 0 seulement si tu confirmes l’absence de frais.\nPour une vente, le coût d’achat concerne uniquement les objets vendus, frais d’acquisition inclus. Le bénéfice n’est pas calculé à partir des prix du marché.", 10, Theme.Text);
                p.Dock = DockStyle.Fill; root.Controls.Add(p, 0, 0);
                var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
                form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                root.Controls.Add(form, 0, 1);
                // Each call appends a 44 px row holding a label and its control at index i, so the
                // order of the add calls below is the on-screen order.
                int i = 0; Action<string, Control> add = (n, c) => { form.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); var l = Theme.Label(n, 10, Theme.Text); l.Dock = DockStyle.Fill; form.Controls.Add(l, 0, i); c.Dock = DockStyle.Fill; form.Controls.Add(c, 1, i); i++; };
                var player = new ManagerTextBox { Text = row.Player, MaxLength = 100 }; var server = new ManagerTextBox { Text = row.Server, MaxLength = 100 };
                // If row.Kind is not in EconomicJournal.Kinds, IndexOf returns -1 and the list
                // starts with nothing selected.
                var kind = new ManagerComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; kind.Items.AddRange(EconomicJournal.Kinds.Select(EconomicJournal.Label).ToArray()); kind.SelectedIndex = Array.IndexOf(EconomicJournal.Kinds, row.Kind);
                // At is stored as a UTC string and shown in local time, matching the "heure
                // locale" label.
                var date = new ManagerDatePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm:ss", Value = EconomicJournal.Utc(row.At).ToLocalTime() }; var item = new ManagerTextBox { Text = row.Item, MaxLength = 150 };
                var qty = new ManagerTextBox { Text = row.Quantity.ToString(CultureInfo.InvariantCulture) };
                // A null amount gives an empty box rather than "0", keeping "unknown" distinct
                // from "confirmed zero" as the dialog text asks. Invariant culture always writes
                // "." as the decimal separator, whatever the French locale would use.
                Func<decimal?, ManagerTextBox> num = x => new ManagerTextBox { Text = x.HasValue ? x.Value.ToString(CultureInfo.InvariantCulture) : "" };
                var unit = num(row.UnitPrice); var gross = num(row.Gross); var taxes = num(row.Taxes); var acquisition = num(row.AcquisitionCost);
                var note = new ManagerTextBox { Text = row.Note, MaxLength = 1000 }; var confirmed = new CheckBox { Text = "Je confirme cette opération", Checked = row.Confirmed, ForeColor = Theme.Text };
                add("Personnage", player); add("Serveur", server); add("Opération", kind); add("Date réelle (heure locale)", date); add("Objet · identifiant Albion", item); add("Quantité", qty); add("Prix unitaire · silver", unit); add("Brut · hors frais", gross); add("Taxes et frais de l’opération", taxes); add("Coût d’achat des objets vendus", acquisition); add("Note", note); add("Validation", confirmed);
                var buttons = Flow(); var ok = new ManagerButton { Text = "Enregistrer", Width = 170 }; var cancel = new ManagerButton { Text = "Annuler", Width = 140, DialogResult = DialogResult.Cancel }; buttons.Controls.Add(ok); buttons.Controls.Add(cancel); root.Controls.Add(buttons, 0, 2); d.CancelButton = cancel;
                // The ok button sets no DialogResult, so only this handler can end the dialog with
                // OK.
                ok.Click += new EconomicRowSave { edit = new EconomicRowEdit { row = row, old = old, owner = this }, window = new EconomicRowDialog { dialog = d }, player = player, server = server, kind = kind, date = date, item = item, quantity = qty, unit = unit, gross = gross, taxes = taxes, acquisition = acquisition, note = note, confirmed = confirmed }.OnSaveClick;
                ManagerStyle.Apply(d);
                // The journal is refreshed only after an OK result; cancelling leaves it
                // untouched.
                if (d.ShowDialog(this) == DialogResult.OK) RefreshEconomicJournal();
            }
        }
        void ExportEconomicCsv()
        {
            // Filtering is recomputed first, so the file matches the grid. A filter error, such as
            // an inverted period, aborts the export with an exception.
            FilterEconomicRows(); if (econFilterError != null) throw new Exception(econFilterError);
            string p = PickSave("Journal CSV (*.csv)|*.csv", "SOLNERA-journal-economique-" + DateTime.Now.ToString("yyyyMMdd") + ".csv"); if (p == null) return;
            // The UTF-8 byte order mark lets spreadsheet applications read accented French text
            // correctly.
            Model.AtomicWrite(p, "\uFEFF" + EconomicJournal.Csv(econFiltered));
        }
        void ImportEconomicCsv()
        {
            using (var d = new OpenFileDialog { Filter = "Journal SOLNERA CSV (*.csv)|*.csv", CheckFileExists = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Files over 32,000,000 bytes are rejected before anything is read into memory.
                if (new FileInfo(d.FileName).Length > 32000000L) throw new Exception("CSV trop volumineux (32 Mo).");
                // The preview totals use only the first row per Id, so repeated Ids are not summed
                // twice. The count shown in the prompt is still the raw row count, duplicates
                // included.
                List<EconomicTransaction> rows = EconomicJournal.ParseCsv(File.ReadAllText(d.FileName)); EconomicTotals t = EconomicJournal.Totals(rows.GroupBy(x => x.Id).Select(x => x.First()).ToList());
                if (MessageBox.Show(this, rows.Count + " lignes à vérifier ; les doublons exacts seront ignorés.\nAchats : " + t.Purchases.ToString("N2") + " · ventes : " + t.Sales.ToString("N2") + "\nAucune opération Discord ou en jeu. Importer dans le journal local ?", "Import du journal", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                EconomicImport r = EconomicStore().Import(rows, false); RefreshEconomicJournal(); MessageBox.Show(this, r.Added + " ajoutée(s), " + r.Duplicates + " doublon(s) ignoré(s).", "Journal économique");
            }
        }
        /// <summary>
        /// Imports a fixture into the live store, opens tab 4, and drives the real filter controls.
        /// It throws on the first mismatch and prints a marker on success.
        /// </summary>
        internal void RenderEconomicJournalExample()
        {
            EconomicStore().Import(EconomicJournalChecks.Fixture20(), false); RefreshEconomicJournal(); silverTabs.SelectedIndex = 4;
            // No explicit FilterEconomicRows call precedes these checks, so they depend on
            // changing econOwner and econItem refiltering the rows. The expected result is 6 rows
            // in both the list and the grid, and 6 rows again after a CSV export and re-parse.
            econOwner.SelectedItem = "Europe • Alice"; econItem.Text = "T4_BAG"; if (econFiltered.Count != 6 || econGrid.Rows.Count != 6 || EconomicJournal.ParseCsv(EconomicJournal.Csv(econFiltered)).Count != 6) throw new Exception("Journal UI : filtres et export incohérents.");
            // Selecting kind index 2 must leave 3 rows whose realized profit totals exactly 285.
            econKind.SelectedIndex = 2; if (econFiltered.Count != 3 || EconomicJournal.Totals(econFiltered).RealizedProfit != 285M) throw new Exception("Journal UI : filtre ventes incorrect.");
            // From is set to tomorrow and Until to yesterday, an inverted period;
            // FilterEconomicRows must set an error and return no rows.
            econFrom.Value = DateTime.Today.AddDays(1); econUntil.Value = DateTime.Today.AddDays(-1); econFrom.Checked = econUntil.Checked = true; FilterEconomicRows();
            if (econFilterError == null || econFiltered.Count != 0) throw new Exception("Journal UI : période inversée acceptée.");
            // Restores a neutral 30-day, unchecked, unfiltered state so the check leaves the tab
            // usable.
            econFrom.Checked = econUntil.Checked = false; econFrom.Value = DateTime.Today.AddDays(-30); econUntil.Value = DateTime.Today;
            econItem.Text = ""; econKind.SelectedIndex = 0; econOwner.SelectedIndex = 0; FilterEconomicRows();
            Console.WriteLine("ECONOMIC_UI_FILTERS_CSV_PASSED");
        }
        bool FameRunning { get { return fameReader != null && fameReader.Running; } }
        /// <summary>
        /// The Fame archive sits in the same folder as the main store file.
        /// </summary>
        string FamePath { get { return Path.Combine(Path.GetDirectoryName(store.PathName), "fame-sessions-v1.json"); } }
        void MakeFamePage(Control host)
        {
            // Five rows: four fixed heights of 44, 44, 64 and 40 px, with the last row taking the
            // remaining space for the tabs.
            var l = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 }; int[] h = { 44, 44, 64, 40 }; foreach (int x in h) l.RowStyles.Add(new RowStyle(SizeType.Absolute, x)); l.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); host.Controls.Add(l);
            var a = Flow(); a.Padding = Padding.Empty; a.Controls.Add(Theme.Label("Personnage", 10, Theme.Text)); a.Controls.Add(famePlayer);
            fameServer.Items.AddRange(RecordingRules.Servers); fameServer.SelectedItem = RecordingDefaults().Server; a.Controls.Add(fameServer);
            Add(a, "Démarrer", () => StartFame());
            // "Enregistrer" pulls the latest snapshot before saving, so the file holds current
            // totals rather than those of the last tick.
            Add(a, "Arrêter", () => StopFame()); Add(a, "Enregistrer", () => { ReadFame(); SaveFame(); }); l.Controls.Add(a, 0, 0);
            // The list is bound to KeyValuePair items, showing the label and returning the session
            // Id as SelectedValue.
            var c = Flow(); fameChoice.DisplayMember = "Value"; fameChoice.ValueMember = "Key"; c.Controls.Add(fameChoice); Add(c, "Exporter la session", () => ExportFame()); l.Controls.Add(c, 0, 1);
            fameNumbers.Font = Theme.Font(10.5F); fameNumbers.Dock = DockStyle.Fill; l.Controls.Add(fameNumbers, 0, 2); fameStatus.Dock = DockStyle.Fill; l.Controls.Add(fameStatus, 0, 3);
            var tabs = new ManagerTabs { Dock = DockStyle.Fill }; l.Controls.Add(tabs, 0, 4);
            var progress = new TabPage("Fame de progression") { BackColor = Theme.Panel }; progress.Controls.Add(fameGrid); tabs.TabPages.Add(progress);
            var pvp = new TabPage("Éliminations PvP") { BackColor = Theme.Panel }; var pvpLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            pvpLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); pvpLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); pvpLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); pvp.Controls.Add(pvpLayout); tabs.TabPages.Add(pvp);
            var pvpActions = Flow(); Add(pvpActions, "Actualiser le PvP", () => RefreshFamePvp()); pvpLayout.Controls.Add(pvpActions, 0, 0);
            famePvpStatus.Dock = DockStyle.Fill; pvpLayout.Controls.Add(famePvpStatus, 0, 1); pvpLayout.Controls.Add(famePvpGrid, 0, 2);
            // Only when the store is at the default data-v2.json location is the trial version's
            // Fame archive copied in, and only if no archive exists here yet. A failed copy is
            // reported but does not stop page setup.
            string oldArchive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviVan", "data-v2.json");
            if (string.Equals(Path.GetFullPath(store.PathName), oldArchive, StringComparison.OrdinalIgnoreCase))
                try { string oldFame = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviVan - Essai Fame", "fame-sessions-v1.json"); if (FameArchive.CopyPreviewIfAbsent(oldFame, FamePath)) fameStatus.Text = "Historique Fame de la version d’essai repris. Les nouveaux relevés seront conservés ici."; }
                catch { fameStatus.Text = "Historique d’essai non repris : son fichier a été conservé dans le dossier d’essai. Tu peux exporter les sessions depuis cette version."; }
            // Any oversize file (over 8,000,000 bytes), parse error or validation failure sets
            // fameStorageBlocked and starts with an empty in-memory history. The bad file stays on
            // disk, and StartFame and SaveFame refuse to run, so it cannot be overwritten.
            try { if (File.Exists(FamePath)) { if (new FileInfo(FamePath).Length > 8000000L) throw new Exception(); fameHistory = Model.Json().Deserialize<List<FameSession>>(File.ReadAllText(FamePath)); FameRules.ValidateArchive(fameHistory); } }
            catch { fameStorageBlocked = true; fameHistory = new List<FameSession>(); fameStatus.Text = "L’ancien fichier Fame est illisible : il a été conservé. Répare-le avant de démarrer un nouveau relevé."; }
            // The selection handler is attached before RefreshFameChoices binds data, so the first
            // binding already renders a session.
            famePlayer.Text = RecordingDefaults().Player; fameChoice.SelectedIndexChanged += (o, e) => RenderFame(); RefreshFameChoices();
            // Tick order: copy the snapshot, check PvP for the live session at most once a minute,
            // then save if dirty and more than 5 s have passed since the last save. After that, a
            // reader failure, stall or end is treated as an interruption; otherwise recovery is
            // told the reader is healthy. Exceptions are shown instead of rethrown, so gains stay
            // in memory and fameDirty stays set for the next tick's save.
            fameTimer.Tick += (o, e) => { try { ReadFame(); if (FameRunning && fameCurrent != null && fameCurrent.State.Identified && DateTime.UtcNow - famePvpAttempt > TimeSpan.FromMinutes(1)) RefreshFamePvpFor(fameCurrent); if (fameDirty && DateTime.UtcNow - fameLastSave > TimeSpan.FromSeconds(5)) SaveFame(); if (fameReader != null && (fameReader.Failure != null || fameReader.Stalled || !fameReader.Running)) FameInterrupted(fameReader.Failure ?? (fameReader.Stalled ? "Lecteur Fame sans réponse depuis 15 s." : fameReader.EndReason)); else if (FameRunning) fameRecovery.Healthy(DateTime.UtcNow); } catch (Exception ex) { fameStatus.Text = "Gains conservés en mémoire ; enregistrement à reprendre : " + ex.Message; } };
            // Closing runs StopFame for a final save; if that throws, the close is cancelled so
            // unsaved gains are not silently lost. Timer and reader are disposed only once the
            // form is actually closed.
            FormClosing += (o, e) => { try { StopFame(); } catch (Exception ex) { e.Cancel = true; MessageBox.Show(this, ex.Message, "Sauvegarde Fame"); } }; FormClosed += (o, e) => { fameTimer.Dispose(); if (fameReader != null) fameReader.Dispose(); };
        }
        /// <summary>
        /// A running reader makes this a no-op. Otherwise StopFame first settles and saves any
        /// previous session, before the storage and capacity checks run.
        /// </summary>
        void StartFame()
        {
            if (FameRunning) return;
            StopFame(); if (fameStorageBlocked) throw new Exception("Le fichier Fame précédent est illisible et n’a pas été remplacé.");
            // The 200-session cap is checked before the new session is added, so the archive never
            // exceeds 200 sessions through this path.
            if (fameHistory.Count >= 200) throw new Exception("Archive Fame pleine (200 sessions). Exporte et conserve tes anciennes sessions avant de créer une nouvelle archive.");
            SaveFame();
            // The name is trimmed and must be 1 to 100 characters with no control characters; the
            // trimmed value is what the reader and the session receive.
            string p = famePlayer.Text.Trim(); if (p.Length == 0 || p.Length > 100 || p.Any(char.IsControl)) throw new Exception("Indique ton nom exact dans Albion.");
            if (fameReader != null) fameReader.Dispose(); fameReader = new CombatReaderClient(); fameReader.Start(p, new string[0], "fame", true);
            fameCurrent = new FameSession { Id = Guid.NewGuid().ToString("N"), Player = p, Server = fameServer.SelectedItem as string, Started = DateTimeOffset.UtcNow.ToString("o"), State = new FameState() };
            // The session enters fameHistory before any gains arrive and is marked dirty, so even
            // an empty session gets saved. Player and server boxes are locked for the session's
            // lifetime.
            fameHistory.Add(fameCurrent); fameDirty = true; famePlayer.Enabled = false; fameServer.Enabled = false; RefreshFameChoices(); fameChoice.SelectedValue = fameCurrent.Id;
            fameRecoveryPlayer = p; fameRecoveryServer = fameServer.SelectedItem as string; fameRecovery.Started(DateTime.UtcNow, fameResuming); fameTimer.Start();
            fameStatus.Text = "Lecture active : change une fois de zone, puis gagne de la fame normalement."; RenderGameRecordingState();
        }
        void ReadFame()
        {
            // Returns quietly while no reader, session or Fame snapshot exists. FameRules.Validate
            // runs before assignment, so a snapshot it rejects never replaces the stored state.
            // The session's State and Player are replaced by the snapshot's, not added to them.
            if (fameReader == null || fameCurrent == null) return; LiveCombatSnapshot x = fameReader.Latest; if (x == null || x.fame == null) return; FameRules.Validate(x.fame); fameCurrent.State = x.fame; fameCurrent.Player = x.player; fameCurrent.Updated = DateTimeOffset.UtcNow.ToString("o"); fameDirty = true;
            fameStatus.Text = x.message + (x.fame.Partial ? " Relevé partiel : certains gains n’ont pas pu être reçus ou attribués." : "") + (x.fame.Unconfirmed > 0 ? " Bonus supplémentaire non confirmé : total affiché à vérifier." : "");
            RenderFame();
        }
        void SaveFame()
        {
            // Not dirty means nothing to do. A blocked archive throws instead of writing, and the
            // whole history is validated before serialization.
            if (!fameDirty) return; if (fameStorageBlocked) throw new Exception("Sauvegarde Fame bloquée pour préserver l’ancien fichier."); FameRules.ValidateArchive(fameHistory);
            // The 8,000,000-byte limit matches the load check in MakeFamePage, so any file written
            // here can be read back. On failure fameDirty stays true and a later call retries.
            string j = Model.Json().Serialize(fameHistory); if (System.Text.Encoding.UTF8.GetByteCount(j) > 8000000) throw new Exception("Archive Fame supérieure à 8 Mo. Les gains restent en mémoire.");
            Model.AtomicWrite(FamePath, j); fameLastSave = DateTime.UtcNow; fameDirty = false;
        }
        void StopFame()
        {
            // recovery.Stop is skipped when the stop comes from a fault or a resume. The reader is
            // stopped before ReadFame so the final snapshot is captured and saved.
            if (!fameFaultStop && !fameResuming) fameRecovery.Stop(); fameTimer.Stop(); if (fameReader != null) { fameReader.Stop(); ReadFame(); }
            // A fault-driven stop marks the session partial, so its totals are displayed as
            // incomplete.
            if (fameFaultStop && fameCurrent != null) { fameCurrent.State.Partial = true; fameDirty = true; }
            famePlayer.Enabled = true; fameServer.Enabled = true; SaveFame(); RenderFame(); RenderGameRecordingState();
        }
        void RefreshFameChoices()
        {
            // Rebinding the DataSource resets the selection, so the previous Id is captured and
            // restored. Sessions are ordered by their Started string; for the UTC round-trip
            // strings written in StartFame, that order matches time order, newest first.
            string selected = fameChoice.SelectedValue as string; fameChoice.DataSource = fameHistory.OrderByDescending(x => x.Started).Select(x => new KeyValuePair<string, string>(x.Id, x.Player + " · " + x.Server + " · " + DateTimeOffset.Parse(x.Started).LocalDateTime.ToString("dd/MM/yyyy HH:mm"))).ToList(); if (selected != null) fameChoice.SelectedValue = selected;
        }
        FameSession ChosenFame() { return fameHistory.FirstOrDefault(x => x.Id == fameChoice.SelectedValue as string); }
        void RenderFame()
        {
            RefreshProgressSummary();
            // The hourly rate appears only after 60 measured seconds. Before that, a one-gain
            // example would yield a meaningless projection.
            var s = ChosenFame(); if (s == null) { fameGrid.DataSource = null; famePvpGrid.DataSource = null; return; } var t = s.State; fameNumbers.Text = "Fame de progression reçue : " + t.Total.ToString("N2") + "\nBase : " + t.Base.ToString("N2") + " · Premium : " + t.Premium.ToString("N2") + " · Sac : " + t.Satchel.ToString("N2") + "\n" + (t.Seconds >= 60 ? t.PerHour.ToString("N0") + " fame/h" : "Rythme disponible après 1 minute mesurée") + " · " + t.Count + " gains · " + t.Seconds.ToString("N0") + " s (repos inclus)" + (t.Count > 200 ? " · 200 derniers gains affichés" : "");
            RenderFamePvp(s);
            // Only saved sessions overwrite the status line; the live session keeps the reader's
            // message set in ReadFame.
            if (s != fameCurrent) fameStatus.Text = "Session sauvegardée · " + s.Player + " · " + s.Server + (t.Partial ? " · Relevé partiel" : "") + (t.Unconfirmed > 0 ? " · Bonus supplémentaire à vérifier" : "");
            // Gains are listed newest first. The anonymous type's property names become column
            // names, which is why the underscored column is renamed below.
            fameGrid.DataSource = t.Rows.AsEnumerable().Reverse().Select(r => new { Heure = DateTimeOffset.Parse(r.At).LocalDateTime.ToString("dd/MM HH:mm:ss"), Base = r.Base, Premium = r.Premium, Sac = r.Satchel, Total = r.Total, Bonus_à_vérifier = r.BonusUnconfirmed ? "Oui" : "" }).ToList();
            foreach (DataGridViewColumn c in fameGrid.Columns) { if (c.Name == "Bonus_à_vérifier") c.HeaderText = "Bonus à vérifier"; if (c.ValueType == typeof(decimal)) c.DefaultCellStyle.Format = "N2"; }
        }
        void RenderFamePvp(FameSession session)
        {
            // Kills are listed newest first; the same underscore-to-header renaming follows.
            famePvpGrid.DataSource = session.Pvp.OrderByDescending(x => x.At).Select(k => new { Heure = DateTimeOffset.Parse(k.At).LocalDateTime.ToString("dd/MM HH:mm:ss"), Joueur_éliminé = k.Victim, Renommée = k.Fame, Event_ID = k.EventId }).ToList();
            if (famePvpGrid.Columns.Contains("Joueur_éliminé")) famePvpGrid.Columns["Joueur_éliminé"].HeaderText = "Joueur éliminé"; if (famePvpGrid.Columns.Contains("Renommée")) famePvpGrid.Columns["Renommée"].DefaultCellStyle.Format = "N0";
            famePvpStatus.Text = session.Pvp.Count + " éliminations confirmées · " + session.Pvp.Sum(k => k.Fame).ToString("N0") + " renommée PvP" + (session.PvpLimited ? " · relevé partiel (limite du killboard ou de l’archive)" : "") + "\n" + (string.IsNullOrEmpty(session.PvpChecked) ? "Pas encore vérifié sur le killboard public." : "Vérifié à " + DateTimeOffset.Parse(session.PvpChecked).LocalDateTime.ToString("HH:mm:ss") + " · publication parfois différée.") + " Assistances non incluses.";
            // Any per-session message from the last killboard lookup is appended below the
            // summary.
            string status; if (famePvpInfo.TryGetValue(session.Id, out status)) famePvpStatus.Text += "\n" + status;
        }
        void RefreshFamePvp() { RefreshFamePvpFor(ChosenFame()); }
        /// <summary>
        /// The guard records a message under the session's Id, or under "" when no session is
        /// chosen, and renders only if that session is displayed. famePvpAttempt is set before the
        /// await, so the timer waits a full minute even when the fetch fails.
        /// </summary>
        async void RefreshFamePvpFor(FameSession target)
        {
            if (target == null || target.Server == null || !target.State.Identified) { famePvpInfo[target == null ? "" : target.Id] = "Lancez et identifiez un relevé pour chercher ses éliminations."; if (target == ChosenFame()) RenderFame(); return; }
            try { famePvpAttempt = DateTime.UtcNow; famePvpInfo[target.Id] = "Recherche en cours sur le killboard…"; if (target == ChosenFame()) RenderFame();
                FamePvpKill[] found = await KillboardClient.Fetch(target.Server, target.Player, target.Started, null);
                // The archive is saved only when FamePvp.Replace reports a change. The displayed
                // session may differ by now, so rendering below happens only if the target is
                // still chosen.
                if (FamePvp.Replace(target, found)) { fameDirty = true; SaveFame(); famePvpInfo[target.Id] = "Vérifié sur le killboard public."; } else famePvpInfo[target.Id] = "Liste inchangée ; la dernière mise à jour est conservée.";
            } catch { famePvpInfo[target.Id] = "Killboard momentanément indisponible. Essayez « Actualiser le PvP » dans quelques instants."; }
            if (target == ChosenFame()) RenderFame();
        }
        void ExportFame()
        {
            // Only the chosen session is exported, as its own JSON object; a cancelled save dialog
            // writes nothing.
            FameSession s = ChosenFame(); if (s == null) throw new Exception("Aucune session Fame."); string p = PickSave("Session Fame JSON (*.json)|*.json", "SOLNERA-fame-" + s.Id + ".json"); if (p != null) Model.AtomicWrite(p, Model.Json().Serialize(s));
        }
    }
}
