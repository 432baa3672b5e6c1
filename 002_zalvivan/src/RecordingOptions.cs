/*
 * Holds the recording choices, checks them and drives the recorders. RecordingRules normalizes the
 * server and party text, validates the options, and refuses changes that would relabel a recording
 * already running. RecordingBatch starts or stops several recorders in turn, collecting each
 * failure as "label : message" so that one failure never skips the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviVan {
 // Choix du personnage, du serveur et du groupe pour les relevés, gardés dans le carnet.
 public class RecordingOptions { public string Player="",Server="Europe",Party="";public bool ShareMarketWithSites; }
 public static class RecordingRules {
  public static readonly string[] Servers={"Europe","Americas","Asia"};
  /// <summary>
  /// Returns the list's own spelling, so " europe " gives "Europe"; unknown, empty or null input
  /// gives null.
  /// </summary>
  public static string Server(string value){return Servers.FirstOrDefault(x=>string.Equals(x,(value??"").Trim(),StringComparison.OrdinalIgnoreCase));}
  /// <summary>
  /// Splits on commas, semicolons and line breaks, trims each name, and keeps only the first
  /// spelling of names that match ignoring case: "Ana; ana,Bo" gives Ana and Bo.
  /// </summary>
  public static List<string> Party(string value){var names=new List<string>();foreach(var n in (value??"").Split(new[]{',',';','\n','\r'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()))if(n.Length>0&&!names.Contains(n,StringComparer.OrdinalIgnoreCase))names.Add(n);return names;}
  /// <summary>
  /// The 5000-character check on the raw party text runs before any parsing, and the 48 limit
  /// counts distinct names. Only a start requires a player name.
  /// </summary>
  public static void Validate(RecordingOptions o,bool starting){
   if(o==null||o.Player==null||o.Server==null||o.Party==null)throw new Exception("Préférences de relevé invalides.");
   if(starting&&string.IsNullOrWhiteSpace(o.Player))throw new Exception("Indique le nom de ton personnage Albion.");
   if(o.Player.Length>100||o.Player.Any(char.IsControl))throw new Exception("Nom de personnage invalide.");
   if(Server(o.Server)==null)throw new Exception("Serveur inconnu : choisis Europe, Americas ou Asia.");
   if(o.Party.Length>5000||Party(o.Party).Any(x=>x.Length>100||x.Any(char.IsControl)))throw new Exception("Groupe invalide.");
   if(Party(o.Party).Count>48)throw new Exception("48 participants au maximum.");
  }
  // Une mesure déjà lancée garde son personnage et son serveur : on ne la réétiquette pas.
  public static void ActiveMatches(RecordingOptions o,string player,string server,string label){
   if(Server(server)==null)throw new Exception(label+" est en cours sans serveur vérifié. Arrête-le et vérifie son rapport avant de changer les relevés.");
   // Players match after trimming and ignoring case, and servers match by their canonical
   // spelling.
   if(!string.Equals((player??"").Trim(),(o.Player??"").Trim(),StringComparison.OrdinalIgnoreCase)||Server(server)!=Server(o.Server))throw new Exception(label+" est déjà en cours pour "+player+" ("+Server(server)+"). Arrête-le avant de changer de personnage ou de serveur.");
  }
 }
 // Démarrage et arrêt groupés : un lecteur en échec n'empêche pas les autres, chaque échec reste signalé.
 public static class RecordingBatch {
  static void Try(List<string> problems,string label,Action a){try{a();}catch(Exception e){problems.Add(label+" : "+e.Message);}}
  /// <summary>
  /// Recorders that are already running are left alone, and the vault copy starts only when wanted.
  /// </summary>
  public static List<string> Start(bool combatRunning,bool silverRunning,bool nativeRunning,bool wantNative,Action combat,Action silver,Action native){
   var problems=new List<string>();
   if(!combatRunning)Try(problems,"Combats",combat);
   if(!silverRunning)Try(problems,"Silvers",silver);
   if(wantNative&&!nativeRunning)Try(problems,"Copie du coffre",native);
   return problems;
  }
  public static List<string> Stop(Action combat,Action silver,Action native,Action visual){
   var problems=new List<string>();
   // Every stop action runs, even after an earlier one fails.
   Try(problems,"Combats",combat);Try(problems,"Silvers",silver);Try(problems,"Copie du coffre",native);Try(problems,"Lecture visuelle",visual);
   return problems;
  }
 }
}
