/*
 * Builds and runs one guild register view for a single ledger kind ("silver" or the other kind)
 * inside a host page, with a guild selector, filters, totals, two grids and action buttons. Text
 * copied from the game comes in by clipboard or file through Receive, which parses it and merges
 * it into a pending list tied to one account id. Review(null) then takes those pending lines.
 * RefreshDetails recomputes buttons, metrics, grids and status text from the selected account and
 * the filters. The changing flag mutes it while the selector is rebound. Register actions go
 * through owner.WithRegisterRights with Scope, and most methods recheck
 * owner.RequireRegisterOperation for the account's Discord guild id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;
using System.Linq;

namespace ZalviVan
{
	public partial class FormApp : Form
	{
		private sealed partial class GuildAccountView
		{
			/// <summary>
			/// Lists only accounts of this view's kind. SelectedValue is the account Id string that
			/// Selected looks up in owner.D.GuildAccounts.
			/// </summary>
			private readonly ComboBox choice = new ManagerComboBox() { Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
			private readonly ComboBox period = new ManagerComboBox() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
			private readonly ComboBox direction = new ManagerComboBox() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
			private readonly TextBox search = new ManagerTextBox() { Width = 200, MaxLength = 150 };
			private readonly DateTimePicker from = new ManagerDatePicker() { Width = 135, Format = DateTimePickerFormat.Short };
			private readonly DateTimePicker through = new ManagerDatePicker() { Width = 135, Format = DateTimePickerFormat.Short };
			private readonly DataGridView history = FormApp.Grid();
			private readonly DataGridView players = FormApp.Grid();
			private readonly Label info = Theme.Label("", 9f, Theme.Muted);
			private readonly Label summary = Theme.Label("", 13f, Theme.Gold);
			private readonly ImportJourney journey = new ImportJourney();
			private readonly CompactMetric inMetric = new CompactMetric();
			private readonly CompactMetric outMetric = new CompactMetric();
			private readonly CompactMetric netMetric = new CompactMetric();
			private readonly Label brief = Theme.Label("", 9f, Theme.Muted);
			private readonly ToolStripMenuItem watchMenu = new ToolStripMenuItem();
			/// <summary>
			/// Status text shown in brief when no lines are pending. Receive and silent clipboard
			/// failures set it, and Toggle clears it when watching starts.
			/// </summary>
			private string notice = "";
			/// <summary>
			/// The page receives an eight-row layout. Buttons made by owner.Add are kept in fields
			/// so RefreshDetails can change their Enabled, Primary and Text state.
			/// </summary>
			public GuildAccountView(FormApp form, string type, Control page)
			{
				owner = form;
				kind = type;
				var root = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8 };
				// Zero marks the AutoSize row for the date pickers, so the row collapses while
				// hidden. The two rows added below make eight in total, matching RowCount: the
				// tabs take the remaining height and the actions take 50 px.
				int[] heights = new[] { 46, 62, 44, 0, 66, 28 };
				for (var i = 0; i < heights.Length; i++)
					root.RowStyles.Add(heights[i] == 0 ? new RowStyle(SizeType.AutoSize) : new RowStyle(SizeType.Absolute, heights[i]));
				root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
				root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
				page.Controls.Add(root);
				var selector = FormApp.Flow();
				selector.Padding = Padding.Empty;
				choice.AccessibleName = "Ma guilde";
				selector.Controls.Add(choice);
				owner.Add(selector, "Ajouter ma guilde", () => owner.AddTypedRegisterGuild(NewAccount));
				// owner.Add appends the new button as the flow's last control, so it is picked up
				// by index right after each Add.
				addGuildButton = (ManagerButton)selector.Controls[selector.Controls.Count - 1];
				owner.Add(selector, "Vérifier mes droits", owner.CheckRegisterAccess);
				root.Controls.Add(selector, 0, 0);
				root.Controls.Add(journey, 0, 1);
				var tools = FormApp.Flow();
				tools.Padding = Padding.Empty;
				// The index order matters. Filtered maps indexes 1 to 5 to date ranges, and index
				// 5 is the custom range that shows the date row.
				period.Items.AddRange(new object[] { "Toutes les dates", "Aujourd’hui", "7 derniers jours", "Ce mois", "Cette année", "Choisir mes dates" });
				period.SelectedIndex = 0;
				period.AccessibleName = "Période du registre";
				tools.Controls.Add(period);
				// The index is passed unchanged to GuildAccounts.Filter, with 0 meaning both
				// directions.
				direction.Items.AddRange(new object[] { "Entrées et sorties", "Entrées", "Sorties" });
				direction.Width = 150;
				direction.SelectedIndex = 0;
				direction.AccessibleName = "Type de mouvement";
				tools.Controls.Add(direction);
				PlainHints.Cue(search, "Joueur ou motif…");
				tools.Controls.Add(search);
				// Each reset can fire its own change handler, and the final explicit call still
				// refreshes when nothing actually changed.
				owner.Add(tools, "Tout afficher", () => { search.Text = ""; direction.SelectedIndex = 0; period.SelectedIndex = 0; RefreshDetails(); });
				root.Controls.Add(tools, 0, 2);
				var dates = FormApp.Flow();
				dates.Padding = Padding.Empty;
				var fromCap = Theme.Label("Du", 10f, Theme.Muted);
				fromCap.Width = 30;
				dates.Controls.Add(fromCap);
				dates.Controls.Add(from);
				var throughCap = Theme.Label("au", 10f, Theme.Muted);
				throughCap.Width = 30;
				dates.Controls.Add(throughCap);
				dates.Controls.Add(through);
				var dateCaption = Theme.Label("Dates du registre, telles qu’affichées dans Albion", 9f, Theme.Muted);
				dateCaption.Width = 360;
				dates.Controls.Add(dateCaption);
				root.Controls.Add(dates, 0, 3);
				// Hidden until the period index is 5. Because its row is AutoSize, the space is
				// reclaimed meanwhile.
				dates.Visible = false;
				var totals = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
				for (var i = 0; i < 3; i++)
					totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
				inMetric.Heading = kind == "silver" ? "Silvers entrés" : "Énergie entrée";
				outMetric.Heading = kind == "silver" ? "Silvers sortis" : "Énergie sortie";
				netMetric.Heading = "Bilan de ces pages";
				totals.Controls.Add(inMetric, 0, 0);
				totals.Controls.Add(outMetric, 1, 0);
				totals.Controls.Add(netMetric, 2, 0);
				root.Controls.Add(totals, 0, 4);
				brief.Dock = DockStyle.Fill;
				brief.Padding = new Padding(3, 3, 0, 0);
				root.Controls.Add(brief, 0, 5);
				var tables = new ManagerTabs() { Dock = DockStyle.Fill };
				FormApp.Page(tables, "Tous les mouvements").Controls.Add(history);
				FormApp.Page(tables, "Bilan par joueur").Controls.Add(players);
				root.Controls.Add(tables, 0, 6);
				var actions = FormApp.Flow();
				actions.Padding = Padding.Empty;
				// An explicit read, so clipboard errors are rethrown to the wrapper instead of
				// becoming a notice.
				owner.Add(actions, "Coller le registre", () => owner.WithRegisterRights(Scope, () => ReadClipboard(true), false, true));
				pasteButton = (ManagerButton)actions.Controls[actions.Controls.Count - 1];
				owner.Add(actions, "Vérifier les lignes", () => owner.WithRegisterRights(Scope, () => Review(null), false, true));
				reviewButton = (ManagerButton)actions.Controls[actions.Controls.Count - 1];
				owner.Add(actions, "Enregistrer pour Excel", () => owner.WithRegisterRights(Scope, Export, false, true));
				exportButton = (ManagerButton)actions.Controls[actions.Controls.Count - 1];
				// Empty handler; the context menu is opened by a Click handler attached to
				// moreButton further down.
				owner.Add(actions, "Autres actions", () => { });
				moreButton = (ManagerButton)actions.Controls[actions.Controls.Count - 1];
				root.Controls.Add(actions, 0, 7);
				var menu = new ContextMenuStrip() { BackColor = Theme.Panel, ForeColor = Theme.Text, ShowImageMargin = false };
				watchMenu.Click += (o, e) => owner.WithRegisterRights(Scope, Toggle, false, true);
				menu.Items.Add(watchMenu);
				menu.Items.Add("Ouvrir un fichier de registre…", null, (o, e) => owner.WithRegisterRights(Scope, ImportFile, false, true));
				// Discard and Remove run through owner.Run, not WithRegisterRights, so they do not
				// pass Scope.
				menu.Items.Add("Écarter les lignes en attente…", null, (o, e) => owner.Run(Discard));
				menu.Items.Add(new ToolStripSeparator());
				menu.Items.Add("Comprendre ce bilan", null, (o, e) => MessageBox.Show(owner, info.Text + "\n\nUne entrée est un dépôt ; une sortie est un retrait ou une dépense. Le bilan fait la différence entre les deux. Il concerne les pages enregistrées, pas le solde complet de la guilde.", "Comprendre mon registre", MessageBoxButtons.OK, MessageBoxIcon.Information));
				var delete = menu.Items.Add("Retirer ce registre…", null, (o, e) => owner.Run(Remove));
				delete.ForeColor = Theme.Red;
				moreButton.Click += (o, e) => menu.Show(moreButton, new Point(0, moreButton.Height));
				// The menu is not part of the control tree, so it is disposed when the form
				// closes.
				owner.FormClosed += (o, e) => menu.Dispose();
				owner.friendlyTips.SetToolTip(pasteButton, "Dans Albion, clique sur Copier dans le registre, puis reviens ici pour le coller.");
				owner.friendlyTips.SetToolTip(reviewButton, "Vérifier les pages déjà reçues avant de les ajouter à ton registre.");
				owner.friendlyTips.SetToolTip(exportButton, "Créer un fichier qui s’ouvre dans Excel ou un autre tableur.");
				// While changing is set (Refresh and NewAccount rebinding), selection changes are
				// ignored. A real switch stops clipboard capture if this view owns it.
				choice.SelectedIndexChanged += (o, e) => { if (!changing) { if (owner.guildClipboardActive == this) owner.StopGuildClipboard(); RefreshDetails(); } };
				period.SelectedIndexChanged += (o, e) => {
					var custom = period.SelectedIndex == 5;
					dates.Visible = custom;
					info.Text = custom ? "Dates du registre : vérifie les dates (pas le fuseau) telles qu’affichées dans Albion." : "";
					RefreshDetails();
				};
				from.ValueChanged += (o, e) => RefreshDetails();
				through.ValueChanged += (o, e) => RefreshDetails();
				search.TextChanged += (o, e) => RefreshDetails();
				direction.SelectedIndexChanged += (o, e) => RefreshDetails();
			}
			/// <summary>
			/// Null when nothing is selected or when the id is no longer in the account list.
			/// </summary>
			private GuildAccount Selected() { return owner.D.GuildAccounts.FirstOrDefault(a => a.Id == choice.SelectedValue as string); }
			/// <summary>
			/// Callers rely on the thrown message being shown to the user.
			/// </summary>
			private GuildAccount Require()
			{
				var account = Selected();
				if (account == null)
					throw new Exception("Ajoute ou sélectionne ta guilde pour ce registre.");
				return account;
			}
			/// <summary>
			/// Rebinds the selector while keeping the previous selection by id. If the selected
			/// account is no longer the watch target, watching stops.
			/// </summary>
			public void Refresh()
			{
				var remembered = choice.SelectedValue as string;
				changing = true;
				choice.DisplayMember = "Title";
				choice.ValueMember = "Id";
				choice.DataSource = owner.D.GuildAccounts.Where(a => a.Kind == kind).Select(a => new { a.Id, Title = a.Guild + " · " + a.Server }).ToList();
				if (remembered != null)
					choice.SelectedValue = remembered;
				changing = false;
				if (Watching && (Selected() == null || Selected().Id != WatchTarget))
					owner.StopGuildClipboard();
				RefreshDetails();
			}
			/// <summary>
			/// Dates come from the PC calendar. Example with today as 15 March: index 2 gives 9 to
			/// 15 March (seven days inclusive), and index 3 gives 1 to 15 March. Filter may throw;
			/// RefreshDetails catches that.
			/// </summary>
			private List<GuildAccountEntry> Filtered(GuildAccount account)
			{
				DateTime? dateMin = null;
				DateTime? dateMax = null;
				var now = DateTime.Today;
				if (period.SelectedIndex == 1) { dateMin = now; dateMax = now; }
				else if (period.SelectedIndex == 2) { dateMin = now.AddDays(-6); dateMax = now; }
				else if (period.SelectedIndex == 3) { dateMin = new DateTime(now.Year, now.Month, 1); dateMax = now; }
				else if (period.SelectedIndex == 4) { dateMin = new DateTime(now.Year, 1, 1); dateMax = now; }
				else if (period.SelectedIndex == 5) { dateMin = from.Value; dateMax = through.Value; }
				return GuildAccounts.Filter(account, dateMin, dateMax, search.Text, direction.SelectedIndex).ToList();
			}
			/// <summary>
			/// Button and journey states are set first, then the method exits early for no account,
			/// no access or a filter error.
			/// </summary>
			public void RefreshDetails()
			{
				if (changing)
					return;
				var account = Selected();
				// Pending lines from another account stay stored but are not offered for review
				// here.
				var reviewing = account != null && pending != null && pendingId == account.Id;
				addGuildButton.Primary = account == null;
				exportButton.Primary = false;
				watchMenu.Text = Watching ? "Arrêter la réception des copies" : "Recevoir les prochaines copies automatiquement";
				watchMenu.Checked = Watching;
				// Paste is allowed when the user can use the register of the account's Discord
				// guild. It is also allowed when the account is unlinked and the user has some
				// register guild, the case where pasting links it.
				pasteButton.Enabled = account != null && (owner.CanUseGuildRegister(account.DiscordGuildId) ||
					(string.IsNullOrEmpty(account.DiscordGuildId) && owner.HasRegisterGuild()));
				reviewButton.Enabled = reviewing && AccessAllowed;
				reviewButton.Primary = reviewing;
				reviewButton.Text = reviewing ? "Vérifier " + pending.Count + " lignes" : "Vérifier les lignes";
				pasteButton.Primary = account != null && !reviewing;
				moreButton.Enabled = account != null;
				journey.HasGuild = account != null;
				journey.Guild = account == null ? "" : account.Guild;
				journey.Watching = Watching;
				journey.Pending = reviewing ? pending.Count : 0;
				journey.HasSaved = account != null && account.Entries.Count > 0;
				journey.Invalidate();
				if (account == null)
				{
					summary.Text = "Aucun registre sélectionné";
					info.Text = "Ajoute ta guilde pour commencer.";
					brief.Text = "Première étape : clique Ajouter ma guilde.";
					brief.ForeColor = Theme.Gold;
					inMetric.ValueText = outMetric.ValueText = netMetric.ValueText = "—";
					inMetric.Invalidate(); outMetric.Invalidate(); netMetric.Invalidate();
					history.DataSource = null;
					players.DataSource = null;
					exportButton.Enabled = false;
					return;
				}
				if (!AccessAllowed)
				{
					history.DataSource = null;
					players.DataSource = null;
					exportButton.Enabled = false;
					brief.Text = owner.registerPermissionMessage + (string.IsNullOrEmpty(account.DiscordGuildId) && owner.HasRegisterGuild() ? " Clique Coller pour associer la guilde." : "");
					brief.ForeColor = Theme.Gold;
					inMetric.ValueText = outMetric.ValueText = netMetric.ValueText = "—";
					inMetric.Invalidate(); outMetric.Invalidate(); netMetric.Invalidate();
					return;
				}
				List<GuildAccountEntry> rows;
				try { rows = Filtered(account); }
				catch (Exception ex)
				{
					brief.Text = info.Text = ex.Message;
					brief.ForeColor = Theme.Red;
					history.DataSource = null;
					players.DataSource = null;
					exportButton.Enabled = false;
					return;
				}
				// A positive Amount is an entry and a negative one an exit; outgoing is negated to
				// be positive. Example: +500, -200, -50 gives 500 in, 250 out and a net of 250
				// shown light gold. A net below zero is red.
				long incoming = rows.Where(x => x.Amount > 0).Sum(x => x.Amount);
				long outgoing = -rows.Where(x => x.Amount < 0).Sum(x => x.Amount);
				summary.Text = "Entrées : " + incoming + " · Sorties : " + outgoing + " · Différence : " + (incoming - outgoing);
				inMetric.ShowValue(incoming, Theme.Green);
				outMetric.ShowValue(outgoing, Theme.Red);
				netMetric.ShowValue(incoming - outgoing, incoming < outgoing ? Theme.Red : Theme.GoldLight);
				history.ClipboardCopyMode = players.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
				// Only the first 1000 rows are bound, while Export writes every filtered row. The
				// anonymous property names become the column names.
				history.DataSource = rows.Take(1000).Select(x => new { Date_Albion = GuildAccounts.Date(x.Date).ToString("dd/MM/yyyy HH:mm:ss"), Joueur = x.Player, Raison = x.Reason, Variation = x.Amount }).ToList();
				players.DataSource = GuildAccounts.Totals(rows).Select(x => new { x.Player, x.Incoming, x.Outgoing, x.Net, x.Count }).ToList();
				foreach (var grid in new[] { history, players })
				{
					foreach (DataGridViewColumn column in grid.Columns)
					{
						// Date_Albion first becomes "Date Albion" and is renamed to "Date dans
						// Albion" below.
						column.HeaderText = column.HeaderText.Replace('_', ' ');
						if (column.ValueType == typeof(long))
						{
							column.DefaultCellStyle.Format = "N0";
							column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
						}
					}
					// Only the history grid has Variation. Colours are set per row after binding,
					// so they are redone on every refresh.
					if (grid.Columns.Contains("Variation"))
					{
						foreach (DataGridViewRow row in grid.Rows)
							row.Cells["Variation"].Style.ForeColor = Convert.ToInt64(row.Cells["Variation"].Value) < 0 ? Theme.Red : Theme.Green;
					}
				}
				// Guards against the history grid having no bound columns before its columns are
				// adjusted.
				if (history.Columns.Contains("Raison"))
				{
					history.Columns["Date_Albion"].HeaderText = "Date dans Albion";
					history.Columns["Date_Albion"].FillWeight = 25;
					history.Columns["Joueur"].FillWeight = 20;
					history.Columns["Raison"].FillWeight = 40;
					history.Columns["Variation"].FillWeight = 15;
				}
				exportButton.Enabled = rows.Count > 0;
				brief.ForeColor = reviewing ? Theme.Gold : Theme.Muted;
				// Priority order: pending lines for this account, then notice, then the watching
				// hint, then the counts.
				brief.Text = reviewing ? pending.Count + " lignes reçues : clique Vérifier pour les enregistrer." : notice.Length > 0 ? notice : Watching ? "Prêt à recevoir tes copies : utilise le bouton Copier dans Albion." : rows.Count + " mouvements affichés · " + account.Entries.Count + " enregistrés · bilan des pages connues";
				owner.friendlyTips.SetToolTip(brief, brief.Text);
				// Example: 1500 filtered rows adds the note that the grid shows 1,000 lines and
				// the export holds all of them.
				info.Text = rows.Count + " mouvements filtrés sur " + account.Entries.Count + " conservés." + (rows.Count > 1000 ? " Le tableau montre 1 000 lignes ; le fichier Excel reprend tout le résultat." : "") + "\nL’historique peut être incomplet. Les dates sont reprises sans conversion de fuseau ; les périodes suivent le calendrier du PC.\nL’export ne précise ni la guilde ni le type de registre : vérifie-les à chaque ajout.";
			}
			/// <summary>
			/// Called back from owner.AddTypedRegisterGuild with the Discord guild id and name. A
			/// null account from PlainHints ends without changes. Access is checked before the
			/// account is stored. The new selection is set under changing so its event does not
			/// fire, then one RefreshDetails follows.
			/// </summary>
			private void NewAccount(string discordGuild, string discordName)
			{
				var account = PlainHints.NewGuildAccount(owner, kind, discordName);
				if (account == null)
					return;
				account.DiscordGuildId = discordGuild;
				owner.RequireRegisterOperation(discordGuild);
				owner.StopGuildClipboard();
				owner.D.GuildAccounts.Add(account);
				owner.Save();
				Refresh();
				changing = true;
				choice.SelectedValue = account.Id;
				changing = false;
				RefreshDetails();
			}
			/// <summary>
			/// Turning off only stops capture. Turning on needs a selected account, register
			/// rights, no pending lines from another account and the owner's clipboard listener. It
			/// stops the other readers and stores the current Win32 clipboard sequence number
			/// before marking this view as the owner's active guild clipboard.
			/// </summary>
			private void Toggle()
			{
				if (Watching)
				{
					owner.StopGuildClipboard();
					return;
				}
				var account = Require();
				owner.RequireRegisterOperation(account.DiscordGuildId);
				if (pending != null && pendingId != account.Id)
					throw new Exception("Vérifie ou ignore les lignes de l’autre guilde avant de changer d’affectation.");
				if (!owner.clipboardListener)
					throw new Exception("La surveillance n’est pas disponible. Utilise Lire la copie actuelle.");
				owner.StopGuildClipboard();
				owner.StopNativeReader(false);
				owner.StopVisualReader();
				owner.guildClipboardSequence = GetClipboardSequenceNumber();
				WatchTarget = account.Id;
				Watching = true;
				owner.guildClipboardActive = this;
				notice = "";
				RefreshDetails();
				owner.RenderGameRecordingState();
			}
			/// <summary>
			/// Automatic reads return quietly unless this view is watching the selected account,
			/// and their errors become a notice. Explicit reads rethrow and go straight to Review.
			/// </summary>
			public void ReadClipboard(bool explicitRead)
			{
				try
				{
					var account = Require();
					owner.RequireRegisterOperation(account.DiscordGuildId);
					if (!explicitRead && (!Watching || account.Id != WatchTarget))
						return;
					if (!Clipboard.ContainsText())
						throw new Exception("Aucun registre à coller. Dans Albion, ouvre le registre et clique sur son icône Copier.");
					Receive(Clipboard.GetText(TextDataFormat.UnicodeText));
					if (explicitRead)
						Review(null);
				}
				catch (Exception ex)
				{
					if (explicitRead)
						throw;
					notice = "Copie non ajoutée : " + ex.Message;
					RefreshDetails();
				}
			}
			/// <summary>
			/// Merges into a copy of pending (ToList). If Merge or the limit check throws, the
			/// existing pending lines stay untouched.
			/// </summary>
			private void Receive(string text)
			{
				var account = Require();
				owner.RequireRegisterOperation(account.DiscordGuildId);
				if (pending != null && pendingId != account.Id)
					throw new Exception("Des lignes d’une autre guilde attendent ta vérification.");
				var parsed = GuildAccounts.Parse(text);
				// A temporary account carrying only guild, server and kind; it is never added to
				// the saved data.
				var merged = new GuildAccount { Guild = account.Guild, Server = account.Server, Kind = kind, Entries = pending == null ? new List<GuildAccountEntry>() : pending.ToList() };
				// Received lines are stamped with the current UTC time in round-trip "o" format.
				GuildAccounts.Merge(merged, parsed, DateTime.UtcNow.ToString("o"));
				// The limit applies after merging. A page that pushes the total past 5000 is
				// rejected whole.
				if (merged.Entries.Count > 5000)
					throw new Exception("Vérifie les 5 000 lignes en attente avant de copier une autre page.");
				pending = merged.Entries;
				pendingId = account.Id;
				notice = pending.Count + " lignes reçues, non encore enregistrées.";
				RefreshDetails();
			}
			/// <summary>
			/// Files over 1,000,000 bytes are refused before reading. Accepted text goes through
			/// the same Receive path, then straight to review.
			/// </summary>
			private void ImportFile()
			{
				using (var dialog = new OpenFileDialog { Filter = "Registre Albion (*.txt;*.tsv;*.csv)|*.txt;*.tsv;*.csv" })
				{
					if (dialog.ShowDialog(owner) != DialogResult.OK)
						return;
					if (new FileInfo(dialog.FileName).Length > 1000000)
						throw new Exception("Fichier trop volumineux.");
					Receive(File.ReadAllText(dialog.FileName));
					Review(null);
				}
			}
			/// <summary>
			/// Does nothing when no lines are pending. It clears both the lines and their account
			/// id only after a Yes.
			/// </summary>
			private void Discard()
			{
				if (pending == null)
					return;
				if (MessageBox.Show(owner, "Ignorer les lignes en attente ? Le registre enregistré reste conservé.", "Lignes en attente", MessageBoxButtons.YesNo) != DialogResult.Yes)
					return;
				pending = null;
				pendingId = null;
				RefreshDetails();
			}
			/// <summary>
			/// Refused while any lines are pending, whichever account they belong to. Capture is
			/// stopped before the account leaves the list, and Refresh rebinds the selector.
			/// </summary>
			private void Remove()
			{
				var account = Require();
				if (pending != null)
					throw new Exception("Vérifie ou ignore d’abord les lignes en attente.");
				if (MessageBox.Show(owner, "Retirer le registre local de " + account.Guild + " ? Exporte-le ou sauvegarde ton carnet avant de confirmer. Cela ne modifie rien dans Albion.", "Retirer un registre", MessageBoxButtons.YesNo) != DialogResult.Yes)
					return;
				owner.StopGuildClipboard();
				owner.D.GuildAccounts.Remove(account);
				owner.Save();
				Refresh();
			}
			/// <summary>
			/// Exports the full filtered result, without the grid's 1000-row cap. The file name
			/// depends on the kind, and a null path from PickSave means cancel. The write itself
			/// runs inside a second WithRegisterRights call through Model.AtomicWrite.
			/// </summary>
			private void Export()
			{
				var account = Require();
				owner.RequireRegisterOperation(account.DiscordGuildId);
				var rows = Filtered(account);
				var path = owner.PickSave("Tableur CSV (*.csv)|*.csv", kind == "silver" ? "SOLNERA-tresorerie.csv" : "SOLNERA-energie-siphonnee.csv");
				if (path == null)
					return;
				owner.WithRegisterRights(Scope, () =>
				{
					Model.AtomicWrite(path, GuildAccounts.Export(account, rows));
					owner.FriendlyMessage("Export enregistré", "Le fichier s’ouvre dans Excel et Google Sheets. Il ne précise pas la guilde : conserve ce nom avec les totaux.");
				}, false, false);
			}
		}
	}
}
