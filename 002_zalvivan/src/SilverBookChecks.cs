/*
 * Runs assertions against SilverBook's unified silver ledger. It covers period start bounds, the
 * incoming, outgoing and net totals built from meter reports and their merged history, and how
 * market mails count once a settlement links, externally confirms or ignores them. Check throws on
 * the first failed expectation and otherwise counts and prints it, while Reject expects its action
 * to throw. One Data instance is mutated throughout, so later expectations depend on earlier
 * settlements, removals and history merges. The run ends with JSON round trips, archive
 * validation, two saves through a Store in a temporary folder, and a reconciliation case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeTro;
using CysaVia;

namespace ZalviVan
{
  // Strict arithmetic and persistence checks for the unified silver book.
  public static class SilverBookChecks
  {
    /// <summary>
    /// A fixed UTC instant stands for the present, so every period boundary and relative date below
    /// is reproducible.
    /// </summary>
    static DateTime now = new DateTime(2026, 11, 5, 12, 0, 0, DateTimeKind.Utc);
    static int count;

    static void Check(bool b, string n)
    {
      if (!b) throw new Exception(n);
      count++;
      Console.WriteLine("OK : " + n);
    }

    static void Reject(Action a, string n)
    {
      bool b = false;
      try { a(); }
      catch { b = true; }
      Check(b, n);
    }

    static string Date(DateTime t) { return t.ToString("o"); }

    /// <summary>
    /// Builds a report whose journal is Relevé initial (No 1, 100), Entrée (No 2, +100 to 200) and
    /// Sortie (No 3, -40 to 160): incoming 100, outgoing 40, net 60.
    /// </summary>
    static SilverReport Report(string player)
    {
      var m = new SilverMeter();
      m.Baseline(1000000); // 100
      m.Balance(2000000); // entry 100
      m.Balance(1600000); // outgoing 40
      var s = m.Snapshot(10);
      // Entry dates are rewritten on the snapshot copy so that they fall inside every period
      // measured from the fixed now.
      foreach (var e in s.Entries) e.At = Date(now.AddMinutes(-5));
      return new SilverReport { Id = Guid.NewGuid().ToString(), Player = player,
        Server = "Europe", Started = Date(now.AddMinutes(-10)),
        Updated = Date(now), State = s };
    }

    static MailRecord Mail(long id)
    {
      return new MailRecord { Id = id, Type = MailRules.Types[1],
        At = Date(now.AddMinutes(-4)), Item = "T4_BAG", Quantity = 1,
        OrderQuantity = 1, Amount = 100, Player = "Alice",
        Server = "Europe", ImportedAt = Date(now) };
    }

    static MailSettlement Decision(MailRecord m, string mode,
      decimal amount, string at, string wallet)
    {
      return new MailSettlement { Key = MailRules.Key(m),
        Fingerprint = SilverBook.Fingerprint(m), Mode = mode,
        Amount = amount, At = at, WalletKey = wallet };
    }

    static SilverBookResult Build(Data d, int period)
    {
      return SilverBook.Build(d.SilverReports, d.SilverHistory, d.MarketMails,
        d.MailSettlements, null, period, now);
    }

    public static void Run()
    {
      Check(Enumerable.SequenceEqual(SilverBook.Periods,
        new[] { "1 jour", "1 semaine", "1 mois", "1 an", "À vie" }),
        "Cinq durées du bilan disponibles");
      Check(SilverBook.From(0, now) == now.AddHours(-24)
        && SilverBook.From(1, now) == now.AddDays(-7),
        "Jour et semaine glissants");
      Check(SilverBook.From(2, now) == now.AddMonths(-1)
        && SilverBook.From(3, now) == now.AddYears(-1)
        && SilverBook.From(4, now) == DateTime.MinValue,
        "Mois, année et vie entière");
      // From a leap day, going back one year must land on day 28 of the month.
      Check(SilverBook.From(3, new DateTime(2024, 2, 29, 12, 0, 0,
        DateTimeKind.Utc)).Day == 28, "Année bissextile gérée");

      var d = new Data();
      // With no reports or mails nothing is invented, so both net and pending stay 0.
      Check(Build(d, 4).Net == 0 && Build(d, 4).Pending == 0,
        "Carnet vide sans gain fictif");
      var a = Report("Alice");
      d.SilverReports.Add(a);
      // Merging copies the report's dated movements into the history archive that later builds
      // read.
      d.SilverHistory = SilverBook.MergeHistory(d.SilverHistory, d.SilverReports);
      var before = Build(d, 4);
      Check(before.Incoming == 100 && before.Outgoing == 40 && before.Net == 60,
        "Bilan direct repris de l’ancien carnet");

      var linkedMail = Mail(1);
      d.MarketMails.Add(linkedMail);
      // An unsettled mail adds nothing to the totals and is counted as pending instead.
      var awaitingPayment = Build(d, 4);
      Check(awaitingPayment.Net == 60 && awaitingPayment.Pending == 1,
        "Courrier reçu non additionné aveuglément au direct");
      // Wallet key 2 points at the report's Entrée movement (No 2), the +100 income.
      var wallet = SilverBook.WalletKey(a.Id, 2);
      d.MailSettlements.Add(Decision(linkedMail, "Linked", 0, linkedMail.At, wallet));
      var linked = Build(d, 4);
      Check(linked.Net == 60 && linked.Pending == 0
        && linked.Rows.Count(x => x.Status.StartsWith("Courrier rapproché")) == 1,
        "Courrier lié : une seule entrée comptée");
      // Settled as an external payment of 90 dated three days back, the mail adds 90 outside the
      // live meter: 60 + 90 = 150.
      d.MailSettlements[0] = Decision(linkedMail, "External", 90, Date(now.AddDays(-3)), null);
      var external = Build(d, 4);
      Check(external.Net == 150 && external.Pending == 0,
        "Net hors direct confirmé ajouté une fois");
      // The one-day period starts after the payment date and stays at 60, while the one-week
      // period includes the payment.
      Check(Build(d, 0).Net == 60 && Build(d, 1).Net == 150,
        "Période suit la vraie date de paiement confirmée");

      // Payload change resets the settlement and keeps the game total counted.
      linkedMail.Amount = 110;
      // Changing the amount must invalidate the settlement recorded for the old payload, which
      // drops the 90 and reopens the mail as pending.
      var modified = Build(d, 4);
      Check(modified.Net == 60 && modified.Pending == 1,
        "Courrier modifié : ancien net suspendu et contrôle rouvert");
      d.MailSettlements[0] = Decision(linkedMail, "Ignore", 0, linkedMail.At, null);
      Check(Build(d, 4).Net == 60 && Build(d, 4).Pending == 0,
        "Exclusion explicite conservée");

      var sale = Mail(2);
      sale.Type = MailRules.Types[0];
      d.MarketMails.Add(sale);
      d.MailSettlements.Add(Decision(sale, "External", 30, sale.At, null));
      // With the first mail ignored, an external 30 is subtracted: net 60 - 30 = 30 and outgoing
      // 40 + 30 = 70.
      Check(Build(d, 4).Net == 30 && Build(d, 4).Outgoing == 70,
        "Achat hors direct confirmé soustrait");
      var refund = Mail(3);
      refund.Type = MailRules.Types[4];
      d.MarketMails.Add(refund);
      d.MailSettlements.Add(Decision(refund, "External", 15, refund.At, null));
      // An external 15 for this mail type adds to incoming (100 + 15 = 115) and to net (30 + 15 =
      // 45).
      Check(Build(d, 4).Net == 45 && Build(d, 4).Incoming == 115,
        "Remboursement reçu positif sans devenir une vente");
      // Key 3 is the Sortie movement, which the check expects to be refused as the link target for
      // this mail.
      d.MailSettlements[0] = Decision(linkedMail, "Linked", 0, linkedMail.At,
        SilverBook.WalletKey(a.Id, 3));
      Check(Build(d, 4).Pending == 1, "Lien vente vers une sortie refusé au calcul");
      d.MailSettlements[0] = Decision(linkedMail, "Linked", 0, linkedMail.At, wallet);
      var duplicate = Mail(4);
      d.MarketMails.Add(duplicate);
      d.MailSettlements.Add(Decision(duplicate, "Linked", 0, duplicate.At, wallet));
      // Two mails linked to the same wallet movement must both stay pending rather than be counted
      // twice.
      Check(Build(d, 4).Pending == 2, "Deux courriers associés au même mouvement restent à vérifier");
      d.MarketMails.Remove(duplicate);
      // Index 3 is the duplicate's settlement, the last one added.
      d.MailSettlements.RemoveAt(3);
      a.Player = "Bob";
      // Renaming the report's player breaks the link to Alice's mail, which returns to pending.
      Check(Build(d, 4).Pending == 1, "Lien entre personnages refusé au calcul");
      a.Player = "Alice";
      // The filter takes the form server • player. There is no Bob report, so nothing may be
      // returned.
      var other = SilverBook.Build(d.SilverReports, d.SilverHistory,
        d.MarketMails, d.MailSettlements, "Europe • Bob", 4, now);
      Check(other.Rows.Count == 0 && other.Net == 0, "Filtre personnage et serveur isolé");

      d.MailSettlements.Clear();
      d.MarketMails.Clear();
      // Exact lower bound and a movement just before it.
      a.State.Entries[1].At = Date(now.AddDays(-1));
      // One tick earlier falls just before the one-day start of now minus 24 hours, so the -40 is
      // excluded.
      a.State.Entries[2].At = Date(now.AddDays(-1).AddTicks(-1));
      d.SilverHistory = SilverBook.MergeHistory(d.SilverHistory, d.SilverReports);
      Check(Build(d, 0).Incoming == 100 && Build(d, 0).Outgoing == 0,
        "Borne de début incluse, mouvement précédent exclu");
      // A movement one second after now lies beyond the build time and is not counted even for the
      // lifetime period.
      a.State.Entries[1].At = Date(now.AddSeconds(1));
      d.SilverHistory = SilverBook.MergeHistory(d.SilverHistory, d.SilverReports);
      Check(Build(d, 4).Incoming == 0, "Mouvement futur exclu");
      // Truncated exported session: keep all-time totals but not dated parts.
      a = Report("Alice");
      d.SilverReports[0] = a;
      d.SilverHistory.Clear();
      // Removing Entries[1] drops the dated +100 while the state's Incoming still holds 100. The
      // build is expected to report that amount as undated UnknownIncoming.
      a.State.Entries.RemoveAt(1);
      var truncated = Build(d, 4);
      Check(truncated.Net == 60 && truncated.UnknownIncoming == 100,
        "Ancien journal tronqué : total à vie préservé");
      // Over one day only the dated -40 counts, giving net -40, while the undated 100 stays
      // outside the period.
      Check(Build(d, 0).Net == -40 && Build(d, 0).UnknownIncoming == 100,
        "Ancienne entrée sans date ne pollue pas une période courte");
      // If SilverReports was cleared first, the persisted archive still has the
      // dated movement and the same short period stays exact.
      a = Report("Alice");
      d.SilverReports[0] = a;
      // The archive is rebuilt from the full report before the entry is removed, so the dated +100
      // survives in it.
      d.SilverHistory = SilverBook.MergeHistory(new List<WalletHistory>(),
        d.SilverReports);
      a.State.Entries.RemoveAt(1);
      Check(Build(d, 0).Net == 60 && Build(d, 0).UnknownIncoming == 0,
        "Archive conserve la date après disparition du journal court");

      var archived = SilverBook.MergeHistory(d.SilverHistory, d.SilverReports);
      // Merging the same report again must leave exactly the three archived movements, with no
      // duplicates.
      Check(archived.Count == 3, "Réception répétée sans doublon d’archive");
      var loaded = Model.ReadData(Model.Json().Serialize(d));
      Check(loaded.SilverHistory.Count == 3 && Build(loaded, 4).Net == 60,
        "Archive détaillée persistée et relue");
      // Appending an existing archive item must make validation throw. The item is removed again
      // right after.
      d.SilverHistory.Add(d.SilverHistory[0]);
      Reject(() => Model.Validate(d), "Doublon d’archive refusé");
      d.SilverHistory.RemoveAt(3);
      // Pointing the archive at a report id that does not exist must be refused as orphaned.
      d.SilverHistory[0].Report = Guid.NewGuid().ToString();
      Reject(() => Model.Validate(d), "Archive orpheline refusée");

      // Deleting a report/history cannot leave an invisible payout offset.
      d = new Data();
      a = Report("Alice");
      d.SilverReports.Add(a);
      var revoked = Mail(10);
      d.MarketMails.Add(revoked);
      d.MailSettlements.Add(Decision(revoked, "Linked", 0, revoked.At,
        SilverBook.WalletKey(a.Id, 2)));
      // Clearing the reports leaves the settlement pointing at a vanished movement. It must go
      // back to pending rather than keep its income.
      d.SilverReports.Clear();
      var revokedNet = Build(d, 4);
      Check(revokedNet.Pending == 1 && revokedNet.Net == 0,
        "Rapport supprimé : pas de revenu fantôme depuis son lien");

      // A version 2 book without silver fields must load with an empty archive.
      var old = Model.ReadData("{\"Version\":2,\"Sessions\":[],\"Ledger\":[],"
        + "\"Combats\":[],\"Routes\":[]}");
      Check(old.SilverHistory.Count == 0,
        "Migration vieux carnet sans solde inventé");

      // Two successive saves keep archived entries after the running total drops.
      var folder = Path.Combine(Path.GetTempPath(),
        "cysavia-book-" + Guid.NewGuid());
      try
      {
        var store = new Store(Path.Combine(folder, "book.json"));
        a = Report("Alice");
        store.Data.SilverReports.Add(a);
        store.Save();
        // The second save follows removal of the dated Entrée, and the reloaded file must still
        // hold all three archived movements.
        a.State.Entries.RemoveAt(1);
        store.Save();
        Check(new Store(store.PathName).Data.SilverHistory.Count == 3,
          "Sauvegardes successives gardent les anciens mouvements détaillés");
      }
      finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

      // Reference changes remain excluded from gains.
      var changing = new SilverMeter();
      changing.Baseline(1000000);
      changing.Balance(1100000);
      changing.Baseline(5000000); // missed zone/session gap
      // The journal is Relevé initial, Entrée +10, Raccord +390, and Validate's identity holds as
      // 100 + 10 - 0 + 390 = 500.
      var cs = changing.Snapshot(60);
      foreach (var e in cs.Entries) e.At = Date(now.AddMinutes(-1));
      a = Report("Alice");
      a.State = cs;
      d = new Data();
      d.SilverReports.Add(a);
      // Only the +10 counts as gain. The starting reading and the reconciliation appear as rows
      // with a null Delta.
      Check(Build(d, 4).Net == 10 && Build(d, 4).Rows.Count(x => x.Delta == null) == 2,
        "Solde de départ et raccord de zone exclus du gain");
      Console.WriteLine(count + " contrôles bilan unifié des silvers réussis.");
    }
  }
}
