/*
 * Turns local market order rows into batches for the site. Batch checks the group as a whole, then
 * Map validates and converts each row, resolving the location id to a city name and writing
 * observed and expiry times as round-trip UTC strings. Any failing row throws, so a batch is
 * either fully mapped or refused.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalviVan
{
  public class SiteMarketOrder
  {
    public string id, item, city, side;
    public int quality;
    public decimal price;
    public long quantity;
    public string observed, expires;
  }

  public class SiteMarketBatch
  {
    public string region;
    public SiteMarketOrder[] orders;
  }

  public class SiteMarketAck
  {
    public string actor;
    public long checked_at;
    public int accepted;
  }

  public static class SiteMarketRules
  {
    public static string City(string id)
    {
      // Ids outside this list return null, which Map rejects.
      switch (id)
      {
        case "7": return "Thetford";
        case "1002": return "Lymhurst";
        case "2004": return "Bridgewatch";
        case "3003": return "Black Market";
        case "3005": return "Caerleon";
        case "3008": return "Martlock";
        case "4002": return "Fort Sterling";
        case "5003": return "Brecilien";
        default: return null;
      }
    }

    // Only complete, confirmed local observations cross the app boundary.
    public static SiteMarketOrder Map(LanleTo.MarketOrder row, DateTime now)
    {
      LanleTo.MarketRules.Validate(row);
      var city = City(row.Location);
      var observed = LanleTo.MarketRules.Utc(row.Observed);
      // Item ids must be T1 to T8, an underscore, then uppercase letters, digits or underscores,
      // with an optional @1 to @4 suffix. Also refused: observations older than one hour or more
      // than two minutes ahead, missing or past expiries, expiries beyond 366 days, and prices
      // over 10^10.
      if (city == null || !Regex.IsMatch(row.Item,
          "\\AT[1-8]_[A-Z0-9_]+(?:@[1-4])?\\z") || observed < now.AddHours(-1)
        || observed > now.AddMinutes(2) || string.IsNullOrEmpty(row.Expires)
        || LanleTo.MarketRules.Utc(row.Expires) <= now
        || LanleTo.MarketRules.Utc(row.Expires) > now.AddDays(366) || row.Price > 10000000000m)
        throw new Exception("Offre non transférable : lieu, date ou expiration non vérifiable.");
      return new SiteMarketOrder {
        id = row.Id, item = row.Item, city = city,
        side = row.Side, quality = row.Quality, price = row.Price,
        quantity = row.Quantity,
        observed = observed.ToString("o"), expires = LanleTo.MarketRules.Utc(row.Expires).ToString("o") };
    }

    public static SiteMarketBatch Batch(
      System.Collections.Generic.IEnumerable<LanleTo.MarketOrder> rows,
      DateTime now)
    {
      // Rows are materialized once. The batch needs 1 to 40 rows, a single region and distinct ids
      // before any row is mapped.
      var all = rows.ToArray();
      if (all.Length == 0 || all.Length > 40
        || all.Select(r => r.Region).Distinct().Count() != 1
        || all.Select(r => r.Id).Distinct().Count() != all.Length)
        throw new Exception("Un seul serveur, 40 offres différentes maximum.");
      // The region comes from the first row, which the distinct check makes equal to all the
      // others.
      return new SiteMarketBatch { region = all[0].Region,
        orders = all.Select(r => Map(r, now)).ToArray() };
    }
  }
}
