/*
 * Sends observed market orders to the AODP contribution service in two HTTP steps: a GET that
 * returns a proof-of-work challenge, then a form POST carrying the solution and the orders as
 * JSON. Send checks the batch, fetches the challenge through IContributionWire, searches for an
 * answer with Solve and Matches, maps each MarketOrder with Map and PublicLocation, and accepts
 * only an acknowledgement whose message is OK and whose status is 200. A non-200 reply becomes a
 * ContributionError that carries the reply, including its Retry-After and RateLimit-Reset values.
 * ContributionSettings holds fields for failures, pause, next time, identifier and region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading; using System.Diagnostics;
using ZalviVan;
using LanleTo;

namespace QuabeVio
{
    public class AodpWireOrder
    {
        public long Id;
        public long UnitPriceSilver;
        public long Amount;
        public string ItemTypeId;
        public string ItemGroupTypeId;
        public string LocationId;
        public string AuctionType;
        public string Expires;
        public int QualityLevel;
        public int EnchantmentLevel;
    }

    public class ContributionReply { public int Code; public string Body; public string RetryAfter; public string Reset; }
    public class ContributionReceipt { public string Identifier; public string Region; public int Count; }

    /// <summary>
    /// Performs one request per call, mapping the region to a host and using the GET challenge
    /// endpoint when form is null or the ingest endpoint with a POST otherwise.
    /// </summary>
    public sealed class ContributionWire : IContributionWire
    {
        public ContributionReply Request(string region, string form, CancellationToken cancel)
        {
            // Only europe, americas and asia are accepted; any other region throws before a
            // request is built.
            string host = region == "europe" ? "europe" : region == "americas" ? "west" : region == "asia" ? "east" : null;
            if (host == null) throw new ArgumentException("Serveur de contribution inconnu.");
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(
                "https://pow." + host + ".albion-online-data.com/pow" + (form == null ? "" : "/marketorders.ingest"));
            // Redirects are not followed, so a 3xx reply comes back as its own status code.
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            request.UserAgent = "ZalviVan/0.8.1 AODP-compatible";
            request.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            request.Method = form == null ? "GET" : "POST";
            // Cancellation aborts the in-flight request; the registration is disposed in finally
            // so a later cancel cannot reach a finished request.
            CancellationTokenRegistration registration = cancel.Register(request.Abort);
            try
            {
                if (form != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(form);
                    request.ContentType = "application/x-www-form-urlencoded"; request.ContentLength = bytes.Length;
                    using (System.IO.Stream output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
                }
                System.Net.HttpWebResponse response;
                try { response = (System.Net.HttpWebResponse)request.GetResponse(); }
                catch (System.Net.WebException e) { cancel.ThrowIfCancellationRequested(); response = e.Response as System.Net.HttpWebResponse; if (response == null) throw; }
                using (response)
                {
                    ContributionReply reply = new ContributionReply { Code = (int)response.StatusCode,
                        RetryAfter = response.Headers["Retry-After"], Reset = response.Headers["RateLimit-Reset"] };
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        // Reads one character past the 1024 limit to detect an oversized body.
                        // Only a 200 reply throws for it; any other status is cut to 1024
                        // characters.
                        char[] buffer = new char[1025]; int count = reader.ReadBlock(buffer, 0, buffer.Length);
                        if (count > 1024 && reply.Code == 200) throw new System.IO.InvalidDataException("Réponse de contribution trop longue.");
                        reply.Body = new string(buffer, 0, Math.Min(count, 1024));
                    }
                    return reply;
                }
            }
            finally { registration.Dispose(); }
        }
    }

    public class ContributionError : Exception
    {
        public ContributionReply Reply;
        public ContributionError(ContributionReply reply) : base("Contribution AODP interrompue (HTTP " + reply.Code + "). Reprise manuelle après la pause.")
        { Reply = reply; }
    }

    public static class ContributionProtocol
    {
        /// <summary>
        /// Strips the 10-character prefix when present, requires 1 to 6 digits, replaces a few IDs
        /// through the fixed table, then throws unless the result is a network location or one of
        /// the listed IDs.
        /// </summary>
        public static string PublicLocation(string location)
        {
            string value = location;
            if (value.StartsWith("BLACKBANK-", StringComparison.Ordinal)) value = value.Substring(10);
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[0-9]{1,6}\\z")) throw new ArgumentException("Localisation non compatible AODP.");
            Dictionary<string, string> special = new Dictionary<string, string> {
                { "301", "7" }, { "1301", "1002" }, { "2301", "2004" }, { "3301", "3008" }, { "4301", "4002" }, { "3013", "3005" } };
            string mapped; if (special.TryGetValue(value, out mapped)) value = mapped;
            if (!AodpLocations.Network(value) && !new[] {"4","7","1002","1006","2002","2004","3002","3003","3005","3008","4002","4006","5003"}.Contains(value))
                throw new ArgumentException("Identité du marché non confirmée dans AODP.");
            return value;
        }

        /// <summary>
        /// Rejects an order observed more than 2 minutes before now or more than 5 seconds after
        /// it, or one with no expiry or an expiry at or before now. A side of sell becomes offer
        /// and every other side becomes request.
        /// </summary>
        public static AodpWireOrder Map(MarketOrder row, DateTime now)
        {
            MarketRules.Validate(row);
            if (MarketRules.Utc(row.Observed) < now.AddMinutes(-2) || MarketRules.Utc(row.Observed) > now.AddSeconds(5)
                || String.IsNullOrEmpty(row.Expires) || MarketRules.Utc(row.Expires) <= now) throw new ArgumentException("Observation ancienne ou expiration manquante.");
            return new AodpWireOrder { Id = Int64.Parse(row.Id, System.Globalization.CultureInfo.InvariantCulture),
                ItemTypeId = row.Item, ItemGroupTypeId = row.Group, LocationId = PublicLocation(row.Location),
                QualityLevel = row.Quality, EnchantmentLevel = row.Enchantment, UnitPriceSilver = row.RawPrice,
                Amount = row.Quantity, AuctionType = row.Side == "sell" ? "offer" : "request", Expires = row.Expires };
        }

        /// <summary>
        /// Compares wanted bit by bit with the lowercase hex text of the digest, not with the raw
        /// digest bytes. For bit i it takes byte i / 16, uses the high nibble when (i / 8) is even
        /// and the low nibble when it is odd, and reads bit 7 − i % 8 of that nibble's hex
        /// character. For example, bits 0 to 7 are the ASCII bits of digest[0]'s high hex digit,
        /// and bits 8 to 15 are those of its low digit.
        /// </summary>
        public static bool Matches(byte[] digest, string wanted)
        {
            const string hex = "0123456789abcdef";
            for (int i = 0; i < wanted.Length; ++i)
            {
                int b = digest[i / 16], nibble = hex[(i / 8) % 2 == 0 ? b >> 4 : b & 15], bit = (nibble >> (7 - i % 8)) & 1;
                if (bit != wanted[i] - '0') return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects a key that is not 1 to 128 lowercase hex digits or a wanted pattern that is not
        /// 1 to 48 binary digits. It then tries candidates made of a random 16-hex-digit prefix and
        /// a 16-digit hex counter, hashing "aod^" + candidate + "^" + key with SHA-256. It stops at
        /// the first match or throws after 60 seconds.
        /// </summary>
        public static string Solve(string key, string wanted, CancellationToken cancel)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(key ?? "", "\\A[0-9a-f]{1,128}\\z")
                || !System.Text.RegularExpressions.Regex.IsMatch(wanted ?? "", "\\A[01]{1,48}\\z")) throw new System.IO.InvalidDataException("Défi AODP absent ou incompatible.");
            byte[] seed = new byte[8];
            using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(seed);
            string prefix = BitConverter.ToString(seed).Replace("-", "").ToLowerInvariant();
            Stopwatch clock = Stopwatch.StartNew();
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                for (long nonce = 0; clock.Elapsed < TimeSpan.FromSeconds(60); ++nonce)
                {
                    cancel.ThrowIfCancellationRequested();
                    string candidate = prefix + nonce.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
                    byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes("aod^" + candidate + "^" + key));
                    if (Matches(digest, wanted)) return candidate;
                    // Sleeps 1 ms every 8192 attempts, starting at attempt 0, so the search yields
                    // the thread and checks the clock and token often.
                    if (nonce % 8192 == 0) Thread.Sleep(1);
                }
            throw new TimeoutException("Le défi AODP prend trop de temps. Contribution mise en pause.");
        }

        public static ContributionReceipt Send(MarketOrder[] rows, IContributionWire http, CancellationToken cancel)
        {
            // A batch must hold 1 to 50 rows that all share one region.
            if (rows == null || rows.Length == 0 || rows.Length > 50 || rows.Select(x => x.Region).Distinct().Count() != 1)
                throw new ArgumentException("Lot AODP invalide.");
            string region = rows[0].Region;
            // Maps every row once before any request, so an invalid or stale row fails without
            // contacting the server.
            foreach (MarketOrder row in rows) Map(row, DateTime.UtcNow);
            ContributionReply first = http.Request(region, null, cancel);
            if (first.Code != 200) throw new ContributionError(first);
            Dictionary<string, string> challenge = Model.Json().Deserialize<Dictionary<string, string>>(first.Body);
            if (challenge == null || !challenge.ContainsKey("key") || !challenge.ContainsKey("wanted")) throw new System.IO.InvalidDataException("Défi AODP invalide.");
            string solution = Solve(challenge["key"], challenge["wanted"], cancel);
            cancel.ThrowIfCancellationRequested();
            // Maps again with a fresh time because Solve can run for up to 60 seconds, during
            // which rows may go stale or expire.
            AodpWireOrder[] mapped = rows.Select(x => Map(x, DateTime.UtcNow)).ToArray();
            string json = Model.Json().Serialize(new { natsmsg = mapped });
            // The JSON payload is capped at 32 KiB of UTF-8 before it is escaped into the form.
            if (Encoding.UTF8.GetByteCount(json) > 32 * 1024) throw new ArgumentException("Lot AODP trop long.");
            string id = Guid.NewGuid().ToString();
            Dictionary<string, string> fields = new Dictionary<string, string> { { "key", challenge["key"] }, { "solution", solution },
                { "serverid", region == "europe" ? "3" : region == "asia" ? "2" : "1" }, { "identifier", id }, { "natsmsg", json } };
            string form = String.Join("&", fields.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
            ContributionReply result = http.Request(region, form, cancel);
            if (result.Code != 200) throw new ContributionError(result);
            Dictionary<string, object> ack = Model.Json().Deserialize<Dictionary<string, object>>(result.Body);
            if (ack == null || !ack.ContainsKey("message") || (ack["message"] as string) != "OK" || !ack.ContainsKey("status") || !Object.Equals(ack["status"], 200))
                throw new System.IO.InvalidDataException("Accusé de réception AODP non reconnu.");
            // The receipt returns the random identifier sent in the form, together with the region
            // and the number of rows sent.
            return new ContributionReceipt { Identifier = id, Region = region, Count = rows.Length };
        }
    }

    public class ContributionSettings
    {
        public int Version = 1; public int Failures; public bool Enabled; public bool Paused; public string Next; public string Identifier;
        public string Region; public long Acknowledged;
    }
}
