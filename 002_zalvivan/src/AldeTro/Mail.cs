/*
 * Validates trade notices from the market mail and merges them into one archive kept per player
 * and server. A MailTrade holds one parsed notice. A MailRecord adds the owner and the time of
 * import. A MailBatch carries up to 500 rows with reader counters and is checked by ValidateBatch.
 * Merge works on a copy of the archive and indexes it by Key. It skips incoming rows that are
 * identical, replaces rows that changed and appends new ones. It returns the new list with Added
 * and Updated counts in a MailMerge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AldeTro {
  public class MailTrade { public long Id; public string Type; public string At; public string Item; public int Quantity; public int OrderQuantity; public decimal Amount; public decimal? UnitPrice; public decimal? DistanceFee; }
  public class MailRecord : MailTrade { public string Player; public string Server; public string ImportedAt; }
  public class MailBatch { public int Headers; public int Pending; public long Revision; public long Invalid; public bool LimitReached; public List<MailTrade> Rows = new List<MailTrade>(); }
  public class MailMerge { public List<MailRecord> Records; public int Added; public int Updated; }

  public static class MailRules {
    public static readonly string[] Types = {"MARKETPLACE_BUYORDER_FINISHED_SUMMARY","MARKETPLACE_SELLORDER_FINISHED_SUMMARY","MARKETPLACE_SELLORDER_EXPIRED_SUMMARY","BLACKMARKET_SELLORDER_EXPIRED_SUMMARY","MARKETPLACE_BUYORDER_EXPIRED_SUMMARY"};
    /// <summary>
    /// Sale covers the finished sell notice and both expired sell notices, marketplace and black
    /// market. Purchase covers only the finished buy notice.
    /// </summary>
    public static bool Sale(string type) { return type==Types[1] || type==Types[2] || type==Types[3]; }
    public static bool Purchase(string type) { return type==Types[0]; }
    public static bool Expired(string type) { return type==Types[2] || type==Types[3] || type==Types[4]; }
    /// <summary>
    /// Any type not matched earlier falls through to "Vente expirée", which is the label for
    /// Types[2].
    /// </summary>
    public static string Label(string type) { return type==Types[1]?"Vente terminée":type==Types[0]?"Achat terminé":type==Types[4]?"Achat expiré":type==Types[3]?"Vente expirée · marché noir":"Vente expirée"; }
    public static string Owner(string player, string server) { return server.Trim() + " • " + player.Trim(); }
    /// <summary>
    /// Player and server are trimmed, so server " Europe ", player "Alice" and Id 42 give "Europe •
    /// Alice|42", the same key as the untrimmed names.
    /// </summary>
    public static string Key(MailRecord r) { return Owner(r.Player, r.Server) + "|" + r.Id.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// The format provider is null, so the current culture decides which date texts parse.
    /// </summary>
    public static bool Date(string value) { DateTime parsed; return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out parsed); }
    /// <summary>
    /// Player, Server and ImportedAt are left out, so Merge only sees a change when the trade
    /// fields themselves differ.
    /// </summary>
    public static bool Same(MailTrade a, MailTrade b) {
      return a.Id==b.Id && a.Type==b.Type && a.At==b.At && a.Item==b.Item && a.Quantity==b.Quantity && a.OrderQuantity==b.OrderQuantity &&
        a.Amount==b.Amount && a.UnitPrice==b.UnitPrice && a.DistanceFee==b.DistanceFee;
    }
    public static void Validate(MailTrade r) {
      if (r==null || r.Id<=0 || !Types.Contains(r.Type) || !Date(r.At) || r.Item==null || r.Item.Length>150 ||
        !Regex.IsMatch(r.Item, @"\AT[1-8]_[A-Z0-9_]+(?:@[0-4])?\z") || r.Quantity<0 || r.OrderQuantity<1 || r.OrderQuantity>1000000000 ||
        r.Quantity>r.OrderQuantity || r.Amount<0 || r.Amount>1000000000000m ||
        r.UnitPrice<0 || r.UnitPrice>1000000000000m || r.DistanceFee<0 || r.DistanceFee>1000000000000m ||
        !(Expired(r.Type) || r.Quantity!=0 && r.Quantity==r.OrderQuantity)) throw new Exception("Courrier commercial invalide.");
    }
    public static void ValidateBatch(MailBatch batch) {
      if (batch==null || batch.Rows==null || batch.Rows.Count>500 || batch.Headers<0 || batch.Headers>2000 || batch.Pending<0 || batch.Pending>2000 || batch.Revision<0 || batch.Invalid<0)
        throw new Exception("Relevé de courrier invalide.");
      // Ids must be unique within one batch. A repeated Id throws even when the two rows are
      // identical.
      var ids=new HashSet<long>();
      foreach(MailTrade row in batch.Rows){
        Validate(row);
        if (!ids.Add(row.Id)) throw new Exception("Courrier répété dans le relevé.");
      }
    }
    public static void ValidateArchive(IList<MailRecord> rows) {
      if (rows==null || rows.Count>5000) throw new Exception("Archive du courrier trop volumineuse (5 000 avis).");
      // Keys are compared ignoring case, so "alice" and "Alice" on the same server with the same
      // Id count as one duplicate.
      var keys=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach(MailRecord row in rows){
        Validate(row);
        if (string.IsNullOrWhiteSpace(row.Player) || row.Player.Length>100 || row.Player.Any(char.IsControl) ||
          string.IsNullOrWhiteSpace(row.Server) || row.Server.Length>100 || row.Server.Any(char.IsControl) ||
          !Date(row.ImportedAt) || !keys.Add(Key(row))) throw new Exception("Archive du courrier invalide.");
      }
    }
    public static MailMerge Merge(IList<MailRecord> existing, IEnumerable<MailTrade> incoming, string player, string server, string now) {
      ValidateArchive(existing);
      // Only the copied list is edited. If a later step throws, the caller's archive list is left
      // unchanged.
      var result=new MailMerge{Records=existing.ToList()};
      var index=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
      int at;
      // ValidateArchive has already proved the keys unique, so Add cannot throw here.
      for(at=0; at<result.Records.Count; at++) index.Add(Key(result.Records[at]), at);
      foreach(MailTrade row in incoming){
        Validate(row);
        var record=new MailRecord{Id=row.Id,Type=row.Type,At=row.At,Item=row.Item,Quantity=row.Quantity,OrderQuantity=row.OrderQuantity,Amount=row.Amount,UnitPrice=row.UnitPrice,DistanceFee=row.DistanceFee,Player=player,Server=server,ImportedAt=now};
        string key=Key(record);
        if (index.TryGetValue(key, out at)) {
          if (Same(result.Records[at], record)) continue;
          // A changed notice keeps the ImportedAt of its first import. Only the trade fields are
          // refreshed.
          record.ImportedAt=result.Records[at].ImportedAt;
          result.Records[at]=record;
          result.Updated++;
        } else {
          // The 5,000 cap is checked only for new keys, so updating existing notices still works
          // on a full archive.
          if (result.Records.Count>=5000) throw new Exception("Archive de 5 000 courriers atteinte : les nouveaux avis ne peuvent pas être sauvegardés dans ce carnet.");
          // A key added here is found by later incoming rows with the same Id, so a repeat in the
          // same call updates the row just added.
          index.Add(key, result.Records.Count);
          result.Records.Add(record);
          result.Added++;
        }
      }
      // This final pass is the first check of player, server and now, for example a blank player
      // name.
      ValidateArchive(result.Records);
      return result;
    }
  }
}
