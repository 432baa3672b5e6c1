/*
 * Unpacks embedded WebView2 assemblies, the loader and license texts into a per-user or given
 * folder, then hooks assembly resolution so the two managed WebView2 assemblies load from there.
 * Install does its work once per process, after it first succeeds. Folder calls Install with the
 * default location, so a custom target must be installed before Folder is first read.
 * WindowsTests.Run is a console self-check of craft calculation, data validation, the
 * serialization round trip and migration. It stops with an exception at the first failing check.
 */
using System; using System.Diagnostics; using System.Drawing; using System.IO; using System.Reflection; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using QuabeVio;
#pragma warning disable CS1591
namespace ZalviVan {
    /// <summary>Writes and verifies the bundled WebView2 assemblies and resolves them from the local folder.</summary>
    public static class WebViewDependencies {
        /// <summary>
        /// folder is read later by the resolve handler. installed is set only after every file and
        /// the handler are in place, so an install that throws is retried on the next call.
        /// </summary>
        static string folder; static bool installed;
        public static string Folder { get { Install(); return folder; } }
        public static void Install(string target = null) {
            if (installed) return; folder = target == null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviVan", "webview-sdk-1.0.4314.35")
                : Path.GetFullPath(target);
            Directory.CreateDirectory(folder);
            foreach (string[] item in new[] {
                new[] { "WebViewCore", "Microsoft.Web.WebView2.Core.dll" }, new[] { "WebViewForms", "Microsoft.Web.WebView2.WinForms.dll" },
                new[] { "WebViewLoader", "WebView2Loader.dll" }, new[] { "SdkLicense", "Microsoft-WebView2-LICENSE.txt" },
                new[] { "SdkNotice", "Microsoft-WebView2-NOTICE.txt" }, new[] { "AppLicense", "SOLNERA-GPL-LICENSE.txt" }
            }) using (Stream resource = typeof(WebViewDependencies).Assembly.GetManifestResourceStream(item[0])) {
                if (resource == null) throw new Exception("Le composant navigateur Microsoft est absent de cette compilation.");
                using (MemoryStream buffer = new MemoryStream()) {
                    resource.CopyTo(buffer); byte[] bytes = buffer.ToArray(); string file = Path.Combine(folder, item[1]); bool same = false;
                    // Sizes are compared first, so hashing runs only when the lengths match. An
                    // identical file is left untouched.
                    if (File.Exists(file) && new FileInfo(file).Length == bytes.Length)
                        using (SHA256 sha = SHA256.Create()) same = sha.ComputeHash(File.ReadAllBytes(file)).SequenceEqual(sha.ComputeHash(bytes));
                    if (!same) {
                        // Writing to a .tmp sibling and then replacing or moving it keeps a
                        // half-written file from taking the final name.
                        string partial = file + ".tmp"; File.WriteAllBytes(partial, bytes);
                        if (File.Exists(file)) File.Replace(partial, file, null); else File.Move(partial, file);
                    }
                }
            }
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object o, ResolveEventArgs e) {
                string assembly = new AssemblyName(e.Name).Name;
                // Only the Core and WinForms assemblies are redirected to the folder. Returning
                // null declines every other name.
                return assembly != "Microsoft.Web.WebView2.Core" && assembly != "Microsoft.Web.WebView2.WinForms" ? null
                    : Assembly.LoadFrom(Path.Combine(folder, assembly + ".dll"));
            };
            installed = true;
        }
    }
    public static class WindowsTests {
        public static void Run() {
            CraftPlan plan = new CraftPlan { Id = "test", Name = "Projet", Quantity = 10, ResourceCost = 1000, FixedMaterials = 500, ReturnRate = 20, SalePrice = 2000,
                StationFee = 100, Tax = 5, Listing = 2 };
            CraftResult result = CraftMath.Calculate(plan);
            // The expected figures belong to the plan built above, so changing any plan field
            // means recomputing them.
            Check(result.Materials == 13000 && result.Workshop == 1000, "Retour limité aux ressources récupérables");
            Check(result.Fees == 1400 && result.Profit == 4600, "Marge après taxes et atelier");
            plan.ReturnRate = 0; Check(CraftMath.Calculate(plan).Materials == 15000, "Craft sans retour");
            // Reject counts any exception, of any type, as the expected rejection.
            plan.ReturnRate = 95; Reject(delegate { CraftMath.Calculate(plan); }, "Rejet retour hors limites");
            plan.ReturnRate = 20; plan.Quantity = 0; Reject(delegate { CraftMath.Calculate(plan); }, "Rejet quantité nulle");
            plan.Quantity = 10; Data data = new Data(); data.Crafts.Add(plan); data.GuildPreferences = new GuildPrefs { GuildName = "SOLNERA exemple", Notes = "Préparation" };
            Model.Validate(data); Data decoded = Model.ReadData(Model.Json().Serialize(data));
            Check(decoded.Crafts.Count == 1 && decoded.GuildPreferences.Notes == "Préparation" && decoded.Ledger.Count == 0, "Sauvegarde Craft/Guilde sans écriture économique");
            // A version 3 document with no Crafts member must come back as version 5 with an empty
            // craft list.
            Data old = Model.ReadData("{\"Version\":3,\"Sessions\":[],\"Ledger\":[],\"Combats\":[],\"Routes\":[],\"Reports\":[],\"Gathering\":[]}");
            Check(old.Version == 5 && old.Crafts.Count == 0, "Migration v0.4 compatible");
            // Adding the same plan instance again duplicates the Id "test", which Validate must
            // refuse.
            data.Crafts.Add(plan); Reject(delegate { Model.Validate(data); }, "Rejet identifiant projet en double");
            // The printed count matches the eight Check calls above, made directly or through
            // Reject.
            Console.WriteLine("8 contrôles Craft/Guilde réussis.");
        }
        static void Check(bool value, string text) { if (!value) throw new Exception(text); Console.WriteLine("OK : " + text); }
        static void Reject(Action action, string text) { bool rejected = false; try { action(); } catch { rejected = true; } Check(rejected, text); }
    }
}
