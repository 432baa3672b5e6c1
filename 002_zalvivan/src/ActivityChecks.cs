/*
 * Self-test for the activity archive. It builds a consistent sample session and round-trips it
 * through JSON. It then changes one field at a time, asserts how validation and valuation react,
 * and restores the field before the next step, so the steps must stay in this order. The first
 * failed assertion throws and stops the run, and the static counter tallies the passes for the
 * summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorriRel;

namespace ZalviVan {
  public static class ActivityChecks {
    static int count;
    /// <summary>
    /// A false condition throws with the check's text; a true one is counted and printed.
    /// </summary>
    static void Check(bool ok, string text) { if (!ok) throw new Exception(text); count++; Console.WriteLine("OK : " + text); }
    /// <summary>
    /// Passes only when the action throws ArgumentException; any other exception type propagates
    /// and ends the run.
    /// </summary>
    static void Reject(Action action, string text) {
      var rejected = false;
      try { action(); } catch (ArgumentException) { rejected = true; }
      Check(rejected, text);
    }
    /// <summary>
    /// Built to satisfy Validate: two rows match Count 2, the totals' Actions sum to 2, and the
    /// craft row carries its 25 fee, so UnknownFees stays 0.
    /// </summary>
    public static ActivitySession Example() {
      var now = DateTimeOffset.UtcNow.ToString("o");
      return new ActivitySession {
        Id = Guid.NewGuid().ToString("N"), Player = "Artisan exemple", Server = "Europe",
        Started = now, Updated = now, Closed = true,
        State = new ActivityState { Identified = true, Seconds = 120m, Count = 2,
          Totals = new List<ActivityTotal> {
            new ActivityTotal { Kind = "harvest", ItemIndex = 500, Base = 3, Bonus = 2, Premium = 1, Actions = 1 },
            new ActivityTotal { Kind = "craft", ItemIndex = 1000, Base = 4, Actions = 1, StationFees = 25m } },
          Rows = new List<ActivityRow> {
            new ActivityRow { No = 1, At = now, Kind = "harvest", ItemIndex = 500, Base = 3, Bonus = 2, Premium = 1 },
            new ActivityRow { No = 2, At = now, Kind = "craft", ItemIndex = 1000, Base = 4, StationFees = 25m } } } };
    }
    public static void Run() {
      var session = Example(); var list = new List<ActivitySession> { session };
      ActivityRules.ValidateArchive(list);
      var json = Model.Json().Serialize(list);
      var loaded = Model.Json().Deserialize<List<ActivitySession>>(json);
      ActivityRules.ValidateArchive(loaded);
      // Harvest quantity 6 is Base 3 + Bonus 2 + Premium 1.
      Check(loaded[0].State.Totals[0].Quantity == 6 && loaded[0].State.Rows.Count == 2,
        "Archive activités conserve quantités et détail par session");
      var estimate=ActivityValuation.Calculate(session, "craft"); Check(!estimate.Complete && estimate.Net==null,"Sans prix, aucun faux gain net de fabrication");
      var observed=DateTimeOffset.UtcNow.ToString("o");
      session.Values.Add(new ActivityValue{ Kind="craft", ItemIndex=1000, Item="T4_BAG", Location="Martlock", Quality=1, Source="AODP", Observed=observed, Valued=observed, UnitPrice=100m});
      ActivityRules.ValidateArchive(list); estimate=ActivityValuation.Calculate(session,"craft");
      // Value 400 is the unit price 100 times the craft quantity 4; Net stays null because
      // material and sale costs are still unset.
      Check(estimate.Value==400m && estimate.Net==null,"Valeur de quatre produits séparée des coûts inconnus");
      session.MaterialCosts=200m; session.SaleCosts=40m; estimate=ActivityValuation.Calculate(session,"craft");
      // Expected net: 400 value − 200 materials − 40 sale costs − 25 station fees = 135.
      Check(estimate.Net==135m,"Résultat indicatif déduit matériaux, atelier et autres frais une seule fois");
      session.State.Totals[1].UnknownFees=1; Check(ActivityValuation.Calculate(session,"craft").Net==null,"Frais d’atelier inconnus empêchent un bénéfice net annoncé");
      session.State.Totals[1].UnknownFees=0;
      session.Values[0].Observed=DateTimeOffset.UtcNow.AddHours(-2).ToString("o");
      Check(!ActivityValuation.Calculate(session,"craft").Complete && ActivityValuation.Calculate(session,"craft").Net==null,"Prix périmé exclu des estimations complètes");
      // Observed a day after Valued exceeds the two-minute tolerance that ValidateArchive allows.
      session.Values[0].Observed=observed; session.Values[0].Observed=DateTimeOffset.UtcNow.AddDays(1).ToString("o");
      Reject(()=>ActivityRules.ValidateArchive(list),"Prix futur refusé dans une archive"); session.Values[0].Observed=observed;
      session.State.Totals[0].Base=long.MaxValue; session.State.Totals[0].Bonus=long.MaxValue;
      // long.MaxValue is above the per-field cap of 10^12, so Validate throws on the range check.
      Reject(()=>ActivityRules.Validate(session.State),"Débordement des grandes quantités refusé"); session.State.Totals[0].Base=3; session.State.Totals[0].Bonus=2;
      // Count 2 makes the journal complete, so the row Base of 3 must equal the total exactly;
      // Base 4 breaks that equality.
      session.State.Totals[0].Base=4; Reject(()=>ActivityRules.Validate(session.State),"Totaux incompatibles avec un journal complet refusés"); session.State.Totals[0].Base=3;
      // The same object twice gives a repeated Id; RemoveAt(1) restores the one-session list.
      list.Add(session); Reject(()=>ActivityRules.ValidateArchive(list),"Identifiant de session dupliqué refusé"); list.RemoveAt(1);
      var folder=Path.Combine(Path.GetTempPath(),"dorrirel-check-"+Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      try{var file=Path.Combine(folder,"activities.json"); Model.AtomicWrite(file,Model.Json().Serialize(list)); var again=Model.Json().Deserialize<List<ActivitySession>>(File.ReadAllText(file));
        ActivityRules.ValidateArchive(again); var net=ActivityValuation.Calculate(again[0],"craft").Net;
        Check(net==135m,"Sauvegarde et réouverture gardent les coûts et l’estimation");
        // After overwriting with an empty archive, the earlier one-session content is expected in
        // the .bak file.
        Model.AtomicWrite(file,Model.Json().Serialize(new List<ActivitySession>()));
        Check(File.Exists(file+".bak") && Model.Json().Deserialize<List<ActivitySession>>(File.ReadAllText(file+".bak")).Count==1,"Ancienne archive conservée en sauvegarde");
      }finally{Directory.Delete(folder,true);}
      Check(ActivityItems.Unique(0)==null && ActivityItems.Label(0).Contains("non reconnu"),"Index non reconnu affiché sans nom ni prix inventés");
      Console.WriteLine(count+" contrôles sessions et valorisation réussis.");
    }
  }
}
