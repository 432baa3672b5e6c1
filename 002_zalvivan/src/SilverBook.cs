/*
 * Builds a silver ledger per owner from wallet entries seen directly and from mail records, so
 * that a mail confirmed as matching a direct entry is counted only once. MergeHistory joins
 * archived history with the entries of the current reports, keyed by report id and entry number.
 * Build then uses that merge, plus the settlements whose key and fingerprint still match a mail,
 * to produce rows and in/out totals for a period given as an index into Periods. Validate checks
 * an archive against fixed limits and the report totals, and ValidSettlement repeats Build's link
 * checks for one settlement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AldeTro;
using CysaVia;

namespace ZalviVan
{
    /// <summary>Carnet de banque : mouvements directs et confirmations courrier jamais additionnés deux fois.</summary>
    public static class SilverBook
    {
        /// <summary>
        /// Labels line up with the period codes 0–4 that From accepts; index 4 means there is no
        /// lower bound.
        /// </summary>
        public static readonly string[] Periods = { "1 jour", "1 semaine", "1 mois", "1 an", "À vie" };

        public static DateTime Utc(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
        }

        public static DateTime From(int period, DateTime now)
        {
            // Converted to UTC so the returned bound compares directly with the times from Utc;
            // for example, period 1 gives now minus seven days.
            now = now.ToUniversalTime();
            switch (period)
            {
                case 0:
                    return now.AddDays(-1);
                case 1:
                    return now.AddDays(-7);
                case 2:
                    return now.AddMonths(-1);
                case 3:
                    return now.AddYears(-1);
                case 4:
                    // MinValue lets every dated entry pass the lower bound in Build, and period 4
                    // also turns on the undated rows.
                    return DateTime.MinValue;
                default:
                    throw new Exception("Période inconnue.");
            }
        }

        /// <summary>
        /// Identifies one wallet entry across history, settlements and rows; report "R" with entry
        /// number 12 gives "R/12".
        /// </summary>
        public static string WalletKey(string report, long number)
        {
            return report + "/" + number.ToString(CultureInfo.InvariantCulture);
        }

        public static string Fingerprint(MailRecord m)
        {
            // Hashes the JSON of a fixed set of mail fields, so a settlement stays valid only
            // while those fields are unchanged. Base64 of a 32-byte SHA-256 digest is always 44
            // characters, which is the length Validate requires.
            using (var h = SHA256.Create())
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(Model.Json().Serialize(new MailTrade
                {
                    Id = m.Id, Type = m.Type, At = m.At, Item = m.Item, Quantity = m.Quantity,
                    OrderQuantity = m.OrderQuantity, Amount = m.Amount, UnitPrice = m.UnitPrice,
                    DistanceFee = m.DistanceFee
                }))));
        }

        /// <summary>
        /// Purchases move silver out (-1) and every other type moves it in (+1). The result is
        /// compared with Math.Sign of a wallet delta, so a zero delta never matches.
        /// </summary>
        public static int Direction(MailRecord m) { return MailRules.Purchase(m.Type) ? -1 : 1; }

        public static bool SameOwner(SilverReport r, MailRecord m) { return MailRules.Owner(r.Player, r.Server).Equals(MailRules.Owner(m.Player, m.Server), StringComparison.OrdinalIgnoreCase); }

        public static List<WalletHistory> MergeHistory(IList<WalletHistory> history, IList<SilverReport> reports)
        {
            // Archived history is kept only for reports that still exist. Entries from the current
            // report states then overwrite archived entries with the same key, so the live state
            // wins.
            var ids = new HashSet<string>(reports.Select(r => r.Id));
            var result = history.Where(h => ids.Contains(h.Report))
                .ToDictionary(x => WalletKey(x.Report, x.Entry.No), x => x);
            foreach (var r in reports)
                foreach (var e in r.State.Entries)
                    result[WalletKey(r.Id, e.No)] = new WalletHistory { Report = r.Id, Entry = e };
            // The cap applies to the merged count, not to either input alone.
            if (result.Count > 20000)
                throw new Exception("Historique des silvers plein (20 000 mouvements). Exporte le carnet avant d’en commencer un nouveau ; aucun ancien mouvement n’est effacé.");
            // Sorting by report id (ordinal) and then entry number gives Build a stable order.
            return result.Values.OrderBy(x => x.Report, StringComparer.Ordinal).ThenBy(x => x.Entry.No).ToList();
        }

        /// <summary>Vérifie l’état d’une archive avant import ou avant de l’appliquer au serveur.</summary>
        public static void Validate(Data d)
        {
            // Uses the same 20,000-entry history cap as MergeHistory and allows at most 5,000
            // settlements.
            if (d.SilverHistory == null || d.SilverHistory.Count > 20000 || d.MailSettlements == null || d.MailSettlements.Count > 5000)
                throw new Exception("Archive du bilan des silvers invalide.");
            var reports = d.SilverReports.ToDictionary(x => x.Id);
            var seen = new HashSet<string>();
            foreach (var h in d.SilverHistory)
            {
                SilverReport r;
                // Each archived entry must name a known report and have a unique wallet key. It is
                // then checked alone, wrapped in a one-entry state whose initial and current
                // balance both equal its own balance.
                if (h == null || h.Entry == null || h.Report == null || !reports.TryGetValue(h.Report, out r) ||
                    !seen.Add(WalletKey(h.Report, h.Entry.No))) throw new Exception("Mouvement archivé invalide.");
                var e = h.Entry;
                SilverRules.Validate(new SilverState { Known = true, Initial = e.Balance, Current = e.Balance, Entries = new List<SilverEntry> { e } });
            }
            foreach (var g in d.SilverHistory.GroupBy(x => x.Report))
            {
                var report = reports[g.Key];
                // Outgoing deltas are negative, so their sum is negated. For example, -30 and -50
                // give 80, which must not exceed the report's Outgoing total.
                if (g.Where(x => x.Entry.Kind == "Entrée").Sum(x => x.Entry.Delta) > report.State.Incoming ||
                    -g.Where(x => x.Entry.Kind == "Sortie").Sum(x => x.Entry.Delta) > report.State.Outgoing)
                    throw new Exception("Archive détaillée supérieure aux totaux du rapport.");
            }
            // The set is reused here to catch duplicate settlement keys.
            seen.Clear();
            foreach (var m in d.MailSettlements)
            {
                // Only Linked settlements need a wallet key.
                if (m == null || string.IsNullOrWhiteSpace(m.Key) || m.Key.Length > 400 || !seen.Add(m.Key) ||
                    m.Fingerprint == null || m.Fingerprint.Length != 44 ||
                    !new[] { "Linked", "External", "Ignore" }.Contains(m.Mode) ||
                    !SilverRules.Date(m.At) || m.Amount < 0 || m.Amount > 1000000000000m ||
                    m.Note == null || m.Note.Length > 500 || (m.Mode == "Linked" && (m.WalletKey == null || m.WalletKey.Length > 100)))
                    throw new Exception("Rapprochement de courrier invalide.");
            }
        }

        public static bool ValidSettlement(MailSettlement s, MailRecord m, IList<WalletHistory> history,
            IList<SilverReport> reports, IList<MailSettlement> settlements, IList<MailRecord> mails)
        {
            // A settlement no longer applies once the mail's key or fingerprint changes; modes
            // other than Linked need no further check.
            if (s == null || s.Key != MailRules.Key(m) || s.Fingerprint != Fingerprint(m)) return false;
            if (s.Mode != "Linked") return true;
            var h = history.FirstOrDefault(x => WalletKey(x.Report, x.Entry.No) == s.WalletKey);
            var r = h == null ? null : reports.FirstOrDefault(x => x.Id == h.Report);
            // A link holds only if the entry exists, the owners match, the sign matches the
            // direction, the entry is Entrée or Sortie, and exactly one active Linked settlement
            // points at this wallet key. This is the same uniqueness rule Build enforces through
            // liveCount.
            return r != null && MailRules.Owner(r.Player, r.Server).Equals(MailRules.Owner(m.Player, m.Server), StringComparison.OrdinalIgnoreCase)
                && Math.Sign(h.Entry.Delta) == Direction(m) && (h.Entry.Kind=="Entrée" || h.Entry.Kind=="Sortie")
                && settlements.Count(x => x.Mode == "Linked" && x.WalletKey == s.WalletKey &&
                    mails.Any(y => x.Key == MailRules.Key(y) && x.Fingerprint == Fingerprint(y))) == 1;
        }

        public static SilverBookResult Build(IList<SilverReport> reports, IList<WalletHistory> history,
            IList<MailRecord> mails, IList<MailSettlement> settlements, string owner, int period, DateTime now)
        {
            var from = From(period, now); var to = now.ToUniversalTime();
            var result = new SilverBookResult();
            var merged = MergeHistory(history, reports);
            var reportIndex = reports.ToDictionary(x => x.Id);
            var historyIndex = merged.ToDictionary(x => WalletKey(x.Report, x.Entry.No));
            var mailIndex = mails.ToDictionary(MailRules.Key);
            var settlementIndex = settlements.ToDictionary(x => x.Key);
            // Settlements whose mail is gone or has changed are dropped, which leaves any changed
            // mail pending.
            var active = settlements.Where(x => mailIndex.ContainsKey(x.Key) &&
                x.Fingerprint == Fingerprint(mailIndex[x.Key])).ToList();
            // Counts active links per wallet entry, so an entry claimed by two mails confirms
            // neither of them.
            var liveCount = active.Where(x => x.Mode == "Linked").GroupBy(x => x.WalletKey)
                .ToDictionary(x => x.Key, x => x.Count());
            var confirmed = new HashSet<string>();
            var confirmedMails = new Dictionary<string, MailRecord>();
            foreach (var s in active)
            {
                // External and Ignore settlements are confirmed without any history check.
                if (s.Mode != "Linked") { confirmed.Add(s.Key); continue; }
                WalletHistory h; if (!historyIndex.TryGetValue(s.WalletKey, out h) || liveCount[s.WalletKey] != 1) continue;
                var r = reportIndex[h.Report]; var m = mailIndex[s.Key];
                if (!MailRules.Owner(r.Player, r.Server).Equals(MailRules.Owner(m.Player, m.Server), StringComparison.OrdinalIgnoreCase) ||
                    Math.Sign(h.Entry.Delta) != Direction(m) || (h.Entry.Kind!="Entrée" && h.Entry.Kind!="Sortie")) continue;
                // Keying by wallet entry lets the direct row show the mail's label instead of the
                // entry's category.
                confirmed.Add(s.Key); confirmedMails.Add(s.WalletKey, m);
            }
            // A null owner selects every report. The index holds all merged entries, not only
            // those inside the period, for the undated remainders computed below.
            var owners = new HashSet<string>(reports.Where(r => owner == null || MailRules.Owner(r.Player, r.Server)
                .Equals(owner, StringComparison.OrdinalIgnoreCase)).Select(r => r.Id)); var index = merged.ToLookup(x => x.Report, x => x.Entry);
            foreach (var h in merged.Where(x => owners.Contains(x.Report)))
            {
                var entry = h.Entry; var r = reportIndex[h.Report];
                // Earliest is updated before the period filter, so it covers all owned history.
                if (result.Earliest == null || Utc(entry.At) < Utc(result.Earliest)) result.Earliest = entry.At;
                var t = Utc(entry.At); if (t < from || t > to) continue;
                // Only Entrée and Sortie entries carry a delta; other kinds are listed but
                // excluded from the totals.
                var direct = entry.Kind == "Entrée" || entry.Kind == "Sortie";
                MailRecord cm;
                var hasMail = confirmedMails.TryGetValue(WalletKey(h.Report, entry.No), out cm);
                result.Rows.Add(new SilverBookRow { Key = WalletKey(h.Report, entry.No), At = entry.At,
                    Source = "Direct", Detail = !hasMail ? entry.Category + " · " + entry.Note : MailRules.Label(cm.Type) + " · " + MailItems.Label(cm.Item),
                    Status = !direct ? "Référence / écart · exclu" : (hasMail ? "Courrier rapproché · compté une fois" : "Observé"),
                    Delta = direct ? entry.Delta : (decimal?)null, Owner = MailRules.Owner(r.Player, r.Server) });
            }
            // Historique sans archive détaillée (migration ancienne) : total conservé,
            // jamais daté, donc jamais soustrait à une période limitée.
            foreach (var r in reports.Where(r => owners.Contains(r.Id)))
            {
                var old = index[r.Id];
                // Undated remainder is the report total minus the archived detail, floored at
                // zero; for example, Incoming 500 with archived entries of 350 leaves 150.
                var unknownIn = Math.Max(0, r.State.Incoming - old.Where(x=>x.Kind=="Entrée").Sum(x=>x.Delta));
                // Archived outgoing deltas are negative, so adding them subtracts; for example,
                // Outgoing 200 with archived -120 leaves 80.
                var unknownOut = Math.Max(0, r.State.Outgoing + old.Where(x=>x.Kind=="Sortie").Sum(x=>x.Delta));
                result.UnknownIncoming += unknownIn; result.UnknownOutgoing += unknownOut;
                // Unknown totals are always accumulated, but their rows are emitted only for
                // period 4 because they have no date.
                if (period == 4 && (unknownIn > 0 || unknownOut > 0))
                {
                    if (unknownIn > 0) result.Rows.Add(new SilverBookRow { Key = r.Id + "/old-in", Source = "Direct ancien",
                        Detail = "Total conservé avant l’archive détaillée", Status = "Date indisponible · à vie seulement",
                        Delta = unknownIn, Owner = MailRules.Owner(r.Player, r.Server) });
                    if (unknownOut > 0) result.Rows.Add(new SilverBookRow { Key = r.Id + "/old-out", Source = "Direct ancien",
                        Detail = "Total conservé avant l’archive détaillée", Status = "Date indisponible · à vie seulement",
                        Delta = -unknownOut, Owner = MailRules.Owner(r.Player, r.Server) });
                }
            }
            var ownerMails = mails.Where(x => owner == null || MailRules.Owner(x.Player, x.Server)
                .Equals(owner, StringComparison.OrdinalIgnoreCase));
            foreach (var m in ownerMails)
            {
                MailSettlement s; settlementIndex.TryGetValue(MailRules.Key(m), out s);
                var confirmedNet = confirmed.Contains(MailRules.Key(m));
                // For an External settlement, the settlement's date replaces the mail's date.
                var date = confirmedNet && s.Mode == "External" ? s.At : m.At;
                if (result.Earliest == null || Utc(date) < Utc(result.Earliest)) result.Earliest = date;
                if (Utc(date) < from || Utc(date) > to) continue;
                // Only External rows add a delta: the settled amount signed by the mail's
                // direction. Linked mails are already counted in the direct row, and ignored or
                // pending mails add nothing.
                var mailOnly = confirmedNet && s.Mode == "External"; var pending = !confirmedNet;
                result.Rows.Add(new SilverBookRow { Key = "mail/" + MailRules.Key(m), MailKey = MailRules.Key(m), At = date,
                    Source = "Courrier", Detail = MailRules.Label(m.Type) + " · " + MailItems.Label(m.Item) + " × " + m.Quantity + " · annoncé " + m.Amount.ToString("N2"),
                    Status = pending ? "À vérifier · non additionné" : (s.Mode == "Linked" ? "Déjà compté dans le direct" : (mailOnly ? "Net confirmé hors direct" : "Exclu par toi")),
                    Delta = mailOnly ? s.Amount * Direction(m) : (decimal?)null,
                    Owner = MailRules.Owner(m.Player, m.Server) });
                if (pending) result.Pending++;
            }
            // Totals come from the rows, so rows with a null delta drop out, and undated
            // remainders count only when period 4 added them.
            result.Incoming = result.Rows.Where(x => x.Delta > 0).Sum(x => x.Delta.Value);
            result.Outgoing = -result.Rows.Where(x => x.Delta < 0).Sum(x => x.Delta.Value);
            // Rows are sorted newest first, with ties broken by ordinal key so the order is
            // deterministic.
            result.Rows = result.Rows.OrderByDescending(x => x.At).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
            return result;
        }
    }

}
