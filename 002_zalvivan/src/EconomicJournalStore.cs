using System;
using System.Collections.Generic;
using System.Linq;
using AldeTro;

namespace ZalviVan {
 // Journal économique local (SQLite) : une ligne JSON par opération, écrite dans une transaction.
 public class EconomicJournalStore {
  readonly string path;
  public EconomicJournalStore(string path){this.path=path;}
  const string Schema="CREATE TABLE IF NOT EXISTS economic_transactions(id TEXT PRIMARY KEY NOT NULL, body TEXT NOT NULL)";
  static List<EconomicTransaction> Read(EconomicSqlite db){return db.Read("SELECT body FROM economic_transactions ORDER BY id").Select(x=>{var r=Model.Json().Deserialize<EconomicTransaction>(x);EconomicJournal.Validate(r);return r;}).ToList();}
  static void Write(EconomicSqlite db,EconomicTransaction r){EconomicJournal.Validate(r);db.Execute("INSERT OR REPLACE INTO economic_transactions(id, body) VALUES(?1, ?2)",r.Id,Model.Json().Serialize(r));}
  T Transaction<T>(Func<EconomicSqlite,T> work){
   using(var db=new EconomicSqlite(path)){
    db.Execute(Schema);db.Execute("BEGIN IMMEDIATE");
    try{var result=work(db);db.Execute("COMMIT");return result;}
    catch{try{db.Execute("ROLLBACK");}catch{}throw;}
   }
  }
  public List<EconomicTransaction> Load(){return Transaction(Read);}
  public string Snapshot(){return EconomicJournal.SnapshotJson().Serialize(new EconomicSnapshot{Rows=Load()});}
  // Les doublons exacts sont ignorés ; une ligne déjà présente n'est remplacée que si update et révision plus récente.
  public EconomicImport Import(IEnumerable<EconomicTransaction> rows,bool update){
   var incoming=rows.ToList();foreach(var r in incoming)EconomicJournal.Validate(r);
   return Transaction(db=>{
    var current=Read(db).ToDictionary(x=>x.Id);var result=new EconomicImport();
    foreach(var r in incoming){
     EconomicTransaction old;
     if(!current.TryGetValue(r.Id,out old)){if(current.Count>=20000)throw new Exception("Journal plein (20 000 opérations). Exporte-le avant d’en importer davantage.");Write(db,r);current[r.Id]=r;result.Added++;}
     else if(update&&!EconomicJournal.Same(old,r)&&r.Revision>old.Revision){Write(db,r);current[r.Id]=r;result.Updated++;}
     else result.Duplicates++;
    }
    return result;
   });
  }
  // Courriers du marché : ajoutés à vérifier, jamais réécrits une fois présents.
  public EconomicImport Sync(IEnumerable<MailRecord> mails){return Import(mails.Select(EconomicJournal.FromMail),false);}
  // Modification vérifiée : refusée si la ligne a changé depuis son ouverture.
  public void Edit(EconomicTransaction row,int revision){
   EconomicJournal.Validate(row);
   Transaction(db=>{
    var old=Read(db).FirstOrDefault(x=>x.Id==row.Id);
    if(old==null)throw new Exception("Opération introuvable : actualise le journal.");
    if(old.Revision!=revision)throw new Exception("Opération modifiée entre-temps : rouvre-la avant de l’enregistrer.");
    var next=Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(row));next.Revision=revision+1;Write(db,next);return 0;
   });
  }
  // Remplacement complet (restauration) : seulement si le journal est encore celui qui a été prévisualisé.
  public void RestoreSnapshot(EconomicSnapshot snapshot,string expected,Action<int> testFailure){
   EconomicJournal.Validate(snapshot);
   Transaction(db=>{
    if(expected!=null&&EconomicJournal.SnapshotDigest(new EconomicSnapshot{Rows=Read(db)})!=expected)throw new Exception("Le journal économique a changé depuis la prévisualisation. Restauration annulée ; rien n’a été remplacé.");
    db.Execute("DELETE FROM economic_transactions");int step=0;
    foreach(var r in snapshot.Rows){Write(db,r);if(testFailure!=null)testFailure(++step);}
    return 0;
   });
  }
 }
}
