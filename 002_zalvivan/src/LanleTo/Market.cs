/*
 * Defines the market offer record, the batch a reader reports, and a bounded offer cache, along
 * with static rules that check and merge them. Validating a batch validates each of its orders.
 * Validating a cache also rejects two orders that share a key. Merge validates all input first,
 * then upserts each offer by region, location, side and id, keeping the newer observation. It then
 * drops rows that are stale or expired, caps the cache at Limit, and adds the number dropped to
 * Removed. All dates are round-trip "o" strings with a zero offset, read through Utc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace LanleTo
{
    /// <summary>
    /// RawPrice holds the price scaled by 10000, so RawPrice 12345000 gives Price 1234.5. An empty
    /// Expires means the offer has no expiry.
    /// </summary>
    public class MarketOrder
    {
        public string Id;
        public string Item;
        public string Region;
        public string Location;
        public string Side;
        public string Expires = "";
        public string Group = "";
        public int Quality;
        public int Enchantment;
        public long RawPrice;
        /// <summary>
        /// Keeps the computed Price out of JSON, so only RawPrice is stored, and Merge's serialized
        /// comparison sees only the stored fields.
        /// </summary>
        [ScriptIgnore]
        public decimal Price { get { return RawPrice / 10000m; } }
        public long Quantity;
        public string Observed;
    }

    /// <summary>
    /// Lowercase field names are the JSON keys of a reader message. Validate requires every counter
    /// to be non-negative.
    /// </summary>
    public class MarketBatch
    {
        public string type = "market";
        public string message = "";
        public string location = "";
        public string region = "";
        public long pages;
        public long accepted;
        public long invalid;
        public long duplicates;
        public long missingLocation;
        public long encrypted;
        public long packets;
        public long errors;
        public int interfaces;
        public bool LiveCapture;
        public MarketOrder[] orders = new MarketOrder[0];
    }

    /// <summary>
    /// Validate accepts Version 1 only. Removed only grows; Merge adds to it each row it drops.
    /// </summary>
    public class MarketBook
    {
        public long Removed;
        public int Version = 1;
        public List<MarketOrder> Orders = new List<MarketOrder>();
    }

    public static class MarketRules
    {
        /// <summary>
        /// Caps the cache size and the size of one Merge input; the reader client also uses it to
        /// bound its pending buffer.
        /// </summary>
        public const int Limit = 10000;
        /// <summary>
        /// Validate accepts only these exact lowercase values; RegionName gives their display
        /// names.
        /// </summary>
        public static readonly string[] Regions = { "europe", "americas", "asia" };

        /// <summary>
        /// Each call returns a new serializer whose JSON length limit is raised to 8,000,000
        /// characters and whose recursion limit is 32.
        /// </summary>
        public static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 8000000, RecursionLimit = 32 };
        }

        /// <summary>
        /// Accepts either 1–6 digits, or 1–100 characters from letters, digits, _, @ and - that
        /// also start with BLACKBANK- or end with -HellDen or -Auction2. Null or over 100
        /// characters fails, and "../island" matches neither pattern.
        /// </summary>
        public static bool Location(string value)
        {
            if (value == null || value.Length > 100) return false;
            if (Regex.IsMatch(value, @"\A[0-9]{1,6}\z")) return true;
            return Regex.IsMatch(value, @"\A[A-Za-z0-9_@\-]{1,100}\z")
                && (value.StartsWith("BLACKBANK-", StringComparison.Ordinal) || value.EndsWith("-HellDen", StringComparison.Ordinal)
                    || value.EndsWith("-Auction2", StringComparison.Ordinal));
        }

        public static string NormalizeLocation(string value)
        {
            if (value == null) return null;
            value = value.Trim();
            // For "name@123" or "name@BLACKBANK-123", keeps only the part after @ and ensures the
            // BLACKBANK- prefix, so "abc@2004" becomes "BLACKBANK-2004".
            if (Regex.IsMatch(value, @"\A[A-Za-z0-9_-]{1,100}@(?:BLACKBANK-)?[0-9]{1,6}\z"))
            {
                value = value.Substring(value.IndexOf('@') + 1);
                if (!value.StartsWith("BLACKBANK-", StringComparison.Ordinal)) value = "BLACKBANK-" + value;
            }
            if (!Location(value)) return null;
            // Strips leading zeros by parsing, so "0007" becomes "7". A value of zero returns
            // null. Location allows at most six digits, so the parse cannot overflow.
            if (Regex.IsMatch(value, @"\A[0-9]+\z"))
            {
                var n = long.Parse(value, CultureInfo.InvariantCulture);
                return n > 0 ? n.ToString(CultureInfo.InvariantCulture) : null;
            }
            return value;
        }

        /// <summary>
        /// Maps fixed numeric codes to display names; any other value is shown as "Marché "
        /// followed by the code.
        /// </summary>
        public static string LocationName(string value)
        {
            switch (value)
            {
                case "7": return "Thetford";
                case "1002": return "Lymhurst";
                case "2004": return "Bridgewatch";
                case "3003": return "Marché noir";
                case "3005": return "Caerleon";
                case "3008": return "Martlock";
                case "4002": return "Fort Sterling";
                case "5003": return "Brecilien";
                default: return "Marché " + value;
            }
        }

        public static string RegionName(string value)
        {
            switch (value) { case "europe": return "Europe"; case "americas": return "Amériques"; case "asia": return "Asie"; }
            return "Non identifié";
        }

        /// <summary>
        /// Accepts only the exact round-trip "o" format with a zero offset. Null, any other layout,
        /// or a non-UTC offset throws ArgumentException.
        /// </summary>
        public static DateTime Utc(string value)
        {
            DateTimeOffset d;
            if (value == null || !DateTimeOffset.TryParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || d.Offset != TimeSpan.Zero) throw new ArgumentException("Date de marché invalide.");
            return d.UtcDateTime;
        }

        /// <summary>
        /// Id must be digits only (NumberStyles.None rejects signs and spaces) and positive.
        /// Location must already be in normalized form. Group may not be null, though it defaults
        /// to "". Observed is required because Utc throws on null.
        /// </summary>
        public static void Validate(MarketOrder row)
        {
            long id;
            if (row == null || !long.TryParse(row.Id, NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0
                || !Regex.IsMatch(row.Item ?? "", @"\A[A-Z0-9_]{1,120}(?:@[1-4])?\z")
                || !Regions.Contains(row.Region) || !Location(row.Location)
                || NormalizeLocation(row.Location) != row.Location
                || (row.Side != "sell" && row.Side != "buy") || row.Quality < 1 || row.Quality > 5
                || row.Enchantment < 0 || row.Enchantment > 4 || row.Group == null || row.Group.Length > 120
                || row.Group.Any(char.IsControl) || row.RawPrice <= 0 || row.RawPrice > 10000000000000000m
                || row.Quantity <= 0 || row.Quantity > 1000000000) throw new ArgumentException("Offre de marché invalide.");
            // An @n suffix on Item must equal Enchantment, and no suffix requires 0; T4_BAG with
            // Enchantment 2 is rejected.
            var at = row.Item.IndexOf('@');
            if ((at >= 0 && int.Parse(row.Item.Substring(at + 1), CultureInfo.InvariantCulture) != row.Enchantment)
                || (at < 0 && row.Enchantment != 0)) throw new ArgumentException("Enchantement incohérent.");
            // Observed may be at most five minutes ahead of the local clock. Expires is optional,
            // but must parse when present.
            if (Utc(row.Observed) > DateTime.UtcNow.AddMinutes(5)) throw new ArgumentException("Relevé daté dans le futur.");
            if (!string.IsNullOrEmpty(row.Expires)) Utc(row.Expires);
        }

        /// <summary>
        /// An offer's identity: the same id in another region, location or side is a separate
        /// offer.
        /// </summary>
        public static string Key(MarketOrder r) { return r.Region + "|" + r.Location + "|" + r.Side + "|" + r.Id; }

        /// <summary>
        /// One bad order rejects the whole batch, because every order is validated after the size
        /// bounds pass.
        /// </summary>
        public static void Validate(MarketBatch b)
        {
            if (b == null || b.type != "market" || b.orders == null || b.orders.Length > 1000 || b.message == null
                || b.message.Length > 500 || b.location == null || b.location.Length > 100 || b.region == null
                || b.region.Length > 20 || new[] { b.pages, b.accepted, b.invalid, b.duplicates, b.missingLocation,
                b.encrypted, b.packets, b.errors }.Any(n => n < 0) || b.interfaces < 0 || b.interfaces > 16)
                throw new ArgumentException("Réponse du lecteur de marché invalide.");
            foreach (var order in b.orders) Validate(order);
        }

        /// <summary>
        /// Rejects a cache with more than Limit rows or with a repeated key, as well as any invalid
        /// row.
        /// </summary>
        public static void Validate(MarketBook book)
        {
            if (book == null || book.Version != 1 || book.Removed < 0 || book.Orders == null || book.Orders.Count > Limit)
                throw new ArgumentException("Cache de marché invalide.");
            var keys = new HashSet<string>();
            foreach (var order in book.Orders)
            {
                Validate(order);
                if (!keys.Add(Key(order))) throw new ArgumentException("Offre répétée dans le cache.");
            }
        }

        /// <summary>
        /// Returns how many incoming rows were inserted or changed, not the final size.
        /// </summary>
        public static int Merge(MarketBook book, IEnumerable<MarketOrder> incoming, DateTime now)
        {
            // Materialized once because it is enumerated twice. Every row is validated before the
            // book is touched, so a throw leaves the book unchanged.
            var input = incoming.ToList();
            if (input.Count > Limit) throw new ArgumentException("Trop d’offres en attente.");
            foreach (var row in input) Validate(row);
            var current = book.Orders.ToDictionary(Key);
            var changed = 0;
            foreach (var row in input)
            {
                MarketOrder old;
                // Skips a row observed strictly earlier than the stored one; an equal timestamp is
                // allowed through.
                if (current.TryGetValue(Key(row), out old) && Utc(row.Observed) < Utc(old.Observed)) continue;
                // An identical re-import serializes the same, so it is neither stored nor counted.
                // Within one input, a later row with the same key is compared against the earlier
                // one.
                if (old == null || Json().Serialize(old) != Json().Serialize(row))
                {
                    current[Key(row)] = row;
                    changed++;
                }
            }
            // Keeps rows observed within 24 hours of now that have not expired. It orders by the
            // Observed strings compared ordinally, newest first, with ties broken by key, and Take
            // then drops the oldest beyond Limit. For example, 10001 fresh rows keep 10000.
            var kept = current.Values.Where(r => Utc(r.Observed) >= now.AddHours(-24)
                && (string.IsNullOrEmpty(r.Expires) || Utc(r.Expires) > now))
                .OrderByDescending(r => r.Observed, StringComparer.Ordinal)
                .ThenBy(Key, StringComparer.Ordinal).Take(Limit).ToList();
            // Counts only rows dropped by age, expiry or the cap; replacements overwrite their
            // dictionary entry and are not counted.
            book.Removed += current.Count - kept.Count;
            book.Orders = kept;
            return changed;
        }
    }
}
