/*
 * Runs a chain of self-checks over shared play sessions, archive validation, craft allocation,
 * full backups and admin route filtering, printing one line per passed check. The scenarios build
 * on each other: the session built first goes into the book, the book is allocated against, then
 * serialized into the backup files that are later restored. The first failed check throws out of
 * Run, so the checks after it and the final count line never run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorriRel;

namespace ZalviVan
{
 public static class UniverseChecks
 {
  static int count;
  /// <summary>
  /// Counts and prints only on success; a false condition throws with the check's own text as the
  /// message.
  /// </summary>
  static void Check(bool ok,string text){if(!ok)throw new Exception(text);count++;Console.WriteLine("OK : "+text);}
  /// <summary>
  /// Passes when the action throws anything; the exception type and message are not inspected.
  /// </summary>
  static void Reject(Action action,string text){bool failed=false;try{action();}catch{failed=true;}Check(failed,text);}
  public static void Run()
  {
   count=0;
   string t=DateTimeOffset.UtcNow.ToString("o");
   var s=new PlaySession{Id=Guid.NewGuid().ToString("N"),Player="Alice",Server="Europe",Started=t,Updated=t};
   var a=new PlayValues{Damage=100,SilverIn=200,Fame=50,Seconds=10,Players=new List<PlayPlayer>{new PlayPlayer{Name="Alice",Damage=100}}};
   s.Observe("combat","one",a,true);
   // The first reading was a baseline, so only growth counts: damage 150-100=50, silver 20, fame
   // 20, seconds 15-10=5.
   s.Observe("combat","one",new PlayValues{Damage=150,SilverIn=220,Fame=70,Seconds=15,Players=new List<PlayPlayer>{new PlayPlayer{Name="Alice",Damage=150}}},false);
   var total=s.Totals();
   Check(total.Damage==50 && total.SilverIn==20 && total.Fame==20 && total.Seconds==5,"Une session commune n’inclut pas les chiffres accumulés avant son démarrage");
   Check(total.Players.Single().Damage==50,"Classement de session calculé après la référence initiale");
   // A new measure id with no baseline counts in full, so damage becomes 50+30=80 and seconds
   // 5+3=8.
   s.Observe("combat","two",new PlayValues{Damage=30,Seconds=3},false);
   Check(s.Totals().Damage==80 && s.Totals().Seconds==8,"Nouvelle mesure dans la même session ajoutée une seule fois");
   // The same values again replace the latest reading rather than adding to it.
   s.Observe("combat","two",new PlayValues{Damage=30,Seconds=3},false);
   Check(s.Totals().Damage==80,"Actualisation répétée sans double comptage");
   // With Ended set, Observe returns early and the 500 is ignored.
   s.Ended=t;s.Observe("combat","two",new PlayValues{Damage=500},false);
   Check(s.Totals().Damage==80,"Bilan terminé figé");

   var book=new UniverseBook();book.Sessions.Add(s);UniverseRules.Validate(book);
   var round=Model.Json().Deserialize<UniverseBook>(Model.Json().Serialize(book));
   Check(round.Sessions.Single().Totals().Damage==80,"Session commune conservée après réouverture");
   // Adds the same measure a second time, creating a duplicate kind and id pair that Validate must
   // refuse.
   round.Sessions[0].Measures.Add(round.Sessions[0].Measures[0]);
   Reject(()=>UniverseRules.Validate(round),"Mesure répétée refusée dans l’archive");

   var activity=new ActivitySession
   {
    Id=Guid.NewGuid().ToString("N"),Player="Alice",Server="Europe",Started=t,
    State=new ActivityState{Totals=new List<ActivityTotal>{new ActivityTotal{Kind="craft",ItemIndex=2888,Base=10,Actions=1}}}
   };
   string plan=Guid.NewGuid().ToString("N");
   string second=Guid.NewGuid().ToString("N");
   // These allocations only pass together if the session offers exactly 10 matching crafts. The
   // plan takes 6, and another plan's 5 would make 11 and is refused. The plan then drops to 4, so
   // the other plan can take the remaining 6.
   UniverseRules.Allocate(book,new[]{activity},plan,activity.Id,"T4_BAG","Europe",6);
   Check(book.Allocations.Single().Quantity==6,"Crafts exacts affectés à une demande");
   Reject(()=>UniverseRules.Allocate(book,new[]{activity},second,activity.Id,"T4_BAG","Europe",5),"Même production non affectable deux fois");
   UniverseRules.Allocate(book,new[]{activity},plan,activity.Id,"T4_BAG","Europe",4);
   UniverseRules.Allocate(book,new[]{activity},second,activity.Id,"T4_BAG","Europe",6);
   Check(book.Allocations.Sum(x=>x.Quantity)==10,"Réaffectation totale bornée à la quantité réellement observée");
   // A different item name here, or a different server below, finds no matching crafts, so even a
   // quantity of 1 is refused.
   Reject(()=>UniverseRules.Allocate(book,new[]{activity},second,activity.Id,"T4_BAG@1","Europe",1),"Enchantement différent non assimilé au craft demandé");
   Reject(()=>UniverseRules.Allocate(book,new[]{activity},second,activity.Id,"T4_BAG","Asia",1),"Serveur différent non assimilé au craft demandé");

   var files=new Dictionary<string,string>
   {
    {"book.json",Model.Json().Serialize(new Data())},
    {"universe-v1.json",Model.Json().Serialize(book)},
    {"statistics-view-v1.json",Model.Json().Serialize(new StatsViewMemory())}
   };
   byte[] backup=CompleteBackup.Pack(files,0);
   BackupBundle restored=CompleteBackup.Open(backup);
   Check(restored.Files.Count==3 && restored.Files["universe-v1.json"]==files["universe-v1.json"],"Sauvegarde complète archive et vérifie plusieurs fichiers ensemble");
   Check(!CompleteBackup.Names.Any(x=>x.Contains("cookie") || x.Contains("token") || x.Contains("web-profile")),"Profils et secrets de connexion exclus de la liste de sauvegarde");
   Reject(()=>CompleteBackup.Pack(new Dictionary<string,string>{{"book.json",files["book.json"]},{"../escape.json","{}"}},0),"Chemin extérieur refusé avant compression");
   byte[] malformed;
   using(var stream=new System.IO.MemoryStream())
   {
    // leaveOpen keeps the memory stream usable after the archive is disposed. The bytes are read
    // only after disposal, which finishes writing the zip.
    using(var zip=new System.IO.Compression.ZipArchive(stream,System.IO.Compression.ZipArchiveMode.Create,true))
    {
     // Hand-built archive with a parent-directory entry, a path that Pack would refuse, so Open
     // must catch it on its own.
     using(var w=new System.IO.StreamWriter(zip.CreateEntry("../book.json").Open())){w.Write("{}");}
     using(var w=new System.IO.StreamWriter(zip.CreateEntry("manifest.json").Open())){w.Write("{}");}
    }
    malformed=stream.ToArray();
   }
   Reject(()=>CompleteBackup.Open(malformed),"Archive avec traversée de dossier rejetée avant restauration");
   string folder=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"solnera-full-backup-"+Guid.NewGuid().ToString("N"));
   System.IO.Directory.CreateDirectory(folder);
   try
   {
    string target=System.IO.Path.Combine(folder,"data.json");
    string adjacent=System.IO.Path.Combine(folder,"universe-v1.json");
    Model.AtomicWrite(target,files["book.json"]);
    Model.AtomicWrite(adjacent,Model.Json().Serialize(new UniverseBook()));
    byte[] oldTarget=System.IO.File.ReadAllBytes(target);
    byte[] oldAdjacent=System.IO.File.ReadAllBytes(adjacent);
    // The callback throws at step 3 to interrupt the restore partway through; both files must then
    // match the byte snapshots taken just before.
    Reject(()=>CompleteBackup.Restore(restored,target,step=>{if(step==3)throw new System.IO.IOException("Échec fictif");}),"Échec de restauration simulé en cours d’application");
    Check(System.IO.File.ReadAllBytes(target).SequenceEqual(oldTarget) && System.IO.File.ReadAllBytes(adjacent).SequenceEqual(oldAdjacent),"Échec en cours de restauration remet tous les fichiers précédents");
    CompleteBackup.Restore(restored,target,null);
    Check(Model.Json().Deserialize<UniverseBook>(System.IO.File.ReadAllText(adjacent)).Sessions.Single().Id==s.Id,"Restauration complète utilisable après vérification");
    // The bundle holds no fame sessions file, so the restore writes an empty array for it.
    Check(System.IO.File.ReadAllText(System.IO.Path.Combine(folder,"fame-sessions-v1.json"))=="[]","Archive absente restaurée vide, sans réimport d’anciens essais");
    // Two Restore calls have run, the interrupted one included, and two restore-before folders are
    // expected.
    Check(System.IO.Directory.GetDirectories(folder,"restore-before-*").Length==2,"États antérieurs conservés pour retour arrière");
   }
   finally{System.IO.Directory.Delete(folder,true);}

   // A relative path with a query is accepted, while an absolute URL on another host is refused.
   Check(UniverseTransport.JsonPath("/api/manager/native-admin?kind=accounts&page=0&search=Alice%20SOLNERA",false) && !UniverseTransport.JsonPath("https://elsewhere.test/api/manager/backups",false),"Routes administrateur et sauvegardes limitées au service SOLNERA");
   // The second argument gates the action route: it is refused with false and accepted with true.
   Check(!UniverseTransport.JsonPath("/api/manager/native-admin/action",false) && UniverseTransport.JsonPath("/api/manager/native-admin/action",true),"Modification administrateur distincte de la consultation");
   Console.WriteLine(count+" contrôles des six nouveaux volets réussis.");
  }
 }
}
