/*
 * Runs a fixed sequence of self-checks over game client detection, the presence tracker, batch
 * start and stop of the readers, recording option rules and save-file loading. Each step calls the
 * real type and then Check, which throws with the step's label on the first false condition. Run
 * therefore stops at the first failure and otherwise prints how many checks passed. The GameWatch
 * steps share one watch, and the start counters are never reset. Each expectation therefore
 * follows from the calls made before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviVan {
  // Contrôles de détection du jeu et de démarrage groupé des relevés.
  public static class GameDetectionChecks {
    private static int count;
    private static void Check(bool b,string n){if(!b)throw new Exception(n);count++;Console.WriteLine("OK : "+n);}
    /// <summary>
    /// Passes only when the action throws, whatever the exception type; a normal return makes Check
    /// throw.
    /// </summary>
    private static void Reject(Action a,string n){bool b=false;try{a();}catch{b=true;}Check(b,n);}
    /// <summary>
    /// A keyed sample stands for a detected client. Closed is a successful probe that found
    /// nothing, unlike Known=false, which marks a failed probe.
    /// </summary>
    private static GameSample Open(string key){return new GameSample{Known=true,Key=key};}
    private static GameSample Closed(){return new GameSample{Known=true};}
    public static void Run(){
      Check(GameProcessProbe.ClientName("Albion-Online") &&
        GameProcessProbe.ClientName("albion-online"),"Nom du client Albion reconnu sans casse");
      Check(!GameProcessProbe.ClientName("Albion-Online_BE") &&
        !GameProcessProbe.ClientName("AlbionLauncher") &&
        !GameProcessProbe.ClientName("Albion-Online-fake") &&
        !GameProcessProbe.ClientName(null),"Lanceur et anti-triche ne déclenchent pas la proposition");
      GameWatch watch=new GameWatch();
      // Trace: absent before any opening; game-1 gives opened; Later sets Deferred, which stays
      // set while the same key is seen; the new key game-2 gives opened again and clears it.
      Check(watch.Observe(Closed())=="absent" && !watch.Present,
        "Pas de fermeture inventée avant détection du jeu");
      Check(watch.Observe(Open("game-1"))=="opened" && watch.Present && !watch.Deferred,
        "Jeu déjà ouvert reconnu au lancement du Compagnon");
      watch.Later();
      Check(watch.Observe(Open("game-1"))=="present" && watch.Deferred,
        "Plus tard conservé pour la même ouverture du jeu");
      Check(watch.Observe(Open("game-2"))=="opened" && !watch.Deferred,
        "Nouvelle ouverture propose à nouveau les relevés");
      // Closed samples alone give waiting and keep Present. A Known=false sample returns unknown
      // and restarts the count, so two more closed samples still wait. Only the third consecutive
      // closed sample gives closed and clears Key.
      Check(watch.Observe(Closed())=="waiting" && watch.Present,"Absence isolée ne coupe pas la capture");
      Check(watch.Observe(Closed())=="waiting" && watch.Present,"Deux absences ne suffisent pas à couper");
      Check(watch.Observe(new GameSample{Known=false})=="unknown" && watch.Present && watch.Unknown,
        "Erreur de détection conserve les lecteurs");
      Check(watch.Observe(Closed())=="waiting" && watch.Observe(Closed())=="waiting" && watch.Present,
        "Erreur rompt la série d’absences");
      Check(watch.Observe(Closed())=="closed" && !watch.Present && watch.Key==null,
        "Trois absences réussies confirment la fermeture");
      Check(watch.Observe(Closed())=="absent","Fermeture signalée une seule fois");
      // game-3 is opened, deferred, missed once (waiting) and seen again with the same key, so
      // Deferred survives.
      watch.Observe(Open("game-3"));watch.Later();watch.Observe(Closed());watch.Observe(Open("game-3"));
      Check(watch.Deferred,"Réapparition après une seule absence ne relance pas la proposition");
      // Running totals: after the call at 43 each counter is 1; silver reaches 3 by 51 and native
      // reaches 3 by 55.
      int combat=0,silver=0,native=0;
      // The first three flags mark the combat, silver and native readers as already active, and
      // those readers are skipped. Native also needs the fourth flag, since the calls at 49 and 59
      // leave native unchanged with it false.
      List<string> problems=RecordingBatch.Start(false,false,false,true,()=>combat++,()=>silver++,()=>native++);
      Check(problems.Count==0 && combat==1 && silver==1 && native==1,
        "Démarrage commun des trois lecteurs demandés");
      problems=RecordingBatch.Start(true,true,true,true,()=>combat++,()=>silver++,()=>native++);
      Check(problems.Count==0 && combat==1 && silver==1 && native==1,
        "Lecteurs déjà actifs jamais redémarrés ni doublés");
      problems=RecordingBatch.Start(true,false,false,false,()=>combat++,()=>silver++,()=>native++);
      Check(combat==1 && silver==2 && native==1,"Compléter uniquement les lecteurs manquants");
      // A throwing combat starter gives one problem labelled "Combats", while silver (2→3) and
      // native (1→2) still start.
      problems=RecordingBatch.Start(false,false,false,true,
        ()=>{throw new Exception("indisponible");},()=>silver++,()=>native++);
      Check(problems.Count==1 && problems[0].StartsWith("Combats") && silver==3 && native==2,
        "Échec combat ne bloque pas les autres relevés et reste signalé");
      problems=RecordingBatch.Start(false,false,false,true,
        ()=>combat++,()=>{throw new Exception("indisponible");},()=>native++);
      Check(problems.Count==1 && combat==2 && native==3,
        "Échec silvers ne réinitialise pas les autres lecteurs");
      problems=RecordingBatch.Start(true,true,false,false,()=>combat++,()=>silver++,()=>native++);
      Check(native==3,"Copie coffre jamais activée sans sélection utilisateur");
      // Stop calls all four stoppers in order even after the first throws, and returns one
      // collected problem.
      List<string> stopped=new List<string>();
      problems=RecordingBatch.Stop(()=>{stopped.Add("combat");throw new Exception("disque plein");},
        ()=>stopped.Add("silver"),()=>stopped.Add("native"),()=>stopped.Add("visual"));
      Check(stopped.SequenceEqual(new[]{"combat","silver","native","visual"})&&problems.Count==1,
        "Sauvegarde défaillante n’empêche pas l’arrêt des autres lecteurs");
      // "Bob, Bob;Claire" mixes comma and semicolon separators and repeats a name; Party must
      // return Bob and Claire once each.
      var options=new RecordingOptions{Player="Alice",Server="europe",Party="Bob, Bob;Claire"};
      RecordingRules.Validate(options,true);
      Check(RecordingRules.Server(options.Server)=="Europe" &&
        RecordingRules.Party(options.Party).SequenceEqual(new[]{"Bob","Claire"}),
        "Serveur normalisé et groupe dédoublonné");
      // Reaching the next line means no exception, so "alice" matched Alice regardless of case;
      // Check(true) only records it.
      RecordingRules.ActiveMatches(options,"alice","Europe","Combat");
      Check(true,"Mesure active du même personnage et serveur conservée");
      Reject(()=>RecordingRules.ActiveMatches(options,"Bob","Europe","Combat"),
        "Changement de personnage interdit sur une mesure active");
      Reject(()=>RecordingRules.ActiveMatches(options,"Alice","Asia","Combat"),
        "Changement de serveur interdit sur une mesure active");
      Reject(()=>RecordingRules.ActiveMatches(options,"Alice","Non renseigné","Combat"),
        "Serveur actif non renseigné exige vérification sans réétiqueter le rapport");
      Reject(()=>RecordingRules.Validate(new RecordingOptions(),true),"Nom requis pour un nouveau démarrage");
      Reject(()=>RecordingRules.Validate(new RecordingOptions{Player="Alice\nBob"},true),"Nom de personnage avec contrôle refusé");
      Reject(()=>RecordingRules.Validate(new RecordingOptions{Player="Alice",Server="Inconnu"},true),"Serveur inconnu refusé");
      // The 49 generated names J1..J49 exceed the 48 stated in the check.
      Reject(()=>RecordingRules.Validate(new RecordingOptions{Player="Alice",
        Party=string.Join(",",Enumerable.Range(1,49).Select(x=>"J"+x))},true),"Plus de 48 participants refusés avant tout lancement");
      // A version 2 document with no recording section must load with an empty player and Europe
      // as server.
      Data old=Model.ReadData("{\"Version\":2,\"Sessions\":[],\"Ledger\":[],\"Combats\":[],\"Routes\":[]}");
      Check(old.Recording.Player=="" && old.Recording.Server=="Europe","Ancien carnet accepté sans personnage inventé");
      old.Recording=options;
      // Serializer round-trip: Party is stored as typed, not normalized, and no ledger or silver
      // report entries appear.
      Data saved=Model.ReadData(Model.Json().Serialize(old));
      Check(saved.Recording.Player=="Alice" && saved.Recording.Party=="Bob, Bob;Claire" &&
        saved.Ledger.Count==0 && saved.SilverReports.Count==0,"Préférences persistées sans gain ni rapport fictif");
      old.Recording=null;
      Reject(()=>Model.Validate(old),"Préférences nulles refusées dans une sauvegarde");
      Console.WriteLine(count+" contrôles de détection et démarrage groupé réussis.");
    }
  }
}
