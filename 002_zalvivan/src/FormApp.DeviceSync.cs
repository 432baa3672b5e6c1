/*
 * Keeps a set of local documents in step with a per-account remote copy, one key at a time,
 * through SyncRequest. SynchronizeDevice first replays any write that was recorded but not
 * confirmed. It then lets DeviceSyncRules.Decide choose between download, upload, conflict or just
 * advancing the stored base. EnableDeviceSync loads the memory for the signed-in account and asks
 * the server to enable; DisableDeviceSync flags a pending disable; ResolveSyncConflict applies the
 * user's choice for one conflicted key. The syncBusy, syncResolving and syncBlocked flags keep
 * these async paths from overlapping, syncIntent detects a disable during an enable, and syncAfter
 * throttles automatic runs.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace ZalviVan
{
    public partial class FormApp : Form
    {
        private async Task SynchronizeDevice(bool manual)
        {
            // Skips overlapping runs and requires a session whose actor owns the loaded memory; a
            // run is allowed while disabled only to deliver a pending disable.
            if (this.syncBlocked || this.syncBusy || this.syncResolving || this.playerSession == null || this.deviceSync.Actor != this.playerSession.actor || !this.deviceSync.Enabled && !this.deviceSync.DisablePending)
            {
                return;
            }
            // Only automatic calls are throttled; a manual call ignores syncAfter.
            if (!manual && DateTime.UtcNow < this.syncAfter)
            {
                return;
            }
            this.syncBusy = true;
            // The next automatic attempt is pushed back one minute before any await, so a failed
            // run also backs off; a CompanionRequestError replaces this with its own pause.
            this.syncAfter = DateTime.UtcNow.AddMinutes(1.0);
            // Captured so the loop can stop if the session or the enabled state changes during an
            // await.
            string actor = this.playerSession.actor;
            try
            {
                try
                {
                    // A pending disable is handled alone; the flag is cleared and saved only after
                    // the request returns, so a failure leaves it pending for the next run.
                    if (this.deviceSync.DisablePending)
                    {
                        await this.SyncRequest(null, null, false);
                        this.deviceSync.DisablePending = false;
                        this.SaveDeviceSync();
                        this.syncMessage = "Synchronisation désactivée pour ce compte. Les fichiers locaux sont conservés.";
                        return;
                    }
                    foreach (string key in DeviceSyncRules.Keys)
                    {
                        // Re-checked on every key because each await lets the user sign out or
                        // disable in between.
                        if (this.playerSession == null || this.playerSession.actor != actor || this.deviceSync.Actor != actor || !this.deviceSync.Enabled)
                        {
                            break;
                        }
                        // Null memory means a read of the remote row, without writing.
                        SyncEnvelope remote = await this.SyncRequest(key, null, null);
                        if (!remote.enabled)
                        {
                            this.deviceSync.Enabled = false;
                            this.SaveDeviceSync();
                            this.syncMessage = "Synchronisation désactivée sur le compte. Réactive-la volontairement pour reprendre.";
                            break;
                        }
                        // Every row received is passed to DeviceSyncRules.Remote before its fields
                        // are used, and the local text to DeviceSyncRules.Document.
                        DeviceSyncRules.Remote(remote.row, key);
                        // Memory is created the first time a key is seen and added to Documents,
                        // so the next SaveDeviceSync persists it.
                        SyncDocumentMemory memory = this.deviceSync.Documents.FirstOrDefault(x => x.Key == key);
                        if (memory == null)
                        {
                            memory = new SyncDocumentMemory();
                            memory.Key = key;
                            this.deviceSync.Documents.Add(memory);
                        }
                        string local = this.LocalSyncDocument(key);
                        DeviceSyncRules.Document(key, local);
                        // A non-null PendingId is an upload that was saved but never confirmed. It
                        // is resent with the same id and body before any new decision, so an
                        // interrupted write is replayed rather than decided again.
                        if (memory.PendingId != null)
                        {
                            SyncEnvelope written = await this.SyncRequest(key, memory, null);
                            DeviceSyncRules.Remote(written.row, key);
                            if (written.conflict)
                            {
                                // The conflicted key keeps its pending write and is skipped for
                                // this run; the user resolves it later.
                                this.syncConflicts[key] = written.row;
                                continue;
                            }
                            // The server must echo the digest of exactly the body sent. Otherwise
                            // the whole run stops and the generic catch reports it, leaving the
                            // pending write to replay.
                            if (written.row.digest != DeviceSyncRules.Hash(memory.PendingBody))
                            {
                                throw new Exception("Écriture non confirmée.");
                            }
                            memory.BaseHash = written.row.digest;
                            memory.BaseRevision = written.row.revision;
                            memory.PendingBody = null;
                            memory.PendingId = null;
                            this.SaveDeviceSync();
                            // Re-read after the replay so Decide works from the row as it is after
                            // the write.
                            remote = await this.SyncRequest(key, null, null);
                            DeviceSyncRules.Remote(remote.row, key);
                        }
                        local = this.LocalSyncDocument(key);
                        // Compares the stored base, the current local text, the remote row and the
                        // empty form of the document. Any result other than conflict, download or
                        // upload counts as already in step and only advances the base.
                        string decision = DeviceSyncRules.Decide(memory, local, remote.row, this.EmptySyncDocument(key, local));
                        if (decision == "conflict")
                        {
                            this.syncConflicts[key] = remote.row;
                            continue;
                        }
                        // A key that no longer conflicts loses its stale entry.
                        this.syncConflicts.Remove(key);
                        if (decision == "download")
                        {
                            // The base is saved only after the body is applied, so a failed apply
                            // leaves the old base and the download is chosen again.
                            this.ApplySyncDocument(key, remote.row.body);
                            memory.BaseHash = remote.row.digest;
                            memory.BaseRevision = remote.row.revision;
                            this.SaveDeviceSync();
                        }
                        else if (decision == "upload")
                        {
                            // The pending write is saved before sending, against the remote
                            // revision just read, so a crash during the request is replayed by the
                            // PendingId path next run.
                            memory.BaseRevision = remote.row.revision;
                            memory.PendingBody = local;
                            memory.PendingId = Guid.NewGuid().ToString("N");
                            this.SaveDeviceSync();
                            SyncEnvelope sent = await this.SyncRequest(key, memory, null);
                            DeviceSyncRules.Remote(sent.row, key);
                            if (sent.conflict)
                            {
                                this.syncConflicts[key] = sent.row;
                                continue;
                            }
                            if (sent.row.digest != DeviceSyncRules.Hash(memory.PendingBody))
                            {
                                throw new Exception("Écriture non confirmée.");
                            }
                            memory.BaseRevision = sent.row.revision;
                            memory.BaseHash = sent.row.digest;
                            memory.PendingBody = null;
                            memory.PendingId = null;
                            this.SaveDeviceSync();
                        }
                        else
                        {
                            memory.BaseHash = remote.row.digest;
                            memory.BaseRevision = remote.row.revision;
                            this.SaveDeviceSync();
                        }
                    }
                    // Skipped when the loop stopped because the account was disabled remotely,
                    // which keeps that message.
                    if (this.deviceSync.Enabled)
                    {
                        this.syncMessage = ((this.syncConflicts.Count > 0) ? ("Un choix est nécessaire pour " + this.syncConflicts.Count + " document(s). Aucun conflit n’est écrasé automatiquement.") : "Dernière vérification : " + DateTime.Now.ToString("dd/MM HH:mm:ss") + ". Les modifications reçues et envoyées sont conservées.");
                    }
                }
                catch (CompanionRequestError ex)
                {
                    // The server-given pause, in seconds, replaces the one-minute delay set at the
                    // start.
                    this.syncAfter = DateTime.UtcNow.AddSeconds((double)ex.Pause);
                    this.syncMessage = ex.Message;
                }
                catch (Exception ex2)
                {
                    this.syncMessage = "Synchronisation en attente : " + ex2.Message;
                }
            }
            finally
            {
                // Also runs after the early return for a pending disable, so the busy flag is
                // always released and the view refreshed.
                this.syncBusy = false;
                this.RenderDeviceSync();
            }
        }

        /// <summary>
        /// Asks for consent and switches to the signed-in account's saved sync memory. It then
        /// enables on the server and runs a first manual sync.
        /// </summary>
        private async Task EnableDeviceSync()
        {
            if (this.syncBusy || this.syncBlocked || this.syncResolving)
            {
                return;
            }
            // DisableDeviceSync increments the same counter, so a mismatch after the await means
            // the user disabled while this enable was in flight.
            int intent = ++this.syncIntent;
            this.syncResolving = true;
            try
            {
                try
                {
                    if (this.playerSession == null)
                    {
                        throw new Exception("Connecte ton compte Discord avec Connexions.");
                    }
                    if (MessageBox.Show(this, "Activer la synchronisation pour « " + this.playerSession.name + " » ?\n\nLe menu, les périodes, la méthode des prix, les rappels, les projets et leur stock réservé seront envoyés à ton compte privé sur le VPS.\nLes mesures, comptes de connexion, registres de guilde et consentements de capture ne sont pas synchronisés.\n\nSur un autre PC, connecte le même compte puis active cette option. En cas de conflit tu choisiras la version à conserver.", "Synchroniser mes appareils", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return;
                    }
                    // On an account change, the current memory is stored under its own actor in
                    // sync-accounts, and the new actor's file is loaded or a fresh memory is
                    // created keeping the same Device.
                    if (this.deviceSync.Actor != this.playerSession.actor)
                    {
                        if (this.deviceSync.Actor != null)
                        {
                            string previousAccountFile = Path.Combine(this.DataRoot, "sync-accounts", this.deviceSync.Actor + ".json");
                            Model.AtomicWrite(previousAccountFile, Model.Json().Serialize(this.deviceSync));
                        }
                        string accountFile = Path.Combine(this.DataRoot, "sync-accounts", this.playerSession.actor + ".json");
                        DeviceSyncMemory accountSync = (File.Exists(accountFile) ? Model.Json().Deserialize<DeviceSyncMemory>(File.ReadAllText(accountFile)) : new DeviceSyncMemory
                        {
                            Actor = this.playerSession.actor,
                            Device = this.deviceSync.Device
                        });
                        DeviceSyncRules.Validate(accountSync);
                        // A file whose content names another actor is refused, so one account's
                        // bases never drive another's documents.
                        if (accountSync.Actor != this.playerSession.actor)
                        {
                            throw new Exception("État d’un autre compte refusé.");
                        }
                        this.deviceSync = accountSync;
                        // Conflicts listed belonged to the previous account.
                        this.syncConflicts.Clear();
                    }
                    await this.SyncRequest(null, null, true);
                    // The enable already reached the server, so DisablePending is set to have the
                    // next SynchronizeDevice send the matching disable.
                    if (intent != this.syncIntent)
                    {
                        this.deviceSync.Enabled = false;
                        this.deviceSync.DisablePending = true;
                        this.SaveDeviceSync();
                        return;
                    }
                    this.deviceSync.Actor = this.playerSession.actor;
                    this.deviceSync.Enabled = true;
                    this.deviceSync.DisablePending = false;
                    this.SaveDeviceSync();
                    // Clears the throttle so automatic runs start immediately.
                    this.syncAfter = DateTime.MinValue;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Synchronisation");
                }
            }
            finally
            {
                // Cleared before the sync below because SynchronizeDevice does nothing while
                // syncResolving is set.
                this.syncResolving = false;
            }
            // Also reached after a refusal or error; SynchronizeDevice then returns at once unless
            // sync is enabled or a disable is pending.
            await this.SynchronizeDevice(true);
            this.RenderDeviceSync();
        }

        private async Task DisableDeviceSync()
        {
            if (this.syncBlocked)
            {
                return;
            }
            // Invalidates any enable still awaiting its request.
            this.syncIntent++;
            try
            {
                this.deviceSync.Enabled = false;
                // A disable is queued for the server only when the memory belongs to an account; a
                // memory that never had an actor just stops locally.
                this.deviceSync.DisablePending = this.deviceSync.Actor != null;
                this.SaveDeviceSync();
                this.syncMessage = "Arrêt immédiat sur ce PC. La désactivation du compte sera confirmée à la reconnexion.";
                // If a run is already busy this returns at once, and the saved DisablePending is
                // delivered by a later run.
                await this.SynchronizeDevice(true);
            }
            catch (Exception ex)
            {
                this.syncMessage = ex.Message;
            }
            this.RenderDeviceSync();
        }

        private async Task ResolveSyncConflict(bool useLocal)
        {
            // The grid row index maps into syncShown; rows past its end carry no key.
            if (this.syncBusy || this.syncResolving || this.syncGrid.CurrentRow == null || this.syncGrid.CurrentRow.Index >= this.syncShown.Count)
            {
                return;
            }
            string key = this.syncShown[this.syncGrid.CurrentRow.Index];
            SyncRow shown;
            // Only keys currently recorded as conflicts can be resolved.
            if (!this.syncConflicts.TryGetValue(key, out shown))
            {
                return;
            }
            this.syncResolving = true;
            try
            {
                try
                {
                    SyncEnvelope remote = await this.SyncRequest(key, null, null);
                    DeviceSyncRules.Remote(remote.row, key);
                    if (!remote.enabled)
                    {
                        throw new Exception("Synchronisation désactivée.");
                    }
                    // If the remote copy moved since the user saw it, the newer row replaces the
                    // shown one and the choice must be made again.
                    if (remote.row.revision != shown.revision || remote.row.digest != shown.digest)
                    {
                        this.syncConflicts[key] = remote.row;
                        throw new Exception("L’autre PC a encore modifié ce document. Vérifie la nouvelle version affichée.");
                    }
                    string local = this.LocalSyncDocument(key);
                    string question = DeviceSyncRules.Label(key) + "\nCe PC : " + this.SyncDescription(key, local) + "\nAutre version : " + this.SyncDescription(key, remote.row.body) + "\n\n" + (useLocal ? "Envoyer la version de ce PC ? La copie distante actuelle sera remplacée." : "Recevoir la version distante ? La version locale sera conservée dans sync-before avant remplacement.");
                    if (!this.ConfirmSyncConflict(question))
                    {
                        return;
                    }
                    // SynchronizeDevice creates the memory entry before recording any conflict for
                    // the key, so exactly one entry exists here.
                    SyncDocumentMemory memory = this.deviceSync.Documents.Single(x => x.Key == key);
                    // Any earlier unconfirmed write is dropped, because the user's choice
                    // supersedes it.
                    memory.PendingId = null;
                    memory.PendingBody = null;
                    if (useLocal)
                    {
                        // Before the remote copy is replaced, its body goes to sync-before under a
                        // timestamp, a unique id and the key; only the 30 most recently written
                        // .json files there are kept.
                        if (remote.row.body != null)
                        {
                            string backupFolder = Path.Combine(this.DataRoot, "sync-before");
                            Directory.CreateDirectory(backupFolder);
                            Model.AtomicWrite(Path.Combine(backupFolder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + "-" + key + "-distant.json"), remote.row.body);
                            foreach (string oldCopy in Directory.GetFiles(backupFolder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Skip(30))
                            {
                                File.Delete(oldCopy);
                            }
                        }
                        // Taking the remote row as base and recording a pending write makes the
                        // next sync send the local text through the replay path at the top of its
                        // loop, against the revision the user saw.
                        memory.BaseRevision = remote.row.revision;
                        memory.BaseHash = remote.row.digest;
                        memory.PendingBody = local;
                        memory.PendingId = Guid.NewGuid().ToString("N");
                        this.SaveDeviceSync();
                    }
                    else
                    {
                        // A missing remote body cannot be received; keeping the local version
                        // recreates it.
                        if (remote.row.body == null)
                        {
                            throw new Exception("Aucune version distante à recevoir. Garde la version locale pour la recréer.");
                        }
                        this.ApplySyncDocument(key, remote.row.body);
                        memory.BaseRevision = remote.row.revision;
                        memory.BaseHash = remote.row.digest;
                        this.SaveDeviceSync();
                    }
                    this.syncConflicts.Remove(key);
                    await this.SynchronizeDevice(true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Conflit de synchronisation");
                }
            }
            finally
            {
                this.syncResolving = false;
                // Clears the throttle so the follow-up run and later automatic runs are not
                // delayed.
                this.syncAfter = DateTime.MinValue;
            }
            // Runs once syncResolving is released, which sends the pending write recorded when the
            // local version was kept.
            await this.SynchronizeDevice(true);
            this.RenderDeviceSync();
        }
    }
}
