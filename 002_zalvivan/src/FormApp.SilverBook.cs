/*
 * Builds and drives the silver book tab, which totals wallet movements and market mails for a
 * chosen character and rolling period. MakeSilverBookPage lays out the controls and wires each
 * selector to RenderSilverBook. RefreshSilverBook rebuilds the character list and then renders.
 * RenderSilverBook feeds BookReports, the history, the mails and the settlements to
 * SilverBook.Build, then shows totals, a filtered grid and an explanatory status. ReviewBookMail
 * maps the selected grid row to its mail, and ReviewMailSettlement lets the user link, add,
 * exclude or reset that mail's settlement before saving and refreshing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using AldeTro;
using CysaVia;

namespace ZalviVan
{
    public partial class FormApp
    {
        /// <summary>
        /// The rows hold the tools, four metric tiles, the status text, the filter tools, and the
        /// grid, which takes the remaining height.
        /// </summary>
        void MakeSilverBookPage(Control page)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            int[] heights = { 44, 125, 80, 44 };
            foreach (int height in heights) { panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); }
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(panel);
            FlowLayoutPanel tools = Flow();
            tools.Controls.Add(bookOwner);
            bookPeriod.Items.AddRange(SilverBook.Periods);
            // Index 4 is the lifetime period, which is how RenderSilverBook's status text treats
            // it.
            bookPeriod.SelectedIndex = 4;
            tools.Controls.Add(bookPeriod);
            Add(tools, "Exporter ce bilan", ExportSilverBook);
            Add(tools, "Voir le direct", () => silverTabs.SelectedIndex = 0);
            panel.Controls.Add(tools, 0, 0);
            TableLayoutPanel metrics = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            Metric[] values = { bookIn, bookOut, bookNet, bookPending };
            for (int i = 0; i < 4; i++) { metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); values[i].Dock = DockStyle.Fill; values[i].Margin = new Padding(3); metrics.Controls.Add(values[i], i, 0); }
            panel.Controls.Add(metrics, 0, 1);
            bookStatus.Dock = DockStyle.Fill; bookStatus.Padding = new Padding(3, 4, 3, 0);
            panel.Controls.Add(bookStatus, 0, 2);
            tools = Flow();
            bookFilter.Items.AddRange(new object[] { "Tous les mouvements", "Gains comptés", "Dépenses comptées", "Courriers à vérifier", "Courriers" });
            bookFilter.SelectedIndex = 0;
            tools.Controls.Add(bookFilter);
            Add(tools, "Rapprocher le courrier", ReviewBookMail);
            Add(tools, "Actualiser", () => { SaveSilver(); RefreshSilverBook(); });
            panel.Controls.Add(tools, 0, 3);
            bookGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            panel.Controls.Add(bookGrid, 0, 4);
            // The handlers are attached only after the initial selections above, so those
            // assignments do not trigger a render before the grid is in place.
            bookOwner.SelectedIndexChanged += (o, e) => RenderSilverBook();
            bookPeriod.SelectedIndexChanged += (o, e) => RenderSilverBook();
            bookFilter.SelectedIndexChanged += (o, e) => RenderSilverBook();
            // RowIndex is -1 for header clicks, which are ignored.
            bookGrid.CellDoubleClick += (o, e) => { if (e.RowIndex >= 0) Run(ReviewBookMail); };
            RefreshSilverBook();
        }
        /// <summary>
        /// Returns a copy of the stored reports. When the live session's balance is known and it
        /// has an id, a fresh report built from that session replaces any stored report with the
        /// same id. The replacement is stamped as updated now and keeps the stored state's notes
        /// through WithNotes. As a result, the book reflects the running session without saving it.
        /// </summary>
        List<SilverReport> BookReports()
        {
            List<SilverReport> reports = D.SilverReports.ToList();
            if (silverSnapshot != null && silverSnapshot.silver != null && silverSnapshot.silver.Known && silverReportId != null)
            {
                SilverReport old = reports.FirstOrDefault(x => x.Id == silverReportId);
                reports.RemoveAll(x => x.Id == silverReportId);
                reports.Add(new SilverReport { Id = silverReportId, Player = silverSnapshot.player, Server = silverRegion ?? "Non renseigné", Started = silverStarted, Updated = DateTime.UtcNow.ToString("o"), State = WithNotes(silverSnapshot.silver, old == null ? null : old.State) });
            }
            return reports;
        }
        void RefreshSilverBook()
        {
            if (bookPeriod.SelectedIndex < 0) return;
            string selected = bookOwner.SelectedItem as string;
            List<SilverReport> reports = BookReports();
            // The owner list puts the all-characters entry first, then every owner found in
            // reports and market mails, deduplicated ignoring case and sorted.
            string[] owners = new[] { "Tous les personnages" }.Concat(reports.Select(x => MailRules.Owner(x.Player, x.Server)).Concat(D.MarketMails.Select(x => MailRules.Owner(x.Player, x.Server))).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)).ToArray();
            // Clearing and refilling the combo raises SelectedIndexChanged. bookUpdating makes
            // those renders return early, and a single render follows once the selection is
            // restored.
            bookUpdating = true;
            bookOwner.Items.Clear(); bookOwner.Items.AddRange(owners);
            // The previous owner is kept only if the new list contains that exact string;
            // otherwise selection falls back to all characters.
            bookOwner.SelectedItem = owners.Contains(selected) ? selected : owners[0];
            bookUpdating = false;
            RenderSilverBook();
        }
        void RenderSilverBook()
        {
            // Skips while the owner list is being rebuilt, or before a period and a filter are
            // chosen.
            if (bookUpdating || bookPeriod.SelectedIndex < 0 || bookFilter.SelectedIndex < 0) return;
            // Index 0 (all characters) or no selection passes a null owner to Build.
            bookResult = SilverBook.Build(BookReports(), D.SilverHistory, D.MarketMails, D.MailSettlements, bookOwner.SelectedIndex <= 0 ? null : bookOwner.SelectedItem as string, bookPeriod.SelectedIndex, DateTime.UtcNow);
            bookIn.UpdateValue(bookResult.Incoming.ToString("N2"), Theme.Green); bookOut.UpdateValue(bookResult.Outgoing.ToString("N2"), Theme.Red);
            // The net carries an explicit sign: a positive value gets a leading +, a negative one
            // a -, and zero shows as 0.00 with neither. A negative net is shown in red.
            bookNet.UpdateValue(bookResult.Net.ToString("+#,0.00;-#,0.00;0.00"), bookResult.Net < 0 ? Theme.Red : Theme.Gold);
            bookPending.UpdateValue(bookResult.Pending.ToString("N0"), bookResult.Pending > 0 ? Theme.Gold : Theme.Text);
            // The selected key and scroll position are captured before the DataSource is replaced,
            // since that rebuilds the rows, so both can be restored afterwards.
            string selectedKey = bookGrid.CurrentRow == null ? null : Convert.ToString(bookGrid.CurrentRow.Cells["Clé"].Value);
            int firstVisible = bookGrid.FirstDisplayedScrollingRowIndex;
            // Filter indexes match the bookFilter items. 0 keeps all rows, 1 keeps counted gains
            // (Delta above zero) and 2 keeps counted expenses (below zero). 3 keeps rows whose
            // status starts with À vérifier, and 4 keeps rows that carry a mail key. A row with no
            // Delta can only appear under 0, 3 or 4.
            List<SilverBookRow> filtered = bookResult.Rows.Where(x => bookFilter.SelectedIndex == 0 || (bookFilter.SelectedIndex == 1 && x.Delta.GetValueOrDefault() > 0 && x.Delta.HasValue) || (bookFilter.SelectedIndex == 2 && x.Delta.GetValueOrDefault() < 0 && x.Delta.HasValue) || (bookFilter.SelectedIndex == 3 && x.Status.StartsWith("À vérifier")) || (bookFilter.SelectedIndex == 4 && x.MailKey != null)).ToList();
            // Only the first 1000 filtered rows are bound. bookDisplayed keeps those rows so
            // ReviewBookMail can map a grid key back to its SilverBookRow.
            bookDisplayed = filtered.Take(1000).ToList();
            // The anonymous property names become column names. Clé carries the row key and is
            // hidden below, and underscores turn into spaces in the headers.
            bookGrid.DataSource = bookDisplayed.Select(x => new { Clé = x.Key, Date = x.At == null ? "Indisponible" : SilverBook.Utc(x.At).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), Source = x.Source, Variation_comptée = x.Delta, Détail = x.Detail, État = x.Status, Personnage = x.Owner }).ToList();
            if (bookGrid.Columns.Contains("Clé"))
            {
                bookGrid.Columns["Clé"].Visible = false;
                foreach (DataGridViewColumn column in bookGrid.Columns) { column.HeaderText = column.HeaderText.Replace('_', ' '); column.MinimumWidth = column.Name == "Détail" ? 280 : column.Name == "État" ? 250 : column.Name == "Date" ? 150 : 110; }
                bookGrid.Columns["Variation_comptée"].DefaultCellStyle.Format = "N4";
                // Reselects the row by key using its Date cell, because the hidden Clé cell cannot
                // be current. If the key is no longer displayed, the grid keeps its default
                // selection.
                foreach (DataGridViewRow row in bookGrid.Rows) if (Convert.ToString(row.Cells["Clé"].Value) == selectedKey) { bookGrid.CurrentCell = row.Cells["Date"]; break; }
                // The old scroll index is reapplied only if it still falls within the new row
                // count.
                if (firstVisible >= 0 && firstVisible < bookGrid.RowCount) bookGrid.FirstDisplayedScrollingRowIndex = firstVisible;
            }
            string mode = bookPeriod.SelectedIndex == 4 ? "À vie = depuis les données conservées" : SilverBook.Periods[bookPeriod.SelectedIndex] + " glissant(e), jusqu’à maintenant";
            string earliest = bookResult.Earliest == null ? "aucune donnée" : SilverBook.Utc(bookResult.Earliest).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            // The dateless-history sentence appears only when either unknown total is positive.
            // The truncation note appears only when more than 1000 rows matched the filter.
            bookStatus.Text = mode + " · première donnée : " + earliest + ".\nLes courriers rapprochés expliquent le direct sans le doubler. Un net hors direct est ajouté à la date que tu confirmes.\nRelevés initiaux, écarts de reprise, butin estimé et saisies manuelles sont exclus. Les remboursements sont des entrées, pas un bénéfice." + (bookResult.UnknownIncoming + bookResult.UnknownOutgoing > 0 ? "\nAncien historique sans date : +" + bookResult.UnknownIncoming.ToString("N2") + " / −" + bookResult.UnknownOutgoing.ToString("N2") + " ; inclus seulement dans À vie." : "\nLe bilan couvre les mesures conservées et les courriers confirmés ; les périodes sans lecture restent inconnues.") + (filtered.Count > 1000 ? " Affichage limité à 1 000 lignes ; export complet." : "");
        }
        void ReviewBookMail()
        {
            // Problems are reported by throwing an exception whose message is meant for the user.
            if (bookGrid.CurrentRow == null) throw new Exception("Sélectionne un courrier dans le bilan.");
            string key = Convert.ToString(bookGrid.CurrentRow.Cells["Clé"].Value);
            // The key is looked up in bookDisplayed, the rows behind the current grid contents,
            // not in the full book.
            SilverBookRow row = bookDisplayed.FirstOrDefault(x => x.Key == key);
            if (row == null || row.MailKey == null) throw new Exception("Choisis une ligne Courrier, ou le filtre Courriers à vérifier.");
            ReviewMailSettlement(row.MailKey);
        }
        /// <summary>
        /// Opens a modal for the mail with this key and records at most one settlement per mail
        /// fingerprint. The settlement can link to a wallet movement, add an external net amount,
        /// exclude the mail, or be absent, which leaves the mail pending. The stored reports are
        /// read only after SaveSilver has run.
        /// </summary>
        void ReviewMailSettlement(string key)
        {
            SaveSilver();
            MailRecord mail = D.MarketMails.FirstOrDefault(x => MailRules.Key(x) == key);
            if (mail == null) throw new Exception("Ce courrier n’est plus dans le carnet.");
            // The settlement is identified by the fingerprint, not the key. The fingerprint is
            // checked again on save to detect a mail that changed while the dialog was open.
            string fingerprint = SilverBook.Fingerprint(mail);
            List<SilverReport> allReports = D.SilverReports;
            List<WalletHistory> history = SilverBook.MergeHistory(D.SilverHistory, allReports);
            HashSet<string> sameOwner = new HashSet<string>(allReports.Where(x => SilverBook.SameOwner(x, mail)).Select(x => x.Id));
            // A candidate movement must have a date and belong to a report whose state is Known.
            // It must also not be a Solde, Écart de reprise or Plateforme Silver entry, and must
            // share the mail's Valuation.Round5 value. Candidates sort by how far the rounded
            // absolute delta is from the mail amount, then by time gap. For a mail of 1000, a
            // +1000 entry (gap 0) comes before a -998 entry (gap 2). The owner is not filtered
            // here.
            List<WalletHistory> candidates = history.Where(x => x.Entry.At != null && allReports.Any(r => r.Id == x.Report && r.State.Known) && x.Entry.Category != "Solde" && x.Entry.Category != "Écart de reprise" && x.Entry.Category != "Plateforme Silver" && Valuation.Round5(x.Entry.At) == Valuation.Round5(mail.At)).OrderBy(x => Math.Abs(Valuation.Round(Math.Abs(x.Entry.Delta)) - mail.Amount)).ThenBy(x => Math.Abs((SilverBook.Utc(x.Entry.At) - SilverBook.Utc(mail.At)).TotalSeconds)).ToList();
            MailSettlement existing = D.MailSettlements.FirstOrDefault(x => x.Fingerprint == fingerprint);
            using (Form dialog = new Form { Text = "Rapprocher le courrier — " + MailRules.Label(mail.Type), Width = 810, Height = 490, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, BackColor = Theme.Panel, ForeColor = Theme.Text })
            {
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(15) };
                // Eight fixed rows (info, mode, wallet, amount, date, note, hint, buttons)
                // followed by one fill row.
                int[] rows = { 65, 38, 38, 38, 38, 40, 42, 52 };
                for (int i = 0; i < rows.Length; i++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, rows[i]));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                dialog.Controls.Add(panel);
                Label info = Theme.Label(MailItems.Label(mail.Item) + " × " + mail.Quantity + " · annoncé : " + mail.Amount.ToString("N4") + " · " + SilverBook.Utc(mail.At).ToLocalTime().ToString("g") + "\nLe courrier ne garantit pas le net après frais. Les achats peuvent avoir été débités lors du dépôt de l’ordre.", 10f, Theme.Text);
                info.Dock = DockStyle.Fill; panel.Controls.Add(info, 0, 0);
                ManagerComboBox mode = new ManagerComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                mode.Items.AddRange(new object[] { "À vérifier — ne rien ajouter", "Déjà inclus dans un mouvement du direct", "Ajouter un net confirmé hors direct", "Exclure ce courrier du bilan" });
                // Linked maps to 1, External to 2, and any other stored mode to 3 (exclusion); a
                // mail with no settlement starts at 0.
                mode.SelectedIndex = existing == null ? 0 : existing.Mode == "Linked" ? 1 : existing.Mode == "External" ? 2 : 3;
                panel.Controls.Add(mode, 0, 1);
                ManagerComboBox wallet = new ManagerComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value", ValueMember = "Key" };
                // The first entry has an empty key as a placeholder, so saving a link without
                // choosing a movement is rejected. The real keys come from SilverBook.WalletKey of
                // the report and the entry number.
                wallet.DataSource = new[] { new KeyValuePair<string, string>("", "Choisir un mouvement du direct · tri par montant proche, puis par date") }.Concat(candidates.Select(x => new KeyValuePair<string, string>(SilverBook.WalletKey(x.Report, x.Entry.No), SilverBook.Utc(x.Entry.At).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") + " · " + x.Entry.Delta.ToString("+#,0.0000;-#,0.0000;0.0000") + " · " + x.Entry.Category))).ToList();
                if (existing != null && existing.Mode == "Linked") wallet.SelectedValue = existing.WalletKey;
                panel.Controls.Add(wallet, 0, 2);
                FlowLayoutPanel amountRow = Flow();
                Label amountLabel = Theme.Label("Montant net réellement reçu / débité :", 10f, Theme.Muted); amountLabel.Width = 330;
                amountRow.Controls.Add(amountLabel);
                // Prefilled only for an existing external settlement; every other case starts
                // blank.
                ManagerTextBox amount = new ManagerTextBox { Width = 185, MaxLength = 30, Text = existing != null && existing.Mode == "External" ? existing.Amount.ToString(CultureInfo.CurrentCulture) : "" }; amountRow.Controls.Add(amount);
                panel.Controls.Add(amountRow, 0, 3);
                FlowLayoutPanel dateRow = Flow();
                Label dateLabel = Theme.Label("Date réelle d’encaissement / dépense :", 10f, Theme.Muted); dateLabel.Width = 330;
                dateRow.Controls.Add(dateLabel);
                // Defaults to the mail's time unless an external settlement already stores its own
                // date.
                ManagerDatePicker date = new ManagerDatePicker { Width = 220, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm:ss", Value = existing != null && existing.Mode == "External" ? SilverBook.Utc(existing.At).ToLocalTime() : SilverBook.Utc(mail.At).ToLocalTime() }; dateRow.Controls.Add(date);
                panel.Controls.Add(dateRow, 0, 4);
                ManagerTextBox note = new ManagerTextBox { Dock = DockStyle.Fill, MaxLength = 500, Text = existing == null ? "" : existing.Note };
                panel.Controls.Add(note, 0, 5);
                Label hint = Theme.Label("Note facultative ci-dessus. Le rapprochement utilise le montant du direct, sans ajout.\nUn net hors direct doit être absent des mouvements déjà comptés, y compris dans une autre mesure.", 9f, Theme.Muted); hint.Dock = DockStyle.Fill; panel.Controls.Add(hint, 0, 6);
                FlowLayoutPanel actions = Flow();
                // Save sets no DialogResult of its own, so the dialog stays open until its click
                // handler succeeds and sets OK.
                ManagerButton save = new ManagerButton { Text = "Enregistrer", Width = 140, Height = 36, Primary = true };
                ManagerButton cancel = new ManagerButton { Text = "Annuler", Width = 110, Height = 36, DialogResult = DialogResult.Cancel };
                actions.Controls.Add(save); actions.Controls.Add(cancel); panel.Controls.Add(actions, 0, 7);
                dialog.CancelButton = cancel; dialog.AcceptButton = save;
                // Shows the wallet list only for linking, and the amount and date fields only for
                // an external net. It also rewrites the hint to match the mode. It is called once
                // right away so the initial layout matches the preselected mode.
                Action update = delegate()
                {
                    bool linked = mode.SelectedIndex == 1; bool external = mode.SelectedIndex == 2;
                    wallet.Visible = linked; amountLabel.Visible = amount.Visible = dateLabel.Visible = date.Visible = external;
                    hint.Text = mode.SelectedIndex == 0 ? "À vérifier laisse ce courrier en attente. Il n’est pas ajouté séparément." : linked ? "Le montant est déjà compté. Le courrier sert seulement à expliquer le mouvement ; il n’est pas ajouté." : external ? "Saisis le net confirmé par le journal, par la plateforme ou par le vendeur. Le montant brut ne suffit pas pour les achats." : "Exclut ce courrier et le retire des périodes. Utilise-le par exemple pour une annonce faite par erreur.";
                };
                mode.SelectedIndexChanged += (object sender, EventArgs args) => update(); update();
                // Stays null for mode 0. On OK, that removes any stored settlement without adding
                // one, which returns the mail to pending.
                MailSettlement decision = null;
                save.Click += delegate
                {
                    try
                    {
                        if (mode.SelectedIndex == 1)
                        {
                            string selected = wallet.SelectedValue as string; if (String.IsNullOrWhiteSpace(selected)) throw new Exception("Choisis le mouvement déjà compté.");
                            WalletHistory item = candidates.FirstOrDefault(x => SilverBook.WalletKey(x.Report, x.Entry.No) == selected); if (item == null) throw new Exception("Mouvement du direct introuvable.");
                            // The candidates are not filtered by owner, so this check stops a link
                            // to a movement from another character or server.
                            if (!sameOwner.Contains(item.Report)) throw new Exception("Ce mouvement ne correspond pas au personnage / serveur du courrier.");
                            // A linked settlement takes its time and rounded amount from the
                            // wallet movement, not from the mail.
                            decision = new MailSettlement { Key = key, Fingerprint = fingerprint, Mode = "Linked", WalletKey = selected, At = item.Entry.At, Amount = Valuation.Round(Math.Abs(item.Entry.Delta)), Note = note.Text };
                        }
                        else if (mode.SelectedIndex == 2)
                        {
                            // Zero and negative amounts are refused; the amount is stored rounded
                            // by Valuation.Round.
                            decimal amountValue = EconomicMoney(amount.Text, false); if (amountValue <= 0) throw new Exception("Montant incorrect.");
                            decision = new MailSettlement { Key = key, Fingerprint = fingerprint, Mode = "External", At = UniverseRules.TextUtc(date.Value.ToUniversalTime()), Amount = Valuation.Round(amountValue), Note = note.Text };
                        }
                        else if (mode.SelectedIndex == 3) decision = new MailSettlement { Key = key, Fingerprint = fingerprint, Mode = "Ignore", At = mail.At, Note = note.Text };
                        // Fails if no stored mail still has the fingerprint taken when the dialog
                        // opened.
                        if (!D.MarketMails.Any(x => SilverBook.Fingerprint(x) == fingerprint)) throw new Exception("Le courrier a changé pendant la vérification. Rouvre le rapprochement.");
                        dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception e) { MessageBox.Show(dialog, e.Message); }
                };
                ManagerStyle.Apply(dialog);
                // Cancelling or closing the window leaves the settlements unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!D.MarketMails.Any(x => MailRules.Key(x) == key)) throw new Exception("Le courrier a changé pendant la vérification. Rouvre le rapprochement.");
                // Replacing by fingerprint keeps a single settlement per mail. The data is then
                // saved and the book and mail views are redrawn.
                D.MailSettlements.RemoveAll(x => x.Fingerprint == fingerprint);
                if (decision != null) D.MailSettlements.Add(decision);
                Save(); RefreshSilverBook(); RenderMails();
            }
        }
    }
}
