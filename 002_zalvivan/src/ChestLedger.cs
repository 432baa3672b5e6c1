/*
 * Validates, merges and summarises guild-chest movement records. ParseNative turns a pasted
 * six-column log into entries, and MergePage appends a page of entries to a chest without counting
 * rows already stored twice. Balance and ChestPlayers.Calculate add up the entries per item or per
 * player and item. The merge, balance and report methods each call Validate first, so its limits
 * are rechecked on every call, including the rule that a chest holds only visual or only native
 * entries. Timestamps travel as round-trip UTC strings and are read back through Utc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ZalviVan {
public static class ChestLedger {
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  /// <summary>
  /// Accepts only the round-trip "o" form with an offset of exactly zero and throws on anything
  /// else, so every stored date compares as UTC.
  /// </summary>
  public static DateTime Utc(string value) {
    DateTimeOffset t;
    if (!DateTimeOffset.TryParseExact(value, "o", Inv, DateTimeStyles.None, out t) || t.Offset != TimeSpan.Zero)
      throw new Exception("Date UTC de registre invalide.");
    return t.UtcDateTime;
  }
  /// <summary>
  /// Joins the parts with the unit-separator control character; ValidateItem rejects control
  /// characters in item names, so two different triples cannot produce the same key.
  /// </summary>
  public static string Key(string item,int enchant,int quality) { return item + "\u001F" + enchant + "\u001F" + quality; }
  public static void Validate(GuildChest c) {
    if (c!=null && !string.IsNullOrEmpty(c.DiscordGuildId) && !GuildPermissionRules.Id(c.DiscordGuildId)) throw new Exception("Guilde Discord invalide.");
    if (c == null || string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name) || c.Name.Length>150 ||
        string.IsNullOrWhiteSpace(c.Guild) || c.Guild.Length>100 || !new[]{"europe","americas","asia"}.Contains(c.Server) ||
        c.NativeId == null || c.NativeId.Length>100 || c.Entries==null || c.Entries.Count>30000 || c.Baseline == null || c.Baseline.Count>5000)
      throw new Exception("Coffre invalide.");
    if (!string.IsNullOrEmpty(c.LastRead)) Utc(c.LastRead);
    // A baseline with rows needs its timestamp, because Balance only applies movements dated after
    // it.
    if (!string.IsNullOrEmpty(c.BaselineAt)) Utc(c.BaselineAt); else if (c.Baseline.Count>0) throw new Exception("Date du stock initial absente.");
    // Null entries are skipped here and are rejected by the loop below.
    if (c.Entries.Where(e=>!(e==null)).Select(e=>e.Visual).Distinct().Count()>1) throw new Exception("Ce coffre mélange des sources visuelles et natives : utilise des suivis distincts.");
    foreach (var e in c.Entries) {
      // Zero quantities are refused because Balance treats the sign as deposit or withdrawal.
      // Native entries need enchantment and quality of zero or more, while visual ones may use -1,
      // which ValidateItem allows.
      if (e == null || string.IsNullOrWhiteSpace(e.Player) || e.Player.Length>150 || e.Player.Any(char.IsControl) ||
          e.Quantity==0 || e.Quantity<-1000000000L || e.Quantity>1000000000L || (!e.Visual && (e.Enchantment<0 || e.Quality<0))) throw new Exception("Mouvement de coffre invalide.");
      Utc(e.At); ValidateItem(e.Item, e.Enchantment, e.Quality);
    }
    var keys = new HashSet<string>();
    foreach (var s in c.Baseline) {
      if (s == null || s.Quantity < 0 || s.Quantity>1000000000L || s.Enchantment<0 || s.Quality<0) throw new Exception("Stock initial invalide.");
      ValidateItem(s.Item,s.Enchantment,s.Quality);
      // Duplicate baseline keys are refused because Balance's map would silently keep only the
      // last one.
      if (!keys.Add(Key(s.Item,s.Enchantment,s.Quality))) throw new Exception("Objet du stock initial répété.");
    }
  }
  static void ValidateItem(string item,int enchant,int quality) {
    if (string.IsNullOrWhiteSpace(item) || item.Length>250 || item.Any(char.IsControl) || enchant<-1 || enchant>4 || quality<-1 || quality>5) throw new Exception("Objet de coffre invalide.");
  }
  /// <summary>
  /// Joins every field except Visual with the record-separator character. Player and Item cannot
  /// contain control characters, so equal fingerprints mean equal movements.
  /// </summary>
  static string Fingerprint(ChestEntry e) {
    return string.Join("\u001E",e.At,e.Player,e.Item,e.Enchantment.ToString(Inv),e.Quality.ToString(Inv),e.Quantity.ToString(Inv));
  }
  // Multiset merge: limited observation passes can see the same row more than
  // once, so every occurrence of an identical movement must be represented by
  // its page multiplicity instead of using plain HashSet.Add.
  public static int MergePage(GuildChest chest,IEnumerable<ChestEntry> page,string observedAt) {
    // The stored chest and the timestamp are checked before anything changes, and the capacity
    // check below also runs before AddRange, so a throw leaves the chest untouched.
    Validate(chest); Utc(observedAt);
    var entries=page.ToList();
    if (entries.Count>1000) throw new Exception("Page trop volumineuse.");
    var candidate=new GuildChest{Name=chest.Name,Guild=chest.Guild,Server=chest.Server,Entries=entries};
    Validate(candidate);
    if (chest.Entries.Concat(entries).Select(e=>e.Visual).Distinct().Count()>1) throw new Exception("Ne mélange pas la lecture visuelle et les registres natifs dans le même coffre : leurs dates n’ont pas la même précision. Crée un suivi distinct pour éviter les doublons.");
    var existing = chest.Entries.GroupBy(Fingerprint).ToDictionary(g => g.Key, g => g.Count());
    var seen = new Dictionary<string,int>(); var add = new List<ChestEntry>();
    foreach (var e in entries) {
      // n counts this fingerprint in the page so far, and prior is its count already in the chest.
      // For example, prior 1 and three copies in the page give n=1,2,3, so the second and third
      // copies are added and the chest ends with three.
      var fp = Fingerprint(e); int n; seen.TryGetValue(fp, out n); seen[fp]=++n; int prior; existing.TryGetValue(fp,out prior);
      if (n > prior) add.Add(e);
    }
    if (chest.Entries.Count + add.Count > 30000) throw new Exception("Archive du coffre pleine : exporte un bilan.");
    // LastRead is set to observedAt even when nothing was added. The return value is the number of
    // appended rows.
    chest.Entries.AddRange(add); chest.LastRead = observedAt; return add.Count;
  }
  public static List<ChestBalance> Balance(GuildChest c) {
    Validate(c);
    var map = new Dictionary<string,ChestBalance>();
    foreach (var s in c.Baseline) map[Key(s.Item,s.Enchantment,s.Quality)] = new ChestBalance{Item=s.Item,Enchantment=s.Enchantment,Quality=s.Quality,Stock=s.Quantity};
    bool baseline = !string.IsNullOrEmpty(c.BaselineAt);
    // Without BaselineAt there is no starting stock, so Stock stays null and only the movement
    // totals are filled.
    DateTime cut = baseline ? Utc(c.BaselineAt) : DateTime.MinValue;
    foreach (var e in c.Entries) {
      string k = Key(e.Item,e.Enchantment,e.Quality); ChestBalance b;
      if (!map.TryGetValue(k,out b)) { b=new ChestBalance{Item=e.Item,Enchantment=e.Enchantment,Quality=e.Quality,Stock=baseline?(long?)0:null}; map[k]=b; }
      // Withdrawn holds a positive size by subtracting the negative quantity. Checked arithmetic
      // turns overflow into an OverflowException.
      if (e.Quantity>0) b.Deposited = checked(b.Deposited + e.Quantity); else b.Withdrawn = checked(b.Withdrawn - e.Quantity);
      b.Change = checked(b.Change + e.Quantity);
      // Only movements strictly after the baseline moment change Stock, since earlier ones are
      // taken as already counted. Baseline 10, +5 after it and -3 exactly at it give Stock 15,
      // Change 2, Deposited 5 and Withdrawn 3.
      if (baseline && Utc(e.At) > cut) b.Stock = checked(b.Stock.Value + e.Quantity);
    }
    // Event-based readings reveal movements, not a trustworthy quantity.
    // Never present registry-derived stock as physical stock.
    if (c.Entries.Any(e=>e.Visual))
      foreach (var b in map.Values) b.Stock=null;
    // Ordinal item ordering keeps the output independent of the current culture.
    return map.Values.OrderBy(x=>x.Item,StringComparer.Ordinal).ThenBy(x=>x.Enchantment).ThenBy(x=>x.Quality).ToList();
  }
  public static List<ChestEntry> ParseNative(string text) {
    if (text == null || text.Length > 1000000) throw new Exception("Registre trop volumineux.");
    // Carriage returns are removed so CRLF and LF logs split into the same lines.
    var rows = new List<ChestEntry>(); var lines = text.Replace("\r","").Split('\n');
    foreach (var line in lines) {
      if (string.IsNullOrWhiteSpace(line)) continue;
      // Each line picks its own separator: tab if the line has one, otherwise comma.
      char separator = line.Contains("\t") ? '\t' : ',';
      var p = Fields(line, separator);
      if (p.Count != 6) throw new Exception("Le registre doit contenir six colonnes Albion.");
      // A byte-order mark at the start of the text is stripped before the header-word check.
      var first=p[0].Trim().TrimStart('\uFEFF');
      if (new[]{"Date","Datum","Fecha","Data"}.Contains(first,StringComparer.OrdinalIgnoreCase)) continue;
      DateTime t; int enchant,quality; long q;
      // Dates are read as UTC in two month-first formats and stored in round-trip form, which Utc
      // accepts later.
      if (!DateTime.TryParseExact(first, new[]{"MM/dd/yyyy HH:mm:ss","M/d/yyyy H:mm:ss"}, Inv, DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal, out t) ||
          !int.TryParse(p[3],NumberStyles.Integer,Inv,out enchant) || !int.TryParse(p[4],NumberStyles.Integer,Inv,out quality) || !long.TryParse(p[5],NumberStyles.Integer,Inv,out q))
        throw new Exception("Date ou quantité non reconnue dans le registre Albion.");
      rows.Add(new ChestEntry{At=t.ToString("o"),Player=p[1],Item=p[2],Enchantment=enchant,Quality=quality,Quantity=q});
      // The check comes after Add, so the 1001st row is the one that throws.
      if (rows.Count>1000) throw new Exception("Limite de 1 000 lignes par page.");
    }
    if (rows.Count==0) throw new Exception("Aucun mouvement dans ce registre.");
    // Reuses Validate's per-entry checks (player, item, quantity range) on the parsed rows through
    // a throwaway chest.
    Validate(new GuildChest{Name="Validation",Guild="Validation",Entries=rows});
    return rows;
  }
  /// <summary>
  /// Splits one line CSV-style. A quote toggles a quoted run in which the separator is kept, and a
  /// doubled quote inside that run becomes one quote. For example, a,"b,""c""",d yields a, then
  /// b,"c", then d.
  /// </summary>
  static List<string> Fields(string line,char separator) {
    var list=new List<string>(); var sb=new StringBuilder(); bool quoted=false;
    for(int i=0;i<line.Length;i++) {
      char ch=line[i];
      if (ch=='"') { if(quoted&&i+1<line.Length&&line[i+1]=='"'){sb.Append('"');i++;} else quoted=!quoted; }
      else if(ch==separator&&!quoted){list.Add(sb.ToString());sb.Length=0;}
      else sb.Append(ch);
    }
    if(quoted)throw new Exception("Guillemets non fermés."); list.Add(sb.ToString()); return list;
  }
}



// Guild-chest player report: separates deposits from withdrawals.
public class ChestPlayerVariation {
  public string Player; public string Item; public int Enchantment; public int Quality;
  public long Deposits; public long Withdrawals; public long Net; public int Movements; public string Last;
}
public static class ChestPlayers {
  public static List<ChestPlayerVariation> Calculate(GuildChest chest) {
    ChestLedger.Validate(chest);
    // Groups case-insensitively by upper-casing the player, so Alice and ALICE share a row shown
    // with the first spelling seen. Withdrawals is the positive size of the negative sum, and Last
    // is the largest At string.
    return chest.Entries.GroupBy(e => new { Player=e.Player.ToUpperInvariant(), e.Item, e.Enchantment, e.Quality })
      .Select(g => new ChestPlayerVariation{ Player=g.First().Player, Item=g.Key.Item, Enchantment=g.Key.Enchantment, Quality=g.Key.Quality,
        Deposits=g.Where(e=>e.Quantity>0).Sum(e=>e.Quantity), Withdrawals=-g.Where(e=>e.Quantity<0).Sum(e=>e.Quantity),
        Net=g.Sum(e=>e.Quantity), Movements=g.Count(), Last=g.Max(e=>e.At) })
      .OrderBy(r=>r.Player,StringComparer.OrdinalIgnoreCase).ThenBy(r=>r.Item,StringComparer.Ordinal).ToList();
  }
}



// Non-interactive regression checks for the guild-chest player report.
public static class ChestPlayerChecks {
  /// <summary>
  /// Counts passed checks. It is static and never reset, so repeated Run calls keep adding to it.
  /// </summary>
  static int n;
  /// <summary>
  /// Throws on the first failed check, which stops the run.
  /// </summary>
  static void Check(bool b, string t) { if (!b) throw new Exception(t); n++; Console.WriteLine("OK : " + t); }
  public static void Run() {
    var c=new GuildChest{ Guild="Guilde fictive", Name="Coffre fictif" };
    string when=DateTime.UtcNow.ToString("o");
    c.Entries.Add(new ChestEntry{ Player="Alice", Item="Bois", At=when, Quality=1, Quantity=5 });
    c.Entries.Add(new ChestEntry{ Player="ALICE", Item="Bois", At=when, Quality=1, Quantity=-2 });
    c.Entries.Add(new ChestEntry{ Player="Bob", Item="Bois", At=when, Quality=1, Quantity=-1 });
    var rows=ChestPlayers.Calculate(c);
    // Alice and ALICE collapse into one row and Bob gets his own, giving two rows.
    Check(rows.Count==2,"Bilan coffre séparé par joueur sans doublon de casse");
    var alice=rows.Single(r=>r.Player=="Alice");
    // Alice's +5 and -2 give deposits 5, withdrawals 2 and net 3 over two movements.
    Check(alice.Deposits==5 && alice.Withdrawals==2 && alice.Net==3 && alice.Movements==2,
      "Dépôts retraits et variation du joueur exacts");
    c.Entries.Add(new ChestEntry{ Player="Alice", Item="Bois", At=when, Quality=2, Quantity=9 });
    // The same player and item at quality 2 forms a separate group.
    Check(ChestPlayers.Calculate(c).Count==3,"Qualités distinctes dans le bilan joueur");
    var other=new GuildChest{ Guild=c.Guild, Name="Autre coffre" };
    Check(ChestPlayers.Calculate(other).Count==0,"Bilan d’un coffre ne mélange aucun autre coffre");
    Check(c.Entries.Count==4,"Calcul ne modifie pas les mouvements enregistrés");
    Console.WriteLine("" + n + " contrôles du bilan joueur réussis.");
  }
}



/// <summary>
/// Price record whose Unit is nullable, so an entry can exist without a price.
/// </summary>
public class ChestPrice {
  public string Variant, Region, Location, Item, Source, Observed, Checked, Method, Markets;
  public decimal? Unit; public int Quality, Samples;
}
/// <summary>
/// Starts at version 1 with an empty list, so a new book can be filled without null checks.
/// </summary>
public class ChestPriceBook { public int Version=1; public List<ChestPrice> Prices=new List<ChestPrice>(); }
}
