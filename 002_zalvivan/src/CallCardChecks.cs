/*
 * Tests the call card helpers: CallExpansionMemory remembers which calls are unfolded for each
 * account and each list, and CallCardSummary formats a call's duration, places and date. Example
 * builds a sample PlayerCall whose embed fields supply the values the summary checks expect. The
 * reflection, screenshot and click helpers drive forms, and write PNG previews only when
 * PreviewDirectory is set. Each passing check increments a static counter, and the first failure
 * throws.
 */
namespace ZalviVan {
  using System; using System.IO;
  public static class CallCardChecks {
    /// <summary>
    /// While this is null, Save writes nothing.
    /// </summary>
    public static string PreviewDirectory;
    const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
    static int count;
    static void Check(bool ok, string name) { if (!ok) throw new Exception(name); count++; Console.WriteLine("OK : " + name); }
    public static PlayerCall Example(string id, string title, string status = "Ouvert", string guild = "Guilde exemple") {
      // The start is set two hours after the current time in round-trip "o" format, so its value
      // differs on every run.
      return new PlayerCall{id=id,guild_id="101",guild=guild,channel="sorties",title=title,start=DateTimeOffset.UtcNow.AddHours(2).ToString("o"),status=status,reason="Ton rôle est mentionné",url="https://discord.com/channels/101/201/"+id,
        message=new CallMessage{author="SOLNERA Manager",content="@Membres de guilde",embeds=new[]{new CallEmbed{title=title,description="Une sortie organisée : rendez-vous au portail. Prépare ton équipement avant le départ.",
          fields=new[]{new CallField{name="Date et heure",value="Heure du call",inline=false},new CallField{name="Durée",value="2 h",inline=true},new CallField{name="Places",value="4/7",inline=true},new CallField{name="Organisateur",value="Organisateur exemple",inline=true},new CallField{name="Composition demandée",value="Tank · Soigneur · DPS\nLes places exactes restent vérifiées au moment de l’inscription.",inline=false}},footer="SOLNERA Manager · Choisis ta place pour participer."}}}};
    }
    static object Get(object o, string name) { return o.GetType().GetField(name, flags).GetValue(o); }
    static void Set(object o, string name, object value) { o.GetType().GetField(name, flags).SetValue(o, value); }
    /// <summary>
    /// DoEvents lets pending window messages run before the next check reads the form.
    /// </summary>
    static void Call(object o, string name, params object[] args) { o.GetType().GetMethod(name, flags).Invoke(o, args); System.Windows.Forms.Application.DoEvents(); }
    static void Save(System.Windows.Forms.Form f, string name) {
      if (PreviewDirectory == null) return;
      Directory.CreateDirectory(PreviewDirectory); System.Windows.Forms.Application.DoEvents();
      // Renders the whole form at its current size into a PNG named after the check.
      using (var bitmap = new System.Drawing.Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(PreviewDirectory, name + ".png")); }
    }
    static void Click(NativeCallCard card) {
      ((System.Windows.Forms.Button)System.Linq.Enumerable.Single(card.Controls.Find("CallToggle", false))).PerformClick();
      System.Windows.Forms.Application.DoEvents();
    }
    public static void Run() {
      var first=Example("301","Avalonien — sortie du soir");
      var second=Example("302","Donjon de groupe");
      // Scope selects the account; a call never set reads as folded.
      var memory=new CallExpansionMemory(); memory.Scope("11"); Check(!memory.IsOpen("active",first),"Calls repliés par défaut");
      memory.Set("active",first,true); memory.Set("active",second,true); Check(memory.IsOpen("active",first) && memory.IsOpen("active",second),"Plusieurs calls se déplient indépendamment");
      // Collapsing the history list must not affect the two active choices.
      memory.Collapse("history"); Check(memory.Count==2,"Historique et calls actifs gardent des choix séparés");
      memory.Scope("12"); Check(memory.Count==0,"Changer de compte efface les choix du compte précédent");
      // 330 distinct ids are opened, but the memory must keep only 300.
      for(int i=0;i<330;i++) memory.Set("active",Example((1000+i).ToString(),"Call"),true); Check(memory.Count==300,"Mémoire d’ouverture bornée à trois cents choix");
      // The expected text is built from the Durée and Places fields of the example embed.
      Check(CallCardSummary.Details(first)=="Durée : 2 h   ·   Places : 4/7","Résumé reprend les places et la durée sans inventer de valeurs");
      // The formatted date must not contain raw "<t:" timestamp markup.
      Check(!CallCardSummary.Date(first).Contains("<t:"),"Date compacte lisible");
      Console.WriteLine(count + " contrôles de cartes de calls réussis.");
    }
  }
}
