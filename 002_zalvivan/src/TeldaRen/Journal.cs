/*
 * Copies dungeon visits from a live counter into an activity journal. A VisitState gives the
 * counter total and its latest rows, at most 200, numbered consecutively up to Count. Ingest
 * validates that state and adds each unseen row as an Auto entry with id session/No. It stops and
 * marks the book Partial at 10,000 entries, and also marks it Partial when rows older than the
 * retained window were never recorded. It returns whether the book changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeldaRen {
  public class VisitRow { public long No; public string At; public string Kind; }
  public class VisitState { public bool Identified; public long Count; public long Invalid; public List<VisitRow> Rows = new List<VisitRow>(); }
  public class JournalEntry { public string Id; public string At; public string Player; public string Server; public string Kind; public string Source; public bool Excluded; public int Quantity = 1; }
  public class JournalBook { public int Version=1; public bool Partial; public List<JournalEntry> Entries = new List<JournalEntry>(); }

  public static class JournalRules {
    public static DateTime Utc(string value) {
      DateTimeOffset parsed;
      // Only round-trip "o" text with a zero offset passes, so a local-time string with +02:00 is
      // refused.
      if (!DateTimeOffset.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || parsed.Offset != TimeSpan.Zero)
        throw new ArgumentException("Date d’activité invalide.");
      return parsed.UtcDateTime;
    }
    public static string Label(string kind) { return kind=="dungeon_visit"?"Donjon visité":kind=="dungeon_complete"?"Donjon terminé":kind=="chest_open"?"Coffre ouvert":"Autre activité"; }
    public static void Validate(VisitState state) {
      if (state==null || state.Count<0 || state.Count>1000000 || state.Invalid<0 || state.Rows==null || state.Rows.Count!=Math.Min(state.Count,200))
        throw new ArgumentException("Compteur d’entrées invalide.");
      // With Count 250, 200 rows are kept, and they must be numbered 51 through 250 in order.
      long expected=state.Count - state.Rows.Count;
      foreach(VisitRow row in state.Rows){
        if (row==null || row.No!=++expected || row.Kind!="dungeon_visit") throw new ArgumentException("Entrée de donjon invalide.");
        Utc(row.At);
      }
    }
    public static void Validate(JournalBook book) {
      if (book==null || book.Version!=1 || book.Entries==null || book.Entries.Count>10000) throw new ArgumentException("Journal d’activités invalide.");
      var ids=new HashSet<string>();
      foreach(JournalEntry row in book.Entries){
        if (row==null || string.IsNullOrWhiteSpace(row.Id) || row.Id.Length>100 || row.Id.Any(char.IsControl) || !ids.Add(row.Id) ||
          string.IsNullOrWhiteSpace(row.Player) || row.Player.Length>100 || row.Player.Any(char.IsControl) ||
          !new[]{"Europe","Americas","Asia"}.Contains(row.Server) ||
          !new[]{"dungeon_visit","dungeon_complete","chest_open","other"}.Contains(row.Kind) ||
          !new[]{"Auto","Manuel"}.Contains(row.Source) || row.Source=="Auto" && row.Kind!="dungeon_visit" ||
          row.Quantity<1 || row.Quantity>100) throw new ArgumentException("Ligne du journal invalide.");
        Utc(row.At);
      }
    }
    public static bool Ingest(JournalBook book, VisitState state, string session, string player, string server) {
      Validate(state);
      // Ingest does not validate the book, player or server. Only the visit state is checked.
      var seen = new HashSet<string>(book.Entries.Select(x=>x.Id));
      bool changed=false;
      foreach(VisitRow row in state.Rows){
        string id=session + "/" + row.No;
        if (seen.Contains(id)) continue;
        // Once the cap is reached the loop ends, and Partial is set once so repeat calls report no
        // change.
        if (book.Entries.Count>=10000) { if (!book.Partial) { book.Partial=true; changed=true; } break; }
        book.Entries.Add(new JournalEntry{Id=id,At=row.At,Player=player,Server=server,Kind=row.Kind,Source="Auto"});
        seen.Add(id); changed=true;
      }
      // With Count 250 the rows kept are 51–250, so a missing "session/50" means rows 1–50 were
      // never recorded.
      if (state.Count>200 && !seen.Contains(session + "/" + (state.Count-200)) && !book.Partial) { book.Partial=true; changed=true; }
      return changed;
    }
  }
}
