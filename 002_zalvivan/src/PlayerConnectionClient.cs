using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviVan {
    // Images de composition jointes aux calls : seulement les pièces jointes Discord admises par PlayerConnectionRules.Image.
    public static class PlayerConnectionClient {
        public static async Task<Image> LoadImageAsync(string url) {
            if (!PlayerConnectionRules.Image(url)) throw new Exception("Image extérieure aux hôtes Discord refusée.");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are refused, so the body can only come from the host that Image accepted.
            request.Method = "GET"; request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); request.UserAgent = "ZalviVan/0.11.0";
            // This token aborts the whole exchange after 20 s, including the async reads, which
            // the request timeouts do not bound.
            using (var deadline = new CancellationTokenSource(20000))
            using (deadline.Token.Register(request.Abort))
            using (var response = (HttpWebResponse)await request.GetResponseAsync()) {
                // An unknown length arrives as -1 and passes here, so the 10 MB cap is enforced
                // again while reading.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 10000000 || !(response.ContentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Image de composition invalide.");
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream()) {
                    byte[] buffer = new byte[8192]; int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                        if (memory.Length + read > 10000000) throw new Exception("Image de composition trop volumineuse.");
                        memory.Write(buffer, 0, read);
                    }
                    memory.Position = 0;
                    // Copying into a new Bitmap detaches the image from the memory stream, which
                    // is disposed on return.
                    using (var decoded = Image.FromStream(memory)) return new Bitmap(decoded);
                }
            }
        }
    }
}
