/*
 * Runs a scripted series of checks against CommonValuation.Calculate, ValuationSettings.Validate
 * and the JSON serializer, building sample sell quotes in memory and comparing the results with
 * expected averages, sample counts, ranges and nulls. Check throws on the first failed
 * expectation, so Run stops there. Each passed check adds to the shared counter, which is printed
 * at the end.
 */
using System;
using QuabeVio;

namespace ZalviVan {
 public static class CommonValuationChecks {
  static int count=0;
  /// <summary>
  /// A failure throws an Exception carrying the check's text, so nothing after it runs. count is
  /// static and never reset, so calling Run twice keeps adding to the same total.
  /// </summary>
  static void Check(bool ok,string text){ if(!ok)throw new Exception(text);count++;Console.WriteLine("OK : "+text); }
  /// <summary>
  /// Passes only when the action throws. The bare catch accepts an exception of any type.
  /// </summary>
  static void Reject(Action action,string text){ bool failed=false; try{action();}catch{failed=true;} Check(failed,text); }
  /// <summary>
  /// Builds one European, quality 1, T4_BAG sell quote unless told otherwise. LocationId is looked
  /// up from the city name, and SellDate uses the round-trip "o" format so the valuation code can
  /// parse it back exactly.
  /// </summary>
  static EconomyQuote Quote(string city,decimal? price,DateTime date,string region="europe",int quality=1,string item="T4_BAG"){
   return new EconomyQuote{City=city,LocationId=AodpLocations.Id(city),Region=region,Quality=quality,Item=item,Sell=price,SellDate=date.ToString("o")};
  }
  public static void Run(){
   DateTime now=DateTime.UtcNow; ValuationSettings settings=new ValuationSettings(); EconomyQuote[] rows;
   // Only the Martlock (100, 10 minutes old) and Thetford (300, 20 minutes old) quotes are
   // expected to count. The zero price, the two-hour-old quote, Black Market, the Asian server,
   // quality 5 and the enchanted item must all be left out. That gives (100+300)/2 = 200 over 2
   // samples, a range of 100–300, and an observed date of now minus 20 minutes.
   rows=new[]{Quote("Martlock",100,now.AddMinutes(-10)),Quote("Thetford",300,now.AddMinutes(-20)),Quote("Lymhurst",0,now),Quote("Caerleon",900,now.AddHours(-2)),Quote("Black Market",9000,now),Quote("Bridgewatch",500,now,"asia"),Quote("Fort Sterling",999,now,"europe",5),Quote("Bridgewatch",999,now,"europe",1,"T4_BAG@1")};
   var average=CommonValuation.Calculate(rows,"europe","T4_BAG",1,settings,now);
   Check(average.Unit==200&&average.Samples==2,"Moyenne calculée uniquement sur les deux villes récentes disponibles");
   Check(average.Minimum==100&&average.Maximum==300,"Fourchette des villes conservée avec la moyenne");
   Check(AodpPrices.Utc(average.Observed)==now.AddMinutes(-20),"Date de moyenne égale au plus ancien relevé utilisé");
   Check(average.Markets.Contains("Martlock")&&average.Markets.Contains("Thetford")&&!average.Markets.Contains("Black"),"Marchés utilisés visibles et Black Market exclu de la moyenne royale");
   Check(CommonValuation.Calculate(rows,"americas","T4_BAG",1,settings,now)==null,"Aucun mélange entre les serveurs Albion");
   Check(CommonValuation.Calculate(rows,"europe","T4_BAG@2",1,settings,now)==null,"Aucun prix emprunté à un autre enchantement");
   Check(CommonValuation.Calculate(rows,"europe","T4_BAG",4,settings,now)==null,"Qualité manquante jamais remplacée par une autre");
   // The check expects the quote keyed "3008" and the Martlock quote to collapse into one sample
   // that keeps the later price of 200, rather than averaging to 150.
   var duplicates=new[]{Quote("Martlock",100,now.AddMinutes(-2)),Quote("3008",200,now)};
   var merged=CommonValuation.Calculate(duplicates,"europe","T4_BAG",1,settings,now); Check(merged.Samples==1&&merged.Unit==200,"Ville et identifiant dédupliqués sans double pondération");
   // Each row should be dropped: one is two hours old, one is dated three minutes in the future,
   // and one has no price. Calculate must then return null instead of an average of zero.
   var stale=new[]{Quote("Martlock",100,now.AddHours(-2)),Quote("Thetford",200,now.AddMinutes(3)),Quote("Lymhurst",null,now)};
   Check(CommonValuation.Calculate(stale,"europe","T4_BAG",1,settings,now)==null,"Prix anciens, futurs et absents exclus sans inventer zéro");
   // City mode with "3008" is expected to pick a single row from the main set, the Martlock quote
   // at 100.
   var specific=CommonValuation.Calculate(rows,"europe","T4_BAG",1,new ValuationSettings{Method="city",City="3008"},now);
   Check(specific.Samples==1&&specific.Unit==100,"Ville précise conservée comme alternative commune");
   // 100 and 101 average to 100.5 exactly in decimal, so any rounding inside Calculate would fail
   // this check.
   var decimals=new[]{Quote("Martlock",100,now),Quote("Lymhurst",101,now)}; var decimalAverage=CommonValuation.Calculate(decimals,"europe","T4_BAG",1,settings,now);
   Check(decimalAverage.Unit==100.5m,"Moyenne conserve les décimales sans arrondi prématuré");
   Reject(()=>ValuationSettings.Validate(new ValuationSettings{Method="invalid"}),"Méthode inconnue refusée");
   Reject(()=>ValuationSettings.Validate(new ValuationSettings{City="Martlock,Thetford"}),"Liste de villes refusée dans le mode ville précise");
   Reject(()=>ValuationSettings.Validate(new ValuationSettings{City="smugglersnetwork"}),"Réseau agrégé jamais assimilé à une seule ville");
   Reject(()=>ValuationSettings.Validate(new ValuationSettings{City="Nom personnel inconnu"}),"Lieu inconnu refusé avant toute requête de prix");
   // JSON written before Method and Samples existed must read back with null and 0 for them, while
   // keeping its UnitPrice.
   var old=Model.Json().Deserialize<DorriRel.ActivityValue>("{\"Source\":\"AODP\",\"UnitPrice\":100}"); Check(old.Method==null&&old.Samples==0&&old.UnitPrice==100,"Anciennes estimations relues sans inventer leur nombre de villes");
   // Default settings are serialized and read back, and their Method must stay "average".
   Check(Model.Json().Deserialize<ValuationSettings>(Model.Json().Serialize(settings)).Method=="average","Préférence commune sauvegardée sans changer le mode");
   Console.WriteLine(count+" contrôles des estimations communes réussis.");
  }
 }
}
