/*
 * Restores complete backups, taken either from a file on disk or from the private cloud list, and
 * lets the player pick a character for a hub call. Both restore paths end in PreviewRestore. It
 * checks guild register rights, asks for confirmation, merges the local guild registers into the
 * restored book, and waits until the form has closed before replacing any files. The cloud list,
 * download and delete go through the hub API and are checked against the current Discord session
 * actor. CallDialog builds a modal form from the server's call options and, after the form closes,
 * sends at most one action tagged with the options revision.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalviVan {
    public partial class FormApp : Form {
        /// <summary>
        /// Files larger than CompleteBackup.MaxZip are rejected before they are read whole into
        /// memory. Cancelling the dialog does nothing.
        /// </summary>
        async Task ChooseBackupRestore() {
            using (var choose = new OpenFileDialog { Filter = "Sauvegarde complète SOLNERA (*.tbwbackup)|*.tbwbackup" }) {
                if (choose.ShowDialog(this) != DialogResult.OK) return;
                if (new FileInfo(choose.FileName).Length > CompleteBackup.MaxZip) {
                    MessageBox.Show(this, "Fichier trop volumineux."); return;
                }
                await PreviewRestore(File.ReadAllBytes(choose.FileName));
            }
        }
        /// <summary>
        /// The file and cloud paths both arrive here. Rights are checked twice: once before the
        /// confirmation prompt, and again with freshly fetched permissions after recording stops.
        /// Any failure is shown in a message box, unless the form is already disposed.
        /// </summary>
        async Task PreviewRestore(byte[] bytes) {
            try {
                var bundle = CompleteBackup.Open(bytes);
                var restored = Model.ReadData(bundle.Files["book.json"]);
                // Only bundles that hold guild accounts or chests need register rights. If
                // Exportable drops any row, the user lacks rights for some of them, and the whole
                // restore is refused rather than applied in part.
                if (restored.GuildAccounts.Count + restored.GuildChests.Count > 0) {
                    await FetchRegisterPermissions(null);
                    var allowed = GuildPermissionRules.Exportable(restored, registerGuilds.Keys.Where(CanUseGuildRegister));
                    if (allowed.GuildAccounts.Count != restored.GuildAccounts.Count ||
                        allowed.GuildChests.Count != restored.GuildChests.Count)
                        throw new Exception("Les droits Chef de guilde / Officier sont nécessaires pour ces registres.");
                }
                var summary = "Copie du " + DateTimeOffset.Parse(bundle.Manifest.Created).LocalDateTime.ToString("g") + "\n" +
                    bundle.Manifest.Files.Count + " fichiers vérifiés · " + restored.Reports.Count + " mesures de combat · " +
                    restored.SilverReports.Count + " bilans de silvers\n" +
                    (bundle.Manifest.OmittedRegisters > 0 ? "Copie partielle : registres exclus lors de sa création.\n" : "") +
                    (bundle.Files.ContainsKey("economic-journal-v1.json") ? "\nLe journal économique sera remplacé par les transactions de cette copie.\n" : "\nJournal économique absent de cette copie : ton journal actuel sera conservé.\n") +
                    "\nArrêter les relevés, remplacer les archives locales et fermer Compagnon ? Une copie de l’état actuel sera conservée. Les registres locaux absents de la copie sont conservés. Relance ensuite Compagnon.";
                if (MessageBox.Show(this, summary, "Vérifier avant de restaurer", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Recording is stopped and pending data flushed before anything is replaced. A
                // save still in progress aborts the restore.
                StopEveryRecording(false);
                if (recordingSavePending) throw new Exception("Sauvegarde des relevés à terminer avant restauration.");
                FlushForBackup();
                // Permissions are fetched again because the confirmation dialog may have stayed
                // open while rights changed.
                if (restored.GuildAccounts.Count + restored.GuildChests.Count > 0) {
                    await FetchRegisterPermissions(null);
                    if (restored.GuildAccounts.Any(x => !CanUseGuildRegister(x.DiscordGuildId)) ||
                        restored.GuildChests.Any(x => !CanUseGuildRegister(x.DiscordGuildId)))
                        throw new Exception("Tes droits ont changé. Restauration annulée.");
                }
                // Local registers are merged into the restored book by Id. A local row for a guild
                // the user cannot use replaces any restored row with the same Id. A local row
                // whose Id is absent from the backup is appended. Example: local {A, B} and backup
                // {B'} give {B', A} when B's guild is allowed; when it is not, B' is dropped and
                // local B is kept, giving {A, B}.
                foreach (var row in D.GuildAccounts) {
                    if (!CanUseGuildRegister(row.DiscordGuildId)) restored.GuildAccounts.RemoveAll(x => x.Id == row.Id);
                    if (!restored.GuildAccounts.Any(x => x.Id == row.Id)) restored.GuildAccounts.Add(row);
                }
                foreach (var row in D.GuildChests) {
                    if (!CanUseGuildRegister(row.DiscordGuildId)) restored.GuildChests.RemoveAll(x => x.Id == row.Id);
                    if (!restored.GuildChests.Any(x => x.Id == row.Id)) restored.GuildChests.Add(row);
                }
                // The merged book is validated and written back into the bundle, so Restore
                // applies the merged version rather than the raw file.
                Model.Validate(restored);
                bundle.Files["book.json"] = Model.Json().Serialize(restored);
                // Both handlers are declared first so each lambda can detach itself and the other.
                FormClosedEventHandler commit = null;
                FormClosingEventHandler cancelled = null;
                // Files are replaced only once the form has actually closed. The message boxes
                // therefore have no owner window.
                commit = (o, e) => {
                    try {
                        CompleteBackup.Restore(bundle, store.PathName, null);
                        MessageBox.Show("Restauration terminée. Relance ZalviVan par son raccourci.", "Sauvegarde restaurée");
                    } catch (Exception ex) {
                        MessageBox.Show("La restauration n’a pas abouti. L’état précédent a été restauré lorsque possible et conservé dans le dossier restore-before.\n" + ex.Message,
                            "Restauration interrompue");
                    }
                };
                // This handler is added after any existing closing handlers, so it sees whether
                // one of them cancelled the close. In that case both handlers are detached, so a
                // later close cannot start a restore, and the current data stays.
                cancelled = (o, e) => {
                    if (e.Cancel) {
                        FormClosed -= commit;
                        FormClosing -= cancelled;
                        backupState.Text = "Restauration annulée ; données actuelles conservées.";
                    }
                };
                FormClosed += commit;
                FormClosing += cancelled;
                // Close raises FormClosing, then FormClosed, which runs commit.
                Close();
            } catch (Exception e) { if (!IsDisposed) MessageBox.Show(this, e.Message, "Restaurer ma sauvegarde"); }
        }
        /// <summary>
        /// The listing must be proven for the current session actor, hold at most three entries,
        /// and use ids of exactly 32 lowercase hex digits. Otherwise the list is cleared and the
        /// error appears in the status label.
        /// </summary>
        async Task RefreshCloudBackups() {
            try {
                var r = await HubGet<BackupListing>("/api/manager/backups");
                HubRules.Proof(r.actor, r.checked_at, playerSession.actor);
                if (r.backups == null || r.backups.Length > 3 || r.backups.Any(x => x == null || !Regex.IsMatch(x.id ?? "", @"\A[a-f0-9]{32}\z")))
                    throw new Exception("Liste non vérifiable.");
                backupCloudList.Items.Clear();
                backupCloudList.Items.AddRange(r.backups);
                // When the server reports cloud backups as disabled, the preference is switched
                // off and saved only if it belongs to the same actor and is currently on. Another
                // actor's preferences are left untouched.
                if (!r.enabled && backupPreferences.Actor == r.actor && backupPreferences.Cloud) {
                    backupPreferences.Cloud = false;
                    backupCloudEnabled.Checked = false;
                    SaveBackupPreferences();
                }
            } catch (Exception e) { backupCloudList.Items.Clear(); backupState.Text = e.Message; }
        }
        /// <summary>
        /// The actor and session cookie are captured before the download and compared after it. The
        /// blob's hash must also equal the listed digest. Only then does the data reach
        /// PreviewRestore.
        /// </summary>
        async Task RestoreCloudBackup() {
            try {
                var item = backupCloudList.SelectedItem as BackupRemoteRow;
                if (item == null) throw new Exception("Choisis une copie privée.");
                if (playerSession == null) throw new Exception("Connecte Discord.");
                var actor = playerSession.actor;
                var token = await centralBrowser.RegisterSessionCookie();
                var bytes = await UniverseTransport.Blob("/api/manager/backups/" + item.id, token, null, null);
                if (CompleteBackup.Hash(bytes) != item.digest || token != await centralBrowser.RegisterSessionCookie() ||
                    playerSession == null || playerSession.actor != actor)
                    throw new Exception("Compte modifié ou copie altérée.");
                await PreviewRestore(bytes);
            } catch (Exception e) { MessageBox.Show(this, e.Message, "Restaurer ma copie privée"); }
        }
        /// <summary>
        /// A copy is deleted only after confirmation. The list is then reloaded from the server
        /// rather than edited locally.
        /// </summary>
        async Task DeleteCloudBackup() {
            try {
                var item = backupCloudList.SelectedItem as BackupRemoteRow;
                if (item == null) return;
                if (MessageBox.Show(this, "Supprimer cette copie privée du VPS ? Les copies locales restent disponibles.",
                    "Supprimer une sauvegarde", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                await NativeWrite("/api/manager/backups/delete", new { id = item.id });
                await RefreshCloudBackups();
            } catch (Exception e) { MessageBox.Show(this, e.Message); }
        }
        /// <summary>
        /// Builds a menu entry whose click runs the given action.
        /// </summary>
        ToolStripMenuItem Item(string label, Action action) {
            var item = new ToolStripMenuItem(label);
            item.Click += (o, e) => action();
            return item;
        }

    /// <summary>
    /// The options are validated for the current actor, and the dialog is refused while another hub
    /// action is busy. Buttons set action and payload. Closing the form without one leaves action
    /// null, so nothing is sent.
    /// </summary>
    async Task CallDialog(PlayerCall row) {
        var options = await HubGet<CallOptions>("/api/manager/hub?kind=call&guild_id=" + row.guild_id + "&id=" + row.id);
        HubRules.Options(options, playerSession.actor);
        if (hubActionBusy) throw new Exception("Une action d’appel est déjà en cours.");
        string action = null; object payload = null;
        using (var form = new Form()) {
            form.Text = "Choisir mon personnage";
            var requested = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 18, Top = 88, Width = 560, Parent = form };
            // Index 0 is a plain string, so requested.SelectedItem is a CallChoice only when a
            // real choice is picked.
            requested.Items.Add("Faire mon choix");
            foreach (var choice in options.choices) requested.Items.Add(choice);
            requested.SelectedIndex = 0;
            var role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 18, Top = 128, Width = 225, Parent = form };
            var branch = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 18, Top = 178, Width = 225, Parent = form };
            var spec = new ManagerTextBox { Left = 18, Top = 258, Width = 225, Parent = form };
            var weapon = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 18, Top = 228, Width = 225, Parent = form };
            var name = new ManagerTextBox { Left = 18, Top = 303, Width = 560, Parent = form };
            bool loading = false;
            CallProfile profile = null;
            // The branch comes from the branch box unless a CallChoice is picked, in which case
            // the choice's branch wins. The matching profile prefills name and specialization. The
            // name stays editable when there is no profile or the profile sets needs_name.
            Action profileChanged = delegate {
                string selected = branch.SelectedItem as string;
                if (requested.SelectedItem is CallChoice) selected = ((CallChoice)requested.SelectedItem).branch;
                profile = options.profiles.FirstOrDefault(x => x.branch == selected);
                name.Text = profile == null ? "" : (profile.name ?? "");
                name.Enabled = profile == null || profile.needs_name;
                spec.Text = profile == null || !profile.specialization.HasValue ? "" : profile.specialization.Value.ToString();
            };
            foreach (var item in new[] { role, branch, requested }) item.SelectedIndexChanged += delegate { profileChanged(); };
            // This second branch handler refills the weapon list with only that branch's weapons
            // and selects the first one. The loading flag stops the handler from re-entering
            // itself while it refills.
            branch.SelectedIndexChanged += delegate {
                if (loading) return;
                loading = true;
                weapon.Items.Clear();
                weapon.Items.AddRange(options.weapons.Where(x => x.branch == (string)branch.SelectedItem).Cast<object>().ToArray());
                if (weapon.Items.Count > 0) weapon.SelectedIndex = 0;
                loading = false; profileChanged();
            };
            // An empty specialization becomes null. Otherwise it must parse as an integer from 0
            // to 800, so "801" or "12a" is rejected. Either a picked choice, or both a role and a
            // weapon, are required. A choice with remaining <= 0 is refused.
            Action AddChoice = delegate {
                int specialization;
                int? parsedSpecialization = null;
                if (spec.Text.Trim() != "") {
                    if (!int.TryParse(spec.Text, out specialization) || specialization < 0 || specialization > 800) {
                        MessageBox.Show(form, "Indique un entier entre 0 et 800."); return;
                    }
                    parsedSpecialization = specialization;
                }
                var selected = requested.SelectedItem as CallChoice; var selectedWeapon = weapon.SelectedItem as CallWeapon;
                if (selected == null && (role.SelectedItem == null || selectedWeapon == null)) {
                    MessageBox.Show(form, "Choisis ton rôle et ton arme."); return;
                }
                if (selected != null && selected.remaining <= 0) {
                    MessageBox.Show(form, "Cette place est complète. Choisis une autre arme ou la liste d’attente."); return;
                }
                if (name.Enabled && string.IsNullOrWhiteSpace(name.Text)) {
                    MessageBox.Show(form, "Confirme ton pseudo Albion."); return;
                }
                // Role and weapon come from the picked choice when there is one, otherwise from
                // the combo boxes. albion_name is null when the name box is disabled.
                payload = new {
                    role = selected == null ? (string)role.SelectedItem : selected.role,
                    weapon = selected == null ? selectedWeapon.weapon : selected.weapon,
                    specialization = parsedSpecialization,
                    albion_name = name.Enabled ? name.Text.Trim() : null,
                    choice_id = selected == null ? null : selected.id
                };
                // Setting DialogResult closes the modal form, letting the code after ShowDialog
                // send the action.
                action = "join"; form.DialogResult = DialogResult.OK;
            };
            // Ready and Wait send the inverse of the current server flag, so each click toggles
            // it.
            Action Ready = delegate { action = "ready"; payload = new { value = !options.ready }; form.DialogResult = DialogResult.OK; };
            Action Leave = delegate { action = "leave"; payload = new { }; form.DialogResult = DialogResult.OK; };
            Action Wait = delegate { action = "wait"; payload = new { value = !options.waiting }; form.DialogResult = DialogResult.OK; };
            Action Cancel = delegate { form.Close(); };
            // Roles are deduplicated and sorted. Branches are taken from the profiles in the same
            // way.
            role.Items.AddRange(options.roles.Distinct().OrderBy(x => x).Cast<object>().ToArray());
            branch.Items.AddRange(options.profiles.Select(x => x.branch).Distinct().OrderBy(x => x).Cast<object>().ToArray());
            // Selecting the first branch fires its handlers, so the weapon list and profile fields
            // are filled before the form is shown.
            if (branch.Items.Count > 0) branch.SelectedIndex = 0;
            if (role.Items.Count > 0) role.SelectedIndex = 0;
            var choose = new ManagerButton { Left = 340, Top = 128, Width = 238, Tag = "primary", Text = "Gérer mes choix", Parent = form };
            choose.Click += delegate { AddChoice(); };
            var ready = new ManagerButton { Left = 18, Top = 350, Width = 138, Tag = "secondary", Text = options.ready ? "Je ne suis plus prêt" : "Je suis prêt", Parent = form };
            var leave = new ManagerButton { Left = 172, Top = 350, Width = 125, Tag = "danger", Text = "Quitter le slot", Parent = form };
            var wait = new ManagerButton { Left = 313, Top = 350, Width = 265, Tag = "secondary", Text = options.waiting ? "Retirer ma demande d’attente" : "Mettre ce slot en attente", Parent = form };
            var close = new ManagerButton { Left = 18, Top = 397, Width = 265, Tag = "secondary", Text = "Fermer", Parent = form };
            ready.Click += delegate { Ready(); };
            leave.Click += delegate { Leave(); };
            wait.Click += delegate { Wait(); };
            close.Click += delegate { Cancel(); };
            form.ClientSize = new Size(596, 440);
            form.ShowDialog(this);
            // The action is sent only after the dialog has closed, carrying the revision the
            // options were read at.
            if (action != null) await HubAction(row.guild_id, "call", row.id, options.revision, action, payload);
        }
    }
    }
}
