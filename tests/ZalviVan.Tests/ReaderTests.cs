using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZalviVan.Tests
{
    [CollectionDefinition("Readers", DisableParallelization = true)] public class ReadersCollection { }

    // The game readers as the app runs them: the client classes extract the stand-ins embedded in ZalviVan.App.exe
    // (stubs/combat-reader, market-reader, chest-reader) under a temporary LocalAppData (XDG_DATA_HOME, HOME) and start
    // them; the stand-ins read the files named by ZALVIVAN_GAME_EVENTS / ZALVIVAN_MARKET_ORDERS, or run tesseract.
    [Collection("Readers")]
    public class ReaderTests : IDisposable
    {
        readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalvivan-readers-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly string[] names = { "HOME", "XDG_DATA_HOME", "ZALVIVAN_GAME_EVENTS", "ZALVIVAN_MARKET_ORDERS" }; readonly string[] saved;
        string Events { get { return Path.Combine(home, "events.jsonl"); } }

        public ReaderTests()
        {
            saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
            Environment.SetEnvironmentVariable("HOME", home); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
            Environment.SetEnvironmentVariable("ZALVIVAN_GAME_EVENTS", Events); Environment.SetEnvironmentVariable("ZALVIVAN_MARKET_ORDERS", Events);
        }
        public void Dispose() { for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]); try { Directory.Delete(home, true); } catch { } }

        void Append(params string[] lines) { File.AppendAllText(Events, string.Join("\n", lines) + "\n"); }
        static T Wait<T>(Func<T> read, Func<T, bool> done) where T : class
        {
            for (int i = 0; i < 150; i++) { var value = read(); if (value != null && done(value)) return value; Thread.Sleep(100); }
            return null;
        }

        [Fact]
        public void CombatMeterGrowsWithTheEventsAndKeepsTheLastMeasureOnStop()
        {
            Append("{\"kind\":\"zone\",\"player\":\"Alice\",\"guild\":\"Lames\"}", "{\"kind\":\"party\",\"members\":[\"Alice\",\"Bob\"]}",
                "{\"kind\":\"damage\",\"source\":\"Alice\",\"target\":\"Loup\",\"spell\":3407,\"amount\":400}", "{\"kind\":\"heal\",\"source\":\"Bob\",\"target\":\"Alice\",\"amount\":150}");
            using (var reader = new CombatReaderClient())
            {
                reader.Start("Alice", new string[0]);
                var first = Wait(() => reader.Latest, s => s.rows.Length == 2);
                Assert.NotNull(first); Assert.Null(reader.Failure);
                Assert.Equal(400m, first.rows.Single(r => r.Name == "Alice").Damage); Assert.Equal(150m, first.rows.Single(r => r.Name == "Bob").Healing);
                Assert.Contains(first.spells, s => s.Name == "Alice" && s.Spell == 3407 && s.Damage == 400);
                Append("{\"kind\":\"damage\",\"source\":\"Alice\",\"target\":\"Loup\",\"spell\":3407,\"amount\":600}", "{\"kind\":\"damage\",\"source\":\"Loup\",\"target\":\"Bob\",\"amount\":90}");
                Assert.NotNull(Wait(() => reader.Latest, s => s.rows.Single(r => r.Name == "Alice").Damage == 1000 && s.rows.Single(r => r.Name == "Bob").Taken == 90));
                reader.Stop();
                Assert.False(reader.Running); Assert.Null(reader.Failure);
                Assert.Equal(1000m, reader.Latest.rows.Single(r => r.Name == "Alice").Damage);
            }
        }

        [Fact]
        public void FameSilverAndActivityMeasuresFollowTheEvents()
        {
            Append("{\"kind\":\"zone\",\"player\":\"Alice\",\"silver\":10000}", "{\"kind\":\"fame\",\"id\":1,\"base\":1200,\"premium\":600,\"satchel\":0}", "{\"kind\":\"fame\",\"id\":1,\"base\":1200,\"premium\":600,\"satchel\":0}",
                "{\"kind\":\"silver\",\"balance\":12500}", "{\"kind\":\"silver\",\"balance\":11000}", "{\"kind\":\"harvest\",\"item\":120,\"base\":8,\"bonus\":2,\"premium\":4}", "{\"kind\":\"craft\",\"item\":310,\"base\":1,\"bonus\":0,\"premium\":0,\"fees\":450}");
            foreach (var mode in new[] { "fame", "silver", "activities" })
                using (var reader = new CombatReaderClient())
                {
                    reader.Start("Alice", new string[0], mode);
                    var s = Wait(() => reader.Latest, x => x.self_known && x.accepted >= 6);
                    Assert.NotNull(s); Assert.Null(reader.Failure);
                    if (mode == "fame") { Assert.Equal(1, s.fame.Count); Assert.Equal(1, s.fame.Duplicates); Assert.Equal(1200m, s.fame.Base); Assert.Equal(600m, s.fame.Premium); }
                    if (mode == "silver") { Assert.Equal(10000m, s.silver.Initial); Assert.Equal(11000m, s.silver.Current); Assert.Equal(2500m, s.silver.Incoming); Assert.Equal(1500m, s.silver.Outgoing); }
                    if (mode == "activities") { Assert.Equal(2, s.activities.Count); var h = s.activities.Totals.Single(t => t.Kind == "harvest" && t.ItemIndex == 120); Assert.Equal(new long[] { 8, 2, 4 }, new[] { h.Base, h.Bonus, h.Premium }); Assert.Equal(450m, s.activities.Totals.Single(t => t.Kind == "craft").StationFees); }
                    reader.Stop();
                }
        }

        [Fact]
        public void AReaderErrorBecomesTheClientFailure()
        {
            Environment.SetEnvironmentVariable("ZALVIVAN_GAME_EVENTS", null);
            using (var reader = new CombatReaderClient())
            {
                reader.Start("Alice", new string[0]);
                Assert.NotNull(Wait(() => reader.Failure, f => true));
                Assert.Contains("ZALVIVAN_GAME_EVENTS", reader.Failure); Assert.Null(reader.Latest);
            }
        }

        [Fact]
        public void MarketReadingHandsOverTheNewOrdersOnce()
        {
            Append("{\"kind\":\"location\",\"location\":\"3005\",\"region\":\"europe\"}", "{\"id\":11,\"item\":\"T4_BAG\",\"side\":\"sell\",\"price\":1500,\"quantity\":3}", "{\"id\":12,\"item\":\"T5_BAG@1\",\"side\":\"buy\",\"price\":900.5,\"quality\":2}");
            using (var reader = new MarketReaderClient())
            {
                reader.Start();
                var batch = Wait(() => reader.Take(), b => b.orders.Length > 0);
                Assert.NotNull(batch); Assert.Null(reader.Failure);
                Assert.Equal("3005", batch.location); Assert.Equal("europe", batch.region);
                Assert.Equal(new[] { "T4_BAG", "T5_BAG@1" }, batch.orders.Select(o => o.Item).OrderBy(x => x).ToArray());
                Assert.Equal(900.5m, batch.orders.Single(o => o.Side == "buy").Price); Assert.Equal(1, batch.orders.Single(o => o.Side == "buy").Enchantment);
                Append("{\"id\":11,\"item\":\"T4_BAG\",\"side\":\"sell\",\"price\":1400,\"quantity\":3}");
                var next = Wait(() => reader.Take(), b => b.orders.Length > 0);
                Assert.Equal(1400m, next.orders.Single().Price);
                reader.Stop(); Assert.False(reader.Running); Assert.Null(reader.Failure);
            }
        }

        [Fact]
        public async Task ChestRegisterImageIsReadIntoRows()
        {
            var page = await VisualChestReader.Read(Register("Horodatage", "Joueur", "Objet", "Quantité"));
            Assert.Equal("chest_image_preview", page.type);
            Assert.Equal(2, page.rows.Length);
            Assert.Equal(new[] { "2026-11-03 22:18", "Alice", "-5" }, new[] { page.rows[0].Date, page.rows[0].Player, page.rows[0].Quantity });
            Assert.Equal(new[] { "2026-11-04 09:05", "Bob", "12" }, new[] { page.rows[1].Date, page.rows[1].Player, page.rows[1].Quantity });
            Assert.Contains("2 lignes", VisualChestReader.PageMessage(page));

            var other = await VisualChestReader.Read(Register("Horodatage", "Personne", "Objet", "Quantité"));
            Assert.Equal("not_register", other.type);
            Assert.Contains("Joueur", VisualChestReader.PageMessage(other));
        }

        static Bitmap Register(params string[] headings)
        {
            var image = new Bitmap(1000, 240);
            using (var g = Graphics.FromImage(image))
            using (var font = new Font("DejaVu Sans", 16))
            {
                g.Clear(Color.White);
                var rows = new[] { headings, new[] { "03/11/2026 22:18", "Alice", "Pierre", "-5" }, new[] { "04/11/2026 09:05", "Bob", "Bois", "12" } };
                for (int r = 0; r < rows.Length; r++) for (int c = 0; c < 4; c++) g.DrawString(rows[r][c], font, Brushes.Black, 30 + c * 240, 30 + r * 60);
            }
            return image;
        }
    }
}
