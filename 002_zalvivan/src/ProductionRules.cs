/*
 * Keeps a shared production book consistent, where each plan reserves materials from confirmed
 * regional stock (Owned) and from a harvest session (SessionOwned). Reserved and Available work
 * out how much stock other plans already hold, so SetStock, Reserve and AssignHarvest cap a plan's
 * share at what is left. Each mutating method ends in Validate, which throws at the first broken
 * rule but does not undo changes already made to the book. Consume takes reservations out of stock
 * and harvest, adds them to Used, then clears them through Release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace ZalviVan {
public static class ProductionRules {
  /// <summary>
  /// Accepts a code such as "T3_ORE" or "T3_ORE@2"; null is matched as an empty string and fails.
  /// </summary>
  static bool Item(string s){ return Regex.IsMatch(s??"", @"\AT[1-8]_[A-Z0-9_]+(?:@[1-4])?\z"); }
  public static void Validate(ProductionBook b){
    // A null plan maps to a null id, and any repeated id makes Distinct shorter than the list,
    // which throws.
    if(b==null||b.Version!=2||b.Plans==null||b.Plans.Count>100||b.Stock==null||b.Stock.Count>3000||b.Harvest==null||b.Harvest.Count>10000||b.Plans.Select(x=>x==null?null:x.Id).Distinct().Count()!=b.Plans.Count)throw new Exception("Stock partagé invalide.");
    foreach(var p in b.Plans){PreparationMath.Validate(p); if(p.Materials.Select(x=>x.Item).Distinct().Count()!=p.Materials.Count)throw new Exception("Ressource répétée dans une recette.");
      // A material's stock share plus harvest share may never exceed what the plan requires.
      foreach(var m in p.Materials) if(m.Owned+m.SessionOwned>PreparationMath.Required(p,m)) throw new Exception("Réservation supérieure au besoin.");}
    // Each region and item pair may appear only once, unconfirmed stock must be zero, and the sum
    // of all plans' reservations must fit within the declared quantity.
    var stockKeys=new HashSet<string>();foreach(var s in b.Stock){if(s==null||!new[]{"europe","americas","asia"}.Contains(s.Region)||!Item(s.Item)||s.Quantity<0||s.Quantity>1000000000000L||!stockKeys.Add(s.Region+":"+s.Item)||(!s.Confirmed&&s.Quantity!=0))throw new Exception("Stock déclaré invalide."); if(Reserved(b,s.Region,s.Item)>s.Quantity)throw new Exception("Ces ressources sont déjà réservées à un autre projet.");}
    foreach(var p in b.Plans)foreach(var m in p.Materials) if(m.Owned>0 && !b.Stock.Any(x=>x.Region==p.Region&&x.Item==m.Item&&x.Confirmed)) throw new Exception("Stock réservé non confirmé.");
    var sessionKeys=new HashSet<string>(); foreach(var h in b.Harvest){if(h==null||h.Session==null||h.Session.Length>80||!new[]{"europe","americas","asia"}.Contains(h.Region)||!Item(h.Item)||h.Quantity<0||h.Quantity>1000000000000L||!sessionKeys.Add(h.Session+":"+h.Region+":"+h.Item))throw new Exception("Récolte déclarée invalide.");
      // Example: two plans on this session and region hold 30 and 25 of the item against a harvest
      // of 50, giving 55, which throws.
      long used=b.Plans.Where(p=>p.GatherSession==h.Session&&p.Region==h.Region).Sum(p=>p.Materials.Where(m=>m.Item==h.Item).Sum(m=>m.SessionOwned));
      if(used>h.Quantity)throw new Exception("Récolte affectée plusieurs fois.");}
    foreach(var p in b.Plans)foreach(var m in p.Materials) if(m.SessionOwned>0 && !b.Harvest.Any(x=>x.Session==p.GatherSession&&x.Region==p.Region&&x.Item==m.Item))throw new Exception("Récolte affectée non vérifiable.");
  }
  /// <summary>
  /// The JSON round trip builds separate copies, so zeroing reservations does not touch the
  /// caller's plans; LegacyStockNotice records whether any reservation was dropped.
  /// </summary>
  public static ProductionBook Migrate(IEnumerable<CraftPreparationPlan> old){var b=new ProductionBook();foreach(var legacyPlan in old){var p=Model.Json().Deserialize<CraftPreparationPlan>(Model.Json().Serialize(legacyPlan));b.LegacyStockNotice|=p.Materials.Any(m=>m.Owned>0||m.SessionOwned>0);foreach(var m in p.Materials){m.Owned=0;m.SessionOwned=0;}p.GatherSession=null;b.Plans.Add(p);}Validate(b);return b;}
  /// <summary>
  /// Passing except leaves one plan out, so a plan can see only what the others hold.
  /// </summary>
  public static long Reserved(ProductionBook b,string region,string item,string except=null){return b.Plans.Where(p=>p.Region==region&&p.Id!=except).Sum(p=>p.Materials.Where(m=>m.Item==item).Sum(m=>m.Owned));}
  public static StockBalance Balance(ProductionBook b,string region,string item){return b.Stock.FirstOrDefault(x=>x.Region==region&&x.Item==item);}
  /// <summary>
  /// Missing or unconfirmed stock yields 0; with quantity 100 and 70 held elsewhere the result is
  /// 30, and over-reservation clamps to 0.
  /// </summary>
  public static long Available(ProductionBook b,string region,string item,string except=null){var s=Balance(b,region,item);return s==null||!s.Confirmed?0:Math.Max(0,s.Quantity-Reserved(b,region,item,except));}
  /// <summary>
  /// Owned is clamped first, so the harvest share gets only the remainder: need 10, Owned 12,
  /// SessionOwned 5 becomes 10 and 0.
  /// </summary>
  public static void Reconcile(ProductionBook b){foreach(var p in b.Plans)foreach(var m in p.Materials){var need=PreparationMath.Required(p,m); m.Owned=Math.Min(m.Owned,need); m.SessionOwned=Math.Min(m.SessionOwned,need-m.Owned);} Validate(b);}
  public static void SetStock(ProductionBook b,string plan,IEnumerable<long> quantities){var p=b.Plans.Single(x=>x.Id==plan);var q=quantities.ToArray(); if(q.Length!=p.Materials.Count||q.Any(x=>x<0||x>1000000000000L))throw new Exception("Quantités invalides.");
    // Every new total is checked against other plans' holdings before any balance is changed.
    for(int i=0;i<q.Length;i++) if(q[i]<Reserved(b,p.Region,p.Materials[i].Item,p.Id))throw new Exception("Un autre projet réserve déjà une partie de ce stock. Libère ses réservations avant de réduire le total.");
    for(int i=0;i<q.Length;i++){var m=p.Materials[i];var s=Balance(b,p.Region,m.Item); if(s==null){s=new StockBalance{Region=p.Region,Item=m.Item};b.Stock.Add(s);}s.Quantity=q[i];s.Confirmed=true;m.Owned=Math.Min(Math.Max(0,PreparationMath.Required(p,m)-m.SessionOwned),Available(b,p.Region,m.Item,p.Id));}Validate(b);}
  /// <summary>
  /// Stock only covers what the harvest share leaves: need 10, SessionOwned 4, available 3 gives
  /// Owned 3.
  /// </summary>
  public static void Reserve(ProductionBook b,string plan){var p=b.Plans.Single(x=>x.Id==plan);foreach(var m in p.Materials)m.Owned=Math.Min(Math.Max(0,PreparationMath.Required(p,m)-m.SessionOwned),Available(b,p.Region,m.Item,p.Id));Validate(b);}
  public static void Release(ProductionBook b,string plan){var p=b.Plans.Single(x=>x.Id==plan);foreach(var m in p.Materials){m.Owned=0;m.SessionOwned=0;}p.GatherSession=null;Validate(b);}
  // Ressources réservées utilisées : retirées du stock déclaré et de la récolte affectée, projet gardé sans réservation.
  public static void Consume(ProductionBook b,string plan){var p=b.Plans.Single(x=>x.Id==plan);foreach(var m in p.Materials){var s=Balance(b,p.Region,m.Item);if(s!=null)s.Quantity=Math.Max(0,s.Quantity-m.Owned);var h=b.Harvest.FirstOrDefault(x=>x.Region==p.Region&&x.Item==m.Item&&x.Session==p.GatherSession);if(h!=null)h.Quantity=Math.Max(0,h.Quantity-m.SessionOwned);m.Used=checked(m.Used+m.Owned+m.SessionOwned);}Release(b,plan);}
  /// <summary>
  /// Releasing first keeps this plan's earlier holdings out of the other plans' usage sum.
  /// </summary>
  public static void AssignHarvest(ProductionBook b,string plan,string session,Dictionary<string,long> quantities){var p=b.Plans.Single(x=>x.Id==plan);Release(b,plan);p.GatherSession=session;
    // An item missing from quantities leaves q at 0, so its harvest balance is set to 0.
    foreach(var m in p.Materials){long q;quantities.TryGetValue(m.Item,out q);var h=b.Harvest.FirstOrDefault(x=>x.Region==p.Region&&x.Item==m.Item&&x.Session==session);if(h==null){h=new HarvestBalance{Region=p.Region,Item=m.Item,Session=session};b.Harvest.Add(h);}h.Quantity=q;
      // Example: need 10, harvest 8, other plans use 5, so SessionOwned is 3 and Reserve then
      // seeks up to 7 from stock.
      var used=b.Plans.Where(x=>x.Id!=plan&&x.Region==p.Region&&x.GatherSession==session).Sum(x=>x.Materials.Where(y=>y.Item==m.Item).Sum(y=>y.SessionOwned));m.SessionOwned=Math.Min(PreparationMath.Required(p,m),Math.Max(0,q-used));}Reserve(b,plan);Validate(b);}
}}
