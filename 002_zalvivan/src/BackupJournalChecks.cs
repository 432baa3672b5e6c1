/*
 * Checks that the SQLite economic journal moves correctly through complete backups: it is packed
 * into the local bundle, left out of the cloud copy, restored exactly, and guarded by a digest
 * against stale restores. One EconomicJournalStore in a temporary folder serves every step. The
 * digest taken at the start is the reference for most comparisons, so the order of steps matters.
 * Failures are injected through the step callbacks of Restore and RestoreSnapshot to show that
 * both data.json and the journal come back unchanged. Size handling is tested with a
 * twenty-thousand-row snapshot and an oversized set of monthly history files.
 */
namespace ZalviVan {
  using System; using System.Collections.Generic; using System.IO; using System.Linq;
  public static class BackupJournalChecks {
    static int n;
    static void Check(bool ok, string text) { if (!ok) throw new Exception(text); n++; Console.WriteLine("OK : " + text); }
    /// <summary>
    /// Passes when the action throws any exception at all, so it cannot tell which failure
    /// happened.
    /// </summary>
    static void Reject(Action action, string text) { bool rejected=false; try { action(); } catch { rejected=true; } Check(rejected,text); }
    public static void Run() {
      string dir=Path.Combine(Path.GetTempPath(),"solnera-backup-journal-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
      try {
        // Once imported, the fixture must give sixteen rows, a cash net of -130, a realized profit
        // of 530 and two pending operations, as the checks below expect.
        var journal=new EconomicJournalStore(Path.Combine(dir,"economic-journal-v1.sqlite3")); journal.Import(EconomicJournalChecks.Fixture20(),false);
        // This digest of the starting journal is the expected state for the restore and
        // concurrency checks that follow.
        var original=EconomicJournal.ReadSnapshot(journal.Snapshot()); string digest=EconomicJournal.SnapshotDigest(original);
        string dataPath=Path.Combine(dir,"data.json"); Model.AtomicWrite(dataPath,Model.Json().Serialize(new Data()));
        var files=new Dictionary<string,string>{{"book.json",Model.Json().Serialize(new Data())},{"economic-journal-v1.json",journal.Snapshot()}};
        var bytes=CompleteBackup.Pack(files,0); var bundle=CompleteBackup.Open(bytes);
        Check(bundle.Files.ContainsKey("economic-journal-v1.json") && EconomicJournal.ReadSnapshot(bundle.Files["economic-journal-v1.json"]).Rows.Count==16,"Copie complète locale contient les seize transactions SQLite");
        // CloudCopy builds a separate bundle without the journal file and with its own manifest
        // id; the local bundle must still contain the journal.
        var remote=CompleteBackup.Open(CompleteBackup.CloudCopy(bytes));
        Check(!remote.Files.ContainsKey("economic-journal-v1.json") && bundle.Files.ContainsKey("economic-journal-v1.json"),"Copie VPS exclut le journal sans modifier la copie locale");
        Check(remote.Manifest.Id!=bundle.Manifest.Id && remote.Files.ContainsKey("book.json"),"Copie distante possède son propre identifiant vérifiable");
        // The digest argument is the state the caller expects to replace; since it matches here,
        // emptying the journal succeeds.
        var empty=new EconomicSnapshot(); journal.RestoreSnapshot(empty,digest,null); Check(journal.Load().Count==0,"Remplacement du journal explicite et transactionnel");
        CompleteBackup.Restore(bundle,dataPath,null); Check(EconomicJournal.SnapshotDigest(EconomicJournal.ReadSnapshot(journal.Snapshot()))==digest,"Restauration complète retrouve exactement le journal économique");
        var totals=EconomicJournal.Totals(journal.Load()); Check(totals.CashNet==-130m && totals.RealizedProfit==530m && totals.Pending==2,"Montants, bénéfice et opérations en attente conservés après restauration");
        // A bundle that holds only book.json must leave the current journal as it is.
        CompleteBackup.Restore(CompleteBackup.Open(CompleteBackup.Pack(new Dictionary<string,string>{{"book.json",files["book.json"]}},0)),dataPath,null);
        Check(EconomicJournal.SnapshotDigest(EconomicJournal.ReadSnapshot(journal.Snapshot()))==digest,"Ancienne sauvegarde sans journal préserve le journal actuel");
        string before=File.ReadAllText(dataPath);
        // The callback throws at the step numbered CompleteBackup.Names.Length; the rollback must
        // restore both the data.json text and the journal digest.
        Reject(()=>CompleteBackup.Restore(bundle,dataPath,step=>{ if(step==CompleteBackup.Names.Length) throw new IOException("failure after journal"); }),"Échec injecté après restauration du journal");
        Check(File.ReadAllText(dataPath)==before && EconomicJournal.SnapshotDigest(EconomicJournal.ReadSnapshot(journal.Snapshot()))==digest,"Retour arrière préserve ensemble fichiers et transactions");
        // Replacing the journal with three rows fails at step 2 and must keep all sixteen previous
        // rows.
        Reject(()=>journal.RestoreSnapshot(new EconomicSnapshot{Rows=original.Rows.Take(3).ToList()},digest,step=>{ if(step==2) throw new IOException("mid transaction"); }),"Échec SQL injecté pendant le remplacement");
        var state=EconomicJournal.ReadSnapshot(journal.Snapshot()); string afterFailure=EconomicJournal.SnapshotDigest(state);
        Check(state.Rows.Count==16 && afterFailure==digest,"Échec SQL conserve toutes les opérations précédentes");
        // A copy of the first row made by a JSON round trip, with a new id, stands for a
        // concurrent write that changes the journal digest.
        var later=Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(original.Rows[0])); later.Id=EconomicJournal.Hash("concurrent-later");
        journal.Import(new[]{later},false);
        // The old digest no longer matches, so the restore must throw, and the count stays at 17.
        Reject(()=>journal.RestoreSnapshot(original,digest,null),"Écriture intervenue après prévisualisation interdit une restauration obsolète");
        Check(journal.Load().Count==17,"La dernière écriture n’est pas effacée par un ancien état");
        // Pack checks the journal snapshot and rejects one whose Rows contains a null.
        Reject(()=>CompleteBackup.Pack(new Dictionary<string,string>{{"book.json",files["book.json"]},{"economic-journal-v1.json","{\"Version\":1,\"Rows\":[null]}"}},0),"Journal de sauvegarde malformé refusé avant restauration");
        var reversedDigest=EconomicJournal.SnapshotDigest(new EconomicSnapshot{Rows=original.Rows.AsEnumerable().Reverse().ToList()});
        Check(reversedDigest==digest,"Contrôle de concurrence indépendant de l’ordre des lignes");
        // Each row is a clone of the first with a distinct id and a long note, so twenty thousand
        // rows must read back without loss.
        var large=new EconomicSnapshot(); for(int i=0;i<20000;i++) {
          var row=Model.Json().Deserialize<EconomicTransaction>(Model.Json().Serialize(original.Rows[0])); row.Id=EconomicJournal.Hash("large-backup-"+i); row.Note="Validation fictive de sauvegarde à la limite du nombre de transactions.";
          large.Rows.Add(row);
        } string largeJson=EconomicJournal.SnapshotJson().Serialize(large);
        var largeBundle=CompleteBackup.Open(CompleteBackup.Pack(new Dictionary<string,string>{{"book.json",files["book.json"]},{"economic-journal-v1.json",largeJson}},0));
        Check(EconomicJournal.ReadSnapshot(largeBundle.Files["economic-journal-v1.json"]).Rows.Count==20000,"Vingt mille transactions se sauvegardent et se relisent sans troncature");
        Check(CompleteBackup.CloudCopy(CompleteBackup.Pack(new Dictionary<string,string>{{"book.json",files["book.json"]}},0)).Length>0,"Copie distante ancienne sans journal reste compatible");
        // Seven monthly files, each padded with 7,000,000 spaces, total about 49 million
        // characters; spaces compress well, so the packed bytes stay small.
        var monthFiles=new Dictionary<string,string>{{"book.json",files["book.json"]}}; for(int i=1;i<=7;i++) { var month="2026-" + i.ToString("00"); monthFiles.Add("session-history/" + month + ".json",Model.Json().Serialize(new HistoryMonth { Month=month }) + new string(' ',7000000)); }
        var localLarge=CompleteBackup.Pack(monthFiles,0);
        Reject(()=>CompleteBackup.CloudCopy(localLarge),"Copie compressée petite mais décompressée supérieure à 48 Mo refusée pour le VPS");
        // Restore must have left a restore-before-* folder that holds a copy of the earlier
        // journal.
        Check(Directory.GetDirectories(dir,"restore-before-*").SelectMany(p=>Directory.GetFiles(p,"economic-journal-v1.json")).Any(),"État économique précédent conservé dans le dossier de retour arrière");
      } finally { Directory.Delete(dir,true); }
      Console.WriteLine(n + " contrôles de sauvegarde économique réussis.");
    }
  }
}
