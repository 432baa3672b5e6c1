// Stand-in for Microsoft.Web.WebView2.Core, the WebView2 browser (Microsoft's Edge runtime and its Windows-only native
// loader, neither of which exists here). A plain browser with only the members the app's CentralBrowser
// (002_zalvivan/src/CentralBrowser.cs) uses: Navigate fetches the page over HTTPS with the machine's trust, following each
// redirect after NavigationStarting (whose Cancel stops it), raises ServerCertificateErrorDetected on a certificate error
// (the load then stops), keeps the cookies the answers set, shared by every browser of the same profile folder while the
// program runs, and raises NavigationCompleted (IsSuccess: a 2xx answer). It runs no script and shows the page as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        static readonly Dictionary<string, CookieContainer> Profiles = new Dictionary<string, CookieContainer>(StringComparer.Ordinal);
        internal readonly CookieContainer Cookies;
        CoreWebView2Environment(CookieContainer cookies) { Cookies = cookies; }
        // No native loader here: nothing to load from the folder.
        public static void SetLoaderDllFolderPath(string folderPath) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // WebView2 ignores neither browserExecutableFolder nor options, but this stub does. A
            // null userDataFolder throws here, whereas WebView2 then uses a default folder beside
            // the executable.
            string profile = Path.GetFullPath(userDataFolder); Directory.CreateDirectory(profile); CookieContainer cookies;
            lock (Profiles) if (!Profiles.TryGetValue(profile, out cookies)) Profiles[profile] = cookies = new CookieContainer();
            return Task.FromResult(new CoreWebView2Environment(cookies));
        }
    }

    /// <summary>
    /// These properties only store values and all start false. In WebView2 most of them start true:
    /// dev tools, default context menus, web messages, host objects and general autofill.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(Cookie c) { Name = c.Name; Value = c.Value; Domain = c.Domain; Path = c.Path; IsSecure = c.Secure; IsHttpOnly = c.HttpOnly; }
        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
        public bool IsSecure { get; }
        public bool IsHttpOnly { get; }
    }

    public sealed class CoreWebView2CookieManager
    {
        readonly CookieContainer cookies;
        internal CoreWebView2CookieManager(CookieContainer cookies) { this.cookies = cookies; }
        // The cookies that a request to URI would send.
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) { return Task.FromResult(cookies.GetCookies(new Uri(uri)).Cast<Cookie>().Select(c => new CoreWebView2Cookie(c)).ToList()); }
    }

    /// <summary>
    /// Deny is the only member here, so it is also this enum's zero value. WebView2 also has
    /// Default and Allow, and there Default is the zero value.
    /// </summary>
    public enum CoreWebView2PermissionState { Deny }
    // Here a certificate error always stops the load.
    public enum CoreWebView2ServerCertificateErrorAction { Cancel }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; } public string Uri { get; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; } public bool IsSuccess { get; } }
    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs { public CoreWebView2ServerCertificateErrorAction Action { get; set; } }
    // Raised by a page's script, a permission prompt, a download or a crash of the browser's process: none happen here.
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; } public bool IsUserInitiated { get; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public sealed class CoreWebView2
    {
        readonly CookieContainer cookies; readonly Action<string> show; int current;
        internal CoreWebView2(CoreWebView2Environment environment, Action<string> show) { cookies = environment.Cookies; this.show = show; CookieManager = new CoreWebView2CookieManager(cookies); }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        // Loads URI; a later Navigate replaces a load still running.
        public async void Navigate(string uri)
        {
            int id = ++current; string address = new Uri(uri).AbsoluteUri;
            for (int redirects = 0; ; redirects++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(address); NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel || id != current) return;
                var request = (HttpWebRequest)WebRequest.Create(address); request.AllowAutoRedirect = false; request.CookieContainer = cookies; request.Timeout = 30000;
                request.Accept = "text/html,*/*"; request.UserAgent = "Mozilla/5.0 (ZalviVan WebView2 stand-in)";
                bool untrusted = false; request.ServerCertificateValidationCallback = (o, certificate, chain, errors) => { untrusted = errors != SslPolicyErrors.None; return !untrusted; };
                HttpWebResponse response;
                try { response = (HttpWebResponse)await request.GetResponseAsync(); }
                catch (WebException e) when (e.Response is HttpWebResponse) { response = (HttpWebResponse)e.Response; }
                catch (Exception e)
                {
                    if (id != current) return;
                    if (untrusted) ServerCertificateErrorDetected?.Invoke(this, new CoreWebView2ServerCertificateErrorDetectedEventArgs());
                    show(address + "\r\n\r\n" + (untrusted ? "Certificat refusé." : e.Message)); NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false)); return;
                }
                using (response)
                {
                    int status = (int)response.StatusCode; string location = response.Headers["Location"];
                    if (status >= 300 && status < 400 && location != null && redirects < 20) { address = new Uri(new Uri(address), location).AbsoluteUri; continue; }
                    string page; using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) page = await reader.ReadToEndAsync();
                    if (id != current) return;
                    show(address + "\r\n\r\n" + Text(page)); NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status >= 200 && status < 300)); return;
                }
            }
        }
        // The page's title and text, without its markup.
        static string Text(string html)
        {
            string title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            string body = Regex.Replace(html, @"<(script|style|title)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            body = Regex.Replace(Regex.Replace(body, @"<(br|p|div|h\d|li|tr)\b[^>]*>", "\r\n", RegexOptions.IgnoreCase), "<[^>]*>", "");
            return WebUtility.HtmlDecode((title.Trim() + "\r\n\r\n" + body.Trim()).Trim());
        }
    }
}
