/*
 * Keeps the game-recording panel in step with the live recorders and runs the start and stop of
 * every recorder as one batch. RenderGameRecordingState redraws the status line and buttons from
 * the running flags, gameWatch and the shared fields recordingProblems, recordingSavePending and
 * gameNotice. ShowStartAllRecordings checks for the game, opens a dialog prefilled by
 * RecordingDefaults and passes the choices to StartEveryRecording. That method and
 * StopEveryRecording gather each recorder's failure as a problem line instead of aborting. The
 * rest handles guild register permissions, whose guild entries only count for 45 seconds after a
 * check, and the clipboard watch used to import guild register lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using AldeTro;
using LanleTo;
using CysaVia;

namespace ZalviVan
{
    public partial class FormApp : Form
    {
        /// <summary>
        /// Rebuilds the status text, its colour and tooltip, and the start, stop and later buttons
        /// from current state; does nothing while gameStart is null, so it can be called at any
        /// time.
        /// </summary>
        private void RenderGameRecordingState()
        {
            if (gameStart == null) return;
            // Dirty activity and fame sessions count as running, as do the chest readers and an
            // active guild clipboard watch, so the stop button stays enabled for them.
            var anyRunning = ActivityRunning || activityDirty || FameRunning || fameDirty || MarketRunning || marketDirty || CombatRunning || SilverRunning || nativeEnabled || visualEnabled || guildClipboardActive != null;
            // Base message priority: unknown detection wins over a present game, which wins over a
            // pending gameNotice, which wins over the default prompt.
            string text = gameWatch.Unknown ? "Détection momentanément indisponible · relevés conservés" : gameWatch.Present ? "Albion est ouvert" : gameNotice.Length > 0 ? gameNotice : "Ouvre Albion pour commencer le suivi de ta partie";
            // Reader summaries for combat and silver are appended only when something runs or a
            // reader object still exists.
            if (anyRunning || combatReader != null || silverReader != null) text = text + " · Combats : " + ReaderSummary(combatReader) + " · Silvers/courriers : " + ReaderSummary(silverReader);
            if (gameWatch.Deferred && !anyRunning) text += " · proposition reportée";
            if (ActivityRunning) text += " · Récolte/craft actifs";
            if (fameReader != null) text = text + " · Fame : " + ReaderSummary(fameReader);
            if (MarketRunning) text += " · Relevé du marché actif";
            if (nativeEnabled) text += " · Copie du coffre prête";
            if (guildClipboardActive != null) text += " · Copie du registre de guilde prête";
            if (automaticRecording.Enabled) text += gameWatch.Deferred ? " · Auto en pause jusqu’à la prochaine ouverture" : " · Démarrage auto activé";
            if (combatRecovery.Waiting || combatRecovery.Blocked) text = text + " · DPS : " + combatRecovery.Status;
            if (fameRecovery.Waiting || fameRecovery.Blocked) text = text + " · Fame : " + fameRecovery.Status;
            if (automaticRecordingNotice.Length > 0) text = text + " · " + automaticRecordingNotice;
            // A pending save is put in front of everything and then skips the hover hint, because
            // the else branch only adds it when no save is pending.
            if (recordingSavePending) text = "Sauvegarde à reprendre · clique sur Tout arrêter pour réessayer. " + text;
            else if (recordingProblems.Length > 0) text += " · Voir le détail au survol";
            gameStatus.Text = text;
            // Red while a save is pending, gold while the game is open and not deferred, muted
            // otherwise.
            gameStatus.ForeColor = recordingSavePending ? Theme.Red : gameWatch.Present && !gameWatch.Deferred ? Theme.Gold : Theme.Muted;
            // The tooltip carries the full problem list when there is one, else the same text as
            // the label.
            gameTip.SetToolTip(gameStatus, recordingProblems.Length > 0 ? recordingProblems : text);
            gameStart.Enabled = gameWatch.Present && !gameWatch.Unknown;
            // The start button is only highlighted while combat or silver still has to start; with
            // both running it just opens options.
            gameStart.Primary = gameStart.Enabled && !gameWatch.Deferred && (!CombatRunning || !SilverRunning);
            gameStart.Text = CombatRunning && SilverRunning ? "Suivi en cours · options" : CombatRunning || SilverRunning ? "Compléter le suivi" : "Commencer ma session";
            gameStart.Invalidate();
            // Stop also stays usable when a save must be retried or either recovery is armed, even
            // if no recorder runs.
            gameStop.Enabled = anyRunning || recordingSavePending || combatRecovery.Armed || fameRecovery.Armed;
            gameLater.Visible = gameWatch.Present && !gameWatch.Deferred && (!CombatRunning || !SilverRunning);
        }

        /// <summary>
        /// Player precedence: running combat (the identified player if known, else the text box),
        /// then running silver the same way, then the saved recording player, then the current
        /// report's character, then the newest silver report, then the newest report, else empty.
        /// </summary>
        private RecordingOptions RecordingDefaults()
        {
            string player = CombatRunning
                ? (combatSnapshot != null && combatSnapshot.self_known ? combatSnapshot.player : combatPlayer.Text)
                : SilverRunning
                    ? (silverSnapshot != null && silverSnapshot.self_known ? silverSnapshot.player : silverPlayer.Text)
                    : !string.IsNullOrWhiteSpace(D.Recording.Player)
                        ? D.Recording.Player
                        : Current() != null && !string.IsNullOrWhiteSpace(Current().Character)
                            ? Current().Character
                            : D.SilverReports.OrderByDescending(x => x.Updated).Select(x => x.Player).FirstOrDefault()
                              ?? D.Reports.OrderByDescending(x => x.Generated).Select(x => x.Character).FirstOrDefault() ?? "";
            // Server follows the same order of running combat, running silver, current report,
            // saved value; the result is normalized again below and falls back to Europe when
            // RecordingRules.Server returns null.
            string serverText = CombatRunning ? combatRegion : SilverRunning ? silverRegion : Current() != null ? RecordingRules.Server(Current().Server) ?? D.Recording.Server : D.Recording.Server;
            return new RecordingOptions
            {
                Player = player,
                Server = RecordingRules.Server(serverText) ?? "Europe",
                Party = CombatRunning ? combatParty.Text : D.Recording.Party
            };
        }

        /// <summary>
        /// Asks the user which recorders to start; when gameDialogRenderPath is set the game probe
        /// is skipped so the dialog can be rendered for a preview without Albion.
        /// </summary>
        private void ShowStartAllRecordings()
        {
            if (gameDialogRenderPath == null)
            {
                var sample = GameProcessProbe.Read();
                gameWatch.Observe(sample);
                // Unknown or absent game: the status is refreshed first so the label matches the
                // sample just observed, then the error is thrown to the caller.
                if (!sample.Known || !sample.Present)
                {
                    RenderGameRecordingState();
                    throw new Exception("Albion n’est pas détecté. Ouvre le jeu puis réessaie.");
                }
            }
            var defaults = RecordingDefaults();
            var chest = SelectedChest();
            // The chest copy is offered only for a selected chest whose guild passes the fresh
            // permission check, while the clipboard listener is on and no entry of the chest is
            // marked Visual.
            bool canArchive = chest != null && CanUseGuildRegister(chest.DiscordGuildId) && clipboardListener
                && !chest.Entries.Any(x => x.Visual);
            // The chest id is captured now so StartEveryRecording can refuse if the selection
            // changed while the dialog was open.
            string chestId = chest == null ? null : chest.Id;
            EventHandler renderFixture = null;
            using (var dialog = new Form
            {
                Text = "Albion est ouvert — démarrer les relevés", Width = 800, Height = 620,
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, BackColor = Theme.Panel, ForeColor = Theme.Text
            })
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10, Padding = new Padding(16) };
                // Nine fixed rows plus one percent row make the ten rows declared above; the
                // button row in the last one gets the remaining height.
                int[] rows = { 54, 42, 42, 42, 52, 40, 40, 40, 66 };
                foreach (int height in rows) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                dialog.Controls.Add(layout);
                var intro = Theme.Label("Combats, fame, silvers, courriers, marché, récolte et fabrication.\nLes mesures déjà actives continuent ; elles ne sont pas remises à zéro.", 10f, Theme.Text);
                intro.Dock = DockStyle.Fill;
                layout.Controls.Add(intro, 0, 0);
                ManagerTextBox player;
                ManagerComboBox server;
                ManagerTextBox party;
                CheckBox native;
                var playerRow = Flow();
                var label = Theme.Label("Personnage", 10f, Theme.Muted);
                label.Width = 155;
                playerRow.Controls.Add(label);
                player = new ManagerTextBox { Width = 260, MaxLength = 100, Text = defaults.Player };
                playerRow.Controls.Add(player);
                layout.Controls.Add(playerRow, 0, 1);
                var serverRow = Flow();
                label = Theme.Label("Serveur Albion", 10f, Theme.Muted);
                label.Width = 155;
                serverRow.Controls.Add(label);
                server = new ManagerComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
                server.Items.AddRange(RecordingRules.Servers);
                server.SelectedItem = defaults.Server;
                serverRow.Controls.Add(server);
                layout.Controls.Add(serverRow, 0, 2);
                var partyRow = Flow();
                label = Theme.Label("Groupe manuel", 10f, Theme.Muted);
                label.Width = 155;
                partyRow.Controls.Add(label);
                // The party box is locked while combat already runs or the party is detected
                // automatically, since the typed group would not be used.
                party = new ManagerTextBox { Width = 450, MaxLength = 2000, Text = defaults.Party, Enabled = !CombatRunning && !combatAutoParty.Checked };
                partyRow.Controls.Add(party);
                layout.Controls.Add(partyRow, 0, 3);
                // Checked by default whenever the copy is possible; otherwise disabled with a hint
                // telling where to choose a native chest.
                native = new CheckBox
                {
                    Dock = DockStyle.Fill, ForeColor = Theme.Text, Enabled = canArchive, Checked = canArchive,
                    Text = canArchive ? "Préparer aussi la copie du coffre : " + chest.Guild + " / " + chest.Name : "Coffres : choisis un suivi natif dans Guilde pour préparer sa copie."
                };
                layout.Controls.Add(native, 0, 4);
                // Each optional recorder below is checked by default; when it already runs the box
                // is disabled and reworded, and it keeps running untouched.
                var market = new CheckBox { Dock = DockStyle.Fill, ForeColor = Theme.Text, Text = MarketRunning ? "Le relevé du marché est déjà actif." : "Relever aussi les prix des objets consultés au marché", Checked = true, Enabled = !MarketRunning };
                layout.Controls.Add(market, 0, 5);
                var fame = new CheckBox { Dock = DockStyle.Fill, ForeColor = Theme.Text, Text = FameRunning ? "Le relevé Fame est déjà actif." : "Relever aussi la fame gagnée pendant cette session", Checked = true, Enabled = !FameRunning };
                layout.Controls.Add(fame, 0, 6);
                var activities = new CheckBox { Dock = DockStyle.Fill, ForeColor = Theme.Text, Text = ActivityRunning ? "La session récolte et craft est déjà active." : "Relever aussi les récoltes et les crafts confirmés", Checked = true, Enabled = !ActivityRunning };
                layout.Controls.Add(activities, 0, 7);
                var hint = Theme.Label("Si le personnage n’est pas identifié, change une fois de zone après le démarrage.\nOuvre les courriers pour les relever ; pour un coffre, utilise Copier dans Albion puis vérifie les lignes.\nLes relevés s’arrêtent et se sauvegardent à la fermeture du jeu. Groupe détecté automatiquement dans le compteur de combat.", 9f, Theme.Muted);
                hint.Dock = DockStyle.Fill;
                layout.Controls.Add(hint, 0, 8);
                var buttons = Flow();
                var start = new ManagerButton { Text = "Démarrer les relevés", Width = 220, Height = 38, Primary = true };
                var later = new ManagerButton { Text = "Plus tard", Width = 115, Height = 38, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(start);
                buttons.Controls.Add(later);
                layout.Controls.Add(buttons, 0, 9);
                dialog.AcceptButton = start;
                dialog.CancelButton = later;
                RecordingOptions chosen = null;
                bool wantNative = false;
                // With the chest copy wanted, the chest's own server replaces the combo choice, so
                // the copy and the recorders use one server.
                RecordingOptions RequestedOptions()
                {
                    return new RecordingOptions { Player = player.Text, Server = native.Checked ? chest.Server : (String)server.SelectedItem, Party = party.Text };
                }
                void StartActive()
                {
                    // Validation runs before anything is stored, so an invalid choice throws, the
                    // click handler shows the message, and the dialog stays open for correction.
                    RecordingRules.Validate(RequestedOptions(), true);
                    chosen = RequestedOptions();
                    wantNative = native.Checked;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
                start.Click += delegate
                {
                    try { StartActive(); }
                    catch (Exception error) { MessageBox.Show(dialog, error.Message, "Relevés"); }
                };
                ManagerStyle.Apply(dialog);
                // In preview mode the dialog saves an image of itself once it is shown.
                if (gameDialogRenderPath != null) dialog.Shown += renderFixture = delegate { SaveDialogPreview(dialog, gameDialogRenderPath); };
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    // Cancelling defers the prompt through gameWatch.Later, except in preview mode
                    // so rendering leaves the watch alone.
                    if (gameDialogRenderPath == null) gameWatch.Later();
                    RenderGameRecordingState();
                    return;
                }
                // chosen and wantNative are set only by StartActive, so they are filled here
                // because the result was OK.
                StartEveryRecording(chosen, wantNative, chestId, market.Checked, fame.Checked, activities.Checked);
            }
        }

        /// <summary>
        /// Checks the options themselves, then compares them with the player and server of every
        /// recorder already running; the last argument names that recorder in the message.
        /// </summary>
        private void ValidateRecordingChoice(RecordingOptions options)
        {
            RecordingRules.Validate(options, true);
            if (CombatRunning) RecordingRules.ActiveMatches(options, combatSnapshot != null && combatSnapshot.self_known ? combatSnapshot.player : combatPlayer.Text, combatRegion, "Le combat");
            if (ActivityRunning) RecordingRules.ActiveMatches(options, activityCurrent.Player, activityCurrent.Server, "Récolte et craft");
            if (FameRunning) RecordingRules.ActiveMatches(options, fameCurrent.Player, fameCurrent.Server, "Le suivi Fame");
            if (SilverRunning) RecordingRules.ActiveMatches(options, silverSnapshot != null && silverSnapshot.self_known ? silverSnapshot.player : silverPlayer.Text, silverRegion, "Le suivi des silvers");
        }

        /// <summary>
        /// Starts every requested recorder not yet running. Checks come first (choice, a fresh game
        /// sample, unchanged chest); then the session is begun and the options saved, and the
        /// failures of individual recorders are gathered into problems instead of stopping the
        /// batch.
        /// </summary>
        private void StartEveryRecording(RecordingOptions options, bool wantNative, string chestId, bool wantMarket, bool wantFame, bool wantActivities, bool automatic = false)
        {
            ValidateRecordingChoice(options);
            var current = RecordingGameSample();
            gameWatch.Observe(current);
            // The game is sampled again because it may have closed while the dialog was open;
            // nothing has been started at this point.
            if (!current.Known || !current.Present) throw new Exception("Albion s’est fermé avant le démarrage. Aucun nouveau relevé lancé.");
            if (wantNative && (SelectedChest() == null || SelectedChest().Id != chestId)) throw new Exception("Le coffre sélectionné a changé. Vérifie son affectation avant de démarrer.");
            BeginPlaySession(options);
            D.Recording = options;
            Save();
            // Text boxes are only overwritten for recorders that are idle, so a running combat or
            // silver session keeps its own player and party.
            if (!CombatRunning)
            {
                combatPlayer.Text = options.Player;
                combatParty.Text = options.Party;
            }
            if (!SilverRunning)
            {
                silverPlayer.Text = options.Player;
                mailPlayer.Text = options.Player;
            }
            // The override is set only around the batch start and cleared in finally, so later
            // starts outside this method do not inherit the server.
            recordingServerOverride = options.Server;
            List<string> problems;
            try
            {
                // RecordingBatch.Start gets the running flags and one start callback per recorder;
                // the chest reader callback runs under register rights for the chest scope, with
                // binding allowed.
                problems = RecordingBatch.Start(CombatRunning, SilverRunning, nativeEnabled, wantNative, StartCombatLive, StartSilver,
                    () => WithRegisterRights(ChestRegisterScope, ToggleNativeReader, allowBind: true));
            }
            finally
            {
                recordingServerOverride = null;
            }
            // Fame, activities and market are started one by one after the batch; each failure
            // becomes a prefixed problem line and the next one is still tried.
            if (wantFame && !FameRunning) try
            {
                    famePlayer.Text = options.Player;
                    fameServer.SelectedItem = options.Server;
                    recordingServerOverride = options.Server;
                    StartFame();
                }
                catch (Exception error) { problems.Add("Fame : " + error.Message); }
            finally { recordingServerOverride = null; }
            if (wantActivities && !ActivityRunning)
                try { StartActivities(options.Player, options.Server); }
                catch (Exception error) { problems.Add("Récolte et craft : " + error.Message); }
            if (wantMarket && !MarketRunning)
                try { StartMarket(); }
                catch (Exception error) { problems.Add("Marché : " + error.Message); }
            recordingProblems = string.Join("\n", problems);
            // A clean start clears a pending save; with problems the flag is left as it was, not
            // set.
            if (problems.Count == 0) recordingSavePending = false;
            gameNotice = "";
            // A start clears any deferral and notice, so the status no longer says the proposal
            // was postponed.
            gameWatch.Deferred = false;
            RenderGameRecordingState();
            // Automatic starts skip the message box; their problems still show in the status
            // tooltip.
            if (problems.Count > 0 && !automatic) MessageBox.Show(this, "Certains relevés n’ont pas démarré. Les autres continuent.\n\n" + recordingProblems, "Relevés");
        }

        /// <summary>
        /// Stops all recorders and saves them; gameClosed means the game went away rather than the
        /// user pressing stop, which suppresses the deferral and the message box.
        /// </summary>
        private void StopEveryRecording(bool gameClosed)
        {
            recordingStopEpoch++;
            StopGuildClipboard();
            // The native and visual chest readers each refresh the chest details after stopping so
            // the page drops their live state.
            var problems = RecordingBatch.Stop(
                StopCombatLive,
                StopSilver,
                () => { StopNativeReader(false); RefreshChestDetails(); },
                () => { StopVisualReader(); RefreshChestDetails(); });
            // The remaining stops are wrapped one by one so a failing recorder does not keep the
            // next from stopping and saving.
            try { StopActivities(); } catch (Exception error) { problems.Add("Récolte et craft : " + error.Message); }
            try { StopFame(); } catch (Exception error) { problems.Add("Fame : " + error.Message); }
            try { StopMarket(); } catch (Exception error) { problems.Add("Marché : " + error.Message); }
            EndPlaySession();
            // Any problem marks the save as pending; the status then turns red and the stop button
            // stays enabled for a retry.
            recordingSavePending = problems.Count > 0;
            recordingProblems = string.Join("\n", problems);
            // The saved notice is set only after a clean stop while the game is gone, where it
            // becomes the base status text.
            if (problems.Count == 0 && !gameWatch.Present) gameNotice = "Relevés arrêtés et sauvegardés.";
            // A manual stop defers the start prompt; after the game closes the next opening may
            // prompt again.
            if (!gameClosed) gameWatch.Later();
            RenderGameRecordingState();
            if (problems.Count > 0 && !gameClosed) MessageBox.Show(this, "Les relevés sont arrêtés. Certains enregistrements restent en mémoire :\n\n" + recordingProblems + "\n\nRéessaie Tout arrêter avant de fermer Compagnon.", "Sauvegarde à reprendre");
        }

        /// <summary>
        /// Renders the start dialog as an image: a known sample with the fictitious key is
        /// observed, and setting the path makes the dialog skip the probe and save itself; finally
        /// clears the path even if showing throws.
        /// </summary>
        internal void RenderGameRecordingExample(string path)
        {
            gameWatch.Observe(new GameSample { Known = true, Key = "fictitious-game" });
            RenderGameRecordingState();
            gameDialogRenderPath = path;
            try { ShowStartAllRecordings(); }
            finally { gameDialogRenderPath = null; }
        }

        /// <summary>
        /// Creates the treasury and energy register pages and asks before closing while either view
        /// holds received lines not yet added; No is the default button, and any answer but Yes
        /// cancels the close.
        /// </summary>
        private void MakeGuildAccountPages()
        {
            treasuryView = new GuildAccountView(this, "silver", workspace.AddPage());
            energyView = new GuildAccountView(this, "energy", workspace.AddPage());
            FormClosing += delegate(object o, FormClosingEventArgs e)
            {
                if ((treasuryView.HasPending || energyView.HasPending) && MessageBox.Show(this, "Des lignes de registre reçues ne sont pas encore ajoutées. Fermer et abandonner ces lignes en attente ? Les registres enregistrés restent conservés.", "Registres à vérifier", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) e.Cancel = true;
            };
            FormClosed += delegate { StopGuildClipboard(); };
        }

        private void RefreshGuildAccounts()
        {
            if (treasuryView != null) treasuryView.Refresh();
            if (energyView != null) energyView.Refresh();
        }

        /// <summary>
        /// Ends the guild clipboard watch if one is active: the field is cleared first, then the
        /// view's watching flag is turned off and its details redrawn.
        /// </summary>
        private void StopGuildClipboard()
        {
            if (guildClipboardActive != null)
            {
                var view = guildClipboardActive;
                guildClipboardActive = null;
                view.Watching = false;
                view.RefreshDetails();
            }
        }

        /// <summary>
        /// Reacts to a clipboard change. The sequence number is stored even when the change is
        /// ignored, so the same content is never handled twice; only copies owned by the game
        /// window, or made while it is in front, are imported.
        /// </summary>
        private void GuildClipboardChanged()
        {
            uint sequence = GetClipboardSequenceNumber();
            if (sequence == guildClipboardSequence) return;
            guildClipboardSequence = sequence;
            if (!IsGameWindow(GetClipboardOwner()) && !IsGameWindow(GetForegroundWindow())) return;
            var view = guildClipboardActive;
            var target = view == null ? null : view.WatchTarget;
            // The import is queued with BeginInvoke, carrying the sequence and the target captured
            // now, so a later change of the watched view does not alter this import.
            if (view != null) BeginInvoke((Action)delegate { ImportGuildClipboard(sequence, target); });
        }

        /// <summary>
        /// Fills both views with example data and saves a screenshot of pages 12 and 13, named
        /// apercu-registre-12.png and apercu-registre-13.png; DoEvents lets the page lay out and
        /// paint before it is drawn to the bitmap.
        /// </summary>
        internal void RenderGuildAccountsExamples(string directory)
        {
            treasuryView.Example();
            energyView.Example();
            RefreshGuildAccounts();
            foreach (int page in new[] { 12, 13 })
            {
                Navigate(page);
                Application.DoEvents();
                using (Bitmap bitmap = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                    bitmap.Save(Path.Combine(directory, "apercu-registre-" + page + ".png"));
                }
            }
        }

        /// <summary>
        /// Refreshes register permissions when the form is first shown and on each timer tick,
        /// watches visibility of pages 10, 12 and 13, and on close stops and disposes the timer and
        /// forgets the guilds.
        /// </summary>
        internal void EnableRegisterPermissions()
        {
            Shown += async delegate { await RefreshRegisterPermissions(false); };
            registerPermissionTimer.Tick += async delegate { await RefreshRegisterPermissions(false); };
            foreach (int page in new[] { 10, 12, 13 }) workspace.Pages[page].VisibleChanged += RegisterTabVisibilityChanged;
            FormClosed += delegate { registerPermissionTimer.Stop(); registerPermissionTimer.Dispose(); registerGuilds.Clear(); };
        }

        /// <summary>
        /// A guild is usable only with a valid id, a known entry and a check under 45 seconds old;
        /// a guild checked 50 seconds ago fails even though it is still listed.
        /// </summary>
        private bool CanUseGuildRegister(string guildId)
        {
            DateTime checkedAt;
            return GuildPermissionRules.Id(guildId)
                && registerGuilds.ContainsKey(guildId)
                && registerChecked.TryGetValue(guildId, out checkedAt)
                && DateTime.UtcNow - checkedAt < TimeSpan.FromSeconds(45);
        }

        private bool HasRegisterGuild()
        {
            return registerGuilds.Keys.Any(CanUseGuildRegister);
        }

        /// <summary>
        /// The operation must have been opened for this same guild and its permission must still be
        /// fresh; otherwise the role message is thrown.
        /// </summary>
        private void RequireRegisterOperation(string guildId)
        {
            if (registerOperationGuild != guildId || !CanUseGuildRegister(guildId))
                throw new Exception("Ce registre est réservé aux rôles Discord Chef de guilde et Officier. Vérifie tes droits avant de continuer.");
        }

        /// <summary>
        /// Applies the latest permission state: the native reader stops when the selected chest's
        /// guild is no longer allowed, the clipboard watch stops when its view lost access, and
        /// tracked dialogs for guilds that fail the check are closed.
        /// </summary>
        private void RefreshRegisterPermissionUi()
        {
            if (IsDisposed) return;
            if (nativeEnabled && (SelectedChest() == null || !CanUseGuildRegister(SelectedChest().DiscordGuildId))) StopNativeReader(false);
            if (guildClipboardActive != null && !guildClipboardActive.AccessAllowed) StopGuildClipboard();
            // The list is copied first because closing a dialog runs the FormClosed handler from
            // TrackRegisterDialog, which removes entries from registerDialogs.
            foreach (var item in registerDialogs.ToArray())
                if (!item.Key.IsDisposed && !CanUseGuildRegister(item.Value)) item.Key.Close();
            RefreshGuildAccounts();
            RefreshChestDetails();
        }

        /// <summary>
        /// Emptying both maps makes every later CanUseGuildRegister call return false until
        /// permissions are refreshed again.
        /// </summary>
        private void ClearRegisterPermissions(string message)
        {
            registerGuilds.Clear();
            registerChecked.Clear();
            registerPermissionMessage = message;
            RefreshRegisterPermissionUi();
        }

        private void CheckRegisterAccess()
        {
            // Starts a refresh without awaiting it; the discard marks the task as deliberately not
            // observed here.
            _ = RefreshRegisterPermissions(true);
        }

        /// <summary>
        /// Builds the register scope for the selected chest; RequireChest supplies the chest, and
        /// Bind stores the chosen guild id on it, saves, and refreshes the register pages and
        /// permission state.
        /// </summary>
        private GuildRegisterScope ChestRegisterScope()
        {
            var chest = RequireChest();
            return new GuildRegisterScope
            {
                Key = "chest:" + chest.Id,
                Name = chest.Guild,
                GuildId = chest.DiscordGuildId,
                Bind = guildId => { chest.DiscordGuildId = guildId; Save(); RefreshGuildAccounts(); RefreshRegisterPermissionUi(); }
            };
        }

        /// <summary>
        /// Records which guild a register dialog belongs to so a lost permission can close it; the
        /// entry is removed when the dialog closes.
        /// </summary>
        private void TrackRegisterDialog(Form dialog, string guildId)
        {
            registerDialogs.Add(new KeyValuePair<Form, string>(dialog, guildId));
            dialog.FormClosed += delegate(object o, FormClosedEventArgs ev) { registerDialogs.RemoveAll(x => x.Key == dialog); };
        }

        /// <summary>
        /// Lets the user pick one of the guilds that currently pass the permission check; throws
        /// when none do, and returns the chosen guild id, or null when cancelled.
        /// </summary>
        private string ChooseRegisterGuild(string title)
        {
            var guilds = registerGuilds.Values
                .Where(g => CanUseGuildRegister(g.id))
                .ToList();
            if (guilds.Count == 0) throw new Exception("Il faut le rôle Chef de guilde ou Officier sur le Discord de cette guilde.");
            using (var dialog = new Form
            {
                Text = "Associer la guilde Discord", ClientSize = new Size(580, 230), StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.Panel, ForeColor = Theme.Text, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            })
            {
                var label = Theme.Label("Registre : " + title + "\nChoisis son serveur Discord. Tes droits y sont vérifiés par le bot.", 10f, Theme.Text);
                label.SetBounds(20, 16, 540, 55);
                dialog.Controls.Add(label);
                var combo = new ManagerComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "name", ValueMember = "id" };
                // The anonymous items expose id and name, which match the ValueMember and
                // DisplayMember set on the combo.
                combo.DataSource = guilds.Select(g => new { id = g.id, name = g.name }).ToList();
                combo.SetBounds(20, 80, 540, 32);
                dialog.Controls.Add(combo);
                var ok = new ManagerButton { Text = "Associer cette guilde", Primary = true, DialogResult = DialogResult.OK };
                ok.SetBounds(20, 145, 230, 38);
                dialog.Controls.Add(ok);
                var cancel = new ManagerButton { Text = "Annuler", DialogResult = DialogResult.Cancel };
                cancel.SetBounds(270, 145, 130, 38);
                dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                ManagerStyle.Apply(dialog);
                return dialog.ShowDialog(this) == DialogResult.OK ? combo.SelectedValue as string : null;
            }
        }
    }
}
