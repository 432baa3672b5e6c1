/*
 * Builds the support diagnostic export. ReportName produces its file name, and Report wraps the
 * application label, the export time and a diagnostic object. Reader turns the live combat
 * snapshot and the recovery state into a ReaderDiagnostic. Summary renders a SupportDiagnostic as
 * French plain text: one line per check, then the reader state codes from Reader mapped to
 * readable labels.
 */
using System;
using System.Linq;

namespace ZalviVan
{
  public static class SupportDiagnostics
  {
    /// <summary>
    /// The invariant culture keeps the stamp independent of the user's locale: eight date digits, a
    /// dash, then six time digits between the version and ".json".
    /// </summary>
    public static string ReportName(string version, DateTimeOffset time)
    {
      return "SOLNERA-diagnostic-" + version + "-" + time.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json";
    }

    // Contenu du fichier exporté pour le support.
    public class Report
    {
      public string Application;
      public string ExportedUtc;
      public object Diagnostic;
      public Report(string application, string exportedUtc, object diagnostic) { Application = application; ExportedUtc = exportedUtc; Diagnostic = diagnostic; }
    }

    /// <summary>
    /// The State branches are tested in order, so the first match wins. A running reader with a
    /// snapshot but zero interfaces reports "network_wait" even when self_known is set.
    /// </summary>
    public static ReaderDiagnostic Reader(
      LiveCombatSnapshot s,
      ReaderRecovery recovery,
      bool running,
      bool failed)
    {
      return new ReaderDiagnostic
      {
        State = failed
          ? "interrupted"
          : !running
            ? "stopped"
            : s == null
              ? "starting"
              : s.interfaces == 0
                ? "network_wait"
                : s.self_known
                  ? "active"
                  : "identity_wait",
        Identified = s != null && s.self_known,
        Partial =
          s != null
          && (s.partial || (s.fame != null && s.fame.Partial)),
        Interfaces = s == null ? 0 : s.interfaces,
        GroupKnown = s != null && s.party_known,
        GroupMembers = s == null ? 0 : s.active_party.Length,
        GroupIdentified =
          s == null
            ? 0
            : s.active_party.Count(n =>
                n.Equals(s.player, StringComparison.OrdinalIgnoreCase)
                  ? s.self_known
                  : s.visible_players.Contains(
                      n,
                      StringComparer.OrdinalIgnoreCase)),
        Accepted = s == null ? 0 : s.accepted,
        Ignored = s == null ? 0 : s.invalid,
        RecoveryAttempts = recovery.Failures,
        RecoveryWaiting = recovery.Waiting,
        RecoveryBlocked = recovery.Blocked
      };
    }

    /// <summary>
    /// Any State other than the five codes listed falls through to "Arrêté", including "stopped".
    /// </summary>
    public static string Summary(SupportDiagnostic d)
    {
      Func<bool, string> yn = b => b ? "Oui" : "Non";
      Func<ReaderDiagnostic, string> state =
        r => r.State == "active"
          ? "Actif"
          : r.State == "identity_wait"
            ? "En attente du personnage"
            : r.State == "network_wait"
              ? "Réseau en attente"
              : r.State == "starting"
                ? "Démarrage"
                : r.State == "interrupted"
                  ? "Interrompu"
                  : "Arrêté";
      return
        "Companion " + d.Application + "\r\n\r\n" +
        "Windows 64 bits : " + yn(d.Windows64) + "\r\n" +
        "SQLite Windows présent : " + yn(d.SqlitePresent) + "\r\n" +
        "Npcap présent : " + yn(d.NpcapPresent) + "\r\n" +
        "Albion : " + (!d.GameKnown ? "détection indisponible" : d.GamePresent ? "ouvert" : "fermé") + "\r\n" +
        "Discord connecté : " + yn(d.DiscordConnected) + "\r\n" +
        "Démarrage automatique : " + yn(d.AutomaticRecording) + "\r\n\r\n" +
        "DPS : " + state(d.Combat) + "\r\n" +
        "Groupe : " + (d.Combat.GroupKnown
          ? d.Combat.GroupIdentified + "/" + d.Combat.GroupMembers + " identités reçues"
          : "liste complète non reçue") + "\r\n" +
        "Fame : " + state(d.Fame) + "\r\n\r\n" +
        string.Join("\r\n", d.Checks) +
        "\r\n\r\nCe diagnostic ne démarre aucun relevé. L’export ne contient ni noms de joueurs, ni compte Discord, ni jeton, ni paquet réseau.";
    }
  }
}
