/*
 * Installs and launches signed, versioned builds of the app from a per-user folder, and removes
 * them on uninstall. ResolveCurrent reads current.json, fetches a manifest through a callback, and
 * checks the RSA signature and the fields with Verify. If the version is newer, it stores the app
 * and the envelope in a per-version folder through InstallRelease and saves the new state. It then
 * re-verifies the chosen executable on disk and falls back to the previous version if that fails.
 * UninstallProgram asks for confirmation, relaunches a temporary copy of itself with --cleanup,
 * and deletes only known files under Root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LorneRen
{
    /// <summary>
    /// payload holds the base64 release JSON and signature holds the base64 signature over those
    /// exact bytes.
    /// </summary>
    public class Envelope { public string payload; public string signature; }
    public class Release { public int schema; public string version; public string min_launcher; public string url; public string sha256; public int size; public string source_url; }
    /// <summary>
    /// Stored in current.json; previous becomes null after a fallback, because ResolveCurrent saves
    /// a State with only current set.
    /// </summary>
    public class State { public string current; public string previous; }

    public static class Updates
    {
        public const string LauncherVersion = "1.0.0.0";
        public const string Feed = "https://updates.example/compagnon/releases/stable.json";
        /// <summary>
        /// Every path written or deleted is checked against this folder by SafePath.
        /// </summary>
        public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalviVan"); } }
        public static JavaScriptSerializer Json() { var serializer = new JavaScriptSerializer(); serializer.MaxJsonLength = 100000; return serializer; }
        /// <summary>
        /// The resource is re-read on each access and must be XML key text, since Verify passes it
        /// to FromXmlString.
        /// </summary>
        public static string PublicKey { get { using (var resource = typeof(Updates).Assembly.GetManifestResourceStream("UpdatePublicKey")) using (var reader = new StreamReader(resource)) return reader.ReadToEnd(); } }
        public static Version VersionOf(string value)
        {
            // Exactly four dot-separated groups of 1 to 4 digits, so "1.2.3" and "1.2.3.4.5"
            // throw; this also keeps version strings free of separators and "..", so they can be
            // used as folder names in Folder.
            if (value == null || !Regex.IsMatch(value, @"^\d{1,4}\.\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw new InvalidDataException("Version invalide.");
            return new Version(value);
        }
        public static void SafePath(string path)
        {
            // Appending the separator rejects sibling folders that share the prefix: Root + "Old"
            // matches StartsWith(root) but not StartsWith(root + "\").
            var target = Path.GetFullPath(path); var root = Path.GetFullPath(Root);
            if (!target.Equals(root, StringComparison.OrdinalIgnoreCase) && !target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chemin hors du dossier du logiciel.");
            // Walks from the target, or its parent if the target is not an existing directory, up
            // to and including Root; any existing reparse point on that chain throws.
            var ancestor = new DirectoryInfo(Directory.Exists(target) ? target : Path.GetDirectoryName(target));
            while (ancestor != null && ancestor.FullName.Length >= root.Length)
            {
                if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Un lien de dossier empêche la mise à jour.");
                ancestor = ancestor.Parent;
            }
        }
        public static string Folder(string version)
        {
            VersionOf(version); var folder = Path.Combine(Root, "versions", version); SafePath(folder); return folder;
        }
        /// <summary>
        /// Produces lowercase hex without dashes, the exact form Verify requires of sha256, so a
        /// plain string comparison works.
        /// </summary>
        public static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        public static Release Verify(string envelope, string key, string installed)
        {
            // The payload is parsed only after the signature over its raw bytes has been checked.
            if (envelope == null || envelope.Length > 50000) throw new InvalidDataException("Annonce de mise à jour invalide.");
            var outer = Json().Deserialize<Envelope>(envelope); if (outer == null) throw new InvalidDataException();
            var payload = Convert.FromBase64String(outer.payload); var signature = Convert.FromBase64String(outer.signature);
            var parameters = new CspParameters(); parameters.ProviderType = 24;
            // PersistKeyInCsp = false keeps the imported public key from being stored in a key
            // container.
            using (var rsa = new RSACryptoServiceProvider(parameters)) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(payload, "SHA256", signature)) throw new CryptographicException("Signature de mise à jour invalide."); }
            var release = Json().Deserialize<Release>(Encoding.UTF8.GetString(payload)); Uri url; Uri source;
            if (release == null || release.schema != 1 || VersionOf(release.min_launcher) > new Version(LauncherVersion) || VersionOf(release.version) < VersionOf(installed) || !Uri.TryCreate(release.url, UriKind.Absolute, out url) || !Allowed(url) || !Uri.TryCreate(release.source_url, UriKind.Absolute, out source) || !Allowed(source) || !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$") || release.size < 1000 || release.size > 20000000) throw new InvalidDataException("Mise à jour incompatible ou non autorisée.");
            return release;
        }
        /// <summary>
        /// The path check rejects '%' and "..", so encoded or relative segments cannot leave the
        /// releases prefix.
        /// </summary>
        private static bool Allowed(Uri url) { return url.Scheme == "https" && url.Host == "updates.example" && url.IsDefaultPort && string.IsNullOrEmpty(url.UserInfo) && string.IsNullOrEmpty(url.Query) && string.IsNullOrEmpty(url.Fragment) && url.AbsolutePath.StartsWith("/compagnon/releases/", StringComparison.Ordinal) && !url.AbsolutePath.Contains("%") && !url.AbsolutePath.Contains(".."); }
        public static byte[] Download(string url, int maximum, int timeout)
        {
            // Setting SecurityProtocol changes it for the whole process, not just this request.
            var uri = new Uri(url); if (!Allowed(uri)) throw new InvalidDataException("Adresse de mise à jour refusée."); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With redirects off, a 3xx response is not followed and fails the OK status check
            // below.
            var request = (HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect = false; request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.UserAgent = "ZalviVan-Updater/1.0";
            // ContentLength is -1 when unknown and passes the header check, so the read loop
            // enforces maximum on the bytes actually received.
            using (var response = (HttpWebResponse)request.GetResponse()) { if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum) throw new InvalidDataException("Téléchargement inattendu."); using (var input = response.GetResponseStream()) using (var buffer = new MemoryStream()) { var chunk = new byte[65536]; int read; while ((read = input.Read(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + read > maximum) throw new InvalidDataException("Téléchargement trop volumineux."); buffer.Write(chunk, 0, read); } return buffer.ToArray(); } }
        }
        /// <summary>
        /// Writes to a .pending file and then swaps it in; an existing target is kept as .bak by
        /// File.Replace. A .pending path that is a reparse point is refused.
        /// </summary>
        public static void Write(string path, byte[] bytes)
        { SafePath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); var temp = path + ".pending"; if (File.Exists(temp) && (File.GetAttributes(temp) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(); File.WriteAllBytes(temp, bytes); if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path); }
        public static State ReadState()
        {
            // The file is capped at 2000 bytes, and both versions are validated so later Folder
            // calls cannot get a malformed name.
            var path = Path.Combine(Root, "current.json"); SafePath(path); if (new FileInfo(path).Length > 2000) throw new InvalidDataException(); var state = Json().Deserialize<State>(File.ReadAllText(path)); VersionOf(state.current); if (state.previous != null) VersionOf(state.previous); return state;
        }
        public static void SaveState(State state)
        { Write(Path.Combine(Root, "current.json"), Encoding.UTF8.GetBytes(Json().Serialize(state))); }
        public static string VerifiedApp(string version)
        {
            // Runs on every launch: the stored envelope is re-verified with installed equal to the
            // version itself, then the executable's size, hash and version must match it.
            var folder = Folder(version); var release = Verify(File.ReadAllText(Path.Combine(folder, "release.json")), PublicKey, version); var app = Path.Combine(folder, "ZalviVan.App.exe"); SafePath(app);
            if (new FileInfo(app).Length != release.size || Hash(File.ReadAllBytes(app)) != release.sha256 || release.version != version) throw new InvalidDataException("Les fichiers du logiciel ont changé. Réinstalle ZalviVan."); return app;
        }
        public static bool InstallRelease(string envelope, byte[] app, string installed)
        {
            // The hash is checked before anything is written, and the executable is written before
            // release.json.
            var release = Verify(envelope, PublicKey, installed); if (app.Length != release.size || Hash(app) != release.sha256) throw new InvalidDataException("Le fichier reçu ne correspond pas à la version signée."); var folder = Folder(release.version); Write(Path.Combine(folder, "ZalviVan.App.exe"), app); Write(Path.Combine(folder, "release.json"), Encoding.UTF8.GetBytes(envelope)); return true;
        }
        public static string ResolveCurrent(Func<string> getManifest, Func<Release, byte[]> getApp, Action<string> announce)
        {
            // Any failure while fetching or installing is swallowed and logged only as a UTC
            // timestamp and the exception type name. State advances only after SaveState has run.
            var state = ReadState(); try { var manifest = getManifest(); var release = Verify(manifest, PublicKey, state.current); if (VersionOf(release.version) > VersionOf(state.current)) { announce("Installation de la nouvelle version…"); InstallRelease(manifest, getApp(release), state.current); state = new State { current = release.version, previous = state.current }; SaveState(state); } }
            catch (Exception error) { try { File.WriteAllText(Path.Combine(Root, "update-status.txt"), DateTime.UtcNow.ToString("o") + " : " + error.GetType().Name); } catch { } }
            // If the current build fails verification, the code falls back to previous and clears
            // it, so only one fallback is possible. With no previous build, or if it also fails,
            // the error propagates before SaveState.
            try { return VerifiedApp(state.current); }
            catch { if (state.previous == null) throw; var previous = VerifiedApp(state.previous); SaveState(new State { current = state.previous }); return previous; }
        }
    }

    public static class UninstallProgram
    {
        [STAThread] public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The --cleanup path runs in the temporary copy and pauses 1.2 seconds first, so the
            // launching process can end before its files are deleted.
            if (args.Length == 1 && args[0] == "--cleanup") { System.Threading.Thread.Sleep(1200); try { Cleanup(); return 0; } catch { return 1; } }
            // OpenExisting succeeds only while the named mutex exists; if it is absent, it throws
            // WaitHandleCannotBeOpenedException, which is caught to continue uninstalling.
            try { using (System.Threading.Mutex.OpenExisting(@"Local\ZalviVanManual")) { MessageBox.Show("Ferme ZalviVan avant de le désinstaller."); return 1; } }
            catch (System.Threading.WaitHandleCannotBeOpenedException) { }
            if (MessageBox.Show("Désinstaller ZalviVan ?\nTes carnets et paramètres personnels seront conservés.", "ZalviVan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            // A uniquely named copy in the temp folder runs the cleanup, so Uninstall.exe under
            // Root is not the running image.
            var temporary = Path.Combine(Path.GetTempPath(), "ZalviVan-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe"); File.Copy(Application.ExecutablePath, temporary);
            var startInfo = new System.Diagnostics.ProcessStartInfo(temporary, "--cleanup"); startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true; System.Diagnostics.Process.Start(startInfo);
            return 0;
        }
        /// <summary>
        /// Every deletion under Root goes through SafePath first.
        /// </summary>
        private static void Delete(string path) { Updates.SafePath(path); if (File.Exists(path)) File.Delete(path); }
        private static void Cleanup()
        {
            Updates.SafePath(Updates.Root);
            string versions = Path.Combine(Updates.Root, "versions");
            // Only folders whose names parse as versions are touched, and only listed files are
            // deleted; a folder is removed only if it is empty afterwards, so other content stays.
            if (Directory.Exists(versions)) foreach (var directory in Directory.GetDirectories(versions)) { Updates.SafePath(directory); try { Updates.VersionOf(Path.GetFileName(directory)); } catch { continue; } foreach (var file in new[] { "ZalviVan.App.exe", "ZalviVan.App.exe.bak", "ZalviVan.App.exe.pending", "release.json", "release.json.bak", "release.json.pending" }) Delete(Path.Combine(directory, file)); if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); }
            foreach (var file in new[] { "ZalviVan.exe", "ZalviVan.exe.bak", "Uninstall.exe", "Uninstall.exe.bak", "current.json", "current.json.bak", "current.json.pending", "update-status.txt" }) Delete(Path.Combine(Updates.Root, file));
            if (Directory.Exists(versions) && !Directory.EnumerateFileSystemEntries(versions).Any()) Directory.Delete(versions);
            // Shortcuts lie outside Root and are deleted without SafePath.
            foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) }) { var shortcut = Path.Combine(folder, "ZalviVan.lnk"); if (File.Exists(shortcut)) File.Delete(shortcut); }
            // Passing false means a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalviVan", false);
            // Root is removed only when empty, so personal files left there keep the folder in
            // place.
            if (Directory.Exists(Updates.Root) && !Directory.EnumerateFileSystemEntries(Updates.Root).Any()) Directory.Delete(Updates.Root);
        }
    }
}
