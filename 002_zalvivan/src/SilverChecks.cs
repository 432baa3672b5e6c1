/*
 * Exercises the stored meter report. A meter snapshot must pass Model.Validate, survive a JSON
 * round trip and keep category and note edits. Each single tampering (balance identity, unknown
 * category, repeated entry number, overlong note, repeated report id) must be refused and is
 * undone before the next one. The run also checks old-book migration and the reader channel's
 * validation of a live combat snapshot carrying the silver state.
 */
using System;
using System.Linq;
using CysaVia;

namespace ZalviVan
{
  // Checks for the persistent actual silver ledger and automatic balance bank.
  public static class SilverChecks
  {
    static int count;

    static void Check(bool value, string name)
    {
      if (!value) throw new Exception(name);
      count++;
      Console.WriteLine("OK : " + name);
    }

    static void Reject(Action a, string name)
    {
      bool refused = false;
      try { a(); }
      catch { refused = true; }
      Check(refused, name);
    }

    public static void Run()
    {
      var meter = new SilverMeter();
      // Raw readings are divided by 10000: 1000 silvers, then 1200 (+200), then 1150 (-50).
      meter.Baseline(10000000); // 1000 silvers
      meter.Balance(12000000); // +200, entry
      meter.Balance(11500000); // -50, exit

      var data = new Data();
      var report = new SilverReport { Id = Guid.NewGuid().ToString(), Player = "Alice",
        Server = "Europe", Started = DateTime.UtcNow.ToString("o"), Updated = DateTime.UtcNow.ToString("o"),
        State = meter.Snapshot(120) };
      data.SilverReports.Add(report);
      Model.Validate(data);
      // Reaching this line means Validate did not throw.
      Check(true, "Bilan automatique des silvers validé");
      var loaded = Model.ReadData(Model.Json().Serialize(data));
      Check(loaded.SilverReports.Single().State.Current == 1150
        && loaded.SilverReports[0].State.Outgoing == 50,
        "Bilan et journal relus depuis la sauvegarde");

      Check(data.Ledger.Count == 0,
        "Mesure automatique séparée du journal manuel");

      report.State.Entries[1].Category = "Vente";
      report.State.Entries[1].Note = "Exemple";
      loaded = Model.ReadData(Model.Json().Serialize(data));
      Check(loaded.SilverReports[0].State.Entries[1].Category == "Vente",
        "Catégorie et note conservées");

      report.State.Current += 1;
      Reject(() => Model.Validate(data), "Équation de solde altérée refusée");
      report.State.Current -= 1;
      report.State.Entries[1].Category = "Inconnue";
      Reject(() => Model.Validate(data), "Catégorie inconnue refusée");
      report.State.Entries[1].Category = "Vente";
      // Entry 0 already has No 1, so this breaks the strictly rising order.
      report.State.Entries[1].No = 1;
      Reject(() => Model.Validate(data), "Mouvement répété refusé");
      report.State.Entries[1].No = 2;
      report.State.Entries[1].Note = new string('x', 1001);
      Reject(() => Model.Validate(data), "Note trop longue refusée");
      report.State.Entries[1].Note = "";

      // Adding the same report object twice gives a duplicate Id.
      data.SilverReports.Add(report);
      Reject(() => Model.Validate(data), "Rapport de silvers répété refusé");
      data.SilverReports.RemoveAt(1);

      // An old book has no meaningful silver bank and must not invent one.
      var old = Model.ReadData("{\"Version\":2,\"Sessions\":[],\"Ledger\":[],"
        + "\"Combats\":[],\"Routes\":[]}");
      Check(old.SilverReports.Count == 0, "Ancien carnet migré sans solde fictif");

      var snapshot = new LiveCombatSnapshot { type = "snapshot", player = "Alice",
        rows = new LiveCombatRow[0], silver = report.State };
      CombatReaderClient.Validate(snapshot);
      Check(true, "Canal du lecteur valide le bilan des silvers");
      // Outgoing must not be negative, and this value also breaks the balance identity.
      snapshot.silver.Outgoing = -1;
      Reject(() => CombatReaderClient.Validate(snapshot), "Sortie négative du lecteur refusée");

      Console.WriteLine(count + " contrôles de sauvegarde des silvers réussis.");
    }
  }
}
