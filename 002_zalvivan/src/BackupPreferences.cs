/*
 * Backup sync choices: local on by default, cloud off.
 */
namespace ZalviVan {
  // Non-secret synchronization choices.
  public class BackupPreferences {
    public int Version=1; public bool Local=true; public bool Cloud, DisablePending; public string Actor;
  }
}
