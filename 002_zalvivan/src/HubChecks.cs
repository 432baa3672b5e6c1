/*
 * Self-test run that checks hub routes and response proofs, call reminders and craft preparation
 * math. Each case either Checks a boolean or uses Reject to expect an exception. The first failure
 * throws with the case title and stops the run. Count is reset on each Run and printed at the end.
 * The plan p is changed step by step, and each step undoes the previous change, so the order of
 * the cases matters.
 */
using System;

namespace ZalviVan {
  public static class HubChecks {
    static int count;
    public static void Run() {
      count = 0;
      Check(HubRules.Path("/api/manager/hub?kind=context", false), "Contexte SOLNERA seulement sur une route connue");
      Check(!HubRules.Path("https://evil.test/api/manager/hub?kind=context", false) && !HubRules.Path("/api/manager/hub?kind=context&user_id=11", false), "Hôte ou identité arbitraire refusés");
      Check(HubRules.Path("/api/manager/hub/action", true) && !HubRules.Path("/api/manager/hub/action", false), "Mutation séparée de la lecture");
      Check(HubRules.Path("/api/manager/craft-recipe?item=T4_BAG&enchantment=4", false) && !HubRules.Path("/api/manager/craft-recipe?item=../secret&enchantment=0", false), "Recette limitée aux identifiants du catalogue");
      DateTime now = DateTime.UtcNow;
      // The second case dates the proof 90 seconds back and expects it to be refused as stale.
      Reject(() => HubRules.Proof("12", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "11"), "Réponse d’un autre compte rejetée");
      Reject(() => HubRules.Proof("11", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 90, "11"), "Réponse ancienne rejetée");
      var receipt = new HubOperation { actor="11", checked_at=DateTimeOffset.UtcNow.ToUnixTimeSeconds(), operation_id=new string('a',32), status="done" };
      // This call is not wrapped, so a receipt that fails for its own operation id aborts the run.
      HubRules.Receipt(receipt, "11", new string('a', 32));
      Reject(() => HubRules.Receipt(receipt, "11", new string('b', 32)), "Une confirmation ne valide pas une autre opération");
      var call = new PlayerCall{ status="Ouvert", start=now.AddMinutes(12).ToString("o"), title="Sortie" };
      // The call starts in 12 minutes, so it is due with a 15-minute lead but not with a 10-minute
      // lead.
      Check(CallReminderRules.Due(call, now, 15) && !CallReminderRules.Due(call, now, 10), "Rappel uniquement dans le délai choisi");
      call.status="Annulée"; Check(!CallReminderRules.Due(call, now, 60), "Aucun rappel de départ pour un call annulé");
      call.status="Ouvert"; call.start=now.AddMinutes(-1).ToString("o"); Check(!CallReminderRules.Due(call, now, 60), "Pas de rappel de départ déjà passé");
      string firstVersion = CallReminderRules.Version(call); call.start=now.AddHours(1).ToString("o"); Check(firstVersion != CallReminderRules.Version(call), "Horaire modifié identifié pour le rappel");
      Reject(() => CallReminderRules.Validate(new CallReminderPrefs{ Minutes=0 }), "Délai de rappel nul refusé");
      var p = new CraftPreparationPlan {
        CostsConfirmed=true, Id="test", Name="Projet test", Item="T4_BAG", Quantity=11, Output=5,
        ReturnRate=20, Sale=100, SaleObserved=now.ToString("o"), Workshop=2, SaleTax=5, ListingTax=2, Transport=3,
        Materials=new System.Collections.Generic.List<PreparationMaterial>{
          new PreparationMaterial{ Item="T4_CLOTH", PerBatch=8, Returnable=true, Owned=10, SessionOwned=3, Unit=10, Observed=now.ToString("o") },
          new PreparationMaterial{ Item="T4_ARTEFACT_TEST", PerBatch=1, Returnable=false, Unit=100, Observed=now.ToString("o") }
        }
      };
      var totals = PreparationMath.Calculate(p, now);
      // 11 wanted in lots of 5 rounds up to 3 batches, producing 15.
      Check(PreparationMath.Batches(p)==3 && PreparationMath.Produced(p)==15, "Lots de potions : arrondi supérieur et surplus explicitement produits");
      // 3 batches × 8 cloth gives 24 required. 24 − 10 owned − 3 session-owned leaves 11 missing.
      Check(PreparationMath.Required(p,p.Materials[0])==24 && PreparationMath.Missing(p,p.Materials[0])==11, "Stock initial brut, stock possédé et récoltes affectées séparés");
      // 492 matches 24 cloth at 10 less the 20% return (192), plus 3 artefacts at 100 with no
      // return (300).
      Check(totals.Materials==492, "Retour uniquement sur les matériaux récupérables");
      // Gross is 15 produced × sale price 100.
      Check(totals.Gross==1500 && totals.Profit==870, "Marge après atelier, taxes et transport, stock possédé valorisé");
      p.CostsConfirmed=false; Check(!PreparationMath.Calculate(p, now).Profit.HasValue, "Frais non confirmés empêchent une fausse marge nette");
      p.CostsConfirmed=true; p.Materials[1].Unit=null; Check(!PreparationMath.Calculate(p, now).Profit.HasValue, "Prix inconnu empêche une fausse marge complète");
      p.Materials[1].Unit=100; p.Materials[1].Observed=now.AddHours(-2).ToString("o"); Check(!PreparationMath.Calculate(p, now).Profit.HasValue, "Prix AODP ancien exclu du calcul");
      p.Materials[1].Observed=now.ToString("o"); p.SaleObserved=now.AddHours(-2).ToString("o"); Check(!PreparationMath.Calculate(p, now).Profit.HasValue, "Prix de vente ancien exclu du calcul");
      // With a manual sale market, the sale price observed two hours ago still gives a profit.
      p.SaleMarkets="Saisie manuelle"; Check(PreparationMath.Calculate(p, now).Profit.HasValue, "Prix manuel daté valable moins de vingt-quatre heures");
      p.ReturnRate=99; Reject(()=>PreparationMath.Validate(p), "Retour excessif refusé");
      p.ReturnRate=20; p.Output=0; Reject(()=>PreparationMath.Validate(p), "Rendement de recette nul refusé");
      Console.WriteLine(count + " contrôles du hub, des rappels et de la préparation réussis.");
    }
    static void Check(bool value, string title) {
      if (!value) throw new Exception(title);
      count++;
      Console.WriteLine("OK : " + title);
    }
    /// <summary>
    /// Any exception counts as rejection, whatever its type or message.
    /// </summary>
    static void Reject(Action action, string title) {
      bool rejected = false;
      try { action(); } catch { rejected = true; }
      Check(rejected, title);
    }
  }
}
