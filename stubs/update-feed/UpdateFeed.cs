// Stand-in for the update server https://updates.example/compagnon/releases/ (the real one can't be had here).
// It signs what it serves with its own private key (below); the public half is 001_LorneRen/src/LorneRen/UpdatePublicKey.xml.
// Machine setup (hosts, certificate): stubs/setup.sh. Run with mono:
//   serve DIR                      HTTPS, port 443 of the address updates.example resolves to. stable.json: signed
//                                  Envelope of the newest DIR/<version>/ZalviVan.App.exe; <version>/ZalviVan.App.exe: that file.
//   sign                           reads a Release JSON on stdin, writes its signed Envelope.
//   install APP VERSION [FILE...]  lays out an installed release as the installer would, in LocalAppData/Programs/ZalviVan
//                                  (versions/VERSION, current.json with previous), the FILEs (ZalviVan.exe, Uninstall.exe),
//                                  the desktop shortcut and the uninstall registry key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Stubs
{
    public static class UpdateFeed
    {
        public const string Base = "https://updates.example/compagnon/releases/";
        const string Tls = "/usr/local/share/zalvivan-stubs";
        const string PrivateKey = "<RSAKeyValue><Modulus>orqjLAboAlrUsr5LtamE8lRsyCGBfF93nYllO7rxexkAEtGL7xOsP/uv/D8gfDwZ8hHQ+IOasUTsk0QrXPn+UYErwXTD9GXMAenuuGT+ZajT7s63np2JCCcafvq393zEqNzjKPc5sfYbJkqFZIT30gEnJ2gbWHrBDHRiHjbiDJA6sdhmU0mG8IefwAanoy/Dg8uNsteZNHf+/AOR08HVJltMzL6uC62kOEFytddSjbQpxzEAqxpa8TNj86bZ2M8v9LUjT6VO9CZG5hvmlEJsYADh5AFcSCuu1RPckdUHVz8V5D5Ct2T3ZT5PjBw+yJnI0FcngV84YjUTH3cBHIGwGw==</Modulus><Exponent>AQAB</Exponent><P>pUDeRBZHD1d/Fx6jh3LbsA3d2usAZ0aGp6HboxdOiA/ZA7VMzvddlQCSYCjrfip5KRN9nArGTvJFn/uQLbSZhNpE3h+Uff07+3WnPUU/0Iuq1WIYjFi1lpReur44DAMoPVOeJzXd0DcHxzQkLDdkOaNEy/yD4ji6uzyQYceKkbM=</P><Q>/BbmhKQvuwUGlsgUQ5Pr3BQHTxpCLk12f2vBLwW2ytbRJIaiRDrMZbVXujmDKlwuJMAU88x4FBPmkU1d4RGZQYPeal1tBIhCcRlFZPwlCCX+0mQoh/VVIX/c0Hhf04X/KECAPN2HTaASwNhuaLFlP1oGhFZYVDZ4JM0aFke3o/k=</Q><DP>kYW+NVco3GnAkSt59h0/OJn9dHrdsBR7H8N5FvW/QjIyeQF+0gMjdcM7I1LljgT5DSMMygzy9TKD/Y4aOSWAy20qmDBXI1uNJrNEwr/ook1b8uyfkXfM8P1XLju0P1/IX7jy3LSi0GilgNZ5xDZDHD6apseHm/848Qk0W+bML+E=</DP><DQ>eXE+1B+UrvAY4IK64GNeeMNdUgpAX7YJpBDxHAoQqV8bmhESEvSQi171SE10lu+ZezLd5SVXo7SCmvU+iLLFtf4lI/CmGEzcVUfrWl7uKCLFw+1kaTsTK/RBGF0lLO2conOQU8IU8Jxw7F5Xsi/jqsVf5lkCbG9hKbl1G86o9WE=</DQ><InverseQ>DhX0LlncbTcUiomuAuV1XoQtOUQsSHDq8bB1t447AlGUJ+ahl2+Fa1tDNwnP5URE8lQOV3rqjhFfQ/wha3VgTUmANX8Pk2gXYPeGIcx2xNx3uVbh7v/ziO5jgwFUvLT5rZYNjFgN59myXGYjD7JDfkAy+0KV4UNc0NOVIbE5V7Q=</InverseQ><D>aCejZvuoplEy0JFCbizpfh2RXusrMMr+CaQ2WmvGQi73QBRFR6nE11MmCgLxrPLe/HRw14+MhKgD8CJyytjr8YkG05UEEzrQv+zWMcnaloDf3XsMRga4/bHhoKKi+1ItoZN4BfFvSTunlvOdu3/sCstYHz3gOtqfE3SulH42YykmeGQTvAwuTWGNRbTXOXju8cd/x0uYfbAC44F6deDkURX1vIZUq6I87cMwMnrMUSTm52BjAQdLAHCj+me6+teIMap7b9UNdUoUUzdauNs/uhf0h7RZnXxZ04bhU8+p2ZyJ6k7rtvZ8biDygOxBAZMYdJGgkhGiPsMKpYo7snIN0Q==</D></RSAKeyValue>";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "serve") { Serve(args[1]); return 0; }
            if (args.Length == 1 && args[0] == "sign") { Console.Write(Sign(Console.In.ReadToEnd())); return 0; }
            if (args.Length >= 3 && args[0] == "install") { Install(args[1], args[2], args.Skip(3)); return 0; }
            Console.Error.WriteLine("usage: UpdateFeed.exe serve DIR | sign | install APP VERSION [FILE...]"); return 2;
        }

        public static string Sign(string release)
        {
            var payload = Encoding.UTF8.GetBytes(release);
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(PrivateKey);
                return Json.Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(rsa.SignData(payload, "SHA256")) } }); }
        }

        public static Dictionary<string, object> Release(string version, byte[] app)
        {
            using (var sha = SHA256.Create())
                return new Dictionary<string, object> { { "schema", 1 }, { "version", version }, { "min_launcher", "1.0.0.0" }, { "url", Base + version + "/ZalviVan.App.exe" },
                    { "sha256", BitConverter.ToString(sha.ComputeHash(app)).Replace("-", "").ToLowerInvariant() }, { "size", app.Length }, { "source_url", Base + version + "/source.zip" } };
        }

        static void Install(string app, string version, IEnumerable<string> files)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalviVan");
            var folder = Path.Combine(root, "versions", version); var bytes = File.ReadAllBytes(app); Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "ZalviVan.App.exe"), bytes);
            File.WriteAllText(Path.Combine(folder, "release.json"), Sign(Json.Serialize(Release(version, bytes))));
            var state = Path.Combine(root, "current.json"); object previous = null;
            if (File.Exists(state)) Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(state)).TryGetValue("current", out previous);
            File.WriteAllText(state, Json.Serialize(new Dictionary<string, object> { { "current", version }, { "previous", version.Equals(previous) ? null : previous } }));
            foreach (var file in files) File.Copy(file, Path.Combine(root, Path.GetFileName(file)), true);
            // Each shortcut here is a plain text file holding the target path, not a binary
            // Windows shell link, so Windows will not open it as a real shortcut.
            foreach (var place in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            { var where = Environment.GetFolderPath(place); if (where == "") continue; Directory.CreateDirectory(where); File.WriteAllText(Path.Combine(where, "ZalviVan.lnk"), Path.Combine(root, "ZalviVan.exe")); }
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalviVan"))
            { key.SetValue("DisplayName", "ZalviVan"); key.SetValue("DisplayVersion", version); key.SetValue("InstallLocation", root); key.SetValue("UninstallString", Path.Combine(root, "Uninstall.exe")); }
        }

        static void Serve(string releases)
        {
            var certificate = new X509Certificate2(Path.Combine(Tls, "server.pfx"), "");
            var address = Dns.GetHostAddresses("updates.example").First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var listener = new TcpListener(address, 443); listener.Start();
            Console.WriteLine("ready https://updates.example/ on " + address); Console.Out.Flush();
            while (true) { var client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(delegate { Answer(client, releases, certificate); }); }
        }

        static void Answer(TcpClient client, string releases, X509Certificate2 certificate)
        {
            try
            {
                using (client) using (var tls = new SslStream(client.GetStream()))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var head = new List<byte>(); int b;
                    while (head.Count < 8192 && (b = tls.ReadByte()) >= 0) { head.Add((byte)b); if (head.Count >= 4 && Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) == "\r\n\r\n") break; }
                    var line = Encoding.ASCII.GetString(head.ToArray()).Split('\r')[0].Split(' ');
                    byte[] body = null; var type = "application/json";
                    if (line.Length == 3 && line[0] == "GET" && line[1] == "/compagnon/releases/stable.json")
                    {
                        var newest = Directory.GetDirectories(releases).Select(Path.GetFileName).Where(v => Regex.IsMatch(v, @"^\d{1,4}(\.\d{1,4}){3}$") && File.Exists(Path.Combine(releases, v, "ZalviVan.App.exe"))).OrderBy(v => new Version(v)).LastOrDefault();
                        if (newest != null) body = Encoding.UTF8.GetBytes(Sign(Json.Serialize(Release(newest, File.ReadAllBytes(Path.Combine(releases, newest, "ZalviVan.App.exe"))))));
                    }
                    else if (line.Length == 3 && line[0] == "GET")
                    {
                        var match = Regex.Match(line[1], @"^/compagnon/releases/(\d{1,4}(\.\d{1,4}){3})/ZalviVan\.App\.exe$"); var file = Path.Combine(releases, match.Groups[1].Value, "ZalviVan.App.exe");
                        if (match.Success && File.Exists(file)) { body = File.ReadAllBytes(file); type = "application/octet-stream"; }
                    }
                    var status = body == null ? "404 Not Found" : "200 OK"; body = body ?? Encoding.UTF8.GetBytes("introuvable");
                    Console.WriteLine(string.Join(" ", line.Take(2)) + " -> " + status); Console.Out.Flush();
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    tls.Write(answer, 0, answer.Length); tls.Write(body, 0, body.Length); tls.Flush();
                }
            }
            catch (Exception error) { Console.Error.WriteLine(error.GetType().Name + ": " + error.Message); }
        }
    }
}
