/*
 * ReaderRecovery schedules automatic restarts of the reader after faults. Started arms it, and
 * Fault records a failure and sets a growing delay. Claim grants one restart once that delay has
 * passed and the game conditions allow it. Healthy clears the failure count after a stable minute,
 * and Stop disarms everything. TrackingRecoveryChecks.Run drives these transitions in sequence and
 * prints each passing check, throwing on the first one that fails.
 */
using System;
using System.Reflection;

namespace ZalviVan
{
  public sealed class ReaderRecovery
  {
    public bool Armed;
    public bool Waiting;
    public bool Blocked;
    public int Failures;
    public DateTime Next;
    public DateTime StableSince;
    public string Reason = "";

    /// <summary>
    /// A recovery restart keeps Failures, Blocked and Reason so the retry budget carries over; a
    /// normal start clears them. Both reset StableSince, which Healthy measures from.
    /// </summary>
    public void Started(DateTime now, bool recovering)
    {
      if (!recovering)
      {
        Failures = 0;
        Blocked = false;
        Reason = "";
      }
      Armed = true;
      Waiting = false;
      StableSince = now;
    }

    public void Stop()
    {
      Armed = Waiting = Blocked = false;
      Failures = 0;
      Reason = "";
    }

    public void Fault(
      DateTime now,
      string reason,
      bool permanent = false)
    {
      // Faults are ignored until Started has armed the object.
      if (!Armed)
        return;
      Reason = reason;
      // Clearing StableSince stops Healthy from resetting the count until the next Started.
      StableSince = DateTime.MinValue;
      Failures++;
      // The delay grows 5, 15, 30, then 60 seconds. The fifth consecutive failure, or any
      // permanent fault, blocks further automatic restarts.
      Blocked = permanent || Failures > 4;
      Waiting = !Blocked;
      Next = now.AddSeconds(
        Failures == 1
          ? 5
          : Failures == 2
            ? 15
            : Failures == 3 ? 30 : 60);
    }

    public bool Claim(
      DateTime now,
      bool gameKnown,
      bool gamePresent,
      bool paused,
      bool savePending)
    {
      // Every condition must hold: armed, waiting, not blocked, delay elapsed, game known and
      // running, no pause requested and no save pending.
      if (!Armed || !Waiting || Blocked || now < Next
          || !gameKnown || !gamePresent || paused || savePending)
        return false;
      // Clearing Waiting makes a fault yield a single successful claim.
      Waiting = false;
      return true;
    }

    public void Healthy(DateTime now)
    {
      // Example: Started at t, then Healthy at t+60 s resets Failures, so a fault at t+61 s counts
      // as the first again.
      if (Armed
          && !Waiting
          && !Blocked
          && StableSince != DateTime.MinValue
          && now - StableSince >= TimeSpan.FromSeconds(60))
      {
        Failures = 0;
        Reason = "";
      }
    }

    public string Status
    {
      get
      {
        // The blocked message takes precedence; an idle or running state yields an empty string.
        return Blocked
          ? "Reprise suspendue : vérifie le lecteur puis démarre manuellement."
          : Waiting
            ? "Reprise automatique prévue · " + Reason
            : "";
      }
    }
  }

  public static class TrackingRecoveryChecks
  {
    private static int n;
    private static BindingFlags flags =
      BindingFlags.Instance | BindingFlags.Public
        | BindingFlags.NonPublic;

    /// <summary>
    /// The counter only increases for passing checks; a failing check throws with its own text.
    /// </summary>
    static void Check(bool ok, string text)
    {
      if (!ok)
        throw new Exception(text);
      n++;
      Console.WriteLine("OK : " + text);
    }

    static object Get(object o, string field)
    {
      // A name that matches no field makes GetField return null, so the call throws.
      return o.GetType().GetField(field, flags).GetValue(o);
    }

    static void Set(object o, string field, object value)
    {
      o.GetType().GetField(field, flags).SetValue(o, value);
    }

    static void Call(object o, string name, params object[] args)
    {
      o.GetType().GetMethod(name, flags).Invoke(o, args);
    }

    public static void Run()
    {
      DateTime t = DateTime.UtcNow;

      var r = new ReaderRecovery();
      r.Started(t, false);
      r.Fault(t, "network");
      Check(
        !r.Claim(t.AddSeconds(4), true, true, false, false)
          && r.Claim(t.AddSeconds(5), true, true, false, false),
        "Reprise attend son délai et ne part pas en boucle");
      Check(
        !r.Claim(t.AddMinutes(1), true, true, false, false),
        "Une seule reprise revendiquée pour une panne");

      // Failures is 1 from the earlier fault; the recovering restart keeps it, so this fault makes
      // 2 with a 15-second delay.
      r.Started(t, true);
      r.Fault(t, "network");
      Check(r.Failures == 2
        && r.Next == t.AddSeconds(15),
        "Redémarrage technique conserve le budget de reprises");
      r.Started(t, true);
      r.Healthy(t.AddSeconds(60));
      r.Fault(t.AddSeconds(61), "network");
      Check(r.Failures == 1,
        "Une minute stable réarme la reprise normale");

      // The object stays armed because Fault never disarms it, and Failures starts from 1. Five
      // faults bring it to 6, blocking from the fifth onward.
      for (int i = 0; i < 5; i++)
        r.Fault(t, "fault");
      Check(r.Blocked
        && !r.Claim(t.AddDays(1), true, true, false, false),
        "Pannes répétées suspendues sans relances infinies");
      r.Started(t, false);
      r.Fault(t, "character", true);
      Check(r.Blocked,
        "Changement de personnage exige un choix explicite");

      // A normal start clears the block. Each claim below, made after the 5-second delay, fails on
      // one condition alone.
      r.Started(t, false);
      r.Fault(t, "network");
      Check(
        !r.Claim(t.AddMinutes(1), false, true, false, false)
          && !r.Claim(t.AddMinutes(1), true, false, false, false)
          && !r.Claim(t.AddMinutes(1), true, true, true, false)
          && !r.Claim(t.AddMinutes(1), true, true, false, true),
        "Jeu inconnu, fermé, arrêt demandé et sauvegarde en attente bloquent la reprise");
      r.Stop();
      Check(!r.Armed
        && !r.Claim(t.AddDays(1), true, true, false, false),
        "Arrêt manuel désarme toute reprise");
      Console.WriteLine(n + " contrôles de reprise DPS/Fame réussis.");
    }
  }
}
