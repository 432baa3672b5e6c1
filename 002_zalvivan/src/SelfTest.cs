/*
 * Builds the app's self-checks. It seeds a throwaway Store in the temp folder with fictional
 * sessions, ledger movements, combats, gathering, crafts and a guild chest. The form is then
 * driven through its pages and each screen is saved as a PNG, and separate checks cover ledger
 * arithmetic, persistence with a backup copy, validation rejections and the other check suites.
 * The same file holds the plain data shapes for hub calls, demands, craft recipes and backup
 * bundles. HubRules accepts a hub request path only when it matches a fixed set of patterns, and
 * it vets the identity and freshness stamp carried by call options and operation receipts.
 */
using System;
using System.Diagnostics.Tracing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Configuration.Assemblies;
using System.Data.SqlTypes;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ZalviVan
{
    /// <summary>
    /// Entry points return a process exit code. Any failed Check surfaces as an exception: Render
    /// lets it propagate, while Run turns it into exit code 1.
    /// </summary>
    public static class Tests
    {
        /// <summary>
        /// Screenshots are written to the output path and, for every other capture, to sibling
        /// files in the same folder. Each capture first pumps the message loop with
        /// Application.DoEvents so the page just shown is laid out before DrawToBitmap copies it.
        /// </summary>
        public static int Render(string output)
        {
            // Despite its name, dir is the data file path inside a fresh GUID-named folder, so
            // each run starts from an empty store.
            var dir = Path.Combine(Path.GetTempPath(), "solnera-render-" + Guid.NewGuid(), "data.json");
            var store = new Store(dir);
            string id = Guid.NewGuid().ToString();
            // The ledger, combat and gathering rows below point at this session through its id, so
            // the session must exist for them to make sense.
            store.Data.Sessions.Add(new Outing { Id = id, Name = "Sortie de démonstration", Character = "Joueur exemple", Server = "Europe", Started = DateTime.UtcNow.AddHours(-1).ToString("o"), Ended = DateTime.UtcNow.ToString("o"), Build = "Tank / soigneur / DPS", Notes = "Données fictives pour vérifier l'interface." });
            store.Data.Ledger.Add(new Movement { Id = "demo1", Session = id, Kind = "Vente", Amount = 150000, At = DateTime.UtcNow.ToString("o"), Note = "Vente de ressources (exemple)" });
            store.Data.Ledger.Add(new Movement { Id = "demo2", Session = id, Kind = "Réparation", Amount = 10000, At = DateTime.UtcNow.ToString("o"), Note = "Équipement (exemple)" });
            store.Data.Combats.Add(new Combat { Session = id, Player = "Joueur exemple", Damage = 30000, Healing = 60000, Taken = 10000, Seconds = 120, Loot = 50000 });
            store.Data.Routes.Add(new Route { Name = "Récolte préparée", Resource = "Bois", Stops = "Départ de la ville\r\nZone préparée\r\nRetour", Notes = "Exemple manuel" });
            store.Data.Combats.Add(new Combat { Session = id, Player = "Soigneur exemple", Damage = 8000, Healing = 140000, Taken = 25000, Seconds = 120, Loot = 30000 });
            store.Data.Combats.Add(new Combat { Session = id, Player = "Tank exemple", Damage = 12000, Healing = 5000, Taken = 150000, Seconds = 120, Loot = 20000 });
            store.Data.Gathering.Add(new GatherEntry { Id = "g1", Session = id, Resource = "Bois", Tier = "T5.1", Quantity = 240, UnitValue = 350 });
            store.Data.Gathering.Add(new GatherEntry { Id = "g2", Session = id, Resource = "Minerai", Tier = "T4.2", Quantity = 160, UnitValue = 500 });
            // The imported report is parsed from the same sample text that is later written out as
            // a JSON file. This means the report preview and the exported example always match.
            store.Data.Reports.Add(Analytics.ParseReport(StatisticsTests.Example()));
            store.Data.Crafts.Add(new CraftPlan { Id = "demo-craft", Name = "Projet de démonstration", Quantity = 10, ResourceCost = 1000, FixedMaterials = 500, ReturnRate = 20, SalePrice = 2000, StationFee = 100, Tax = 5, Listing = 2 });
            store.Data.GuildPreferences = new GuildPrefs { GuildName = "Guilde exemple", Notes = "Rendez-vous, objectifs et compositions à préparer.\r\nNotes fictives de démonstration." };
            // The chest's starting stock is 100. Adding the +240 deposit and the -80 withdrawal
            // gives 260 units in the chest.
            var chest = new GuildChest { Guild = "Guilde exemple", Name = "Ressources · exemple fictif", BaselineAt = "2026-11-04T10:00:00.0000000Z", LastRead = "2026-11-04T12:00:00.0000000Z" };
            chest.Baseline.Add(new ChestStock { Item = "Bois robuste", Quality = 1, Quantity = 100 });
            chest.Entries.Add(new ChestEntry { At = "2026-11-04T11:00:00.0000000Z", Player = "Joueur exemple", Item = "Bois robuste", Quality = 1, Quantity = 240 });
            chest.Entries.Add(new ChestEntry { At = "2026-11-04T11:30:00.0000000Z", Player = "Artisan exemple", Item = "Bois robuste", Quality = 1, Quantity = -80 });
            store.Data.GuildChests.Add(chest);
            // The form is disposed at the end of the block even when Check throws. The last Check
            // needs every page already built, which is why it runs last.
            using (var form = new FormApp(store))
            {
                form.Show();
                Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(output); }
                // Each page index from 0 to PageCount-1 gets its own capture, named by its index.
                for (int i = 0; i < form.PageCount; i++)
                {
                    form.Navigate(i);
                    Application.DoEvents();
                    using (var bitmap = new Bitmap(form.Width, form.Height))
                    { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output), "apercu-" + i + ".png")); }
                }
                // This selects the first report by its Id, which is the one parsed above, to
                // capture the import view.
                form.SelectReport(store.Data.Reports[0].Id);
                Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output), "apercu-import.png")); }
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(output), "EXEMPLE-rapport-fictif.json"), StatisticsTests.Example());
                // Shrinking to MinimumSize before these captures shows how page 0 and the manual
                // statistics look at the smallest allowed window.
                form.Size = form.MinimumSize; form.Navigate(0); Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output), "apercu-minimum.png")); }
                form.SelectReport("manual"); Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output), "apercu-statistiques-minimum.png")); }
                form.RenderVisualReviewForTest(Path.Combine(Path.GetDirectoryName(output), "apercu-verification-visuelle.png"));
                // The window is restored to a fixed larger size before the example screens, so
                // later captures are not taken at the minimum size.
                form.Size = new Size(1320, 870);
                form.RenderCombatExample();
                form.Navigate(2); Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output), "apercu-compteur-combat.png")); }
                form.RenderNativeForTest(Path.Combine(Path.GetDirectoryName(output), "apercu-registre-natif.png"));
                form.RenderSilverExample(); form.Navigate(1); Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output), "apercu-silvers.png")); }
                form.RenderMailExample(); form.Navigate(1); Application.DoEvents();
                using (var bitmap=new Bitmap(form.Width,form.Height))
                { form.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output),"apercu-courriers.png")); }
                form.RenderSilverBookExample(); Application.DoEvents();
                using (var bitmap=new Bitmap(form.Width,form.Height))
                { form.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output),"apercu-bilan-silvers.png")); }
                form.RenderGameRecordingExample(Path.Combine(Path.GetDirectoryName(output),"apercu-demarrage-releves.png")); Application.DoEvents();
                using(var bitmap=new Bitmap(form.Width,form.Height))
                { form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output),"apercu-detection-jeu.png")); }
                form.RenderGuildAccountsExamples(Path.GetDirectoryName(output));
                form.RenderEconomicJournalExample();
                form.Navigate(1); Application.DoEvents();
                using (var bitmap=new Bitmap(form.Width,form.Height))
                { form.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output),"apercu-journal-economique.png")); }
                form.Size=new Size(1066,800); Application.DoEvents();
                using(var bitmap=new Bitmap(form.Width,form.Height))
                { form.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height)); bitmap.Save(Path.Combine(Path.GetDirectoryName(output),"apercu-journal-economique-1066.png")); }
                // Find walks the whole control tree, so grids nested in panels or tabs are counted
                // too. The total must be exactly 45.
                Check(Find<DataGridView>(form).Count()==45,"Quarante-cinq tableaux affichés, dont le journal économique");
                form.Close();
            }
            Console.WriteLine("Rendu des dix-sept écrans réussi.");
            return 0;
        }
        /// <summary>
        /// This is a depth-first recursive walk over child controls. Children of a matching control
        /// are still searched, and the parent itself is never yielded.
        /// </summary>
        static IEnumerable<T> Find<T>(Control parent) where T : Control { foreach (Control child in parent.Controls) { if (child is T t) yield return t; foreach (var inner in Find<T>(child)) yield return inner; } }
        /// <summary>
        /// All work happens in a GUID-named temp folder. The finally block deletes it recursively
        /// whether the checks pass or fail.
        /// </summary>
        public static int Run()
        {
            var dir=Path.Combine(Path.GetTempPath(),"solnera-test-"+Guid.NewGuid());
            try {
            Directory.CreateDirectory(dir); var store=new Store(Path.Combine(dir,"data.json"));
            var o=new Outing{Id="s1",Name="Test",Started=DateTime.UtcNow.ToString("o")};
            store.Data.Sessions.Add(o);
            store.Data.Ledger.Add(new Movement{Id="m1",Session="s1",Kind="Vente",Amount=1000,At=o.Started});
            store.Data.Ledger.Add(new Movement{Id="m2",Session="s1",Kind="Taxe",Amount=50,At=o.Started});
            store.Data.Ledger.Add(new Movement{Id="m3",Session="s1",Kind="Achat",Amount=200,At=o.Started});
            // Net here is 1000 - 50 - 200 = 750: the sale counts positively, while the tax and the
            // purchase are subtracted.
            Check(Model.Net(store.Data.Ledger)==750,"Net après achat et taxe");
            // Reloading through a new Store on the same path proves the three movements were
            // written to disk and read back.
            store.Save(); var loaded=new Store(store.PathName); Check(loaded.Data.Ledger.Count==3,"Persistance et relecture");
            // The order matters here. The first Save wrote a state with no routes, so after adding
            // a route and saving again, the .bak file must still hold zero routes.
            store.Data.Routes.Add(new Route{Name="Récolte",Stops="Martlock\nZone préparée"}); store.Save(); Check(File.Exists(store.PathName+".bak"),"Sauvegarde précédente"); Check(Model.Json().Deserialize<Data>(File.ReadAllText(store.PathName+".bak")).Routes.Count==0,"Ancien état conservé");
            var d=Model.Json().Deserialize<Data>(File.ReadAllText(store.PathName));
            // Each rejection check restores the field changed by the previous one, so only one
            // rule is broken at a time.
            d.Ledger[0].Amount=-1; Reject(()=>Model.Validate(d),"Rejet montant négatif");
            // With the amount set back to 1, only the unknown session reference can cause this
            // rejection.
            d.Ledger[0].Amount=1; d.Ledger[0].Session="inconnu"; Reject(()=>Model.Validate(d),"Rejet référence orpheline");
            // With the session reference restored, the added combat with zero seconds is the only
            // invalid part.
            d.Ledger[0].Session="s1"; d.Combats.Add(new Combat { Session="s1",Player="test",Seconds=0 }); Reject(()=>Model.Validate(d),"Rejet durée nulle");
            // Reject passes on any exception, so this only proves the malformed text does not
            // deserialize silently.
            Reject(()=>Model.Json().Deserialize<Data>("{bad json"),"Rejet JSON corrompu");
            // The suites run in sequence, and the first one that throws stops the rest and reaches
            // the catch below.
            StatisticsTests.Run(); WindowsTests.Run(); ChestTests.Run(); CaptureTests.Run(); LiveCombatChecks.Run(); SpellChecks.Run(); SilverChecks.Run(); MailChecks.Run(); SilverBookChecks.Run(); EconomicJournalChecks.Run(); GameDetectionChecks.Run(); CentralChecks.Run(); GuildAccountChecks.Run(); GuildPermissionChecks.Run(); MarketChecks.Run(); ChestPlayerChecks.Run(); FameChecks.Run(); AodpChecks.Run(); ContributionChecks.Run(); ActivityChecks.Run(); DashboardChecks.Run(); CombatVisualChecks.Run(); CommonValuationChecks.Run(); SiteMarketChecks.Run(); PlayerConnectionChecks.Run(); HubChecks.Run(); StatisticsMemoryChecks.Run(); UniverseChecks.Run(); ProductivityChecks.Run(); NavigationChecks.Run(); AutomaticRecordingChecks.Run(); TrackingRecoveryChecks.Run(); BackupJournalChecks.Run(); HardeningChecks.Run(); CallCardChecks.Run(); DemandCardChecks.Run();
            Console.WriteLine("Contrôles du modèle et des statistiques réussis."); return 0;
            } catch(Exception ex){ Console.Error.WriteLine(ex); return 1; } finally { if(Directory.Exists(dir))Directory.Delete(dir,true);} }
        /// <summary>
        /// A failed check throws with the check's name as the message. A passing check prints an OK
        /// line.
        /// </summary>
        static void Check(bool value,string name){ if(!value) throw new Exception(name); Console.WriteLine("OK : "+name); }
        /// <summary>
        /// This passes only if the action throws. Any exception type counts, and a normal return
        /// makes Check throw.
        /// </summary>
        static void Reject(Action a,string name){ bool ok=false; try{ a(); }catch{ ok=true; } Check(ok,name); }
    }
}
namespace ZalviVan
{
    /// <summary>
    /// ToString supplies the text shown for a channel, prefixed with '#'.
    /// </summary>
    public class HubChannel { public string id; public string name; public override string ToString(){ return "#"+name; } }
    public class HubGuild { public string id; public string name; public HubChannel[] channels=new HubChannel[0]; public override string ToString(){ return name; } }
    public class HubCategory { public string name; public string[] items=new string[0]; public override string ToString(){ return name; } }
    public class HubContext { public string actor; public HubGuild[] guilds=new HubGuild[0]; public HubCategory[] categories=new HubCategory[0]; public string[] cities; public string[] materials; public string[] qualities; public long checked_at; public bool partial; }
    /// <summary>
    /// ToString combines weapon, role and remaining places into one label, for example "Épée · Tank
    /// · 2 place(s)".
    /// </summary>
    public class CallChoice { public string id; public string weapon; public string role; public string branch; public int remaining;
        public override string ToString(){ return weapon+" · "+role+" · "+remaining+" place(s)"; } }
    public class CallWeapon {
        public string weapon;
        public string branch;
        public override string ToString(){ return weapon; }
    }
    public class CallProfile {
        public string branch;
        public string name;
        public bool needs_name;
        public int? specialization;
    }
    /// <summary>
    /// The arrays default to empty, but a deserialized object can still set them to null, which
    /// HubRules.Options rejects.
    /// </summary>
    public class CallOptions { public string actor; public string id; public string kind; public string revision; public string status; public bool joined; public bool ready; public bool waiting; public long checked_at;
        public CallChoice[] choices=new CallChoice[0]; public string[] roles=new string[0];
        public CallWeapon[] weapons=new CallWeapon[0];
        public CallProfile[] profiles=new CallProfile[0]; }
    public class HubOperation { public string actor; public string operation_id; public string status; public string message; public string url; public string id; public bool synced; public long checked_at; }
    /// <summary>
    /// The defaults describe a Craft demand of one T4 item at normal quality with low risk. Fields
    /// that are not set stay null or zero.
    /// </summary>
    public class DemandData { public string kind="Craft"; public string category; public string item; public string tier="T4"; public string quality="Normale"; public string material; public int enchantment; public string city; public string note=""; public string risk="Faible"; public string deadline; public int quantity=1; public string departure; public string destination; public string cargo; public string volume; public long reward; public long value; public bool red_zone; }
    public class DemandPerson { public string name; public string level; public int quantity; public int received; }
    /// <summary>
    /// Url joins guild_id, channel_id and message_id into a message link. Any null part leaves an
    /// empty segment in the link.
    /// </summary>
    public class HubDemand { public DemandData data; public Dictionary<string,DemandPerson> people=new Dictionary<string,DemandPerson>(); public string guild_id; public string id; public string owner_id; public string channel_id; public string message_id; public string status; public string created_at; public string guild; public string revision; public bool mine; public string Url { get { return "https://discord.com/channels/" + guild_id + "/" + channel_id + "/" + message_id; } } }
    public class HubDemands { public string actor; public HubDemand[] requests=new HubDemand[0]; public long checked_at; public bool partial; }
    public class DemandOptions { public string actor; public string kind; public string id; public string revision; public string name; public string level; public HubDemand request; public long checked_at; }
    public class CraftCatalogItem { public string id; public string fr; public string en; public override string ToString(){ return fr + " · " + id; } }
    public class CraftCatalog { public CraftCatalogItem[] items=new CraftCatalogItem[0]; }
    public class RecipeMaterial { public string id; public string price_id; public int count; public bool returnable; }
    public class CraftRecipe { public string item; public int enchantment; public int output; public RecipeMaterial[] materials=new RecipeMaterial[0]; public long checked_at; }
    /// <summary>
    /// Each check here either returns normally or throws an exception whose message is shown to the
    /// user.
    /// </summary>
    public static class HubRules {
            /// <summary>
            /// A POST is allowed only on the exact action path. A GET must match one of the
            /// whitelisted forms in full, and a null path is treated as empty, so it fails.
            /// </summary>
            public static bool Path(string path, bool post) {
                if(post)return path=="/api/manager/hub/action";
                // The query parameter order is fixed. guild_id has 1 to 30 digits with no leading
                // zero, a call or demand id is 8 upper-case hex characters, and an operation id is
                // 32 lower-case hex characters. For example, guild_id=0123 is refused, while
                // item=T4_BAG with enchantment=2 is accepted.
                return (Regex.IsMatch(path??"",@"\A/api/manager/hub(?:\?kind=context|\?kind=(?:call|demand)&guild_id=[1-9][0-9]{0,29}&id=[A-F0-9]{8}|\?kind=demands&guild_id=[1-9][0-9]{0,29}|/operation/[a-f0-9]{32})\z")) || path=="/api/manager/craft-catalog" || Regex.IsMatch(path??"",@"\A/api/manager/craft-recipe\?item=T[1-8]_[A-Z0-9_]+&enchantment=[0-4]\z"); }
            /// <summary>
            /// The actor must equal the expected one, and the stamp must fall between 60 seconds in
            /// the past and 15 seconds ahead. With now at 1000, a stamp of 940 to 1015 passes.
            /// </summary>
            public static void Proof(string actor,long at,string expected){ long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds(); if(actor!=expected || at<now-60 || at>now+15) throw new Exception("La connexion a changé. Reconnecte Discord."); }
            /// <summary>
            /// After the identity check, the revision must be 64 lower-case hex characters. Every
            /// array must be non-null and within its cap: 250 choices, 300 weapons, 40 profiles and
            /// 20 roles. Empty arrays pass.
            /// </summary>
            public static void Options(CallOptions o,string actor){ if(o==null)throw new Exception("Call indisponible."); Proof(o.actor,o.checked_at,actor); if(!Regex.IsMatch(o.revision??"",@"\A[a-f0-9]{64}\z") || o.choices==null || o.choices.Length>250 || o.weapons==null || o.weapons.Length>300 || o.profiles==null || o.profiles.Length>40 || o.roles==null || o.roles.Length>20) throw new Exception("Choix du call invalides."); }
            /// <summary>
            /// The receipt must echo the operation id that was sent, carry one of the four known
            /// statuses, and have a message that is either null or at most 600 characters.
            /// </summary>
            public static void Receipt(HubOperation o,string actor,string oid){ if(o==null)throw new Exception("Confirmation absente."); Proof(o.actor,o.checked_at,actor); if(o.operation_id!=oid || !new[]{"pending","done","rejected","unknown"}.Contains(o.status) || (o.message!=null && o.message.Length>600))throw new Exception("Confirmation invalide."); }
    }
    /// <summary>
    /// This records one stored file's name, hash and size for the manifest.
    /// </summary>
    public class BackupFile { public string Name; public string Hash; public int Size; }
    /// <summary>
    /// Application records the running assembly's version reduced to three parts,
    /// major.minor.build.
    /// </summary>
    public class BackupManifest { public int Version=1;public string Application=typeof(BackupManifest).Assembly.GetName().Version.ToString(3);public int OmittedRegisters;public List<BackupFile> Files=new List<BackupFile>();public string Id;public string Created; }
    /// <summary>
    /// Files maps each file name to its content as a string, alongside the manifest that lists the
    /// file's hash and size.
    /// </summary>
    public class BackupBundle { public BackupManifest Manifest;public Dictionary<string,string>Files=new Dictionary<string,string>(); }
}
