/*
 * Self-test of CombatReaderClient.Validate on one reused snapshot, mutated between cases: negative
 * damage, a repeated player, 51 rows, a negative duration and an unknown type must all throw. The
 * closing total of six is fixed text and matches the six Check and Reject calls.
 */
using System;

namespace ZalviVan {
  public static class LiveCombatChecks {
    public static void Run() {
      var s = new LiveCombatSnapshot{ type="snapshot", player="Alice", seconds=10, rows=new[]{ new LiveCombatRow{ Name="Alice", Damage=26, Dps=2.6m } } };
      CombatReaderClient.Validate(s);
      Check(true, "État du compteur accepté");
      s.rows[0].Damage=-1; Reject(()=>CombatReaderClient.Validate(s), "Dégâts négatifs refusés");
      // The same row object appears twice, so the repeat is the same player name.
      s.rows[0].Damage=26; s.rows=new[]{s.rows[0],s.rows[0]}; Reject(()=>CombatReaderClient.Validate(s), "Joueur répété dans un instantané refusé");
      s.rows=new LiveCombatRow[51]; Reject(()=>CombatReaderClient.Validate(s), "Périmètre excessif refusé");
      s.rows=new LiveCombatRow[0]; s.seconds=-1; Reject(()=>CombatReaderClient.Validate(s), "Durée négative du lecteur refusée");
      s.seconds=10; s.type="autre"; Reject(()=>CombatReaderClient.Validate(s), "État inattendu refusé");
      Console.WriteLine("6 contrôles du connecteur combat réussis.");
    }
    static void Check(bool value, string name) { if (!value) throw new Exception(name); Console.WriteLine("OK : " + name); }
    static void Reject(Action action, string name) { bool rejected=false; try { action(); } catch { rejected=true; } Check(rejected, name); }
  }
}
