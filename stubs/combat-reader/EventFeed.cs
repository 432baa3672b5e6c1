// Part of the stand-in game readers (stubs/combat-reader, stubs/market-reader): reads a file of game events,
// one JSON object a line, as it grows (lines appended while the reader runs are read too). An event with
// "t": N happens N seconds after the reader started; one without "t" happens when it is read. Blank lines
// and lines starting with '#' are skipped; a line that is not a JSON object counts as invalid.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class GameEvent
    {
        public double Time; public long Line; public Dictionary<string, object> Values;
        public string Kind { get { return Text("kind"); } }
        public bool Has(string key) { return Values.ContainsKey(key) && Values[key] != null; }
        public string Text(string key) { object v; return Values.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
        public decimal Number(string key, decimal fallback = 0)
        {
            object v; if (!Values.TryGetValue(key, out v) || v == null) return fallback;
            if (v is string || v is bool || v is IDictionary<string, object> || v is object[] || v is System.Collections.ArrayList) throw new FormatException(key);
            return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }
        public bool Flag(string key) { object v; return Values.TryGetValue(key, out v) && v is bool && (bool)v; }
        public string[] List(string key)
        {
            object v; if (!Values.TryGetValue(key, out v) || v == null) return new string[0];
            var items = v as System.Collections.IEnumerable; if (items == null || v is string) throw new FormatException(key);
            return items.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    public sealed class EventFeed
    {
        readonly string path; readonly Stopwatch clock = Stopwatch.StartNew(); readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly List<GameEvent> waiting = new List<GameEvent>();
        long position, line, lastLength = -1; double last;
        public long Lines, Invalid; public bool Present;
        public EventFeed(string path) { this.path = path; }
        public string Name { get { return Path.GetFileName(path); } }
        public double Seconds { get { return clock.Elapsed.TotalSeconds; } }

        // The events whose time has come, in time order; an event read late happens when read.
        public List<GameEvent> Due()
        {
            Read();
            double now = Seconds;
            var due = waiting.Where(e => e.Time <= now).OrderBy(e => e.Time).ThenBy(e => e.Line).ToList();
            foreach (var e in due) { waiting.Remove(e); e.Time = last = Math.Max(last, e.Time); }
            return due;
        }

        void Read()
        {
            Present = File.Exists(path);
            if (!Present) return;
            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < position) { position = 0; line = 0; }
                stream.Position = position;
                bytes = new byte[stream.Length - position];
                int read = 0, n; while (read < bytes.Length && (n = stream.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                Array.Resize(ref bytes, read);
            }
            // Whole lines only; a last line without its newline is taken once the file stops growing.
            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            if (end < bytes.Length && position + bytes.Length == lastLength) end = bytes.Length;
            lastLength = position + bytes.Length;
            if (end == 0) return;
            position += end;
            var parts = Encoding.UTF8.GetString(bytes, 0, end).Split('\n');
            for (int i = 0; i < (bytes[end - 1] == '\n' ? parts.Length - 1 : parts.Length); i++)
            {
                var s = parts[i].Trim(); line++;
                if (s.Length == 0 || s.StartsWith("#")) continue;
                Lines++;
                try
                {
                    var values = json.DeserializeObject(s) as Dictionary<string, object>;
                    if (values == null) { Invalid++; continue; }
                    var e = new GameEvent { Line = line, Values = values };
                    e.Time = e.Has("t") ? (double)e.Number("t") : Seconds;
                    if (double.IsNaN(e.Time) || e.Time < 0) { Invalid++; continue; }
                    waiting.Add(e);
                }
                catch (Exception) { Invalid++; }
            }
        }
    }
}
