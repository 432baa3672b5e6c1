/*
 * Holds the saved notebook's data model and the rules for loading it, checking it and writing it.
 * ReadData first inspects the raw JSON by version, then deserializes it, validates it, merges the
 * silver history and validates again. Store loads the file when constructed. Save validates,
 * merges, enforces the 8 MB limit, keeps a one-time copy of a pre-version-5 file, and writes
 * through AtomicWrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace ZalviVan {
 public class Movement { public string Id,Session,At,Kind,Note;public decimal Amount; }
 public class Combat { public string Session,Player;public long Damage,Healing,Taken;public int Seconds;public decimal Loot; }
 public class Outing { public string Id,Name,Character,Server,Started,Ended,Build,Notes; }
 public class Route { public string Name,Resource,Stops,Notes; }
 public class Data{public List<GuildAccount> GuildAccounts=new List<GuildAccount>();public RecordingOptions Recording=new RecordingOptions();public List<WalletHistory> SilverHistory=new List<WalletHistory>();public List<MailSettlement> MailSettlements=new List<MailSettlement>();public List<AldeTro.MailRecord> MarketMails=new List<AldeTro.MailRecord>();public List<CysaVia.SilverReport> SilverReports=new List<CysaVia.SilverReport>();public int Version=5;public List<GuildChest> GuildChests=new List<GuildChest>();public List<CraftPlan> Crafts=new List<CraftPlan>();public GuildPrefs GuildPreferences=new GuildPrefs();public List<GatherEntry> Gathering=new List<GatherEntry>();public List<ImportedReport> Reports=new List<ImportedReport>();public List<Outing> Sessions=new List<Outing>();public List<Movement> Ledger=new List<Movement>();public List<Combat> Combats=new List<Combat>();public List<Route> Routes=new List<Route>();}
 public static class Model {
  /// <summary>
  /// Validate accepts a ledger Kind only if it is one of these exact strings. Income treats three
  /// of them as income and all others as expenses.
  /// </summary>
  public static readonly string[] Kinds={"Vente","Achat","Taxe","Réparation","Transport","Silver ramassé","Autre recette","Autre dépense"};
  /// <summary>
  /// Returns a fresh serializer on each call, allowing up to 8,000,000 characters and a nesting
  /// depth of 40.
  /// </summary>
  public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=8000000,RecursionLimit=40};}
  public static Data ReadData(string json){
   // The untyped parse checks shape before typed deserialization. A JSON root that is not an
   // object yields null and is rejected. Version must be an int from 2 to 5.
   var probe=Json().DeserializeObject(json) as Dictionary<string,object>;
   if(probe==null||!probe.ContainsKey("Version")||!(probe["Version"] is int)||((int)probe["Version"]!=2&&(int)probe["Version"]!=3&&(int)probe["Version"]!=4&&(int)probe["Version"]!=5))throw new Exception("Ce fichier n'est pas une sauvegarde complète SOLNERA.");
   // These four arrays are required in every version. Gathering and Reports become required from
   // version 3. From version 4, Crafts and GuildPreferences only need to be present, and version 5
   // also needs GuildChests.
   foreach(var name in new[]{"Sessions","Ledger","Combats","Routes"}){object item;if(!probe.TryGetValue(name,out item)||!(item is object[]))throw new Exception("Sauvegarde incomplète : "+name);}
   if((int)probe["Version"]>=3)foreach(var name in new[]{"Gathering","Reports"}){object item;if(!probe.TryGetValue(name,out item)||!(item is object[]))throw new Exception("Sauvegarde incomplète : "+name);}
   if((int)probe["Version"]>=4&&(!probe.ContainsKey("Crafts")||!probe.ContainsKey("GuildPreferences")))throw new Exception("Sauvegarde Craft/Guilde incomplète.");
   if((int)probe["Version"]==5&&!probe.ContainsKey("GuildChests"))throw new Exception("Archive des coffres absente.");
   var d=Json().Deserialize<Data>(json);
   // Validating before the merge gives MergeHistory checked input, and validating again checks the
   // merged result. Validate also raises Version to 5, so older files come out upgraded in memory.
   Validate(d);
   d.SilverHistory=SilverBook.MergeHistory(d.SilverHistory,d.SilverReports);
   Validate(d);
   return d;
  }
  /// <summary>
  /// Income kinds add Amount and every other kind subtracts it. For example, Vente 500 plus Taxe 20
  /// gives 480. An empty sequence gives 0.
  /// </summary>
  public static decimal Net(IEnumerable<Movement> rows){return System.Linq.Enumerable.Sum(rows,x=>x.Amount*(Income(x.Kind)?1:-1));}
  public static bool Income(string kind){return kind=="Vente"||kind=="Silver ramassé"||kind=="Autre recette";}
  public static void Validate(Data d){
   if(d==null||(d.Version!=2&&d.Version!=3&&d.Version!=4&&d.Version!=5)||d.Sessions==null||d.Ledger==null||d.Combats==null||d.Routes==null)throw new Exception("Format de sauvegarde non reconnu.");
   // These caps apply before any per-item loop, so an oversized file fails early.
   if(d.Sessions.Count>10000||d.Ledger.Count>100000||d.Combats.Count>100000||d.Routes.Count>10000)throw new Exception("Sauvegarde trop volumineuse.");
   GuildAccounts.ValidateArchive(d.GuildAccounts);
   RecordingRules.Validate(d.Recording,false);
   AldeTro.MailRules.ValidateArchive(d.MarketMails);
   CysaVia.SilverRules.ValidateReports(d.SilverReports);
   SilverBook.Validate(d); Analytics.Validate(d);
   if(d.Crafts==null||d.Crafts.Count>10000||d.GuildPreferences==null)throw new Exception("Données Craft ou Guilde invalides.");
   var craftIds=new HashSet<string>();
   foreach(var c in d.Crafts){CraftMath.Validate(c);if(!craftIds.Add(c.Id))throw new Exception("Projet de craft répété.");}
   if(d.GuildChests==null||d.GuildChests.Count>200)throw new Exception("Archive des coffres invalide.");
   var chestIds=new HashSet<string>();
   foreach(var c in d.GuildChests){ChestLedger.Validate(c);if(!chestIds.Add(c.Id))throw new Exception("Coffre répété.");}
   // Version is set to 5 before the session, ledger, combat and route checks. If one of those
   // throws, the object still carries 5.
   d.Version=5;
   var ids=new HashSet<string>();
   // Session Ids must be unique and non-blank, and ids collects them for the ledger and combat
   // checks below. Started must parse in round-trip form. Ended may be empty, but if set it must
   // parse and must not be earlier than Started.
   foreach(var s in d.Sessions){if(s==null||string.IsNullOrWhiteSpace(s.Id)||!ids.Add(s.Id)||string.IsNullOrWhiteSpace(s.Name)||!DateTime.TryParse(s.Started,null,System.Globalization.DateTimeStyles.RoundtripKind,out _)||(!string.IsNullOrEmpty(s.Ended)&&(!DateTime.TryParse(s.Ended,null,System.Globalization.DateTimeStyles.RoundtripKind,out _)||DateTime.Parse(s.Ended,null,System.Globalization.DateTimeStyles.RoundtripKind)<DateTime.Parse(s.Started,null,System.Globalization.DateTimeStyles.RoundtripKind))))throw new Exception("Session invalide.");}
   var ledgerIds=new HashSet<string>();
   // Amounts are always positive, from above 0 up to 10^12, because Kind alone decides the sign in
   // Net. Each entry needs a unique Id, an existing Session, a known Kind and a parseable At.
   foreach(var x in d.Ledger){if(x==null||!ids.Contains(x.Session)||string.IsNullOrEmpty(x.Id)||!ledgerIds.Add(x.Id)||x.Amount<=0||x.Amount>1000000000000m||!System.Linq.Enumerable.Contains(Kinds,x.Kind)||!DateTime.TryParse(x.At,null,System.Globalization.DateTimeStyles.RoundtripKind,out _))throw new Exception("Mouvement invalide.");}
   // Seconds must be above zero, and each counter must be between 0 and 10^12.
   foreach(var x in d.Combats)if(x==null||!ids.Contains(x.Session)||string.IsNullOrWhiteSpace(x.Player)||x.Damage<0||x.Healing<0||x.Taken<0||x.Seconds<=0||x.Loot<0||x.Damage>1000000000000||x.Healing>1000000000000||x.Taken>1000000000000||x.Loot>1000000000000m)throw new Exception("Statistiques invalides.");
   foreach(var x in d.Routes)if(x==null||string.IsNullOrWhiteSpace(x.Name)||x.Stops==null||x.Stops.Length>50000)throw new Exception("Itinéraire invalide.");
  }
  /// <summary>
  /// Writes UTF-8 without a BOM to path.tmp and flushes it to disk. It then swaps the new file in
  /// with File.Replace, which keeps the prior file as path.bak, or moves it into place when no file
  /// exists yet. The target therefore holds either the old content or the new, never a partial
  /// write.
  /// </summary>
  public static void AtomicWrite(string path,string content){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));var temporary=path+".tmp";var data=new System.Text.UTF8Encoding(false).GetBytes(content);using(var stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(data,0,data.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temporary,path,path+".bak");else File.Move(temporary,path);}
 }
 /// <summary>
 /// A missing file starts an empty notebook. A file over 8,000,000 bytes is refused before it is
 /// read. Errors from ReadData propagate to the caller.
 /// </summary>
 public class Store { public Data Data; public string PathName; public Store(string path){PathName=path;Data=new Data();if(File.Exists(path)){if(new FileInfo(path).Length>8000000)throw new Exception("Fichier de données trop volumineux.");Data=Model.ReadData(File.ReadAllText(path));}}
  /// <summary>
  /// The merged history is swapped in only for validation and the write. The 8,000,000-byte cap
  /// matches the load limit, so every saved file can be reopened.
  /// </summary>
  public void Save(){Model.Validate(Data);var cached=SilverBook.MergeHistory(Data.SilverHistory,Data.SilverReports);var previous=Data.SilverHistory;Data.SilverHistory=cached;try{Model.Validate(Data);var serialized=Model.Json().Serialize(Data);if(System.Text.Encoding.UTF8.GetByteCount(serialized)>8000000)throw new Exception("Limite de données atteinte (8 Mo). Exporte une sauvegarde avant de créer un nouveau carnet.");
   // Before the first overwrite of a file whose Version is below 5, its text is copied once to the
   // .before-coffres-v06 file. That copy's existence stops later saves from repeating it.
   if(File.Exists(PathName)&&!File.Exists(PathName+".before-coffres-v06")){var old=File.ReadAllText(PathName);var value=Model.Json().DeserializeObject(old) as Dictionary<string,object>;if(value!=null&&value.ContainsKey("Version")&&Convert.ToInt32(value["Version"])<5)Model.AtomicWrite(PathName+".before-coffres-v06",old);}
   // On any failure, the earlier SilverHistory list is restored before rethrowing, so a failed
   // save leaves the in-memory data as it was.
   Model.AtomicWrite(PathName,serialized);}catch{Data.SilverHistory=previous;throw;}}
 }
}
