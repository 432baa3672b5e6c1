/*
 * Checks, installs and selects versions of an application under a per-user folder, and accepts
 * only releases whose signed manifest verifies against an RSA key embedded in the assembly.
 * ResolveCurrent drives the flow: it reads current.json, asks its callers for a signed envelope
 * and, when that is newer, for the executable bytes, then installs both into versions/<version>
 * and records the current and previous versions. Before a launch path is returned, VerifiedApp
 * re-checks the stored envelope and the executable's size and SHA-256 hash, falling back once to
 * the previous version if that fails. Paths pass through SafePath and version strings through
 * VersionOf, which keep every read and write inside Root.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace LorneRen {
    /// <summary>
    /// Both fields hold Base64 text: the payload is the signed JSON bytes of a Release, and the
    /// signature covers exactly those bytes.
    /// </summary>
    public class Envelope { public string payload, signature; }
    /// <summary>
    /// Field names match the JSON keys, so the serializer fills them directly; schema must be 1 and
    /// size must lie between 1000 and 20000000 for Verify to accept the release.
    /// </summary>
    public class Release { public int schema; public string version, min_launcher, url, sha256, source_url; public int size; }
    /// <summary>
    /// Contents of current.json; previous may be null, and then no fallback is possible.
    /// </summary>
    public class State { public string current, previous; }
    public static class Updates {
        /// <summary>
        /// Releases whose min_launcher is above this value are rejected in Verify.
        /// </summary>
        public const string LauncherVersion = "1.0.0.0";
        public const string Feed = "https://updates.companion.example/compagnon/releases/stable.json";
        public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SOLNERA Companion"); } }
        /// <summary>
        /// A new serializer on each call, capped at 100000 characters of JSON input.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 100000 }; }
        /// <summary>
        /// Reads the embedded resource as text, which Verify passes to FromXmlString, so it must be
        /// an RSA key in XML form.
        /// </summary>
        public static string PublicKey { get { using(Stream stream=typeof(Updates).Assembly.GetManifestResourceStream("UpdatePublicKey")) using(StreamReader reader=new StreamReader(stream)) return reader.ReadToEnd(); } }
        public static Version VersionOf(string value) {
            if (value == null || !Regex.IsMatch(value, @"^\d{1,4}\.\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw new InvalidDataException("Version invalide.");
            return new Version(value);
        }
        public static void SafePath(string path) {
            // The separator appended to root stops a sibling folder that only shares root's name
            // as a prefix from passing.
            string candidate = Path.GetFullPath(path), root = Path.GetFullPath(Root);
            if (!candidate.Equals(root, StringComparison.OrdinalIgnoreCase) && !candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chemin hors du dossier du logiciel.");
            // Walks from the target folder, or the parent of a file, up to and including root,
            // rejecting any existing reparse point along the way.
            for (DirectoryInfo scan = new DirectoryInfo(Directory.Exists(candidate) ? candidate : Path.GetDirectoryName(candidate)); scan != null && scan.FullName.Length >= root.Length; scan = scan.Parent)
                if (scan.Exists && (scan.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Un lien de dossier empêche la mise à jour.");
        }
        /// <summary>
        /// The version is validated before being combined into the path, so a value such as "..\x"
        /// never reaches Path.Combine.
        /// </summary>
        public static string Folder(string version) { VersionOf(version); string folder = Path.Combine(Root, "versions", version); SafePath(folder); return folder; }
        /// <summary>
        /// Gives 64 lowercase hex characters, the same form that Verify requires of sha256.
        /// </summary>
        public static string Hash(byte[] bytes) { using(SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        // A release is trusted only when BOTH checks pass: the manifest was signed
        // by us, AND the executable we found on disk hashes to the signed hash.
        // Either check alone is meaningless — the hash is sitting on the same web
        // server as the file, so without the signature anyone who can write the
        // file can write the hash too. The signature proves the operator released
        // THIS hash.
        public static Release Verify(string envelope, string key, string installed) {
            // The length cap applies before parsing or Base64 decoding.
            if (envelope == null || envelope.Length > 50000) throw new InvalidDataException("Annonce de mise à jour invalide.");
            Envelope parsed = Json().Deserialize<Envelope>(envelope);
            if (parsed == null) throw new InvalidDataException();
            byte[] payload = Convert.FromBase64String(parsed.payload);
            byte[] signature = Convert.FromBase64String(parsed.signature);
            using(RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters { ProviderType = 24 })) {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                // The signature is checked before the payload is parsed, so nothing inside it is
                // read unless it verifies.
                if (!rsa.VerifyData(payload, "SHA256", signature)) throw new CryptographicException("Signature de mise à jour invalide.");
            }
            Release release=Json().Deserialize<Release>(Encoding.UTF8.GetString(payload));
            Uri asset, source;
            if (release == null || release.schema != 1 || VersionOf(release.min_launcher) > new Version(LauncherVersion) || VersionOf(release.version) < VersionOf(installed) ||
                !Uri.TryCreate(release.url, UriKind.Absolute, out asset) || !Allowed(asset) ||
                !Uri.TryCreate(release.source_url, UriKind.Absolute, out source) || !Allowed(source) ||
                !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$") || release.size < 1000 || release.size > 20000000) throw new InvalidDataException("Mise à jour incompatible ou non autorisée.");
            return release;
        }
        /// <summary>
        /// Besides HTTPS and the fixed host, it rejects credentials, queries, fragments,
        /// percent-escapes and "..", and requires the releases path prefix.
        /// </summary>
        private static bool Allowed(Uri url) { return url.Scheme == "https" && url.Host == "updates.companion.example" && url.IsDefaultPort && String.IsNullOrEmpty(url.UserInfo) && String.IsNullOrEmpty(url.Query) && String.IsNullOrEmpty(url.Fragment) && url.AbsolutePath.StartsWith("/compagnon/releases/", StringComparison.Ordinal) && !url.AbsolutePath.Contains("%") && !url.AbsolutePath.Contains(".."); }
        public static byte[] Download(string url, int maximum, int timeout) {
            Uri uri = new Uri(url); if (!Allowed(uri)) throw new InvalidDataException("Adresse de mise à jour refusée.");
            // Sets the protocol for the whole process, not only for this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With redirects off, a 3xx reply fails the OK check below instead of being followed
            // to another address.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect = false; request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.UserAgent = "SOLNERA-Companion-Updater/1.0";
            using(HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                // An unknown length is reported as -1 and passes here; the read loop enforces
                // maximum for that case.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum) throw new InvalidDataException("Téléchargement inattendu.");
                using(Stream stream=response.GetResponseStream()) using(MemoryStream memory=new MemoryStream()) {
                    byte[] buffer=new byte[65536]; int read;
                    while ((read=stream.Read(buffer,0,buffer.Length))>0) { if (memory.Length+read>maximum) throw new InvalidDataException("Téléchargement trop volumineux."); memory.Write(buffer,0,read); }
                    return memory.ToArray();
                }
            }
        }
        /// <summary>
        /// Writes to a .pending file first, then swaps it in with File.Replace, keeping a .bak
        /// copy, or moves it into place when no target exists yet.
        /// </summary>
        public static void Write(string path, byte[] bytes) { SafePath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); string temporary = path+".pending"; if (File.Exists(temporary) && (File.GetAttributes(temporary)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException(); File.WriteAllBytes(temporary,bytes); if (File.Exists(path)) File.Replace(temporary,path,path+".bak"); else File.Move(temporary,path); }
        /// <summary>
        /// Files over 2000 bytes are refused before parsing; current must be a valid version, and
        /// previous only when present.
        /// </summary>
        public static State ReadState() { string file=Path.Combine(Root,"current.json"); SafePath(file); if (new FileInfo(file).Length>2000) throw new InvalidDataException(); State state=Json().Deserialize<State>(File.ReadAllText(file)); VersionOf(state.current); if (state.previous!=null) VersionOf(state.previous); return state; }
        public static void SaveState(State state) { Write(Path.Combine(Root,"current.json"),Encoding.UTF8.GetBytes(Json().Serialize(state))); }
        public static string VerifiedApp(string version) {
            // The stored envelope is verified with its own version as the installed version, so
            // the downgrade check always passes here.
            string folder = Folder(version); string manifest=File.ReadAllText(Path.Combine(folder,"release.json")); Release release=Verify(manifest,PublicKey, version); string executable=Path.Combine(folder,"SOLNERA-Companion.App.exe");
            // The size check comes before hashing, which avoids reading a wrong-sized file in
            // full; the version check ties the manifest to its folder.
            SafePath(executable); if (new FileInfo(executable).Length != release.size || Hash(File.ReadAllBytes(executable))!=release.sha256 || release.version!=version) throw new InvalidDataException("Les fichiers du logiciel ont changé. Réinstalle SOLNERA Companion.");
            return executable;
        }
        public static bool InstallRelease(string envelope, byte[] app, string installed) {
            // The bytes must match the signed size and hash before anything is written; on success
            // it returns true, otherwise it throws.
            Release release=Verify(envelope,PublicKey,installed); if (app.Length != release.size || Hash(app)!=release.sha256) throw new InvalidDataException("Le fichier reçu ne correspond pas à la version signée.");
            // The executable is written before release.json.
            string folder=Folder(release.version); Write(Path.Combine(folder,"SOLNERA-Companion.App.exe"),app); Write(Path.Combine(folder,"release.json"),Encoding.UTF8.GetBytes(envelope)); return true;
        }
        public static string ResolveCurrent(Func<string> getManifest, Func<Release,byte[]> getApp, Action<string> announce) {
            // Errors from ReadState are outside the try and propagate to the caller.
            State state=ReadState();
            try { string envelope=getManifest(); Release release=Verify(envelope,PublicKey,state.current);
                // getApp is called only for a strictly newer version, and state is saved only
                // after InstallRelease succeeds, so a failed install leaves current unchanged.
                if (VersionOf(release.version)>VersionOf(state.current)) { announce("Installation de la nouvelle version…"); InstallRelease(envelope,getApp(release),state.current); state=new State{current=release.version,previous=state.current}; SaveState(state); }
            } catch(Exception error) { try { File.WriteAllText(Path.Combine(Root,"update-status.txt"),DateTime.UtcNow.ToString("o")+" : "+error.GetType().Name); } catch {} }
            // The fallback saves previous as current with no previous, so a second failure will
            // throw rather than fall back again.
            try { return VerifiedApp(state.current); } catch { if (state.previous==null) throw; string old=VerifiedApp(state.previous); SaveState(new State{current=state.previous}); return old; }
        }
    }
}
