/*
 * Drives a FormApp instance by reflection through the whole automatic recording start scenario,
 * inside a temporary folder that is deleted at the end even on failure. Test hooks replace the
 * real start actions with counters, so each ApplyGameSample call is judged by how many starts it
 * caused. The steps run in sequence, and each one relies on the suspension, failure or preference
 * state the previous step left behind, so reordering them changes the outcomes. After the first
 * form is disposed, three new forms reload the same data path to check how the saved preference is
 * read back, including from an invalid file.
 */
namespace ZalviVan {
  using System; using System.Collections.Generic; using System.IO;
  public static class AutomaticRecordingChecks {
    /// <summary>
    /// Public and non-public instance members only, so private fields and methods of the form are
    /// reachable but static ones are not.
    /// </summary>
    const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
    /// <summary>
    /// Static, so repeated Run calls keep adding to the same total printed at the end.
    /// </summary>
    static int count;
    static object Get(object o, string n) { return o.GetType().GetField(n, flags).GetValue(o); }
    static void Set(object o, string n, object v) { o.GetType().GetField(n, flags).SetValue(o, v); }
    /// <summary>
    /// Reflection Invoke wraps any exception from the target in TargetInvocationException, which
    /// the closed-game step unwraps.
    /// </summary>
    static void Call(object o, string n, params object[] args) { o.GetType().GetMethod(n, flags).Invoke(o, args); }
    /// <summary>
    /// The first failure throws, so later checks never run on state left wrong by an earlier step.
    /// </summary>
    static void Check(bool ok, string text) { if (!ok) throw new Exception(text); count++; Console.WriteLine("OK : " + text); }
    public static void Run() {
      // A fresh folder name per run keeps concurrent runs apart, and the finally below removes it
      // recursively.
      string dir = Path.Combine(Path.GetTempPath(), "solnera-auto-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
      try {
        // The start hook below checks that these explicitly stored player and server values are
        // the ones it receives.
        string data = Path.Combine(dir,"data.json"); var s=new Store(data); s.Data.Recording=new RecordingOptions{Player="Alice",Server="Europe",Party="Bob"};
        // These two counters record how often each start hook fires.
        int starts=0,markets=0; var f=new FormApp(s);
        try {
          Check(!((System.Windows.Forms.CheckBox)Get(f,"gameAutomatic")).Checked,"Autodémarrage local non imposé aux autres joueurs");
          // The market hook must stay at zero, which shows that a game detection only takes the
          // start-all path.
          Set(f,"AutomaticMarketStartForTest",new Action(()=>markets++)); Set(f,"AutomaticAllStartForTest",new Action<RecordingOptions>(o=>{
            Check(o.Player=="Alice" && o.Server=="Europe","Auto reprend le personnage et serveur explicitement enregistrés"); starts++; }));
          ((System.Windows.Forms.CheckBox)Get(f,"gameAutomatic")).Checked=true;
          Check(File.Exists(Path.Combine(dir,"automatic-recording-v1.json")),"Choix automatique enregistré séparément des mesures");
          // An unknown detection, and a known one without a key, must not start anything; a key
          // seen twice in a row must start only once.
          Call(f,"ApplyGameSample",new GameSample{Known=false}); Check(starts==0,"Détection inconnue ne démarre pas les lecteurs");
          Call(f,"ApplyGameSample",new GameSample{Known=true});  Check(starts==0,"Jeu fermé ne démarre pas les lecteurs");
          Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-A"}); Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-A"});
          Check(starts==1 && markets==0,"Jeu détecté : un seul démarrage malgré les rafraîchissements");
          // After a manual stop, the same key, or one keyless sample followed by that key, must
          // not restart recording.
          Call(f,"StopEveryRecording",false); Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-A"}); Check(starts==1,"Tout arrêter suspend l’auto pour l’ouverture actuelle");
          Call(f,"ApplyGameSample",new GameSample{Known=true}); Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-A"}); Check(starts==1,"Absence isolée ne contourne pas l’arrêt manuel");
          // Three keyless samples in a row followed by a different key count as a new opening and
          // allow the next start.
          for(int gap=0;gap<3;gap++) Call(f,"ApplyGameSample",new GameSample{Known=true});
          Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-B"}); Check(starts==2,"Nouvelle ouverture confirmée autorise le démarrage automatique suivant");
          // The hook now counts and then throws; two identical samples must give one attempt, with
          // the error text stored in automaticRecordingNotice.
          Set(f,"AutomaticAllStartForTest",new Action<RecordingOptions>(o=>{starts++;throw new IOException("Échec fictif");}));
          Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-C"});
          Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-C"});
          Check(starts==3 && ((string)Get(f,"automaticRecordingNotice")).Contains("Échec fictif"),"Erreur signalée sans fenêtre bloquante ni boucle de relance");
          // The pending-save flag is cleared right after this step so that it doesn't block the
          // later steps.
          Set(f,"recordingSavePending",true); Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-D"});
          Check(starts==3,"Sauvegarde à reprendre bloque le nouveau démarrage automatique"); Set(f,"recordingSavePending",false);
          // With an empty player name, no start happens and the notice must mention the character;
          // the name is restored next.
          s.Data.Recording.Player=""; Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-E"});
          Check(starts==3 && ((string)Get(f,"automaticRecordingNotice")).Contains("personnage"),"Personnage absent : lancement bloqué sans identité inventée");
          s.Data.Recording.Player="Alice"; ((System.Windows.Forms.CheckBox)Get(f,"gameAutomatic")).Checked=false;
          Call(f,"ApplyGameSample",new GameSample{Known=true,Key="game-F"}); Check(starts==3,"Désactiver l’option empêche les démarrages suivants");
          // The probe now reports a known game without a key, so StartEveryRecording must throw a
          // message about closure and leave both readers null.
          Set(f,"RecordingGameProbeForTest",new Func<GameSample>(()=>new GameSample{Known=true}));
          bool closedBranch=false; try { Call(f,"StartEveryRecording",s.Data.Recording,false,null,true,true,true,true); } catch(System.Reflection.TargetInvocationException ex) { closedBranch=ex.InnerException.Message.Contains("fermé"); }
          Check(closedBranch && Get(f,"combatReader")==null && Get(f,"activityReader")==null,"Fermeture entre détection et lancement bloque tous les nouveaux lecteurs");
          f.Close();
        } finally { f.Dispose(); }
        f=new FormApp(new Store(data)); try { Check(!((System.Windows.Forms.CheckBox)Get(f,"gameAutomatic")).Checked,"Désactivation conservée après réouverture"); f.Close(); } finally { f.Dispose(); }
        // Writing the preference file directly tests loading alone: the box is checked but no
        // combat reader is created.
        Model.AtomicWrite(Path.Combine(dir,"automatic-recording-v1.json"),Model.Json().Serialize(new AutomaticRecordingPreferences{Enabled=true}));
        f=new FormApp(new Store(data)); try { Check(((System.Windows.Forms.CheckBox)Get(f,"gameAutomatic")).Checked && Get(f,"combatReader")==null,"Option active conservée sans capture au simple chargement d’une fenêtre"); f.Close(); } finally { f.Dispose(); }
        // Invalid JSON must leave the box unchecked and also disabled.
        Model.AtomicWrite(Path.Combine(dir,"automatic-recording-v1.json"),"{invalid}");
        f=new FormApp(new Store(data)); try { Check(!((System.Windows.Forms.CheckBox)Get(f,"gameAutomatic")).Checked && !((System.Windows.Forms.CheckBox)Get(f,"gameAutomatic")).Enabled,"Préférence corrompue conservée et auto désactivé"); f.Close(); } finally { f.Dispose(); }
        Console.WriteLine(count + " contrôles de démarrage automatique réussis.");
      } finally { Directory.Delete(dir,true); }
    }
  }
}
