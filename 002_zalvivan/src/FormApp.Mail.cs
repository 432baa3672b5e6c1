/*
 * Saves a live combat measurement as a stored report and runs the market-mail page: it builds the
 * page, merges mail rows from the reader snapshot into D.MarketMails, filters them into a grid
 * with totals, exports them as CSV and loads fictional examples. Combat saving shares
 * combatSnapshot, combatReportId and combatSavedContent. The mail code shares silverSnapshot,
 * mailLastRevision, mailSaveError, mailUpdating and displayedMails. A mail change flows from
 * IngestMail (merge, then save) to RefreshMailFilters (owner list), then RenderMails (grid and
 * totals), then RenderMailStatus (status text).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// Builds a complete ImportedReport from the current snapshot and stores it under
        /// combatReportId, replacing the earlier report with that Id or appending a new one. If the
        /// save fails, the list is rolled back and the exception is rethrown.
        /// </summary>
        private void SaveCombatLive()
        {
            LiveCombatSnapshot snapshot = combatSnapshot;
            // Nothing is stored without rows or without a report Id, so an empty measurement never
            // creates a report.
            if (snapshot == null || snapshot.rows == null || snapshot.rows.Length == 0 || combatReportId == null) return;
            // Amounts are rounded away from zero to whole numbers, so 2.5 becomes 3 and -2.5
            // becomes -3. Dps and Hps are copied without rounding.
            ImportedReport report = new ImportedReport
            {
                Memory = CombatMemory.Capture(snapshot),
                Id = combatReportId,
                Character = snapshot.player,
                Server = combatRegion ?? "Non renseigné",
                Generated = DateTime.UtcNow.ToString("o"),
                CombatScope = (snapshot.partial ? "Lecture partielle après interruption réseau · " : "")
                    + "Mesure passive locale · " + snapshot.seconds.ToString("N1") + " secondes depuis le premier lancement ou impact, repos compris · "
                    + snapshot.accepted + " événements · " + snapshot.invalid + " messages ignorés · groupe automatique : "
                    + (snapshot.auto_party ? snapshot.party_known ? string.Join(", ", snapshot.active_party) : "non encore reçu" : "désactivé"),
                LootScope = "Non mesuré",
                TradeScope = "Non mesuré",
                Spells = snapshot.spells.ToList(),
                Casts = snapshot.casts.ToList(),
                MeasuredSeconds = snapshot.seconds,
                Rows = snapshot.rows.Select(r => new StatRow
                {
                    Player = r.Name,
                    Damage = (long)Math.Round(r.Damage, 0, MidpointRounding.AwayFromZero),
                    Healing = (long)Math.Round(r.Healing, 0, MidpointRounding.AwayFromZero),
                    Taken = (long)Math.Round(r.Taken, 0, MidpointRounding.AwayFromZero),
                    Dps = r.Dps,
                    Hps = r.Hps
                }).ToList()
            };
            // Generated is blanked only while serializing, so two saves of the same data that
            // differ only in timestamp give the same comparison string; the value is restored
            // right after.
            string saved = report.Generated;
            report.Generated = null;
            string comparable = Model.Json().Serialize(report);
            report.Generated = saved;
            // The skip also requires the report to still be in the list, so a report removed
            // elsewhere is added again even when its content is unchanged.
            if (comparable == combatSavedContent && D.Reports.Any(r => r.Id == combatReportId)) return;
            int index = D.Reports.FindIndex(r => r.Id == combatReportId);
            // The previous entry is kept so a failed save can put it back in the same position.
            ImportedReport previous = index < 0 ? null : D.Reports[index];
            if (index < 0) D.Reports.Add(report);
            else D.Reports[index] = report;
            try
            {
                Save();
            }
            catch
            {
                // Undoes the add or the replace before rethrowing, so the in-memory list matches
                // what was last saved.
                if (index < 0) D.Reports.Remove(report);
                else D.Reports[index] = previous;
                throw;
            }
            // Updated only after a successful save; after a failure the same content is not
            // treated as saved and is tried again on the next call.
            combatSavedContent = comparable;
            RefreshStatistics();
            RefreshCombatHistory(null);
        }

        /// <summary>
        /// Loads a fictional snapshot and shows it on the first combat tab. The numbers agree with
        /// each other: 2000 damage over 20 seconds gives Dps 100, 600 healing gives Hps 30, and the
        /// per-spell damage 1600 + 400 adds up to the row's 2000.
        /// </summary>
        internal void RenderCombatExample()
        {
            combatSnapshot = new LiveCombatSnapshot { type = "snapshot", player = "Joueur fictif", self_known = true,
                auto_party = true, party_known = true, active_party = new[] { "Joueur fictif", "Coéquipier fictif" },
                visible_players = new[] { "Joueur fictif" }, seconds = 20,
                rows = new[] { new LiveCombatRow { Name = "Joueur fictif", Damage = 2000, Healing = 600, Taken = 300, Dps = 100, Hps = 30 } },
                spells = new[]
                {
                    new SpellStat { Name = "Joueur fictif", Spell = 3407, Casts = 4, Damage = 1600, DamageHits = 8, MaxDamage = 245 },
                    new SpellStat { Name = "Joueur fictif", Spell = 3410, Damage = 400, DamageHits = 6, MaxDamage = 80 },
                    new SpellStat { Name = "Joueur fictif", Spell = 3427, Casts = 1 },
                    new SpellStat { Name = "Joueur fictif", Spell = 3429, Healing = 600, HealingHits = 2, MaxHealing = 400 },
                    new SpellStat { Name = "Joueur fictif", Spell = -1, Taken = 300, TakenHits = 3, MaxTaken = 100 }
                }, casts = new[] { new SpellCast { Name = "Joueur fictif", Spell = 3407, Seconds = 0 }, new SpellCast { Name = "Joueur fictif", Spell = 3427, Seconds = 3 } },
                accepted = 25, interfaces = 1, message = "Exemple fictif · aucune lecture du jeu" };
            RenderLiveCombat();
            combatTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Lays out the mail page in five stacked rows: a toolbar, metric tiles, the status text,
        /// the filters, and a grid that fills the remaining height.
        /// </summary>
        private void MakeMailPage(Control page)
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            int[] rows = { 44, 125, 76, 42 };
            foreach (int v in rows) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, v));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(layout);
            FlowLayoutPanel tools = Flow();
            Label pl = Theme.Label("Personnage", 10, Theme.Muted); pl.Width = 90;
            tools.Controls.Add(pl); tools.Controls.Add(mailPlayer);
            // Starts reading only when no reader is running, copying the chosen character into
            // silverPlayer first so the reader uses it.
            Add(tools, "Activer la lecture", () => { if (silverReader == null || !silverReader.Running) { silverPlayer.Text = mailPlayer.Text; StartSilver(); } RenderMailStatus(); });
            Add(tools, "Arrêter", () => { StopSilver(); RenderMailStatus(); });
            Add(tools, "Exporter les courriers", ExportMail);
            // Finds the archived record by Id, Player and Server from the selected row. It throws
            // when no row is selected, and First throws when no record matches.
            Add(tools, "Rapprocher", () => { if (mailGrid.CurrentRow == null) throw new Exception("Sélectionne un courrier."); long id = Convert.ToInt64(mailGrid.CurrentRow.Cells["ID"].Value); string player = Convert.ToString(mailGrid.CurrentRow.Cells["Joueur"].Value); string server = Convert.ToString(mailGrid.CurrentRow.Cells["Serveur"].Value); ReviewMailSettlement(AldeTro.MailRules.Key(D.MarketMails.First(x => x.Id == id && x.Player == player && x.Server == server))); });
            layout.Controls.Add(tools, 0, 0);
            TableLayoutPanel metrics = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            Metric[] metricItems = { mailSales, mailPurchases, mailQuantity, mailCount };
            // Four equal 25% columns, one for each metric tile.
            for (int m = 0; m < 4; m++) { metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); metricItems[m].Dock = DockStyle.Fill; metricItems[m].Margin = new Padding(3); metrics.Controls.Add(metricItems[m], m, 0); }
            layout.Controls.Add(metrics, 0, 1);
            mailStatus.Dock = DockStyle.Fill; mailStatus.Padding = new Padding(3, 5, 3, 0);
            layout.Controls.Add(mailStatus, 0, 2);
            FlowLayoutPanel filters = Flow();
            filters.Controls.Add(mailOwner); mailKind.Items.AddRange(new object[] { "Tous les avis", "Ventes", "Achats", "Expirations" }); mailKind.SelectedIndex = 0; filters.Controls.Add(mailKind); filters.Controls.Add(mailFrom);
            Label q = Theme.Label("Objet", 9, Theme.Muted); q.Width = 40; filters.Controls.Add(q); filters.Controls.Add(mailSearch);
            layout.Controls.Add(filters, 0, 3);
            layout.Controls.Add(mailGrid, 0, 4);
            mailGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            // Any filter change re-renders the grid; RenderMails ignores these events while
            // mailUpdating is set.
            mailOwner.SelectedIndexChanged += (s, e) => RenderMails(); mailKind.SelectedIndexChanged += (s, e) => RenderMails(); mailSearch.TextChanged += (s, e) => RenderMails(); mailFrom.ValueChanged += (s, e) => RenderMails();
            RefreshMailFilters();
        }

        /// <summary>
        /// Rebuilds the owner dropdown from the archived mails and keeps the previous choice when
        /// it still exists.
        /// </summary>
        private void RefreshMailFilters()
        {
            // Fills the character box only when it is empty, preferring the reader's player name
            // and then the current report's character.
            if (mailPlayer.Text.Length == 0) mailPlayer.Text = silverPlayer.Text.Length > 0 ? silverPlayer.Text : (Current() == null ? "" : Current().Character);
            string old = mailOwner.SelectedItem as string;
            // Owners are de-duplicated case-insensitively and sorted, with the catch-all entry
            // always first.
            string[] owners = new[] { "Tous les personnages" }.Concat(D.MarketMails.Select(x => AldeTro.MailRules.Owner(x.Player, x.Server)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)).ToArray();
            // mailUpdating stops the Clear and AddRange calls from triggering renders midway; a
            // null or vanished choice falls back to the catch-all entry.
            mailUpdating = true; mailOwner.Items.Clear(); mailOwner.Items.AddRange(owners); mailOwner.SelectedItem = owners.Contains(old) ? old : owners[0]; mailUpdating = false;
            RenderMails();
        }

        /// <summary>
        /// Merges a new mail batch from the reader into the archive and saves it, handling each
        /// batch revision at most once.
        /// </summary>
        private void IngestMail()
        {
            // Revision 0 means no batch yet, and an equal revision has already been handled, so
            // both return before merging.
            if (silverSnapshot == null || silverSnapshot.mail == null || silverSnapshot.mail.Revision == 0 || silverSnapshot.mail.Revision == mailLastRevision) return;
            try
            {
                AldeTro.MailMerge merged = AldeTro.MailRules.Merge(D.MarketMails, silverSnapshot.mail.Rows, silverSnapshot.player, silverRegion ?? "Non renseigné", DateTime.UtcNow.ToString("o"));
                // Saves only when the merge added or updated records; otherwise the revision is
                // simply acknowledged.
                if (merged.Added > 0 || merged.Updated > 0)
                {
                    List<AldeTro.MailRecord> previousMails = D.MarketMails;
                    D.MarketMails = merged.Records;
                    // The list is restored before the exception reaches the outer handler, which
                    // records the error.
                    try { Save(); } catch { D.MarketMails = previousMails; throw; }
                    RefreshMailFilters();
                    RefreshSilverBook();
                    // A journal refresh failure is shown in econStatus but does not prevent the
                    // revision from being acknowledged.
                    try { RefreshEconomicJournal(); }
                    catch (Exception e) { econStatus.Text = "Journal économique à actualiser : " + e.Message; }
                }
                // Reached only after a successful save, so a failed batch keeps the old revision
                // and is merged again on the next call.
                mailLastRevision = silverSnapshot.mail.Revision;
                mailSaveError = "";
            }
            catch (Exception e)
            {
                // Keep the revision unacknowledged.
                mailSaveError = "Enregistrement du courrier non terminé : " + e.Message;
                RenderMailStatus();
                throw;
            }
            RenderMailStatus();
        }

        /// <summary>
        /// While the reader runs, the character box is locked and follows the player the reader has
        /// identified.
        /// </summary>
        private void RenderMailStatus()
        {
            AldeTro.MailBatch batch = silverSnapshot == null ? null : silverSnapshot.mail;
            bool running = silverReader != null && silverReader.Running;
            mailPlayer.Enabled = !running;
            if (running && silverSnapshot != null && silverSnapshot.self_known) mailPlayer.Text = silverSnapshot.player;
            string state = running ? (silverSnapshot == null || !silverSnapshot.self_known ? "Lecture active : change une fois de zone pour identifier le personnage" : "Lecture active · " + silverSnapshot.player) : "Lecture arrêtée";
            // Batch counts appear only once the reader has produced a mail batch; the save error
            // line appears only when mailSaveError is set.
            mailStatus.Text = state + (batch == null ? "" : " · " + batch.Rows.Count + " relevés · " + batch.Pending + " avis du marché à ouvrir · " + batch.Invalid + " formats non reconnus")
                + "\nNouveaux relevés réseau suspendus. Les avis déjà archivés restent consultables et rapprochables.\nMontants annoncés, fiscalité non recalculée. Onglet Bilan des silvers : rapprochement au direct ou ajout d’un net hors direct confirmé."
                + (batch != null && batch.LimitReached ? " Limite de lecture atteinte : enregistre, puis relance la lecture." : "")
                + (mailSaveError.Length > 0 ? "\n" + mailSaveError : "");
        }

        /// <summary>
        /// Applies the owner, kind, date and text filters to the archive into displayedMails,
        /// newest first and then by descending Id, and rebinds the grid and totals.
        /// </summary>
        private void RenderMails()
        {
            // Index 0 of the kind filter means all types, 1 means sales, 2 means purchases and 3
            // means expirations.
            if (mailUpdating || mailKind.SelectedIndex < 0) return;
            string owner = mailOwner.SelectedItem as string;
            displayedMails = D.MarketMails
                .Where(x => (owner == "Tous les personnages" || AldeTro.MailRules.Owner(x.Player, x.Server) == owner)
                    && (mailKind.SelectedIndex == 0 || (mailKind.SelectedIndex == 1 ? x.Type == AldeTro.MailRules.Types[1] : mailKind.SelectedIndex == 2 ? AldeTro.MailRules.Purchase(x.Type) : AldeTro.MailRules.Expired(x.Type))) && x.At.CompareTo(mailFrom.Value.ToString("yyyy-MM-dd")) >= 0
                    && (mailSearch.Text.Length == 0 || (x.Item + " " + MailItems.Label(x.Item) + " " + x.Player + " " + x.Server).IndexOf(mailSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(x => x.At).ThenByDescending(x => x.Id).ToList();
            // Rebinding resets scrolling, so the first visible row is saved here and restored
            // afterwards.
            int top = mailGrid.FirstDisplayedScrollingRowIndex;
            // The anonymous property names become the column names that later code uses, such as
            // "ID", "Joueur" and "Serveur", which the reconcile button reads.
            mailGrid.DataSource = displayedMails.Select(x => new
            {
                Date = x.At.Replace('T', ' '),
                Type = AldeTro.MailRules.Label(x.Type),
                Objet = x.Item,
                Quantité = x.Quantity,
                Montant_annoncé = x.Amount,
                Unitaire_annoncé = x.UnitPrice,
                Quantité_ordre = x.OrderQuantity,
                Joueur = x.Player,
                Serveur = x.Server,
                ID = x.Id
            }).ToList();
            foreach (DataGridViewColumn c in mailGrid.Columns)
            {
                c.HeaderText = c.HeaderText.Replace('_', ' ');
                c.MinimumWidth = c.Name == "Date" ? 140 : c.Name == "Type" ? 125 : c.Name == "Objet" ? 220 : c.Name == "Quantité" ? 60 : c.Name == "Montant_annoncé" ? 130 : c.Name == "Unitaire_annoncé" ? 120 : c.Name == "Quantité_ordre" ? 90 : 70;
                if (c.Name == "Date") c.HeaderText = "Date du courrier";
                if (c.Name == "Montant_annoncé" || c.Name == "Unitaire_annoncé") c.DefaultCellStyle.Format = "N4";
                // The player and server columns appear only when the whole archive, not just the
                // filtered rows, contains more than one server.
                if (c.Name == "Joueur" || c.Name == "Serveur") c.Visible = D.MarketMails.Select(x => x.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            }
            // An announced remittance is not a purchase; keep it visible but outside the purchase total.
            for (int i = 0; i < displayedMails.Count; i++) { mailGrid.Rows[i].Cells["Objet"].ToolTipText = MailItems.Label(displayedMails[i].Item) + " · " + displayedMails[i].Item; mailGrid.Rows[i].Cells["Montant_annoncé"].ToolTipText = displayedMails[i].Type == AldeTro.MailRules.Types[4] ? "Remboursement annoncé : exclu du total des achats." : "Montant annoncé par le courrier ; aucun ajout au portefeuille."; }
            // Restores the scroll position only when that row still exists after filtering.
            if (top >= 0 && top < mailGrid.RowCount) mailGrid.FirstDisplayedScrollingRowIndex = top;
            // The sales total sums only Types[1] among the displayed rows.
            mailSales.UpdateValue(displayedMails.Where(x => x.Type == AldeTro.MailRules.Types[1]).Sum(x => x.Amount).ToString("N2"), Theme.Gold);
            mailPurchases.UpdateValue(displayedMails.Where(x => x.Type == AldeTro.MailRules.Types[0]).Sum(x => x.Amount).ToString("N2"), Theme.Red);
            // Quantities are summed as long so that many large quantities do not overflow an int.
            mailQuantity.UpdateValue(displayedMails.Where(x => x.Type == AldeTro.MailRules.Types[1] || x.Type == AldeTro.MailRules.Types[3]).Sum(x => (long)x.Quantity).ToString("N0"), Theme.Text);
            mailCount.UpdateValue(displayedMails.Count.ToString("N0"), Theme.Text);
            RenderMailStatus();
        }

        /// <summary>
        /// Writes exactly the filtered, sorted rows as a semicolon-separated CSV. It throws when no
        /// rows are displayed, and it returns without writing if no file is chosen.
        /// </summary>
        private void ExportMail()
        {
            if (displayedMails.Count == 0) throw new Exception("Aucun courrier à exporter pour ces filtres.");
            string path = PickSave("Courriers CSV (*.csv)|*.csv", "SOLNERA-courriers-marche.csv"); if (path == null) return;
            StringBuilder text = new StringBuilder("ID;Date_UTC;Joueur;Serveur;Type;Objet_ID;Objet;Quantite_traitee;Quantite_ordre;Montant_annonce;Unitaire_annonce;Frais_distance_annonces;Premier_releve_UTC\r\n");
            // Numbers use the invariant culture, so decimals always use a dot, and a missing unit
            // price or distance fee leaves its field empty.
            foreach (AldeTro.MailRecord x in displayedMails) text.AppendLine(x.Id + ";" + Csv(x.At) + ";" + Csv(x.Player) + ";" + Csv(x.Server) + ";" + Csv(AldeTro.MailRules.Label(x.Type)) + ";" + Csv(x.Item) + ";" + Csv(MailItems.Label(x.Item)) + ";" + x.Quantity + ";" + x.OrderQuantity + ";" + x.Amount.ToString(CultureInfo.InvariantCulture) + ";" + (x.UnitPrice.HasValue ? x.UnitPrice.Value.ToString(CultureInfo.InvariantCulture) : "") + ";" + (x.DistanceFee.HasValue ? x.DistanceFee.Value.ToString(CultureInfo.InvariantCulture) : "") + ";" + Csv(x.ImportedAt));
            // The leading byte-order mark lets spreadsheet programs detect the file as UTF-8.
            Model.AtomicWrite(path, "\uFEFF" + text);
        }

        /// <summary>
        /// Merges two fictional trades into the existing archive instead of replacing it, without
        /// saving, then shows them in the mail tab. In the sale, 20 items at 1500 each give the
        /// 30000 amount.
        /// </summary>
        internal void RenderMailExample()
        {
            string time = "2026-11-03T12:00:00.0000000Z";
            D.MarketMails = AldeTro.MailRules.Merge(D.MarketMails, new[]
            {
                new AldeTro.MailTrade { Id = 1, Type = AldeTro.MailRules.Types[1], At = time, Item = "T5_MEAL_OMELETTE", Quantity = 20, OrderQuantity = 20, Amount = 30000, UnitPrice = 1500 },
                new AldeTro.MailTrade { Id = 2, Type = AldeTro.MailRules.Types[2], At = time, Item = "T4_MOUNT_HORSE", Quantity = 3, OrderQuantity = 5, Amount = 120000 }
            }, "Joueur fictif", "Europe", DateTime.UtcNow.ToString("o")).Records;
            RefreshMailFilters();
            silverTabs.SelectedIndex = 2;
        }
    }
}
