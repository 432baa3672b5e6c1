/*
 * Sends session-authenticated sync requests to one fixed HTTPS host and returns the decoded
 * SyncEnvelope. Path whitelists the allowed routes. Send checks the route, cookie and token
 * formats before any network work, caps the request and response sizes, and aborts the exchange
 * after 30 seconds. A 409 reply is decoded like a success. Other web failures become a
 * CompanionRequestError carrying the status code and a retry delay.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviVan
{
  public static class SyncTransport
  {
    /// <summary>
    /// POST allows exactly two paths. GET needs the sync path with a key from four fixed values; \A
    /// and \z reject any extra text, and a null path is matched as empty, so it fails.
    /// </summary>
    public static bool Path(string path, bool post)
    {
      return post
        ? path == "/api/manager/sync" || path == "/api/manager/sync-consent"
        : Regex.IsMatch(path ?? "", @"\A/api/manager/sync\?key=(?:interface|prices|reminders|projects)\z");
    }

    public static async Task<SyncEnvelope> Send(
      string path,
      string cookie,
      string csrf = null,
      object payload = null)
    {
      // The verb comes from whether a payload is given. A null payload therefore always sends a
      // GET and must pass the GET path rule.
      bool write = payload != null;
      // The session cookie must be 32 to 200 URL-safe characters, and writes need a 64-character
      // lowercase hex token. A rejected call throws before any request object is created.
      if (!Path(path, write)
          || !Regex.IsMatch(cookie ?? "", @"\A[A-Za-z0-9_-]{32,200}\z")
          || (write && !Regex.IsMatch(
            csrf ?? "", @"\A[a-f0-9]{64}\z")))
        throw new Exception("Connexion de synchronisation invalide.");
      // The OR adds TLS 1.2 to the process-wide protocol set without removing protocols that are
      // already enabled.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      var r = (HttpWebRequest)WebRequest.Create(
        "https://manager.sync.example" + path);
      r.Method = write ? "POST" : "GET";
      r.Timeout = 30000;
      r.ReadWriteTimeout = 30000;
      r.AllowAutoRedirect = false;
      // A fresh container per request holds only the session cookie, scoped to the fixed host.
      r.CookieContainer = new CookieContainer();
      r.CookieContainer.Add(
        new Uri("https://manager.sync.example/"),
        new Cookie("craft_session", cookie, "/", "manager.sync.example")
        {
          Secure = true,
          HttpOnly = true
        });
      r.CachePolicy = new System.Net.Cache.RequestCachePolicy(
        System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      if (write)
      {
        r.ContentType = "application/json";
        r.Headers["Origin"] = "https://manager.sync.example";
        r.Headers["X-Manager-CSRF"] = csrf;
      }
      // The async calls are not governed by Timeout, so this 30-second token aborts the request.
      // The abort surfaces as a WebException with no response, which ends in the outer catch with
      // code 0.
      using (var cts = new CancellationTokenSource(30000))
      using (cts.Token.Register(r.Abort))
      {
        HttpWebResponse response;
        try
        {
          if (write)
          {
            var data = Encoding.UTF8.GetBytes(
              Model.Json().Serialize(payload));
            // The size check runs before ContentLength is set or the stream is opened, so an
            // oversized payload sends nothing. The plain Exception is not a WebException, so it
            // passes through the outer catch unchanged.
            if (data.Length > 2100000)
              throw new Exception(
                "Projet trop volumineux pour la synchronisation.");
            r.ContentLength = data.Length;
            using (var s = await r.GetRequestStreamAsync())
              await s.WriteAsync(data, 0, data.Length);
          }
          try
          {
            response = (HttpWebResponse)await r.GetResponseAsync();
          }
          catch (WebException ex)
          {
            // Only a 409 Conflict with a response is kept and read as a JSON envelope. Every other
            // error is rethrown into the outer catch.
            response = ex.Response as HttpWebResponse;
            if (response == null
                || response.StatusCode
                  != HttpStatusCode.Conflict)
              throw;
          }
          using (response)
          {
            // ContentLength is -1 when the header is absent, which passes this check; the loop
            // below enforces the same limit while reading.
            if (response.ContentLength > 4100000
                || !(response.ContentType ?? "")
                  .StartsWith("application/json",
                    StringComparison.OrdinalIgnoreCase))
              throw new Exception(
                "Réponse de synchronisation invalide.");
            using (var s = response.GetResponseStream())
            using (var m = new MemoryStream())
            {
              var buffer = new byte[8192];
              int n;
              while ((n = await s.ReadAsync(
                buffer, 0, buffer.Length)) > 0)
              {
                // Testing before each write keeps the buffer at or under 4,100,000 bytes.
                if (m.Length + n > 4100000)
                  throw new Exception("Réponse trop volumineuse.");
                m.Write(buffer, 0, n);
              }
              return Model.Json().Deserialize<SyncEnvelope>(
                Encoding.UTF8.GetString(m.ToArray()));
            }
          }
        }
        catch (WebException ex)
        {
          response = ex.Response as HttpWebResponse;
          int code = response == null
            ? 0
            : (int)response.StatusCode;
          // Retry-After is read only as whole seconds and clamped to 60–3600: 10 gives 60, 120
          // stays 120, 7200 gives 3600. An unparsable or missing header leaves 60.
          int retry = 60;
          if (response != null)
          {
            int seconds;
            if (int.TryParse(
                response.Headers[HttpResponseHeader.RetryAfter],
                out seconds))
              retry = Math.Max(
                60, Math.Min(3600, seconds));
            response.Dispose();
          }
          // 429 and 403 get specific messages. Any other code, including 0 for a missing response,
          // reports offline mode.
          throw new CompanionRequestError(
            code == 429
              ? "Le serveur demande une pause. Les modifications restent sur ce PC."
              : code == 403
                ? "La synchronisation du compte est désactivée ou refusée."
                : "Hors connexion : les modifications restent sur ce PC et seront revérifiées à la reconnexion.",
            code,
            retry);
        }
      }
    }
  }
}
