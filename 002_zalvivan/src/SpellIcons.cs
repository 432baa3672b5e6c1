using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalviVan
{
    /// <summary>Icônes publiques des sorts : cache local dans le dossier des données, sinon rendu public d’Albion (HTTPS), une tentative par session.</summary>
    public static class SpellIcons
    {
        const int MaxBytes = 100000, MaxSide = 172;
        static readonly object gate = new object();
        static readonly Dictionary<string, Image> loaded = new Dictionary<string, Image>();
        static readonly HashSet<string> requested = new HashSet<string>();
        static string folder;
        public static event Action Changed;

        public static void Configure(string dataFolder) { lock (gate) folder = string.IsNullOrEmpty(dataFolder) ? null : Path.Combine(dataFolder, "spell-icons"); }
        public static bool ValidIdentifier(string id) { return id != null && Regex.IsMatch(id, "^[A-Z0-9_]{1,80}$"); }

        public static Image Decode(byte[] data)
        {
            if (data == null || data.Length < 8 || data.Length > MaxBytes) return null;
            try
            {
                using (var stream = new MemoryStream(data))
                using (var image = Image.FromStream(stream))
                    return image.Width < 1 || image.Height < 1 || image.Width > MaxSide || image.Height > MaxSide ? null : new Bitmap(image);
            }
            catch { return null; }
        }

        public static Image Get(int spell)
        {
            string id = SpellCatalog.Icon(spell);
            if (!ValidIdentifier(id)) return null;
            lock (gate)
            {
                Image image;
                if (loaded.TryGetValue(id, out image)) return image;
                if (!requested.Add(id)) return null;
            }
            Task.Run(() => Load(id));
            return null;
        }

        public static void Draw(Graphics g, Rectangle rect, int spell)
        {
            Image image = Get(spell);
            if (image != null) { g.DrawImage(image, rect); return; }
            using (var brush = new SolidBrush(Theme.Raised)) g.FillRectangle(brush, rect);
            TextRenderer.DrawText(g, "?", Theme.Font(9f, FontStyle.Bold), rect, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        static void Load(string id)
        {
            string dir; lock (gate) dir = folder;
            string path = dir == null ? null : Path.Combine(dir, id + ".png");
            Image image = null;
            try
            {
                if (path != null && File.Exists(path) && new FileInfo(path).Length <= MaxBytes) image = Decode(File.ReadAllBytes(path));
                if (image == null)
                {
                    byte[] bytes = Download(id);
                    image = Decode(bytes);
                    if (image != null && path != null) { Directory.CreateDirectory(dir); File.WriteAllBytes(path, bytes); }
                }
            }
            catch { }
            if (image == null) return;
            lock (gate) loaded[id] = image;
            Action changed = Changed;
            if (changed != null) changed();
        }

        static byte[] Download(string id)
        {
            var uri = new Uri("https://render.albiononline.com/v1/spell/" + id + ".png");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET"; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false; request.UserAgent = "ZalviVan (icônes de sorts)";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > MaxBytes) return null;
                using (var stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    var chunk = new byte[8192]; int n;
                    while ((n = stream.Read(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + n > MaxBytes) return null; buffer.Write(chunk, 0, n); }
                    return buffer.ToArray();
                }
            }
        }
    }
}
