// Stand-in for SOLNERA-MarketLive.exe, the game's network reader of market orders, which can't be had here.
// The app embeds it as the resource MarketReader; MarketReaderClient extracts and starts it. Instead of packets
// it reads market orders from the file named by the environment variable ZALVIVAN_MARKET_ORDERS (one JSON
// object a line, read as it grows, see ../combat-reader/EventFeed.cs and the README) and speaks the reader's
// protocol: first stdin line {token}; then, once a second, stdout lines {token, sequence, data} with a rising
// sequence, data being a market batch with the orders read since the last one (1000 at most a line);
// "stop" on stdin (or stdin closed) ends with a last batch and a "stopped" one; a problem is an "error" batch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    // Field names as in the app's LanleTo.MarketOrder and MarketBatch.
    public class MarketOrder { public string Id, Item, Region, Location, Side, Expires = "", Group = "", Observed; public int Quality, Enchantment; public long RawPrice, Quantity; }
    public class MarketBatch
    {
        public string type = "market", message = "", location = "", region = "";
        public long pages, accepted, invalid, duplicates, missingLocation, encrypted, packets, errors; public int interfaces; public bool LiveCapture = true;
        public MarketOrder[] orders = new MarketOrder[0];
    }

    public sealed class Market
    {
        readonly Dictionary<string, string> sent = new Dictionary<string, string>();
        string location = "", region = ""; long pages, accepted, invalid, duplicates, missing;

        static bool Location(string value)
        {
            if (value == null || value.Length > 100) return false;
            if (Regex.IsMatch(value, @"\A[0-9]{1,6}\z")) return true;
            return Regex.IsMatch(value, @"\A[A-Za-z0-9_@\-]{1,100}\z") && (value.StartsWith("BLACKBANK-", StringComparison.Ordinal)
                || value.EndsWith("-HellDen", StringComparison.Ordinal) || value.EndsWith("-Auction2", StringComparison.Ordinal));
        }
        // As the app's MarketRules.NormalizeLocation: "island@1234" is that island's bank, numbers lose their leading zeros.
        static string Normalize(string value)
        {
            value = (value ?? "").Trim();
            if (Regex.IsMatch(value, @"\A[A-Za-z0-9_-]{1,100}@(?:BLACKBANK-)?[0-9]{1,6}\z"))
            {
                value = value.Substring(value.IndexOf('@') + 1);
                if (!value.StartsWith("BLACKBANK-", StringComparison.Ordinal)) value = "BLACKBANK-" + value;
            }
            if (!Location(value)) throw new FormatException("location");
            if (!Regex.IsMatch(value, @"\A[0-9]+\z")) return value;
            var n = long.Parse(value, CultureInfo.InvariantCulture); if (n <= 0) throw new FormatException("location");
            return n.ToString(CultureInfo.InvariantCulture);
        }
        static string Region(string value) { if (!new[] { "europe", "americas", "asia" }.Contains(value)) throw new FormatException("region"); return value; }

        // The orders of these events that are new or changed.
        public List<MarketOrder> Apply(IEnumerable<GameEvent> events)
        {
            var fresh = new List<MarketOrder>();
            foreach (var e in events)
            {
                try
                {
                    if (e.Kind == "location") { location = Normalize(e.Text("location")); region = Region(e.Text("region")); continue; }
                    if (e.Has("kind") && e.Kind != "order") throw new FormatException("kind");
                    string orderLocation = e.Has("location") ? Normalize(e.Text("location")) : location, orderRegion = e.Has("region") ? Region(e.Text("region")) : region;
                    if (orderLocation == "" || orderRegion == "") { missing++; continue; }
                    var item = e.Text("item") ?? ""; var id = e.Has("id") ? (long)e.Number("id") : e.Line;
                    decimal price = e.Number("price"), quantity = e.Number("quantity", 1), quality = e.Number("quality", 1);
                    var o = new MarketOrder
                    {
                        Id = id.ToString(CultureInfo.InvariantCulture), Item = item, Region = orderRegion, Location = orderLocation, Side = e.Text("side"), Group = e.Text("group") ?? "",
                        Quality = (int)quality, Enchantment = item.Contains("@") ? int.Parse(item.Substring(item.IndexOf('@') + 1), CultureInfo.InvariantCulture) : 0,
                        RawPrice = (long)Math.Round(price * 10000), Quantity = (long)quantity, Observed = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        Expires = e.Has("expires") ? DateTimeOffset.Parse(e.Text("expires"), CultureInfo.InvariantCulture).UtcDateTime.ToString("o", CultureInfo.InvariantCulture) : ""
                    };
                    if (id <= 0 || !Regex.IsMatch(item, @"\A[A-Z0-9_]{1,120}(?:@[1-4])?\z") || (o.Side != "sell" && o.Side != "buy") || o.Quality != quality || o.Quality < 1 || o.Quality > 5
                        || o.Group.Length > 120 || o.Group.Any(char.IsControl) || price <= 0 || o.RawPrice <= 0 || price > 1000000000000m || quantity != o.Quantity || o.Quantity <= 0 || o.Quantity > 1000000000)
                        throw new FormatException("order");
                    string key = o.Region + "|" + o.Location + "|" + o.Side + "|" + o.Id, signature = o.Item + "|" + o.Quality + "|" + o.RawPrice + "|" + o.Quantity + "|" + o.Expires + "|" + o.Group, old;
                    if (sent.TryGetValue(key, out old) && old == signature) { duplicates++; continue; }
                    sent[key] = signature; fresh.Add(o); accepted++;
                }
                catch (Exception) { invalid++; }
            }
            if (fresh.Count > 0) pages++;
            return fresh;
        }

        public MarketBatch Batch(EventFeed feed, MarketOrder[] orders, long total)
        {
            // In this stub, packets counts lines read from the orders file rather than captured
            // network packets, since it reads that file instead of packets; interfaces is 1 only
            // while the file exists; encrypted and errors are never set and stay 0.
            return new MarketBatch
            {
                location = location, region = region, pages = pages, accepted = accepted, invalid = invalid + feed.Invalid, duplicates = duplicates, missingLocation = missing,
                packets = feed.Lines, interfaces = feed.Present ? 1 : 0, orders = orders,
                message = !feed.Present ? "Fichier d’offres introuvable (" + feed.Name + ") : lecteur de substitution en attente."
                    : location == "" ? "Lieu non identifié : change une fois de zone." + (missing > 0 ? " " + missing + " offres sans lieu ignorées." : "")
                    : "Lecteur de substitution · marché " + location + " (" + region + ") · " + total + " offres reçues de " + feed.Name + "."
            };
        }
    }

    public static class MarketReader
    {
        public class StartLine { public string token; }
        public static int Main()
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var json = new JavaScriptSerializer { MaxJsonLength = 8000000 };
            StartLine start;
            try { start = json.Deserialize<StartLine>(input.ReadLine() ?? ""); } catch (Exception) { start = null; }
            if (start == null || string.IsNullOrEmpty(start.token)) { Console.Error.WriteLine("Première ligne attendue : {token}."); return 2; }
            long sequence = 0, total = 0;
            Action<object> send = data => output.WriteLine(json.Serialize(new Dictionary<string, object> { { "token", start.token }, { "sequence", ++sequence }, { "data", data } }));
            try
            {
                var path = Environment.GetEnvironmentVariable("ZALVIVAN_MARKET_ORDERS");
                if (string.IsNullOrWhiteSpace(path)) { send(new { type = "error", message = "Lecteur de substitution : la variable ZALVIVAN_MARKET_ORDERS (fichier d’offres du marché) n’est pas définie." }); return 1; }
                var stop = new ManualResetEvent(false);
                new Thread(() => { try { string line; while ((line = input.ReadLine()) != null && line.Trim() != "stop") { } } catch (Exception) { } stop.Set(); }) { IsBackground = true }.Start();
                var feed = new EventFeed(Path.GetFullPath(path)); var market = new Market();
                for (bool stopping = false; ; stopping = stop.WaitOne(1000))
                {
                    var fresh = market.Apply(feed.Due()); int at = 0;
                    do { var part = fresh.Skip(at).Take(1000).ToArray(); at += part.Length; total += part.Length; send(market.Batch(feed, part, total)); } while (at < fresh.Count);
                    if (stopping) { send(new { type = "stopped" }); return 0; }
                }
            }
            catch (IOException) { return 1; }
            catch (Exception error) { try { send(new { type = "error", message = "Lecteur de substitution : " + error.Message }); } catch (Exception) { } return 1; }
        }
    }
}
