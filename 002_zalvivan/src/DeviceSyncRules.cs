/*
 * Checks synced documents, stored device sync state and fetched remote rows, then picks one action
 * per document. Document checks the key and size, then runs the validator for that key. Validate
 * checks the stored state and passes each pending body through Document. Remote checks that a
 * fetched row agrees with its own digest before Decide compares the hashes of the local text, the
 * remote copy and the last agreed base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace ZalviVan{public class SyncDocumentMemory{public string Key;public string BaseHash;public string PendingBody;public string PendingId;public int BaseRevision;}
/// <summary>
/// Enabled sync requires an Actor, and Device must be a 32-character "N" Guid.
/// </summary>
public class DeviceSyncMemory{public int Version=1;public string Device=Guid.NewGuid().ToString("N");public string Actor;public bool Enabled,DisablePending;public List<SyncDocumentMemory> Documents=new List<SyncDocumentMemory>();}
public static class DeviceSyncRules{
 public static readonly string[] Keys={"interface","prices","reminders","projects"};
 public static string Hash(string text){return CompleteBackup.Hash(System.Text.Encoding.UTF8.GetBytes(text));}
 /// <summary>
 /// Rejects unknown keys, null text, or text over 1,000,000 UTF-8 bytes before any parsing.
 /// </summary>
 public static void Document(string key,string json){if(!Keys.Contains(key)||json==null||System.Text.Encoding.UTF8.GetByteCount(json)>1000000)throw new Exception("Document de synchronisation trop volumineux ou inconnu.");
 switch(key){case "interface":SyncedInterface x=Model.Json().Deserialize<SyncedInterface>(json);if(x==null||x.Version!=1||x.DashboardPeriod<0||x.DashboardPeriod>4||x.SilverPeriod<0||x.SilverPeriod>4)throw new Exception("Réglages invalides.");NavigationPreferences.Validate(x.Navigation);break;
 // Reminder minutes must be exactly 5, 10, 15, 30 or 60.
 case "prices":ValuationSettings.Validate(Model.Json().Deserialize<ValuationSettings>(json));break;case "reminders":SyncedReminders r=Model.Json().Deserialize<SyncedReminders>(json);if(r==null||r.Version!=1||!(new[]{5,10,15,30,60}.Contains(r.Minutes)))throw new Exception("Rappels invalides.");break;case "projects":ProductionRules.Validate(Model.Json().Deserialize<ProductionBook>(json));break;}}
 /// <summary>
 /// The Distinct count rejects duplicate keys, so each key has at most one entry.
 /// </summary>
 public static void Validate(DeviceSyncMemory s){Guid g;if(s==null||s.Version!=1||!Guid.TryParseExact(s.Device,"N",out g)||(s.Actor!=null&&!GuildPermissionRules.Id(s.Actor))||(s.Enabled&&s.Actor==null)||s.Documents==null||s.Documents.Count>Keys.Length||s.Documents.Select(x=>x==null?null:x.Key).Distinct().Count()!=s.Documents.Count)throw new Exception("État de synchronisation invalide.");
 // PendingId and PendingBody must be both null or both set.
 foreach(SyncDocumentMemory d in s.Documents){if(d==null||!Keys.Contains(d.Key)||d.BaseRevision<0||(d.BaseHash!=null&&!Regex.IsMatch(d.BaseHash,@"\A[a-f0-9]{64}\z"))||(d.PendingId==null)!=(d.PendingBody==null)||(d.PendingId!=null&&!Guid.TryParseExact(d.PendingId,"N",out g)))throw new Exception("Écriture en attente invalide.");if(d.PendingBody!=null)Document(d.Key,d.PendingBody);}}
 /// <summary>
 /// Revision 0 means no remote copy, so body and digest must both be null. A positive revision
 /// needs a body whose hash equals the digest and a 32-hex-digit device.
 /// </summary>
 public static void Remote(SyncRow row,string key){if(row==null||row.key!=key||row.revision<0||(row.revision==0&&(row.body!=null||row.digest!=null))||(row.revision>0&&(row.body==null||Hash(row.body)!=row.digest||!Regex.IsMatch(row.device??"",@"\A[a-f0-9]{32}\z"))))throw new Exception("Copie distante non vérifiable.");if(row.revision>0)Document(key,row.body);}
 /// <summary>
 /// With no base hash, an empty remote (revision 0) uploads, an empty local downloads, and anything
 /// else conflicts. For example, with base H1, local hashing to H2 and remote digest H1, only the
 /// local side changed, so the result is "upload".
 /// </summary>
 public static string Decide(SyncDocumentMemory state,string local,SyncRow remote,bool empty){Remote(remote,state.Key);string h=Hash(local);if(h==remote.digest)return "same";if(state.BaseHash==null)return remote.revision==0?"upload":empty?"download":"conflict";bool localChanged=h!=state.BaseHash,remoteChanged=remote.digest!=state.BaseHash;if(localChanged&&remoteChanged)return "conflict";if(remoteChanged)return remote.revision==0?"conflict":"download";return localChanged?"upload":"same";}
 /// <summary>
 /// Any key not matched here, including unknown ones, gets the projects label.
 /// </summary>
 public static string Label(string key){return key=="interface"?"Menu et périodes":key=="prices"?"Méthode des prix":key=="reminders"?"Rappels":"Projets et réservations de stock";}
}
}
