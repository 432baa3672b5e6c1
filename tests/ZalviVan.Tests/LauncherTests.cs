using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LorneRen;
using Stubs;
using Xunit;

namespace ZalviVan.Tests
{
    [CollectionDefinition("Launcher", DisableParallelization = true)] public class LauncherCollection { }

    // The launcher, the uninstaller and the update feed stand-in run as built, under mono, in a temporary HOME.
    // The feed stand-in listens on updates.example:443: stubs/setup.sh must have run, as root (.ci/run does both).
    [Collection("Launcher")]
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// The test output directory, where StandInApp.exe, UpdateFeed.exe and ZalviVan.exe are
        /// expected beside the test assembly.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// A new Guid per test instance keeps each test's files apart, and Dispose ignores any
        /// error while deleting this directory.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "zalvivan-test-" + Guid.NewGuid().ToString("N"));
        string Data { get { return Path.Combine(home, ".local", "share"); } }
        string Root { get { return Path.Combine(Data, "Programs", "ZalviVan"); } }
        string App(string version) { return Path.Combine(Root, "versions", version, "ZalviVan.App.exe"); }
        public void Dispose() { try { Directory.Delete(home, true); } catch { } }

        Process Start(string exe, params string[] args)
        {
            // Stdout is redirected so Processes.Output can read it, and creating home here makes
            // the working directory exist before the first child starts.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Directory.CreateDirectory(home).FullName };
            start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = Data; start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            return Process.Start(start);
        }
        int Run(string exe, params string[] args) { using (var process = Start(exe, args)) { Processes.Output(process); return process.ExitCode; } }
        /// <summary>
        /// The test fails unless the helper exits with 0.
        /// </summary>
        void Install(string version, params string[] files) { Assert.Equal(0, Run(Path.Combine(Bin, "UpdateFeed.exe"), "install", Path.Combine(Bin, "StandInApp.exe"), version, string.Join(" ", files))); }
        string Started()
        {
            var marker = Path.Combine(Data, "stand-in-app-started.txt");
            // Polls up to 100 times at 200 ms, about 20 seconds, because the app the launcher
            // starts may write its marker later. If the marker never appears, ReadAllLines throws
            // and the test fails.
            for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(200);
            return File.ReadAllLines(marker)[0];
        }

        [Fact]
        public void LauncherInstallsAndStartsTheNewerSignedRelease()
        {
            Install("1.0.0.0");
            var offered = Path.Combine(home, "releases", "1.1.0.0", "ZalviVan.App.exe"); Directory.CreateDirectory(Path.GetDirectoryName(offered));
            File.WriteAllBytes(offered, File.ReadAllBytes(Path.Combine(Bin, "StandInApp.exe")));
            // The feed must print a line starting with "ready" before the launcher runs. The feed
            // is killed in finally, so it never outlives the test.
            using (var feed = Start(Path.Combine(Bin, "UpdateFeed.exe"), "serve", Path.GetDirectoryName(Path.GetDirectoryName(offered))))
                try { Assert.StartsWith("ready", Processes.FirstLine(feed) ?? ""); Assert.Equal(0, Run(Path.Combine(Bin, "ZalviVan.exe"))); }
                finally { feed.Kill(); feed.WaitForExit(); }
            Assert.Equal("{\"current\":\"1.1.0.0\",\"previous\":\"1.0.0.0\"}", File.ReadAllText(Path.Combine(Root, "current.json")));
            Assert.Equal(File.ReadAllBytes(offered), File.ReadAllBytes(App("1.1.0.0")));
            Assert.Equal(App("1.1.0.0"), Started());
        }

        [Fact]
        public void LauncherWithoutFeedNotesItAndStartsTheInstalledVersion()
        {
            Install("1.0.0.0");
            Assert.Equal(0, Run(Path.Combine(Bin, "ZalviVan.exe")));
            // Even with no feed, the launcher exits 0 and writes the network exception name to
            // update-status.txt.
            Assert.Contains("WebException", File.ReadAllText(Path.Combine(Root, "update-status.txt")));
            Assert.Equal(App("1.0.0.0"), Started());
        }

        [Fact]
        public void ChangedAppFallsBackToPreviousThenFailsWithoutOne()
        {
            Install("1.0.0.0"); Install("1.1.0.0");
            File.AppendAllText(App("1.1.0.0"), "x");
            Assert.Equal(0, Run(Path.Combine(Bin, "ZalviVan.exe")));
            Assert.Equal("{\"current\":\"1.0.0.0\",\"previous\":null}", File.ReadAllText(Path.Combine(Root, "current.json")));
            Assert.Equal(App("1.0.0.0"), Started());
            File.AppendAllText(App("1.0.0.0"), "x");
            // Once both copies are changed, no usable version remains. ResolveCurrent runs
            // in-process with a feed that throws WebException, so XDG_DATA_HOME is set to Data for
            // the call and restored in finally.
            var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME"); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            try { Assert.Equal("Les fichiers du logiciel ont changé. Réinstalle ZalviVan.", Assert.Throws<InvalidDataException>(() => Updates.ResolveCurrent(() => { throw new WebException(); }, release => null, text => { })).Message); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }
        }

        [Fact]
        public void UninstallCleanupRemovesTheInstallationAndKeepsUserData()
        {
            // Climbs five levels from Bin into a sibling build tree, reusing the name of Bin's
            // parent folder for the build folder.
            var uninstall = Path.Combine(Bin, "..", "..", "..", "..", "..", "001_LorneRen", "build", "Uninstall", "bin", new DirectoryInfo(Bin).Parent.Name, "net48", "Uninstall.exe");
            Install("1.0.0.0", Path.Combine(Bin, "ZalviVan.exe"), uninstall);
            var key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "zalvivan"); // Mono's registry on disk
            var notes = Path.Combine(Data, "ZalviVan", "carnet.json"); Directory.CreateDirectory(Path.GetDirectoryName(notes)); File.WriteAllText(notes, "{}");
            Assert.True(File.Exists(Path.Combine(Root, "Uninstall.exe")) && Directory.Exists(key));
            Assert.Equal(0, Run(uninstall, "--cleanup"));
            // Cleanup must remove Root, the uninstall key and the desktop shortcut, while the
            // notes file under Data/ZalviVan, outside Root, stays.
            Assert.False(Directory.Exists(Root) || Directory.Exists(key) || File.Exists(Path.Combine(home, "Desktop", "ZalviVan.lnk")));
            Assert.True(File.Exists(notes));
        }

        static string Signed(Dictionary<string, object> release) { return UpdateFeed.Sign(Json.Serialize(release)); }

        [Fact]
        public void VerifyAcceptsOnlyWhatTheFeedSigned()
        {
            var envelope = Json.Deserialize<Dictionary<string, string>>(Signed(UpdateFeed.Release("1.1.0.0", new byte[5000])));
            Assert.Equal("1.1.0.0", Updates.Verify(Json.Serialize(envelope), Updates.PublicKey, "1.0.0.0").version);
            // Re-encodes the payload with the version changed but keeps the old signature, so
            // Verify must throw CryptographicException.
            envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope["payload"])).Replace("1.1.0.0", "1.2.0.0")));
            Assert.Throws<CryptographicException>(() => Updates.Verify(Json.Serialize(envelope), Updates.PublicKey, "1.0.0.0"));
        }

        [Theory]
        [InlineData("version", "0.9.0.0")]
        [InlineData("min_launcher", "1.0.0.1")]
        [InlineData("url", "https://evil.example/compagnon/releases/1.1.0.0/ZalviVan.App.exe")]
        [InlineData("url", "http://updates.example/compagnon/releases/1.1.0.0/ZalviVan.App.exe")]
        [InlineData("source_url", "https://updates.example/autre/source.zip")]
        [InlineData("sha256", "ABCDEF")]
        [InlineData("size", 999)]
        [InlineData("size", 20000001)]
        public void VerifyRefusesReleasesOutsideTheRules(string field, object value)
        {
            // Each row overwrites one field of an otherwise valid 5000-byte release, with the
            // installed version at 1.0.0.0. The rows give an older version, a higher min_launcher,
            // a url on another host or over http, a source_url on another path, a bad sha256, or a
            // size of 999 or 20000001.
            var release = UpdateFeed.Release("1.1.0.0", new byte[5000]); release[field] = value;
            Assert.Throws<InvalidDataException>(() => Updates.Verify(Signed(release), Updates.PublicKey, "1.0.0.0"));
        }

        [Fact]
        public void VersionOfRefusesMalformedVersions()
        {
            Assert.Equal(new Version(1, 2, 3, 4), Updates.VersionOf("1.2.3.4"));
            // A three-part string is refused even though System.Version itself would parse it.
            Assert.Throws<InvalidDataException>(() => Updates.VersionOf("1.2.3"));
        }
    }
}
