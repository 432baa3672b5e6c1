/*
 * Runs a screen-reading capture mode for a guild chest register and renders the goals grid, plus
 * small view and choice classes used by other panels. Turning the reader on checks compliance and
 * the chest's state, then starts the timer. Each page passed to QueueVisualPage is compared with
 * the previous one by a hash of its rows and kept in pendingVisualPage until the user edits and
 * validates it in a review dialog. visualEnabled, visualEpoch, pendingVisualPage and
 * visualReaderState are shared by every step. The review stops the reader first and may restart it
 * once the dialog is shown.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Security.Cryptography;
using System.Text;
using DorriRel;
using QuabeVio;
using ValleTia;
using AldeTro;
namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// These copy the theme colours once, when the type initialises; Color is a struct, so
        /// later changes to Theme do not reach these fields.
        /// </summary>
        private static Color Background = Theme.Bg;
        private static Color PanelColor = Theme.Panel;
        private static Color Foreground = Theme.Text;
        private void DeleteGoal()
        {
            // Leaves when nothing is selected or when the selected row index is past the list the
            // grid was last bound to.
            if (goalGrid.CurrentRow == null || goalGrid.CurrentRow.Index >= shownGoals.Count) return;
            if (!ConfirmDelete()) return;
            // Removes the goal object behind the selected row, then marks the universe dirty,
            // saves it and rebinds the grid.
            universe.Goals.Remove(shownGoals[goalGrid.CurrentRow.Index]); universeDirty = true; SaveUniverse(); RenderGoals();
        }
        private void RenderGoals()
        {
            if (goalGrid == null) return;
            // This snapshot is the list the grid rows map to, which is how DeleteGoal turns a row
            // index back into a goal.
            shownGoals = universe.Goals.ToList();
            int reached = 0;
            // GoalRow adds to reached through the ref as each row is built; ToList runs the whole
            // Select, so the count is final before the button text uses it.
            goalGrid.DataSource = shownGoals.Select(g => GoalRow(g, ref reached)).ToList();
            // Formats the current and target columns with thousands separators and no decimals.
            foreach (DataGridViewColumn c in goalGrid.Columns) if (c.Name=="Actuel" || c.Name=="Cible") c.DefaultCellStyle.Format="N0";
            // With no goals the button invites the user to create one; otherwise it shows reached
            // over total, for example "Objectifs : 2 / 5 atteints".
            if (dashboardGoalsButton != null) dashboardGoalsButton.Text = universe.Goals.Count==0 ?
                "Créer mon objectif" : "Objectifs : " + reached + " / " + universe.Goals.Count + " atteints";
        }
        /// <summary>
        /// Loads a two-row fictitious page and renders the review with visualRenderPath set; the
        /// finally clears both fields even if the dialog throws.
        /// </summary>
        internal void RenderVisualReviewForTest(String path) {
            pendingVisualPage = new VisualChestPage {
                type="chest_image_preview",
                rows=new VisualChestRow[] {
                    new VisualChestRow {Date="2026-11-03 22:18", Player="Joueur fictif",
                        Item="Bottes de chevalier de l’expert", Quantity="-1",
                        Issues=new String[] {"Objet à vérifier","Variante non lue"}},
                    new VisualChestRow {Date="2026-11-03 22:17", Player="Artisan fictif",
                        Item="Robe de druide de l’adepte", Quantity="",
                        Issues=new String[] {"Quantité à corriger"}}
                }
            };
            visualRenderPath = path;
            try { ShowVisualReview(); }
            finally { visualRenderPath = null; pendingVisualPage = null; }
        }
        /// <summary>
        /// Stamps the message with the local time, appends the last outcome, refreshes the chest
        /// details and records the phase in CaptureStatus.
        /// </summary>
        private void VisualState(String text, String phase) {
            visualReaderState = text + " · " + DateTime.Now.ToString("HH:mm:ss") + "\n" + lastVisualOutcome;
            RefreshChestDetails();
            CaptureStatus.Write(phase, lastVisualOutcome);
        }
        /// <summary>
        /// Returns early when the toggle control does not exist yet; Primary highlights the button
        /// while reading and Invalidate repaints it.
        /// </summary>
        private void UpdateCaptureButton() {
            if (captureToggle == null) return;
            captureToggle.Text = visualEnabled ? "Arrêter lecture visuelle" : "Activer lecture visuelle";
            captureToggle.Primary = visualEnabled;
            captureToggle.Invalidate();
        }
        /// <summary>
        /// Call once, because each call attaches another Tick handler. On close the reader is
        /// turned off, the epoch is bumped as in StopVisualReader, and the timer is stopped and
        /// disposed.
        /// </summary>
        private void InitVisualReader() {
            visualTimer.Tick += VisualTimerTick;
            FormClosed += delegate { visualEnabled=false; visualEpoch++; visualTimer.Stop(); visualTimer.Dispose(); };
        }
        private void ToggleVisualReader() {
            // The compliance check runs before any state changes, so an exception from it leaves
            // the reader off.
            if (!visualEnabled) Compliance.RequireAutomaticScreen();
            if (visualEnabled) {
                StopVisualReader(); RefreshChestDetails();
                return;
            }
            // Native and visual reading exclude each other: a pending native page blocks the
            // switch, and any native reader is stopped without further action.
            if (nativePage != null) throw new Exception("Valide ou ignore les lignes natives en attente avant de changer de mode.");
            StopNativeReader(false);
            GuildChest chest = RequireChest();
            // A chest that already holds a non-visual entry is refused, so one chest never mixes
            // both kinds of entries.
            if (chest.Entries.Any(e => !e.Visual)) throw new Exception("Ce coffre contient des registres natifs. Crée un suivi distinct pour la lecture visuelle afin d’éviter les doublons.");
            visualTarget = chest.Id; visualEnabled = true; visualEpoch++;
            visualReaderState = "Lecture active pour " + chest.Name + " · ouvre le registre dans Albion au premier plan, puis vérifie la page ici.";
            visualTimer.Start(); UpdateCaptureButton();
            CaptureStatus.Write("enabled", "Aucune analyse effectuée."); RefreshChestDetails();
        }
        private void StopVisualReader() {
            // Every stop bumps the epoch and stops the timer but keeps any pending page; the
            // message says whether one still awaits review.
            visualEnabled = false; visualEpoch++; visualTimer.Stop();
            visualReaderState = pendingVisualPage == null ?
                "Lecture visuelle arrêtée." :
                "Page en attente de vérification. Aucune ligne ajoutée au bilan.";
            UpdateCaptureButton();
        }
        private void QueueVisualPage(VisualChestPage page) {
            // Null pages, pages of another type and pages without rows are dropped silently.
            if (page == null || page.type != "chest_image_preview" ||
                page.rows==null || page.rows.Length==0) return;
            // More than 30 rows throws instead of queueing.
            if (page.rows.Length > 30) throw new Exception("Page trop volumineuse.");
            String signature;
            // The signature is the Base64 SHA-256 of the rows serialised to JSON, so identical
            // rows give the same signature.
            using (SHA256 sha = SHA256.Create())
                signature = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Model.Json()
                    .Serialize(page.rows))));
            // Only the last signature is kept, so pages A, B, A queue A a second time.
            if (signature==lastVisualPage) {
                VisualState("Cette page est déjà détectée. Change de page dans le jeu pour poursuivre.", "duplicate_page");
                return;
            }
            lastVisualPage = signature;
            // A new page replaces any page still waiting for review.
            pendingVisualPage = page;
            CaptureStatus.Write("ready", lastVisualOutcome);
            // For example, a 12-row page shows "12 lignes détectées" with the prompt to verify
            // before adding.
            visualReaderState = page.rows.Length + " lignes détectées · clique sur « Vérifier la page lue » avant leur ajout au bilan.";
            RefreshChestDetails();
            status.Text = visualReaderState;
        }
        /// <summary>
        /// Requires register rights for the chest's Discord guild before the dialog; the test
        /// render calls ShowVisualReview directly.
        /// </summary>
        private void ReviewVisualPage() { RequireRegisterOperation(RequireChest().DiscordGuildId); ShowVisualReview(); }
        // Le rendu de test montre la vérification de lignes fictives ; l’ajout au coffre reste soumis aux droits Discord (ConfirmVisualReview).
        private void ShowVisualReview() {
            GuildChest chest = RequireChest();
            VisualChestPage page = pendingVisualPage;
            if (page == null) { MessageBox.Show(this, visualReaderState + "\n\n" +
                    (visualEnabled ? "La lecture est activée, mais aucune page exploitable n’a été reçue." : "Active la lecture, puis affiche le registre dans Albion."),
                    "État de la lecture"); return; }
            // Records whether reading was on and the current recordingStopEpoch before the stop,
            // so the Shown handler can decide whether to resume.
            bool resumeReader=visualEnabled; int resumeEpoch=recordingStopEpoch;
            StopVisualReader();
            using (Form dialog = new Form { Text="Vérifier le registre — "+chest.Name, Size=new Size(1150,640),
                    MinimumSize=new Size(950,560), StartPosition=FormStartPosition.CenterParent,
                    BackColor=Theme.Bg, ForeColor=Theme.Text, Font=Theme.Font(10)}) {
                // Three rows: 95 px of help text, the grid filling the rest, and 56 px of buttons.
                TableLayoutPanel root = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3, Padding=new Padding(14) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
                dialog.Controls.Add(root);
                Label help = Theme.Label("Vérifie les noms et chaque quantité, surtout le signe −. Corrige les cases vides.\nDates proposées en UTC, à la minute : corrige si l’heure du jeu diffère. Les pages manquantes restent inconnues.\nEnchantement/qualité : −1 = inconnu ; aucun stock absolu calculé pour les lectures visuelles.", 10, Theme.Muted);
                help.Dock=DockStyle.Fill; root.Controls.Add(help, 0, 0);
                DataGridView grid = Grid(); DataTable proposal = new DataTable();
                // Every column is a string, so the grid accepts any text the user types, blank
                // cells included.
                foreach (string name in new[] { "Date_UTC", "Joueur", "Objet", "Quantité", "Enchantement", "Qualité", "À_vérifier" }) proposal.Columns.Add(name, typeof(string));
                // Enchantement and Qualité start at "-1", which the help text defines as unknown;
                // null issues become an empty cell, and several are joined with " · ".
                foreach (VisualChestRow row in page.rows) proposal.Rows.Add(row.Date, row.Player, row.Item, row.Quantity, "-1", "-1", String.Join(" · ", row.Issues ?? new string[0]));
                // Copying to the clipboard is disabled and the cells are editable.
                grid.ClipboardCopyMode=DataGridViewClipboardCopyMode.Disable; grid.ReadOnly=false; grid.DataSource=proposal; root.Controls.Add(grid, 0, 1);
                FlowLayoutPanel actions = Flow();
                Add(actions, "Annuler", delegate { dialog.Close(); });
                Add(actions, "Valider les lignes corrigées", delegate { ValidateVisualReview(chest, resumeReader, resumeEpoch, dialog, proposal, grid); });
                dialog.Shown += delegate { FormatVisualReview(dialog, grid); };
                TrackRegisterDialog(dialog, chest.DiscordGuildId);
                root.Controls.Add(actions, 0, 2); PaintControls(dialog);
                // Runs after FormatVisualReview because Shown handlers run in subscription order.
                // Reading restarts only if it was on, the target chest is unchanged, no recording
                // stop happened meanwhile and it is still off.
                dialog.Shown += delegate { if (resumeReader) { GuildChest fresh=RequireChest();
                    if (fresh.Id==visualTarget && recordingStopEpoch==resumeEpoch && !visualEnabled) ToggleVisualReader(); } };
                // Modal; the using block disposes the dialog after it closes.
                dialog.ShowDialog(this);
            }
        }
        private class ActivityView
        {
            /// <summary>
            /// One instance holds the controls of one activity panel; each instance builds its own
            /// combo boxes, text boxes, labels and grid.
            /// </summary>
            public string Kind;
            public ComboBox Choice = new ManagerComboBox { Width=380, DropDownStyle=ComboBoxStyle.DropDownList };
            public ComboBox Region = new ManagerComboBox { Width=125, DropDownStyle=ComboBoxStyle.DropDownList };
            public ComboBox Quality = new ManagerComboBox { Width=65, DropDownStyle=ComboBoxStyle.DropDownList };
            public TextBox Player = new ManagerTextBox { Width=150, MaxLength=100 };
            public TextBox Location = new ManagerTextBox { Width=155, Text="Martlock", MaxLength=100 };
            public Label State = Theme.Label("Démarre la session puis change une fois de zone.", 9, Theme.Muted);
            public Label Totals = Theme.Label("Aucune activité enregistrée.", 10, Theme.Gold);
            public DataGridView Grid = FormApp.Grid();
            /// <summary>
            /// The totals currently bound to Grid.
            /// </summary>
            public List<ActivityTotal> Displayed = new List<ActivityTotal>();
        }
        private class LocalBackupRow
        {
            public string Path;
            /// <summary>
            /// Lists a backup by its file name without folder or extension.
            /// </summary>
            public override string ToString() { return System.IO.Path.GetFileNameWithoutExtension(Path); }
        }
        private class DashboardOwner
        {
            public string Player;
            public string Server;
            /// <summary>
            /// The key comes from MailRules.Owner, while Title is only the display text.
            /// </summary>
            public string Key { get { return MailRules.Owner(Player, Server); } }
            public string Title { get { return Player + " · " + Server; } }
        }
        private class AllocationChoice
        {
            public string Session;
            public string Name;
            public long Available;
            /// <summary>
            /// For example: "Name · 40 objet(s) disponible(s) pour ce projet".
            /// </summary>
            public override string ToString() { return Name + " · " + Available + " objet(s) disponible(s) pour ce projet"; }
        }
        private class DemandProviderChoice
        {
            public string Id;
            public DemandPerson Person;
            /// <summary>
            /// Shows progress such as "Name · reçu 3 / 10"; Person must be set, or ToString throws.
            /// </summary>
            public override string ToString() { return Person.name + " · reçu " + Person.received + " / " + Person.quantity; }
        }
        private sealed partial class GuildAccountView
        {
            private readonly FormApp owner;
            private readonly string kind;
            private readonly ManagerButton pasteButton;
            private readonly ManagerButton reviewButton;
            private readonly ManagerButton exportButton;
            private readonly ManagerButton moreButton;
            private readonly ManagerButton addGuildButton;
            /// <summary>
            /// The guild's view state; pending is non-null only while entries wait for review,
            /// which HasPending reports.
            /// </summary>
            private bool changing;
            private string pendingId;
            private List<GuildAccountEntry> pending;
            public bool Watching;
            public string WatchTarget;
            public bool HasPending { get { return pending != null; } }
            /// <summary>
            /// False when no account is selected; otherwise asks the form whether the account's
            /// Discord guild may use the register.
            /// </summary>
            public bool AccessAllowed {
                get {
                    GuildAccount account = Selected();
                    return account != null && owner.CanUseGuildRegister(account.DiscordGuildId);
                }
            }
        }
    }
}
