/*
 * Builds, exports and schedules backups for the main form, covering local files and a private
 * server copy. ApplyBackupChoices stores the user's checkboxes and resets the deadlines.
 * BackupPreferenceMonitor either sends a pending opt-out or starts CreateBackup once a local or
 * cloud deadline has passed. CreateBackup writes a rotated local file and then uploads a separate
 * cloud copy. The shared backupBusy flag keeps export, creation and the monitor's opt-out from
 * overlapping, while backupLocalAfter and backupCloudAfter hold the next UTC times each kind of
 * copy may run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace ZalviVan;
public partial class FormApp : Form
{
    /// <summary>
    /// These async void handlers turn any failure into a message box, because an exception leaving
    /// an async void method has no caller to catch it.
    /// </summary>
    async void SaveBackupChoices(){try{await ApplyBackupChoices();}catch(Exception x){MessageBox.Show(this,x.Message,"Sauvegarde");}}
    /// <summary>
    /// Acts only when the selected item is a LocalBackupRow, and reads the whole file into memory
    /// before the preview.
    /// </summary>
    async void RestoreLocalBackup(object o,EventArgs e){try{if(backupLocalList.SelectedItem is LocalBackupRow row)await PreviewRestore(File.ReadAllBytes(row.Path));}catch(Exception x){MessageBox.Show(this,x.Message,"Sauvegarde");}}
    async void RestoreCloudBackupClick(object o,EventArgs e){await RestoreCloudBackup();}
    async Task ExportBackup()
    {
        // Returns silently while another backup operation holds the flag; the finally block clears
        // it on every path.
        if(backupBusy)return;
        backupBusy=true;
        try
        {
            // A failed permission fetch does not stop the export; the permissions are cleared with
            // a reason instead.
            try{await FetchRegisterPermissions(null);}catch{ClearRegisterPermissions("Droits non confirmés pour cet export.");}
            // BuildBackup gets true here, the same flag CreateBackup passes as includesLocal.
            // Reopening the built bytes yields the manifest whose OmittedRegisters count feeds the
            // status text.
            byte[] backup=BuildBackup(true);BackupBundle created=CompleteBackup.Open(backup);
            string output=PickSave("Sauvegarde complète SOLNERA (*.tbwbackup)|*.tbwbackup","SOLNERA-sauvegarde-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".tbwbackup");
            // A null path skips writing, and the status text is left unchanged.
            if(output!=null)
            {
                CompleteBackup.WriteAtomic(output,backup);
                backupState.Text="Copie locale exportée, journal économique inclus s’il existe"+(created.Manifest.OmittedRegisters>0?" · "+created.Manifest.OmittedRegisters+" registre(s) protégés exclus":"")+". Aucun envoi VPS effectué par cet export.";
            }
        }
        catch(Exception x){MessageBox.Show(this,x.Message,"Exporter ma sauvegarde");}
        finally{backupBusy=false;}
    }
    async Task ApplyBackupChoices()
    {
        {
            if(backupPrefsBlocked)throw new Exception("Ancien fichier de préférences illisible et conservé.");
            if(backupCloudEnabled.Checked&&playerSession==null)throw new Exception("Connecte ton compte Discord avant d’activer la copie privée.");
            // Turning cloud off with no session cannot reach the server, so the opt-out is stored
            // as DisablePending. BackupPreferenceMonitor sends it once the same actor reconnects.
            if(!backupCloudEnabled.Checked&&backupPreferences.Cloud&&playerSession==null)
            {
                backupPreferences.Cloud=false;backupPreferences.DisablePending=true;backupPreferences.Local=backupLocalEnabled.Checked;
                SaveBackupPreferences();backupState.Text="Copie privée arrêtée sur ce PC. La désactivation du compte sera transmise à la reconnexion.";
                return;
            }
            // The server is contacted only when the cloud choice changed or, when cloud is on, the
            // connected actor differs from the stored one. Declining the confirmation unticks the
            // box and saves nothing.
            if(backupCloudEnabled.Checked!=backupPreferences.Cloud||(backupCloudEnabled.Checked&&backupPreferences.Actor!=playerSession.actor))
            {
                if(backupCloudEnabled.Checked&&MessageBox.Show(this,"Envoyer les relevés, projets et réglages sauvegardés vers ton compte privé sur le VPS ? Trois copies seront conservées. Le journal économique SQLite reste sur ce PC et n’est pas envoyé. Les registres de guilde restent soumis à tes droits Discord.","Activer ma sauvegarde privée",MessageBoxButtons.YesNo)!=DialogResult.Yes)
                {backupCloudEnabled.Checked=false;return;}
                NativeAck ack=await NativeWrite("/api/manager/backup-consent",new{enabled=backupCloudEnabled.Checked});
                // The server's ack, not the checkbox, decides the stored actor and Cloud flag.
                backupPreferences.Actor=ack.actor;backupPreferences.Cloud=ack.enabled;backupPreferences.DisablePending=false;
            }
            backupPreferences.Local=backupLocalEnabled.Checked;SaveBackupPreferences();
            // MinValue makes the cloud copy due at the next check, and the local copy is due from
            // now.
            backupCloudAfter=DateTime.MinValue;backupLocalAfter=DateTime.UtcNow;
            backupState.Text="Choix enregistrés. Tu peux aussi créer une copie immédiatement.";
        }
    }
    async void BackupPreferenceMonitor(object o,EventArgs e)
    {
        if(!playerConnectionEnabled||backupBusy||backupPrefsBlocked)return;
        // A pending opt-out goes before any backup, and only to the same actor that consented. On
        // failure it is retried after 15 minutes, and no backup runs in that call.
        if(backupPreferences.DisablePending&&playerSession!=null&&backupPreferences.Actor==playerSession.actor&&DateTime.UtcNow>=backupCloudAfter)
        {
            backupBusy=true;
            try{await NativeWrite("/api/manager/backup-consent",new{enabled=false});backupPreferences.DisablePending=false;SaveBackupPreferences();}
            catch{backupCloudAfter=DateTime.UtcNow.AddMinutes(15);}
            finally{backupBusy=false;}
            return;
        }
        // With local copies off, cloudOnly is true, so CreateBackup skips the local file.
        if((backupPreferences.Local&&DateTime.UtcNow>=backupLocalAfter)||(backupPreferences.Cloud&&playerSession!=null&&backupPreferences.Actor==playerSession.actor&&DateTime.UtcNow>=backupCloudAfter))
            await CreateBackup(false,!backupPreferences.Local);
    }
    async Task<byte[]> CreateBackup(bool explain,bool cloudOnly)
    {
        if(backupBusy)return null;
        backupBusy=true;bool localCreated=false;
        try
        {
            // Example: cloudOnly true with Local false gives includesLocal false, so only the
            // upload path runs, and it needs a matching session or the next line throws.
            bool includesLocal=!cloudOnly||backupPreferences.Local;
            if(!includesLocal&&(!backupPreferences.Cloud||playerSession==null||backupPreferences.Actor!=playerSession.actor))throw new Exception("Connecte le compte choisi pour la sauvegarde privée.");
            try{await FetchRegisterPermissions(null);}catch{ClearRegisterPermissions("Droits non confirmés pour cette sauvegarde.");}
            byte[] backup=BuildBackup(includesLocal);BackupBundle created=CompleteBackup.Open(backup);
            if(includesLocal)
            {
                Directory.CreateDirectory(BackupRoot);
                string level=created.Manifest.OmittedRegisters==0?"complete":"partielle";
                // The name joins the UTC time, "complete" or "partielle", and the first six
                // characters of the manifest id.
                string localName="SOLNERA-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+level+"-"+created.Manifest.Id.Substring(0,6)+".tbwbackup";
                string output=Path.Combine(BackupRoot,localName);
                CompleteBackup.WriteAtomic(output,backup);RefreshLocalBackups();
                // Keeps the seven newest files by last write time, counting the one just written.
                // The prefix check deletes only files whose full path lies inside BackupRoot.
                foreach(string old in Directory.GetFiles(BackupRoot,"SOLNERA-*.tbwbackup").OrderByDescending(File.GetLastWriteTimeUtc).Skip(7))
                    if(Path.GetFullPath(old).StartsWith(Path.GetFullPath(BackupRoot)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))File.Delete(old);
                backupLocalAfter=DateTime.UtcNow.AddMinutes(5);
                backupState.Text=(created.Manifest.OmittedRegisters==0?"Sauvegarde complète":"Sauvegarde partielle : "+created.Manifest.OmittedRegisters+" registre(s) protégés exclus")+" · créée à "+DateTime.Now.ToString("HH:mm")+(created.Files.ContainsKey("economic-journal-v1.json")?" · journal économique inclus":"");
                localCreated=true;
            }
            else backupState.Text="Copie privée en cours (journal économique exclu).";
            // The upload runs in the same call after any local write, but only when cloud is on,
            // the session actor matches the consenting actor and the cloud deadline has passed.
            if(backupPreferences.Cloud&&playerSession!=null&&backupPreferences.Actor==playerSession.actor&&DateTime.UtcNow>=backupCloudAfter)
            {
                // The actor is captured before the awaits and compared with a freshly fetched
                // session, so a change of account aborts the upload.
                string expectedActor=playerSession.actor;
                string registered=await centralBrowser.RegisterSessionCookie();
                PlayerSession session=await CompanionHttp.Get<PlayerSession>("/api/manager/session",registered);
                PlayerConnectionRules.Session(session);
                if(session.actor!=expectedActor)throw new Exception("Le compte Discord a changé.");
                // The uploaded bytes are a separate cloud copy, reopened so that its own manifest
                // id can be matched against the ack.
                byte[] cloudBackup=CompleteBackup.CloudCopy(backup);BackupBundle verifiedCloud=CompleteBackup.Open(cloudBackup);
                byte[] raw=await UniverseTransport.Blob("/api/manager/backups/upload",registered,session.csrf,cloudBackup);
                NativeAck ack=Model.Json().Deserialize<NativeAck>(Encoding.UTF8.GetString(raw));
                HubRules.Proof(ack.actor,ack.checked_at,expectedActor);
                // Confirmation needs saved, the matching id, and the same cookie value registered
                // again after the upload.
                bool verified=ack.saved&&ack.id==verifiedCloud.Manifest.Id&&registered==await centralBrowser.RegisterSessionCookie();
                if(!verified)throw new Exception("Copie distante non confirmée.");
                backupCloudAfter=DateTime.UtcNow.AddMinutes(15);
                backupState.Text+=" · copie privée VPS confirmée (journal économique exclu)";
                await RefreshCloudBackups();
            }
            if(explain)MessageBox.Show(this,backupState.Text,"Sauvegarde");
            // Callers get the full backup bytes built with includesLocal; each failure path
            // returns null.
            return backup;
        }
        catch(CompanionRequestError problem)
        {
            // Request errors delay the next cloud attempt by the server's pause, with a floor of
            // 60 seconds. A 403 turns cloud backups off and unticks the box, and backupLocalAfter
            // keeps its current value.
            backupCloudAfter=DateTime.UtcNow.AddSeconds(Math.Max(60,problem.Pause));
            if(problem.Status==403){backupPreferences.Cloud=false;backupCloudEnabled.Checked=false;SaveBackupPreferences();}
            backupState.Text=(localCreated?"Copie locale créée ; envoi privé non confirmé : ":"")+problem.Message;
            if(explain)MessageBox.Show(this,backupState.Text,"Sauvegarde");
            return null;
        }
        catch(Exception problem)
        {
            // Any other failure pushes the cloud deadline out by 15 minutes and the local one by
            // 5.
            backupCloudAfter=DateTime.UtcNow.AddMinutes(15);backupLocalAfter=DateTime.UtcNow.AddMinutes(5);
            backupState.Text=(localCreated?"Copie locale créée ; envoi privé à reprendre : ":"Sauvegarde à reprendre : ")+problem.Message;
            if(explain)MessageBox.Show(this,backupState.Text);
            return null;
        }
        finally{backupBusy=false;}
    }
}
