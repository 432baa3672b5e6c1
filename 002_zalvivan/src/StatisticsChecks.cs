/*
 * Runs self-checks of the statistics code from the console. Example serialises anonymous objects
 * into a report string that carries the keys ParseReport reads. Run feeds that string, and small
 * hand-built data, through Analytics and Model. Check prints each passing title and throws on the
 * first failure, so Run stops at that point; Reject counts a check as passed when its action
 * throws.
 */
using System;
using System.Linq;

namespace ZalviVan
{
 // Builds a sample prototype report for the checks below.
 public static class StatisticsTests
 {
  public static string Example()
  {
   var j = Model.Json(); const string schema = "solnera.session.v1";
   const string report = "a8270a78-3404-451d-b694-e72a74fa3e15", generated = "2026-11-04T09:00:00Z";
   const string character = "Exemple", server = "Europe", combatScope = "current_damage_meter_since_last_reset";
   const string lootScope = "loaded_loot_log", tradeScope = "loaded_trade_history_not_wallet_balance";
   var combat = new[] { new {player=character,damage=10000L,healing=4000L,damageTaken=2000L,dps=250m,hps=100m} };
   var loot = new[] { new {player="Loot seul",estimatedMarketValue=50000L} };
   var trades = new {salesSilver=150000m,purchasesSilver=50000m,taxesSilver=10000m};
   return j.Serialize(new {schema,reportId=report,generatedAtUtc=generated,character,server,combatScope,lootScope,tradeScope,combat,loot,trades});
  }
  /// <summary>
  /// Used with Single, which also throws unless exactly one row matches.
  /// </summary>
  static Func<StatRow, bool> isExample = x => x.Player == "Exemple";
  static Func<StatRow, bool> isLootOnly = x => x.Player == "Loot seul";
  public static void Run()
  {
   // The two entries differ only in case and spaces, so they merge. DPS is (1000+9000)/(10+30) =
   // 250 and HPS is (1000+3000)/40 = 100.
   var rows = Analytics.Players(new[]{new Combat{Player=" Test ",Damage=1000,Healing=1000,Seconds=10,Loot=200},new Combat{Player="test",Damage=9000,Healing=3000,Seconds=30,Loot=800}});
   Check(rows.Count==1,"Regroupement joueur sans casse ni espaces"); Check(rows[0].Dps==250 && rows[0].Hps==100,"DPS/HPS pondérés par la durée"); Check(rows[0].Loot==1000,"Loot agrégé séparément");
   Check(Analytics.Share(50,200)==25 && Analytics.Share(0,0)==0,"Parts et groupe vide");

   var r = Analytics.ParseReport(Example());
   // The loot-only player has no combat entry, so its Dps must stay null.
   Check(r.Rows.Count==2 && !r.Rows.Single(isLootOnly).Dps.HasValue, "Import joueur loot sans DPS inventé");
   Check(r.Rows.Single(isExample).Dps==250 && r.CombatScope=="current_damage_meter_since_last_reset", "DPS et période importés conservés");
   var data = new Data(); data.Reports.Add(r); Model.Validate(data); Check(data.Ledger.Count==0 && data.Combats.Count==0,"Import isolé des opérations et relevés manuels");
   var round = Model.Json().Deserialize<Data>(Model.Json().Serialize(data)); Model.Validate(round); Check(round.Reports[0].Rows.Count==2,"Persistance des rapports importés");
   // Adding the same report object a second time repeats its Id.
   data.Reports.Add(r); Reject(()=>Model.Validate(data),"Rejet doublon de rapport");
   // These text edits match only compact serializer output, such as "damage":10000 with no spaces.
   // If the text is not found, parsing succeeds and the rejection check fails.
   Reject(()=>Analytics.ParseReport(Example().Replace("\"damage\":10000","\"damage\":-1")),"Rejet import négatif");
   Reject(()=>Analytics.ParseReport(Example().Replace("solnera.session.v1","inconnu")),"Rejet format inconnu");
   Reject(()=>Analytics.ParseReport(Example().Replace("\"dps\":250","\"dps\":\"250\"")),"Rejet type numérique invalide");
   var old=Model.Json().Deserialize<Data>("{\"Version\":2,\"Sessions\":[],\"Ledger\":[],\"Combats\":[],\"Routes\":[]}"); Model.Validate(old);
   Check(old.Version==5 && old.Reports.Count==0 && old.Gathering.Count==0,"Migration ancienne sauvegarde sans données perdues");
   var harvest = new Data(); harvest.Sessions.Add(new Outing{Id="s",Name="Test",Started=DateTime.UtcNow.ToString("o")});
   harvest.Gathering.Add(new GatherEntry{Id="g",Session="s",Resource="Bois",Quantity=200,UnitValue=150});
   // 200 units at 150 each estimate 30000, while the ledger total stays 0.
   Model.Validate(harvest); Check(harvest.Gathering.Sum(x=>x.Quantity*x.UnitValue)==30000 && Model.Net(harvest.Ledger)==0,"Récolte estimée distincte des recettes");
   harvest.Gathering[0].Session="inconnu"; Reject(()=>Model.Validate(harvest),"Rejet récolte orpheline");
   Reject(()=>Model.ReadData("{}"),"Rejet faux fichier de sauvegarde vide");
   Reject(()=>Model.ReadData(Example()),"Un rapport ne peut pas écraser le carnet par restauration");
   Check(Model.ReadData("{\"Version\":2,\"Sessions\":[],\"Ledger\":[],\"Combats\":[],\"Routes\":[]}").Version==5,"Chargement strict compatible v0.3");
   // The count is fixed text. It matches the 18 Check and Reject calls above and must be updated
   // along with them.
   Console.WriteLine("18 contrôles statistiques réussis.");
  }
  static void Check(bool value,string title){if(!value)throw new Exception(title);Console.WriteLine("OK : "+title);}
  /// <summary>
  /// Any exception counts as a refusal, so an unrelated error inside the action also passes.
  /// </summary>
  static void Reject(Action action,string title){bool refused=false;try{action();}catch{refused=true;}Check(refused,title);}
 }
}
