/*
 * Stores shared play sessions as per-measure baseline and latest readings, sums their growth into
 * totals, and validates and updates the archive of sessions, goals and craft allocations.
 * PlaySession.Observe records readings, PlayValues.Delta turns each measure into growth, and
 * Totals adds the growths up. UniverseRules.Validate enforces the archive's limits and uniqueness
 * rules. Allocate uses AvailableCraft to share a session's observed crafts among plans, then
 * revalidates the book.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DorriRel;

namespace ZalviVan
{
 public class PlayPlayer
 {
  public string Name;public decimal Damage;public decimal Healing;
 }

 public class PlayValues
 {
  public decimal Damage,Healing,Taken,SilverIn,SilverOut,Fame,Pvp,Harvest,Crafts,Seconds;
  public bool Partial,SilverKnown;
  public List<PlayPlayer> Players=new List<PlayPlayer>();
  /// <summary>
  /// Subtracts b from a field by field, clamping each result at zero, so a counter below its
  /// baseline adds nothing: damage 30 against a baseline of 100 gives 0. Partial is set if either
  /// side is partial, and SilverKnown comes from a alone. Players are matched by name ignoring
  /// case, and players present only in b are dropped.
  /// </summary>
  public static PlayValues Delta(PlayValues a,PlayValues b)
  {
   return new PlayValues
   {
    Damage=Math.Max(0,a.Damage-b.Damage),Healing=Math.Max(0,a.Healing-b.Healing),
    Taken=Math.Max(0,a.Taken-b.Taken),SilverIn=Math.Max(0,a.SilverIn-b.SilverIn),
    SilverOut=Math.Max(0,a.SilverOut-b.SilverOut),Fame=Math.Max(0,a.Fame-b.Fame),
    Pvp=Math.Max(0,a.Pvp-b.Pvp),Harvest=Math.Max(0,a.Harvest-b.Harvest),Crafts=Math.Max(0,a.Crafts-b.Crafts),
    Seconds=Math.Max(0,a.Seconds-b.Seconds),Partial=a.Partial||b.Partial,SilverKnown=a.SilverKnown,
    Players=a.Players.Select(p=>{var reference=b.Players.FirstOrDefault(x=>x.Name.Equals(p.Name,StringComparison.OrdinalIgnoreCase));return new PlayPlayer{Name=p.Name,Damage=Math.Max(0,p.Damage-(reference==null?0:reference.Damage)),Healing=Math.Max(0,p.Healing-(reference==null?0:reference.Healing))};}).ToList()
   };
  }
 }

 public class PlayMeasure
 {
  public string Kind,Id;public PlayValues Baseline=new PlayValues(),Latest=new PlayValues();
 }

 public class PlaySession
 {
  public string Id,Player,Server,Started,Updated,Ended;
  public string CallGuild,CallId,CallTitle,CallUrl,CallActor;public bool Interrupted;
  public List<PlayMeasure> Measures=new List<PlayMeasure>();
  public void Observe(string kind,string id,PlayValues values,bool baseline)
  {
   // A null id or an ended session ignores the reading, which freezes an ended session's totals.
   if(id==null || Ended!=null)return;
   var measure=Measures.FirstOrDefault(x=>x.Kind==kind && x.Id==id);
   if(measure==null)
   {
    // The 200 cap matches the one Validate applies to stored sessions.
    if(Measures.Count>=200)throw new Exception("Trop de mesures dans cette session. Termine-la avant de continuer.");
    // Without a baseline the measure starts from zero, so its whole first reading counts.
    measure=new PlayMeasure{Kind=kind,Id=id,Baseline=baseline?Clone(values):new PlayValues()};
    Measures.Add(measure);
   }
   // Latest is replaced, never added to, so repeating the same reading does not double count.
   measure.Latest=Clone(values);
  }
  static PlayValues Clone(PlayValues value)
  {
   // Builds a new instance through a serialize and deserialize round trip, so the stored readings
   // are separate objects from the caller's.
   return Model.Json().Deserialize<PlayValues>(Model.Json().Serialize(value));
  }
  public PlayValues Totals()
  {
   var total=new PlayValues();
   foreach(var measure in Measures)
   {
    var value=PlayValues.Delta(measure.Latest,measure.Baseline);
    total.Damage+=value.Damage;total.Healing+=value.Healing;total.Taken+=value.Taken;
    total.SilverIn+=value.SilverIn;total.SilverOut+=value.SilverOut;total.Fame+=value.Fame;
    total.Pvp+=value.Pvp;total.Harvest+=value.Harvest;total.Crafts+=value.Crafts;
    // Seconds come only from combat measures; every other field adds up across all kinds.
    if(measure.Kind=="combat")total.Seconds+=value.Seconds;
    total.Partial|=value.Partial;total.SilverKnown|=value.SilverKnown;
    foreach(var p in value.Players)
    {
     // Players from different measures merge by name, ignoring case.
     var existing=total.Players.FirstOrDefault(x=>x.Name.Equals(p.Name,StringComparison.OrdinalIgnoreCase));
     if(existing==null){existing=new PlayPlayer{Name=p.Name};total.Players.Add(existing);}
     existing.Damage+=p.Damage;existing.Healing+=p.Healing;
    }
   }
   return total;
  }
 }

 public class PersonalGoal
 {
  public string Id,Player,Server,Kind;public int Period;public decimal Target;
 }

 public class CraftAllocation
 {
  public string Plan,Session,Item;public long Quantity;
 }

 public class UniverseBook
 {
  public int Version=1;
  public List<PlaySession> Sessions=new List<PlaySession>();
  public List<PersonalGoal> Goals=new List<PersonalGoal>();
  public List<CraftAllocation> Allocations=new List<CraftAllocation>();
 }

 public static class UniverseRules
 {
  public static DateTime Utc(string value){return ActivityRules.Utc(value);}
  public static string TextUtc(DateTime value){return value.ToUniversalTime().ToString("o",System.Globalization.CultureInfo.InvariantCulture);}
  /// <summary>
  /// Accepts only the 32-hex-digit Guid form without hyphens.
  /// </summary>
  static bool Id(string value){Guid id;return value!=null && Guid.TryParseExact(value,"N",out id);}
  static bool Player(string value){return !string.IsNullOrWhiteSpace(value) && value.Length<=100 && !value.Any(char.IsControl);}
  static void Values(PlayValues v)
  {
   // Every counter must lie between 0 and 10^15, and each player's damage and healing between 0
   // and 10^12. There can be at most 50 players, with names unique ignoring case.
   if(v==null || v.Players==null || v.Players.Count>50 || new[]{v.Damage,v.Healing,v.Taken,v.SilverIn,v.SilverOut,v.Fame,v.Pvp,v.Harvest,v.Crafts,v.Seconds}.Any(x=>x<0 || x>1000000000000000L) || v.Players.Any(x=>x==null || !Player(x.Name) || x.Damage<0 || x.Healing<0 || x.Damage>1000000000000L || x.Healing>1000000000000L) || v.Players.Select(x=>x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=v.Players.Count)throw new Exception("Chiffres de session invalides.");
  }
  public static void Validate(UniverseBook book)
  {
   // Caps are 300 sessions, 100 goals and 2000 allocations, and only version 1 is accepted.
   if(book==null || book.Version!=1 || book.Sessions==null || book.Sessions.Count>300 || book.Goals==null || book.Goals.Count>100 || book.Allocations==null || book.Allocations.Count>2000)throw new Exception("Archive SOLNERA invalide.");
   var ids=new HashSet<string>();
   foreach(var s in book.Sessions)
   {
    if(s==null || !Id(s.Id) || !ids.Add(s.Id) || !Player(s.Player) || !RecordingRules.Servers.Contains(s.Server) || s.Measures==null || s.Measures.Count>200)throw new Exception("Session commune invalide.");
    // Updated and Ended may not fall before Started.
    var started=Utc(s.Started);if(Utc(s.Updated)<started || (s.Ended!=null && Utc(s.Ended)<started))throw new Exception("Dates de session invalides.");
    if(s.CallActor!=null && !GuildPermissionRules.Id(s.CallActor))throw new Exception("Compte associé invalide.");
    if(s.CallId!=null && (!GuildPermissionRules.Id(s.CallGuild) || !Regex.IsMatch(s.CallId,"\\A[A-F0-9]{8}\\z") || !PlayerConnectionRules.Jump(s.CallUrl) || s.CallTitle==null || s.CallTitle.Length>200))throw new Exception("Association de call invalide.");
    var measures=new HashSet<string>();
    foreach(var m in s.Measures)
    {
     // Kind and Id together must be unique within a session, which is what rejects a measure
     // repeated in the archive.
     if(m==null || !new[]{"combat","silver","fame","activities"}.Contains(m.Kind) || m.Id==null || m.Id.Length>80 || !measures.Add(m.Kind+":"+m.Id))throw new Exception("Mesure de session invalide.");
     Values(m.Baseline);Values(m.Latest);
    }
   }
   // The id set is reused, so goal ids only need to be unique among goals, not against session
   // ids.
   ids.Clear();
   foreach(var g in book.Goals)
   {
    if(g==null || !Id(g.Id) || !ids.Add(g.Id) || !Player(g.Player) || !RecordingRules.Servers.Contains(g.Server) || !new[]{"fame","silver","harvest","craft"}.Contains(g.Kind) || g.Period<0 || g.Period>1 || g.Target<=0 || g.Target>1000000000000L)throw new Exception("Objectif invalide.");
   }
   ids.Clear();
   foreach(var a in book.Allocations)
   {
    // Item must look like T4_BAG or T4_BAG@1: a tier from 1 to 8 and an optional enchantment from
    // 1 to 4. Each plan, session and item triple may appear at most once.
    if(a==null || !Id(a.Plan) || !Id(a.Session) || !Regex.IsMatch(a.Item??"","\\AT[1-8]_[A-Z0-9_]+(?:@[1-4])?\\z") || a.Quantity<1 || a.Quantity>1000000000000L || !ids.Add(a.Plan+":"+a.Session+":"+a.Item))throw new Exception("Affectation de craft invalide.");
   }
  }
  public static long AvailableCraft(IEnumerable<ActivitySession> sessions,string session,string item,string server)
  {
   var found=sessions.FirstOrDefault(x=>x.Id==session && x.Server==server);
   // Returns zero when no session has this id on this server; otherwise it sums the quantities of
   // craft totals whose item name equals item.
   return found==null?0:found.State.Totals.Where(x=>x.Kind=="craft" && ActivityItems.Unique(x.ItemIndex)==item).Sum(x=>x.Quantity);
  }
  public static void Allocate(UniverseBook book,IEnumerable<ActivitySession> sessions,string plan,string session,string item,string server,long amount)
  {
   // already counts only other plans, so this plan's own row is replaced rather than added to:
   // with 10 available and another plan holding 6, this plan may set up to 4.
   long available=AvailableCraft(sessions,session,item,server),already=book.Allocations.Where(x=>x.Session==session && x.Item==item && x.Plan!=plan).Sum(x=>x.Quantity);
   if(amount<0 || amount>available-already)throw new Exception("Ces crafts sont déjà affectés ou ne figurent pas dans la session choisie.");
   // An amount of 0 passes the check and simply removes this plan's row.
   book.Allocations.RemoveAll(x=>x.Plan==plan && x.Session==session && x.Item==item);
   if(amount>0)book.Allocations.Add(new CraftAllocation{Plan=plan,Session=session,Item=item,Quantity=amount});
   Validate(book);
  }
 }
}
