/*
 * Self-checks for guild treasury and energy imports: parsing exported registers, merging them into
 * an account archive, totals, filtering, export and save-file handling. Most steps start from the
 * three-row sample parsed into rows. The account a, built by merging those rows, is reused by the
 * later filter, validation and export checks. Check throws on the first failed condition; Reject
 * passes only when its action throws. Some steps mutate shared objects and restore them, so the
 * order matters.
 */
using System;
using System.Linq;

namespace ZalviVan {
  // Contrôles verrouillés : bilan exact, réimport sans doublon et rejet atomique des erreurs.
  public static class GuildAccountChecks {
    private static int count;
    private static void Check(bool b, string n) {
      if (!b) throw new Exception(n);
      count++;
      Console.WriteLine("OK : " + n);
    }

    private static void Reject(Action a, string n) {
      bool b = false;
      try {
        a();
      } catch {
        b = true;
      }

      Check(b, n);
    }

    public static string Example() {
      // Tab-separated, fully quoted, four-column register with a header and three rows: Alice
      // −4470922, Bob 30000000, Alice −750000 for a chest purchase.
      return "\"Date\"\t\"Joueur\"\t\"Raison\"\t\"Quantité\"\n" +
        "\"2026-11-05 06:59:04\"\t\"Alice\"\t\"Retrait\"\t\"-4470922\"\n" +
        "\"2026-10-28 06:32:39\"\t\"Bob\"\t\"Dépôt\"\t\"30000000\"\n" +
        "\"2026-10-24 09:59:51\"\t\"Alice\"\t\"Achat d'un coffre de guilde à Île fictive\"\t\"-750000\"";
    }

    public static void Run() {
      var rows = GuildAccounts.Parse(Example());
      var a = new GuildAccount { Guild = "Guilde fictive" };
      string now = DateTime.UtcNow.ToString("o");
      Check(rows.Count == 3 && rows[0].Amount == -4470922 && rows[1].Amount == 30000000L, "Registre quatre colonnes : montants exacts sans arrondi k");
      Check(rows[2].Reason.Contains("coffre") && rows[2].Amount == -750000, "Raison détaillée d’une dépense conservée");
      Check(GuildAccounts.Date(rows[0].Date).Kind == DateTimeKind.Unspecified, "Fuseau absent préservé sans conversion inventée");
      // The first merge adds all 3 rows; merging the identical page again adds 0.
      Check(GuildAccounts.Merge(a, rows, now) == 3 && GuildAccounts.Merge(a, rows, now) == 0, "Même page réimportée sans double comptage");
      // Changing a parsed row after merging shows the archive kept its own values. The amount is
      // restored because later checks compare against rows.
      rows[0].Amount = -1;
      Check(a.Entries[0].Amount == -4470922, "Archive indépendante des objets de l’import");
      rows[0].Amount = -4470922;
      // Net sum: 30000000 − 4470922 − 750000 = 24779078. Alice's outgoing is 4470922 + 750000 =
      // 5220922, held as a positive figure.
      Check(GuildAccounts.Totals(a.Entries).Sum(x => x.Net) == 24779078, "Variation exacte entrées moins sorties");
      Check(GuildAccounts.Totals(a.Entries).Single(x => x.Player == "Alice").Outgoing == 5220922, "Retraits et achats réunis dans les sorties");
      // Only the first row falls on 5 November, so equal bounds on that day must return exactly
      // one row.
      Check(GuildAccounts.Filter(a, new DateTime(2026, 11, 5), new DateTime(2026, 11, 5), "", 0).Count() == 1, "Période inclut les deux bornes du jour");
      // With last argument 2, the only match for "coffre" is the purchase; with 1, the only match
      // for "bob" is the deposit.
      Check(GuildAccounts.Filter(a, null, null, "coffre", 2).Single().Reason == rows[2].Reason, "Recherche sur la raison et filtre sorties");
      Check(GuildAccounts.Filter(a, null, null, "bob", 1).Single().Amount == 30000000L, "Recherche joueur sans distinction de casse");
      // ToList forces any deferred evaluation inside the lambda, so the range error is raised
      // within Reject.
      Reject(() => GuildAccounts.Filter(a, DateTime.Today, DateTime.Today.AddDays(-1), "", 0).ToList(), "Période inversée refusée");

      var energyAccount = new GuildAccount { Guild = "Fictive", Kind = "energy" };
      // Replaced amounts −10, 17 and −10 give a net of −3 energy units.
      var energyRows = GuildAccounts.Parse(Example().Replace("-4470922", "-10").Replace("30000000", "17").Replace("-750000", "-10"));
      GuildAccounts.Merge(energyAccount, energyRows, now);
      Check(GuildAccounts.Totals(energyAccount.Entries).Sum(x => x.Net) == -3, "Énergie : bilan exact en unités d’énergie");
      var sameRow = new GuildAccount { Guild = "Fictive" };
      // Merge counts multiplicity: 2 on the first merge, 0 on repeat, 0 for a page with one copy,
      // and 1 when a page shows three copies.
      var duplicate = new GuildAccountEntry[] { rows[0], rows[0] };
      Check(GuildAccounts.Merge(sameRow, duplicate, now) == 2 && GuildAccounts.Merge(sameRow, duplicate, now) == 0, "Multiplicité d’une page préservée sans doublon au réimport");
      Check(GuildAccounts.Merge(sameRow, new[] { rows[0] }, now) == 0, "Page partiellement recouvrante n’ajoute pas une ligne déjà connue");
      Check(GuildAccounts.Merge(sameRow, new[] { rows[0], rows[0], rows[0] }, now) == 1, "Nouvelle multiplicité supérieure ajoute seulement la différence");
      // A BOM prefix and a trailing repeated header still yield the 3 data rows.
      Check(GuildAccounts.Parse("\uFEFF" + Example() + "\n\"Date\"\t\"Joueur\"\t\"Raison\"\t\"Quantité\"").Count == 3, "BOM et en-tête répété acceptés");
      Check(GuildAccounts.Parse(Example().Replace('\t', ';')).Count == 3, "Import CSV séparateur point-virgule");
      Check(GuildAccounts.Parse(Example().Replace("Alice", "A,lice").Replace('\t', ',')).Count == 3, "CSV avec virgule dans un champ entre guillemets");
      Check(GuildAccounts.Parse(Example().Replace("d'un coffre", "d'un \"\"coffre\"\"")).Last().Reason.Contains("\"coffre\""), "Guillemets échappés conservés");
      // Each rejected variant changes one value in the sample, and Parse must throw rather than
      // estimate. The cases cover abbreviations, thousands separators, signs contradicting the
      // reason, zero, impossible or ambiguous dates and a changed header.
      Reject(() => GuildAccounts.Parse(Example().Replace("-4470922", "-4.47m")), "Montant abrégé rejeté sans estimation");
      Reject(() => GuildAccounts.Parse(Example().Replace("-4470922", "4,470,922")), "Séparateurs ambigus rejetés");
      Reject(() => GuildAccounts.Parse(Example().Replace("-4470922", "4470922")), "Retrait positif incohérent refusé");
      Reject(() => GuildAccounts.Parse(Example().Replace("30000000", "-30000000")), "Dépôt négatif incohérent refusé");
      Reject(() => GuildAccounts.Parse(Example().Replace("-4470922", "0")), "Mouvement nul refusé");
      Reject(() => GuildAccounts.Parse(Example().Replace("2026-11-05", "2026-02-30")), "Date impossible refusée");
      Reject(() => GuildAccounts.Parse(Example().Replace("2026-11-05 06:59:04", "11/05/2026 06:59:04")), "Format date ambigu refusé");
      Reject(() => GuildAccounts.Parse(Example().Replace("Quantité", "Objet")), "Export de type différent refusé");
      Reject(() => GuildAccounts.Parse(string.Join("\n", Example().Split('\n').Skip(1))), "En-tête requis pour protéger l’affectation du registre");
      // A truncated two-column row makes the whole import fail, not just that row.
      Reject(() => GuildAccounts.Parse(Example() + "\n\"2026-11-05 07:00:00\"\t\"Cassé\""), "Ligne invalide fait refuser tout l’import");
      Reject(() => GuildAccounts.Parse(Example().Replace("-4470922", "-1000000000001")), "Montant hors plafond refusé");
      Reject(() => GuildAccounts.Parse(new string('x', 1000001)), "Import surdimensionné refusé");
      // An archive pre-filled with 30000 entries must refuse the merge and keep exactly those
      // entries.
      var big = new GuildAccount { Guild = "Fictive", Entries = Enumerable.Range(0, 30000).Select(i => new GuildAccountEntry { Date = rows[0].Date, Player = "Fictif" + i, Reason = "Dépôt", Amount = 1 }).ToList() };
      Reject(() => GuildAccounts.Merge(big, rows, now), "Archive pleine refuse l’ajout atomiquement");
      Check(big.Entries.Count == 30000, "Aucune éviction silencieuse d’anciennes opérations");
      var data = new Data();
      data.GuildAccounts.Add(a);
      // A silver account and an energy account of the same guild coexist, and validation leaves
      // the personal ledger and silver history empty.
      data.GuildAccounts.Add(new GuildAccount { Guild = a.Guild, Kind = "energy" });
      Model.Validate(data);
      Check(data.Ledger.Count == 0 && data.SilverHistory.Count == 0, "Comptes de guilde séparés des silvers personnels");
      Data saved = Model.ReadData(Model.Json().Serialize(data));
      Check(saved.GuildAccounts.Count == 2 && saved.GuildAccounts[0].Entries.Count == 3, "Carnet complet conserve les deux types de comptes");
      // A version 5 document without guild accounts loads with an empty list.
      Data old = Model.ReadData("{\"Version\":5,\"Sessions\":[],\"Ledger\":[],\"Combats\":[],\"Routes\":[],\"Reports\":[],\"Gathering\":[],\"Crafts\":[],\"GuildPreferences\":{},\"GuildChests\":[]}");
      Check(old.GuildAccounts.Count == 0, "Ancien carnet v5 repris avec archive de comptes vide");
      // The upper-cased name still counts as the same guild, server and kind; RemoveAt(2) drops
      // that duplicate again.
      data.GuildAccounts.Add(new GuildAccount { Guild = a.Guild.ToUpperInvariant() });
      Reject(() => Model.Validate(data), "Même guilde serveur devise ne peut être créée deux fois");
      data.GuildAccounts.RemoveAt(2);
      // Text starting with = or @ must gain a leading apostrophe, and ";-10" shows semicolon
      // separation with the signed amount.
      string export = GuildAccounts.Export(a, new[] { new GuildAccountEntry { Date = rows[0].Date, Player = "=FORMULE()", Reason = "@texte", Amount = -10 } });
      Check(export.Contains("'=") && export.Contains("'@") && export.Contains(";-10"), "Export protège les textes des formules et conserve les montants signés");
      // The two lines are one header and Bob's single entry.
      Check(GuildAccounts.Export(a, GuildAccounts.Filter(a, null, null, "Bob", 0)).Split('\n').Length == 2, "Export suit exactement les filtres");
      Console.WriteLine(count + " contrôles trésorerie et énergie réussis.");
    }
  }
}
