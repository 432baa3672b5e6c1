/*
 * Totals one player's fame, harvest, crafts, PvP and journal counts over the window from
 * SilverBook.From(period, now) to now, and picks the top damage dealer from a live combat
 * snapshot. Fame sessions, activity sessions, PvP events and journal entries each add into one
 * DashboardSummary in turn. Any of them can raise Partial, which is never cleared once set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviVan {
    public static class DashboardRules {
        public static DashboardSummary Calculate(
            IEnumerable<ValleTia.FameSession> fame,
            IEnumerable<DorriRel.ActivitySession> activities,
            TeldaRen.JournalBook journal,
            string player,
            string server,
            int period,
            DateTime now) {
            var result = new DashboardSummary();
            var from = SilverBook.From(period, now);
            // Player and server must both match, ignoring case, so differently cased names still
            // count as the same owner.
            Func<string, string, bool> owner = (p, s) => string.Equals(p, player, StringComparison.OrdinalIgnoreCase) && string.Equals(s, server, StringComparison.OrdinalIgnoreCase);

            foreach (var session in fame.Where(x => owner(x.Player, x.Server))) {
                var started = SilverBook.Utc(session.Started);
                var updated = SilverBook.Utc(session.Updated ?? session.Started);
                // Sessions that ended before the window or began after now contribute nothing.
                if (updated < from || started > now) continue;
                // A session wholly inside the window adds its stored total. One that straddles a
                // boundary, such as starting before from and updating after it, is summed row by
                // row instead.
                if (started >= from && updated <= now) result.Fame += session.State.Total;
                else {
                    var rows = session.State.Rows.Where(x => SilverBook.Utc(x.At) >= from && SilverBook.Utc(x.At) <= now);
                    result.Fame += rows.Sum(x => x.Total);
                    // The state counts more entries than it keeps rows for, and the first kept row
                    // is after the window start. Earlier events that may belong to the window are
                    // then not available, so the total is marked Partial.
                    if (session.State.Count > session.State.Rows.Count && session.State.Rows.Count > 0 && SilverBook.Utc(session.State.Rows[0].At) > from) result.Partial = true;
                }
                if (session.State.Partial || session.State.Unconfirmed > 0) result.Partial = true;
            }
            foreach (var session in activities.Where(x => owner(x.Player, x.Server))) {
                var started = SilverBook.Utc(session.Started);
                var updated = SilverBook.Utc(session.Updated ?? session.Started);
                if (updated < from || started > now) continue;
                if (started >= from && updated <= now) {
                    result.Harvest += session.State.Totals.Where(x => x.Kind == "harvest").Sum(x => x.Quantity);
                    result.Crafts += session.State.Totals.Where(x => x.Kind == "craft").Sum(x => x.Quantity);
                } else {
                    var rows = session.State.Rows.Where(x => SilverBook.Utc(x.At) >= from && SilverBook.Utc(x.At) <= now);
                    result.Harvest += rows.Where(x => x.Kind == "harvest").Sum(x => x.Quantity);
                    result.Crafts += rows.Where(x => x.Kind == "craft").Sum(x => x.Quantity);
                    if (session.State.Count > session.State.Rows.Count && session.State.Rows.Count > 0 && SilverBook.Utc(session.State.Rows[0].At) > from) result.Partial = true;
                }
                if (session.State.Partial) result.Partial = true;
            }
            // PvP events come from all of the owner's fame sessions and are deduplicated by
            // EventId, keeping the first one seen. An event recorded by two sessions therefore
            // counts once in both kills and fame.
            var pvp = fame.Where(x => owner(x.Player, x.Server)).SelectMany(x => x.Pvp).Where(x => SilverBook.Utc(x.At) >= from && SilverBook.Utc(x.At) <= now).GroupBy(x => x.EventId).Select(g => g.First()).ToList();
            result.PvpKills = pvp.Count;
            result.PvpFame = pvp.Sum(x => x.Fame);

            // The journal list is newest first and still includes excluded entries; the three
            // counters below skip them.
            result.Journal = journal.Entries.Where(x => owner(x.Player, x.Server) && TeldaRen.JournalRules.Utc(x.At) >= from && TeldaRen.JournalRules.Utc(x.At) <= now).OrderByDescending(x => x.At).ToList();
            result.Visits = result.Journal.Where(x => !x.Excluded && x.Kind == "dungeon_visit").Sum(x => x.Quantity);
            result.Completed = result.Journal.Where(x => !x.Excluded && x.Kind == "dungeon_complete").Sum(x => x.Quantity);
            result.Chests = result.Journal.Where(x => !x.Excluded && x.Kind == "chest_open").Sum(x => x.Quantity);
            result.Partial |= journal.Partial;
            return result;
        }

        public static LiveCombatRow Leader(LiveCombatSnapshot snapshot) {
            if (snapshot == null || snapshot.seconds <= 0 || snapshot.rows == null) return null;
            // Eligible names are the active party when auto_party is set, otherwise the manual
            // list, plus the snapshot's own player, all matched ignoring case.
            var names = new HashSet<string>(
                (snapshot.auto_party ? snapshot.active_party : snapshot.manual_players).Concat(new[] { snapshot.player }),
                StringComparer.OrdinalIgnoreCase);
            // Rows without damage are skipped, and equal DPS is broken by name so the pick is
            // stable. The result is null when no row qualifies.
            return snapshot.rows.Where(x => names.Contains(x.Name) && x.Damage > 0)
                       .OrderByDescending(x => x.Dps)
                       .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                       .FirstOrDefault();
        }
    }
}
