/*
 * Starts an embedded combat reader executable as a child process, sends it one JSON request line
 * and reads JSON snapshot lines back from its standard output. It also contains helpers that
 * colour players, draw proportional bars and format numbers, durations and spell icons for the
 * meter. A background task checks each line and stores the newest valid snapshot under a shared
 * lock, and the UI-facing properties read it from there. Call Start before reading Latest, Failure
 * or Stalled, and call Stop or Dispose to end the run. CombatVisualChecks runs self-checks on the
 * display helpers and stops at the first one that fails.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ZalviVan {
public sealed class CombatReaderClient:IDisposable{
 /// <summary>
 /// The reader task writes latest, failure and lastHeartbeatUtc, and they are read under gate. The
 /// per-run token and a sequence that must strictly increase reject output that does not belong to
 /// this conversation.
 /// </summary>
 Process process;Task reader;bool stopping;string token;long sequence;LiveCombatSnapshot latest;string failure;readonly object gate=new object();DateTime startedUtc;DateTime lastHeartbeatUtc;
 /// <summary>
 /// Until the first snapshot arrives, the run gets 30 seconds from startedUtc; after that, 15
 /// seconds from the last accepted snapshot. Example: with a snapshot at 40 s, the run is not
 /// stalled at 54 s but is stalled at 56 s.
 /// </summary>
 public bool Stalled{get{lock(gate)return !stopping && Running && DateTime.UtcNow-(lastHeartbeatUtc==DateTime.MinValue?startedUtc:lastHeartbeatUtc)>TimeSpan.FromSeconds(lastHeartbeatUtc==DateTime.MinValue?30:15);}}
 /// <summary>
 /// Passes the reader's message through only when it reports a character change; any other end gets
 /// the generic text.
 /// </summary>
 public string EndReason{get{var s=Latest;return s!=null && s.message!=null && (s.message.Contains("Personnage changé") || s.message.Contains("Personnage différent"))?s.message:"Lecteur interrompu ; dernière mesure conservée.";}}
 public LiveCombatSnapshot Latest{get{lock(gate)return latest;}}
 public string Failure{get{lock(gate)return failure;}}
 /// <summary>
 /// Any exception from HasExited counts as not running.
 /// </summary>
 public bool Running{get{try{return process!=null && !process.HasExited;}catch{return false;}}}
 /// <summary>
 /// Throws on the first rule broken. The run may last up to 604800 seconds (seven days), there may
 /// be at most 50 rows, and row names must be unique ignoring case. Each of the five rates and
 /// totals must lie between 0 and 10^12. Spell statistics are checked against the row names.
 /// </summary>
 public static void Validate(LiveCombatSnapshot s){if(s==null || s.type!="snapshot" || s.rows==null || s.rows.Length>50 || s.seconds<0 || s.seconds>604800 || s.accepted<0 || s.invalid<0 || s.health_packets<0 || s.player==null || s.player.Length>100)throw new Exception("État du compteur invalide.");var names=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var r in s.rows)if(r==null || string.IsNullOrWhiteSpace(r.Name) || r.Name.Length>100 || r.Name.Any(char.IsControl) || !names.Add(r.Name) || new[]{r.Damage,r.Healing,r.Taken,r.Dps,r.Hps}.Any(x=>x<0 || x>1000000000000m))throw new Exception("Valeurs de combat invalides.");SpellStatistics.Validate(s.rows.Select(x=>x.Name),s.spells,s.casts);
 // The other sections are checked only when present, except mail, which is always passed to its
 // batch check.
 if(s.silver!=null)CysaVia.SilverRules.Validate(s.silver);AldeTro.MailRules.ValidateBatch(s.mail);if(s.fame!=null)ValleTia.FameRules.Validate(s.fame);if(s.activities!=null)DorriRel.ActivityRules.Validate(s.activities);if(s.visits!=null)TeldaRen.JournalRules.Validate(s.visits);
 // All three player lists are required: each must be non-null, hold at most 50 names, contain no
 // blank, over-long or control-character names, and have no duplicates ignoring case.
 foreach(var v in new[]{s.active_party,s.manual_players,s.visible_players})if(v==null || v.Length>50 || v.Any(n=>string.IsNullOrWhiteSpace(n) || n.Length>100 || n.Any(char.IsControl)) || v.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=v.Length)throw new Exception("Groupe du lecteur invalide.");
}
 /// <summary>
 /// Writes the embedded executable under local application data and rewrites it only when the size
 /// or SHA-256 hash differs from the resource. Throws if the resource is missing from the assembly.
 /// </summary>
 static string Extract(){var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalviVan","combat-0.13.1");Directory.CreateDirectory(dir);var path=Path.Combine(dir,"SOLNERA-CombatLive.exe");using(var stream=typeof(CombatReaderClient).Assembly.GetManifestResourceStream("CombatReader")){if(stream==null)throw new Exception("Le lecteur de combat n’est pas inclus dans cette compilation.");using(var ms=new MemoryStream()){stream.CopyTo(ms);var bytes=ms.ToArray();bool same=false;if(File.Exists(path) && new FileInfo(path).Length==bytes.Length)using(var h=SHA256.Create())same=h.ComputeHash(File.ReadAllBytes(path)).SequenceEqual(h.ComputeHash(bytes));if(!same)File.WriteAllBytes(path,bytes);}}return path;}
 /// <summary>
 /// Generates a fresh token for every run, and the reader must echo it back on each line.
 /// </summary>
 public void Start(string player,string[] participants,string mode="combat",bool autoParty=true){Compliance.RequireNetwork();if(Running)throw new Exception("Une lecture est déjà active.");token=Guid.NewGuid().ToString("N");var exe=Extract();
  // startedUtc is set just before launch because it is the base Stalled uses before any snapshot
  // arrives.
  var info=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,WorkingDirectory=Path.GetDirectoryName(exe)};startedUtc=DateTime.UtcNow;process=Process.Start(info);
  // Lowering the priority is best effort. Standard error is read asynchronously so the child
  // cannot block on a full error pipe.
  try{process.PriorityClass=ProcessPriorityClass.BelowNormal;}catch{}var errorTask=process.StandardError.ReadToEndAsync();
  // The first line sent is the request; after that the loop reads until the output closes. Lines
  // over 2,000,000 characters, a wrong token, a sequence that does not increase or a missing
  // payload end the loop with a failure. An "error" payload fails with the reader's message, while
  // "stopped" ends quietly. Only validated data replaces latest, together with the heartbeat time.
  // Errors raised while stopping are not recorded.
  process.StandardInput.WriteLine(Model.Json().Serialize(new{token=token,player=player,participants=participants,mode=mode,auto_party=autoParty}));process.StandardInput.Flush();reader=Task.Run(()=>{try{string line;while((line=process.StandardOutput.ReadLine())!=null){if(line.Length>2000000)throw new Exception("Réponse du lecteur trop longue.");var env=Model.Json().Deserialize<CombatEnvelope>(line);if(env==null || env.token!=token || env.sequence<=sequence || env.data==null)throw new Exception("Réponse du lecteur non vérifiable.");sequence=env.sequence;if(env.data.type=="error")throw new Exception(env.data.message);if(env.data.type=="stopped")break;Validate(env.data);lock(gate){latest=env.data;lastHeartbeatUtc=DateTime.UtcNow;}}}catch(Exception ex){if(!stopping)lock(gate)failure=ex.Message;}});}
 /// <summary>
 /// Asks the child to stop with a "stop" line, kills it if it has not exited after 3 s, then gives
 /// the reader task up to 1 s. All exceptions are swallowed.
 /// </summary>
 public void Stop(){stopping=true;var p=process;if(p==null)return;try{if(!p.HasExited){p.StandardInput.WriteLine("stop");p.StandardInput.Flush();if(!p.WaitForExit(3000)){p.Kill();p.WaitForExit(1000);}}if(reader!=null)reader.Wait(1000);}catch{}}
 public void Dispose(){Stop();if(process!=null){process.Dispose();process=null;}}
}
public static class CombatVisualChecks{
 /// <summary>
 /// Throws with the check's text, so Run stops at the first failure.
 /// </summary>
 static int count;static void Check(bool ok,string text){if(!ok)throw new Exception(text);count++;Console.WriteLine("OK : "+text);}
 public static void Run(){
  Check(SpellCatalog.Icon(3407)=="SMITE_AOE" && SpellCatalog.Icon(3410)==SpellCatalog.Icon(3407),"Sort et impact associés à leur icône par le sprite public exact");
  Check(SpellCatalog.Icon(-1)==null && SpellCatalog.Icon(65535)==null,"Aucune fausse icône attribuée aux attaques ou sorts inconnus");
  Check(SpellIcons.ValidIdentifier(SpellCatalog.Icon(3427)) && !SpellIcons.ValidIdentifier("../secret") && !SpellIcons.ValidIdentifier("https://example.com/a") && !SpellIcons.ValidIdentifier(""),"Chargement limité aux identifiants publics du catalogue");
  // Ten distinct names must get ten distinct colours, and a different case must map to the same
  // colour.
  var colors=Enumerable.Range(0,10).Select(x=>CombatColours.For("Membre-"+x)).ToArray();Check(colors.Distinct().Count()==10 && CombatColours.For("MEMBRE-0")==colors[0],"Dix joueurs distingués et couleur stable quelle que soit la casse du nom");
  Check(CombatColours.Fraction(25,100)==.25m && CombatColours.Fraction(5,0)==0 && CombatColours.Fraction(-3,100)==0 && CombatColours.Fraction(200,100)==1,"Barres proportionnelles, bornées, sans division par zéro");
  Check(SpellIcons.Decode(new byte[]{1,2,3})==null && SpellIcons.Decode(new byte[100001])==null,"Icônes corrompues et réponses trop grandes ignorées");
  using(var bmp=new Bitmap(64,64)){using(var stream=new MemoryStream()){bmp.Save(stream,System.Drawing.Imaging.ImageFormat.Png);using(var icon=SpellIcons.Decode(stream.ToArray())){Check(icon!=null && icon.Width==64,"PNG valide disponible après fermeture de son flux");}}}
  using(var bmp=new Bitmap(173,173)){using(var stream=new MemoryStream()){bmp.Save(stream,System.Drawing.Imaging.ImageFormat.Png);Check(SpellIcons.Decode(stream.ToArray())==null,"Image hors dimensions autorisées refusée");}}
  // The following checks change this one snapshot step by step, so each expectation depends on the
  // changes made before it.
  var incomplete=new LiveCombatSnapshot{player="Alice",auto_party=true,party_known=true,self_known=true,active_party=new[]{"Alice","Bob"},visible_players=new[]{"Alice"}};Check(CombatGroupStatus.Partial(incomplete) && CombatGroupStatus.Missing(incomplete).SequenceEqual(new[]{"Bob"}) && CombatGroupStatus.Describe(incomplete).Contains("1/2"),"Groupe reçu mais identité absente : état incomplet visible");
  incomplete.visible_players=new[]{"Alice","Bob"};Check(!CombatGroupStatus.Partial(incomplete) && CombatGroupStatus.Describe(incomplete).Contains("2/2"),"Deux identités reçues : groupe confirmé sans avertissement erroné");
  incomplete.self_known=false;Check(CombatGroupStatus.Missing(incomplete).SequenceEqual(new[]{"Alice"}),"Identité personnelle non reçue distincte d’une identité de coéquipier");
  incomplete.party_known=false;Check(CombatGroupStatus.Partial(incomplete) && CombatGroupStatus.Describe(incomplete).Contains("peut ne concerner que toi"),"Liste non reçue ne présente pas une mesure de groupe complète");
  incomplete.party_known=true;incomplete.active_party=new string[0];Check(!CombatGroupStatus.Partial(incomplete) && CombatGroupStatus.Describe(incomplete).Contains("Aucun groupe"),"Liste vide reçue distingue jeu solo et groupe inconnu");
  incomplete.auto_party=false;Check(!CombatGroupStatus.Partial(incomplete) && CombatGroupStatus.Describe(incomplete).Contains("désactivé"),"Mode manuel ne se prétend pas groupe automatique");
  Console.WriteLine(count+" contrôles des vues combat réussis.");
 }
}
public static class CombatColours{
 /// <summary>
 /// Twelve palette colours; assignments are remembered ignoring case.
 /// </summary>
 static readonly Color[] palette={Color.FromArgb(239,188,67),Color.FromArgb(77,175,245),Color.FromArgb(84,205,157),Color.FromArgb(185,139,245),Color.FromArgb(244,142,86),Color.FromArgb(236,130,183),Color.FromArgb(79,207,214),Color.FromArgb(225,112,112),Color.FromArgb(173,199,95),Color.FromArgb(143,166,242),Color.FromArgb(218,167,117),Color.FromArgb(181,205,219)};static readonly System.Collections.Generic.Dictionary<string,Color> assigned=new System.Collections.Generic.Dictionary<string,Color>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// A null name is treated as empty. A new name takes the palette entry at the count of remembered
 /// names modulo 12, so the 13th name reuses the first colour. Once 512 names are stored, new names
 /// are no longer remembered and each gets palette[8].
 /// </summary>
 public static Color For(string name){name=name??"";lock(assigned){Color c;if(assigned.TryGetValue(name,out c))return c;c=palette[assigned.Count%palette.Length];if(assigned.Count<512)assigned[name]=c;return c;}}
 /// <summary>
 /// Returns 0 for a total of zero or less, otherwise the ratio clamped to 0..1; 25 of 100 gives
 /// 0.25 and 200 of 100 gives 1.
 /// </summary>
 public static decimal Fraction(decimal value,decimal total){return total<=0?0:Math.Max(0,Math.Min(1,value/total));}
 /// <summary>
 /// Draws the full rounded track first, then the fill over it. The fill width is truncated, so
 /// nothing is drawn below 1 px, and any visible fill is at least 2 px wide. Its gradient runs from
 /// 65% of the colour to the full colour.
 /// </summary>
 public static void Bar(Graphics g,Rectangle rect,decimal fraction,Color colour){if(rect.Width<1 || rect.Height<1)return;using(var track=Theme.Round(rect,Math.Min(7,rect.Height/2)))using(var brush=new SolidBrush(Theme.Raised))g.FillPath(brush,track);int width=(int)(rect.Width*Math.Max(0,Math.Min(1,fraction)));if(width<1)return;rect=new Rectangle(rect.X,rect.Y,Math.Max(2,width),rect.Height);using(var path=Theme.Round(rect,Math.Min(7,rect.Height/2)))using(var brush=new LinearGradientBrush(rect,Color.FromArgb((int)(colour.R*.65),(int)(colour.G*.65),(int)(colour.B*.65)),colour,0f))g.FillPath(brush,path);}
}
public sealed class CombatMeterRow {
 public string Player; public string DurationNote; public decimal Value; public decimal? Amount; public decimal? Rate; public decimal? Seconds; public int? Spell;
}
public static class MeterDisplay{
 static readonly System.Globalization.CultureInfo culture=System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
 /// <summary>
 /// Scales by absolute value, so negative values shrink too. Formats with French separators:
 /// 1234567 becomes "1,23 M".
 /// </summary>
 public static string Compact(decimal value){var a=Math.Abs(value);return a>=1000000000?(value/1000000000).ToString("0.##",culture)+" Md":a>=1000000?(value/1000000).ToString("0.##",culture)+" M":a>=1000?(value/1000).ToString("0.##",culture)+" K":value.ToString("0.##",culture);}
 /// <summary>
 /// Drops fractional seconds and never wraps hours at 24: 3725.9 gives 01:02:05, and a null or
 /// non-positive value gives a dash.
 /// </summary>
 public static string Duration(decimal? seconds){if(!seconds.HasValue || seconds.Value<=0)return "—";decimal total=Math.Floor(seconds.Value);return Math.Floor(total/3600).ToString("00",culture)+":"+Math.Floor((total%3600)/60).ToString("00",culture)+":"+(total%60).ToString("00",culture);}
 public static System.Collections.Generic.Dictionary<string,int> ObservedIcons(System.Collections.Generic.IEnumerable<SpellStat> spells,int metric){
  // Keeps named spells with a positive value for the metric and a valid catalogue icon, then
  // groups them by name ignoring case. For each name it picks the spell id with the highest value,
  // with ties going to the lowest id.
  return (spells??new SpellStat[0]).Where(x=>x!=null && !string.IsNullOrEmpty(x.Name) && SpellStatistics.Value(x,metric)>0 && SpellIcons.ValidIdentifier(SpellCatalog.Icon(x.Spell))).GroupBy(x=>x.Name,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.OrderByDescending(x=>SpellStatistics.Value(x,metric)).ThenBy(x=>x.Spell).First().Spell,StringComparer.OrdinalIgnoreCase);
 }
}
}
