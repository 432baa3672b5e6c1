// Stand-in for SOLNERA-ChestImageReader.exe, the chest register image reader shipped with the game readers
// (a Windows program built on Tesseract's DLLs), which can't be had here. The app embeds it as the resource
// OcrMain; VisualChestReader extracts it with the engine files (resources OcrWrapper, OcrTess, OcrLept,
// OcrFrench: here plain placeholders from placeholders/, which this stand-in does not use) and starts it as
//   SOLNERA-ChestImageReader.exe IMAGE.png RESULT.json
// It reads the image with Debian's tesseract (packages tesseract-ocr and tesseract-ocr-fra, French model from
// the package's own tessdata), finds the register's four French headings (Date or Horodatage, Joueur, Objet,
// Quantité) on one line, cuts the words below them into those columns and writes RESULT.json as the app's
// VisualChestPage: {type:"chest_image_preview", rows:[{Date, Player, Item, Quantity, Confidence, Issues}],
// detectedHeaders, dateLineCount}, or {type:"not_register", detectedHeaders} when the headings are not all
// read on one line, or {type:"error", message}.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class VisualChestRow { public string Date, Player, Item, Quantity; public float Confidence; public string[] Issues; }
    public class VisualChestPage { public string type, message = ""; public VisualChestRow[] rows; public string[] detectedHeaders = new string[0]; public int dateLineCount; }

    public static class ChestImageReader
    {
        sealed class Word { public int Left, Top, Width, Height; public float Conf; public string Text; public int Center { get { return Top + Height / 2; } } }
        sealed class Line { public int Top, Bottom; public List<Word> Words = new List<Word>(); }
        static readonly string[] Keys = { "date", "player", "item", "quantity" };

        public static int Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("Usage : SOLNERA-ChestImageReader.exe IMAGE RESULT.json"); return 2; }
            VisualChestPage page;
            try { page = Read(Tesseract(args[0])); }
            catch (Exception error) { page = new VisualChestPage { type = "error", message = error.Message }; }
            File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(page), new UTF8Encoding(false));
            return page.type == "error" ? 1 : 0;
        }

        static List<Word> Tesseract(string image)
        {
            var start = new ProcessStartInfo("tesseract", "\"" + image + "\" stdout -l fra tsv")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            Process process;
            try { process = Process.Start(start); }
            catch (System.ComponentModel.Win32Exception) { throw new Exception("Lecture visuelle indisponible : tesseract est absent (paquets Debian tesseract-ocr et tesseract-ocr-fra)."); }
            using (process)
            {
                var error = process.StandardError.ReadToEndAsync(); var tsv = process.StandardOutput.ReadToEnd(); process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception("Lecture visuelle impossible : " + (error.Result.Split('\n').FirstOrDefault(x => x.Trim().Length > 0) ?? "tesseract a échoué."));
                var words = new List<Word>();
                foreach (var line in tsv.Split('\n').Skip(1))
                {
                    var f = line.TrimEnd('\r').Split('\t'); float conf;
                    if (f.Length < 12 || f[0] != "5" || f[11].Trim().Length == 0 || !float.TryParse(f[10], NumberStyles.Float, CultureInfo.InvariantCulture, out conf) || conf < 0) continue;
                    words.Add(new Word { Left = int.Parse(f[6]), Top = int.Parse(f[7]), Width = int.Parse(f[8]), Height = int.Parse(f[9]), Conf = conf, Text = f[11].Trim() });
                }
                return words;
            }
        }

        static string Heading(string text)
        {
            var plain = new string(text.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetter(c)).ToArray()).ToLowerInvariant();
            return plain == "date" || plain == "horodatage" ? "date" : plain == "joueur" ? "player" : plain == "objet" ? "item" : plain == "quantite" ? "quantity" : null;
        }

        static VisualChestPage Read(List<Word> words)
        {
            // Words into visual lines, top to bottom: columns may come out of tesseract as separate blocks.
            var lines = new List<Line>();
            foreach (var w in words.OrderBy(w => w.Top))
            {
                var line = lines.LastOrDefault(l => w.Center >= l.Top && w.Center <= l.Bottom);
                if (line == null) lines.Add(line = new Line { Top = w.Top, Bottom = w.Top + w.Height });
                line.Words.Add(w); line.Bottom = Math.Max(line.Bottom, w.Top + w.Height);
            }
            var detected = Keys.Where(k => words.Any(w => Heading(w.Text) == k)).ToArray();
            var header = lines.FirstOrDefault(l => Keys.All(k => l.Words.Any(w => Heading(w.Text) == k)));
            if (header == null) return new VisualChestPage { type = "not_register", detectedHeaders = detected, message = "En-têtes du registre non lus sur une même ligne." };

            // Columns start at their heading (less a text height of slack); the last one ends a heading width past its heading.
            var heads = Keys.Select(k => new { Key = k, Word = header.Words.First(w => Heading(w.Text) == k) }).OrderBy(h => h.Word.Left).ToList();
            var slack = heads.Max(h => h.Word.Height); var last = heads[3].Word; int end = last.Left + 2 * last.Width + slack;
            Func<Word, string> column = w => { if (w.Left < heads[0].Word.Left - slack || w.Left > end) return null; return heads.Last(h => w.Left >= h.Word.Left - slack).Key; };

            var rows = new List<Dictionary<string, List<Word>>>(); int previousBottom = header.Bottom, height = slack;
            foreach (var line in lines.Where(l => l.Top > header.Top))
            {
                var cells = Keys.ToDictionary(k => k, k => line.Words.Where(w => column(w) == k).OrderBy(w => w.Left).ToList());
                if (cells.Values.All(c => c.Count == 0)) continue;
                if (Date(Text(cells["date"])) != null) rows.Add(cells);
                else if (rows.Count > 0 && line.Top - previousBottom < 2 * height) { foreach (var k in new[] { "player", "item" }) rows.Last()[k].AddRange(cells[k]); } // a wrapped name
                else if (rows.Count > 0) break;
                previousBottom = line.Bottom;
            }
            return new VisualChestPage { type = "chest_image_preview", detectedHeaders = detected, dateLineCount = rows.Count, rows = rows.Take(30).Select(Row).ToArray() };
        }

        static string Text(List<Word> cell) { return string.Join(" ", cell.Select(w => w.Text)).Trim(); }

        // "03/11/2026 22:18", "03.11.26 22h18", "2026-11-03 22:18:05"... as "yyyy-MM-dd HH:mm" (null when no date is there).
        static string Date(string text)
        {
            var m = Regex.Match(text, @"(\d{1,2})[/.-](\d{1,2})[/.-](\d{2,4})\D{1,3}(\d{1,2})[:h](\d{2})");
            var iso = Regex.Match(text, @"(\d{4})-(\d{1,2})-(\d{1,2})\D{1,3}(\d{1,2}):(\d{2})");
            if (!m.Success && !iso.Success) return null;
            int year = int.Parse(m.Success ? m.Groups[3].Value : iso.Groups[1].Value), month = int.Parse((m.Success ? m.Groups[2] : iso.Groups[2]).Value), day = int.Parse((m.Success ? m.Groups[1] : iso.Groups[3]).Value);
            int hour = int.Parse((m.Success ? m.Groups[4] : iso.Groups[4]).Value), minute = int.Parse((m.Success ? m.Groups[5] : iso.Groups[5]).Value);
            if (year < 100) year += 2000;
            try { return new DateTime(year, month, day, hour, minute, 0).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
            catch (ArgumentOutOfRangeException) { return text; }
        }

        static VisualChestRow Row(Dictionary<string, List<Word>> cells)
        {
            var issues = new List<string>();
            string date = Date(Text(cells["date"])), player = Text(cells["player"]), item = Text(cells["item"]);
            var amount = Regex.Replace(Text(cells["quantity"]).Replace('−', '-').Replace('–', '-').Replace('—', '-'), @"[\s\u00A0\u202F.,']", "");
            var quantity = Regex.IsMatch(amount, @"\A[+-]?[0-9]{1,10}\z") ? long.Parse(amount, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : "";
            if (!Regex.IsMatch(date, @"\A\d{4}-\d{2}-\d{2} \d{2}:\d{2}\z")) issues.Add("Date à corriger");
            foreach (var c in new[] { new { Key = "player", Name = "Joueur", Value = player }, new { Key = "item", Name = "Objet", Value = item }, new { Key = "quantity", Name = "Quantité", Value = quantity } })
                if (c.Value.Length == 0) issues.Add(c.Name + " à corriger");
                else if (cells[c.Key].Any(w => w.Conf < 70)) issues.Add(c.Name + " à vérifier");
            var all = cells.Values.SelectMany(c => c).ToList();
            return new VisualChestRow { Date = date, Player = player, Item = item, Quantity = quantity, Confidence = all.Count == 0 ? 0 : (float)Math.Round(all.Average(w => w.Conf) / 100, 2), Issues = issues.ToArray() };
        }
    }
}
