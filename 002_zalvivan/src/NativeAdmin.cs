/*
 * Plain data holders for backup listings, acknowledgements, admin account pages and subscription
 * pages, with public fields and no validation of their own. BackupRemoteRow is the only type with
 * behavior: its ToString builds a one-line label for a backup.
 */
using System;
using System.Windows.Forms;
using DorriRel;

namespace ZalviVan
{
 public class BackupRemoteRow
 {
  public string id,created,digest;public int size,omitted;public long received;
  /// <summary>
  /// Parses created as a date-time offset and shows it in local time. It then shows full or partial
  /// depending on whether omitted is zero, then the size in whole kilobytes by integer division: a
  /// size of 5000 shows as 4 Ko. An unparsable created throws here.
  /// </summary>
  public override string ToString(){return DateTimeOffset.Parse(created).LocalDateTime.ToString("dd/MM/yyyy HH:mm")+" · "+(omitted==0?"complète":"partielle")+" · "+(size/1024)+" Ko";}
 }

 public class BackupListing
 {
  public string actor;
  public long checked_at;
  public bool enabled;
  public BackupRemoteRow[] backups=new BackupRemoteRow[0];
 }
 public class NativeAck
 {
  public string actor,id;
  public long checked_at;
  public bool enabled,saved,deleted;
 }
 public class AdminAccount
 {
  public int id,revision;
  public string name,discord_id,plan,reason;
  public bool blocked;
  public long created_at;
 }
 public class AdminSubscription
 {
  public string owner_type,owner_id,plan,status;
  public long? current_period_end,updated_at;
 }
 public class NativeAdmin
 {
  public string actor,kind,message;
  public long checked_at;
  public AdminAccount[] rows;
  public bool more,connected,web,backups,live_billing_enabled;
  public int page,guilds;
 }
 public class NativeSubscriptions
 {
  public string actor,kind;
  public long checked_at;
  public AdminSubscription[] rows=new AdminSubscription[0];
  public bool more,live_billing_enabled;
  public int page;
 }
}
