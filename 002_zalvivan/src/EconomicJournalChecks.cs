/*
 * Self-checks of the economic journal, run against a store in a fresh temporary folder that is
 * deleted afterwards. A twenty-row fixture is imported twice. Then totals, filtering, the CSV
 * round trip, unknown fees, revisioned edits and validation refusals are asserted in turn. Check
 * throws on the first false condition, so Run stops there; each passing check is counted and
 * printed. Reject passes only when its action throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalviVan {
 // Contrôles du journal économique : import sans doublon, totaux prudents, CSV, révisions.
 public static class EconomicJournalChecks {
  static int n;
  static void Check(bool ok,string text){if(!ok)throw new Exception(text);n++;Console.WriteLine("OK : "+text);}
  static void Reject(Action a,string text){bool rejected=false;try{a();}catch{rejected=true;}Check(rejected,text);}
  /// <summary>
  /// The Id is a hash of the fixture number, so equal numbers give equal Ids. UnitPrice is gross
  /// divided by quantity, and null when quantity is 0, as for Fee rows. Only Mail rows get a source
  /// fingerprint.
  /// </summary>
  static EconomicTransaction Row(int id,int day,string player,string server,string kind,string item,int qty,decimal gross,decimal? taxes,decimal? cost=null,bool confirmed=true,string source="Manual"){
   return new EconomicTransaction{Id=EconomicJournal.Hash("fixture|"+id),At=new DateTime(2025,3,day,12,0,0,DateTimeKind.Utc).ToString("o"),Player=player,Server=server,Kind=kind,Item=item,Quantity=qty,UnitPrice=qty>0?gross/qty:(decimal?)null,Gross=gross,Taxes=taxes,AcquisitionCost=cost,Confirmed=confirmed,Source=source,SourceFingerprint=source=="Mail"?EconomicJournal.Hash("mail|"+id):"",Note="Exemple de journal"};
  }
  // Vingt lignes dont quatre doublons exacts : seize opérations (deux à vérifier).
  public static List<EconomicTransaction> Fixture20(){
   var rows=new List<EconomicTransaction>{
    Row(1,1,"Alice","Europe","Purchase","T4_BAG",10,1000m,20m),Row(2,2,"Alice","Europe","Sale","T4_BAG",4,600m,30m,400m),
    Row(3,3,"Alice","Europe","Sale","T4_BAG",3,400m,20m,265m),Row(4,4,"Alice","Europe","Sale","T4_BAG",3,500m,null,null,false,"Mail"),
    Row(5,4,"Alice","Europe","Fee","T4_BAG",0,25m,null),Row(6,5,"Alice","Europe","Refund","T4_BAG",1,50m,0m),
    Row(7,6,"Alice","Europe","Purchase","T5_PLANKS",20,300m,6m),Row(8,7,"Alice","Europe","Sale","T5_PLANKS",20,500m,25m,200m),
    Row(9,8,"Bob","Asia","Purchase","T6_ORE",40,800m,16m),Row(10,9,"Bob","Asia","Sale","T6_ORE",40,900m,45m,850m),
    Row(11,9,"Bob","Asia","Fee","",0,10m,null),Row(12,10,"Claire","Americas","Purchase","T4_BAG",2,200m,10m),
    Row(13,11,"Claire","Americas","Purchase","T5_PLANKS",5,70m,3m),Row(14,12,"Claire","Americas","Review","T5_PLANKS",5,150m,null,null,false,"Mail"),
    Row(15,13,"Bob","Asia","Purchase","T6_ORE",5,100m,0m),Row(16,14,"Bob","Asia","Refund","T6_ORE",5,100m,0m)};
   // Rows 1, 4, 9 and 14 are appended again as JSON round-trip copies with the same Ids, giving
   // twenty rows of which four are exact duplicates.
   foreach(var i in new[]{0,3,8,13})rows.Add(Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(rows[i])));
   return rows;
  }
  public static void Run(){
   // A GUID-named folder keeps each run separate, and the finally block removes it even when a
   // check throws.
   string dir=Path.Combine(Path.GetTempPath(),"solnera-economic-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
   try{
    var journal=new EconomicJournalStore(Path.Combine(dir,"economic-journal-v1.sqlite3"));
    var first=journal.Import(Fixture20(),false);
    // Import adds a row only when its Id is new, so twenty rows give 16 added and 4 duplicates.
    Check(first.Added==16&&first.Duplicates==4&&journal.Load().Count==16,"Doublons exacts ignorés à l’import");
    // Every Id is already stored and update is false, so the repeat import adds nothing.
    Check(journal.Import(Fixture20(),false).Added==0&&journal.Load().Count==16,"Import répété sans double comptage");
    var rows=journal.Load();var t=EconomicJournal.Totals(rows);
    // Pending equals 2 because rows 4 and 14 are the only unconfirmed ones.
    Check(t.CashNet==-130m&&t.RealizedProfit==530m&&t.Pending==2,"Flux net, bénéfice réalisé et opérations en attente exacts");
    // Rows 1 to 6 are exactly Alice's Europe rows on T4_BAG, hence a count of 6.
    var alice=EconomicJournal.Filter(rows,"Europe • Alice","T4_BAG",null,null);
    Check(alice.Count==6&&EconomicJournal.Totals(alice.Where(x=>x.Kind=="Sale")).RealizedProfit==285m,"Filtre personnage et objet");
    var csv=EconomicJournal.ParseCsv(EconomicJournal.Csv(rows));
    // Zip pairs rows by position, so the parsed rows must come back in the same order as the
    // loaded ones.
    Check(csv.Count==16&&csv.Zip(rows,EconomicJournal.Same).All(x=>x),"Export CSV relu à l’identique");
    // The rows are deep-copied through JSON so that nulling one purchase's taxes leaves the loaded
    // list untouched.
    var unknown=rows.Select(x=>Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(x))).ToList();unknown.First(x=>x.Kind=="Purchase"&&x.Confirmed).Taxes=null;
    Check(EconomicJournal.Totals(unknown).CashNet==null,"Frais inconnus : flux net non inventé");
    // The first unconfirmed row is confirmed on a copy, with zero taxes and zero cost.
    var edit=Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(rows.First(x=>!x.Confirmed)));edit.Confirmed=true;edit.Taxes=0m;edit.AcquisitionCost=0m;
    journal.Edit(edit,1);
    // Edit stores revision + 1, so expecting 2 requires the stored revision to have been 1.
    // Confirming the row drops Pending from 2 to 1.
    Check(journal.Load().First(x=>x.Id==edit.Id).Revision==2&&EconomicJournal.Totals(journal.Load()).Pending==1,"Vérification enregistrée avec nouvelle révision");
    // The stored row is now at revision 2, so an edit claiming revision 1 must be refused.
    Reject(()=>journal.Edit(edit,1),"Modification sur une version dépassée refusée");
    var bad=Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(rows[0]));bad.Gross=-1m;
    // Import validates every incoming row before opening the transaction.
    Reject(()=>journal.Import(new[]{bad},false),"Montant négatif refusé");
    bad.Gross=1m;bad.Player=" ";Reject(()=>EconomicJournal.Validate(bad),"Personnage requis");
    // A timestamp without an offset must fail validation.
    bad.Player="Alice";bad.At="2025-03-01T12:00:00";Reject(()=>EconomicJournal.Validate(bad),"Date sans fuseau horaire refusée");
    // After all the refusals the store still holds exactly the 16 original rows.
    Check(journal.Load().Count==16,"Refus sans écriture partielle");
   }finally{Directory.Delete(dir,true);}
   Console.WriteLine(n+" contrôles du journal économique réussis.");
  }
 }
}
