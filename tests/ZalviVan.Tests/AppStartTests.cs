/*
 * Checks that the built app starts in each of its modes and that its main window works end to end.
 * App runs the exe under mono inside a temporary home folder, and the self-test and render-test
 * checks read its exit code and output. The verify-runtime check copies the exe into a folder of
 * its own. The main-window test builds FormApp in this process over a Store in the same temporary
 * folder. A timer answers every other window that opens. The test then visits each navigation
 * entry, and finally reloads the Store to prove the session it created was written to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalviVan.Tests
{
    // The app starts. --self-test, --render-test and --verify-runtime run as the built exe, in a temporary HOME;
    // the main window is built in this process from a Store in a temporary folder, as Program does for --data-dir.
    public class AppStartTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh instance and so a fresh folder: the Guid in "N" form is 32 hex
        /// digits without hyphens, so no two tests share files.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "zalvivan-start-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Deletes the whole tree. A failure, such as a file a child process still holds, is
        /// swallowed so it cannot fail a test that already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(home, true); } catch { } }

        // Runs the built app under mono with HOME and XDG folders in the temporary folder; returns its exit code and output.
        int App(out string output, params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces reaches the app as
            // one argument. Creating home here also guarantees the working directory exists before
            // the process starts.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalviVan.App.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Directory.CreateDirectory(home).FullName };
            // Pointing HOME and both XDG folders into the temporary folder makes the app read and
            // write its data and settings there rather than in the real user's profile.
            start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share"); start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            using (var process = Process.Start(start))
            {
                output = Processes.Output(process, 600000); return process.ExitCode; // Mono's X warnings on stderr come first: the last line stays the program's
            }
        }

        [Fact]
        public void SelfTestRunsEveryCheckAndSucceeds()
        {
            // The output is the assertion message, so a failing run shows what the app printed.
            string output; Assert.True(App(out output, "--self-test") == 0, output);
            // Splitting on '\n' and trimming '\r' handles both line endings. Empty entries are
            // dropped, so Last is the final line with text.
            var lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList();
            Assert.Equal("Contrôles du modèle et des statistiques réussis.", lines.Last());
            // Requires more than 500 lines beginning with "OK : ", so a run that skips most checks
            // fails even when it still prints the success line.
            Assert.True(lines.Count(l => l.StartsWith("OK : ")) > 500);
        }

        [Fact]
        public void RenderTestOpensEveryPageAndVerifyRuntimeResolvesWebView()
        {
            string output, shots = Directory.CreateDirectory(Path.Combine(home, "rendu")).FullName;
            // The screenshot path is only a base name: the checks below expect numbered and named
            // files beside it, all built from "apercu".
            Assert.True(App(out output, "--render-test", Path.Combine(shots, "apercu.png")) == 0, output);
            Assert.Contains("Rendu des dix-sept écrans réussi.", output);
            // Range(0, 24) yields 0 to 23, one numbered screenshot for each of the 24 pages
            // counted in the main-window test.
            Assert.All(Enumerable.Range(0, 24), i => Assert.True(File.Exists(Path.Combine(shots, "apercu-" + i + ".png"))));
            Assert.True(File.Exists(Path.Combine(shots, "apercu-registre-natif.png")) && File.Exists(Path.Combine(shots, "apercu-verification-visuelle.png")));
            // The exe alone, away from the package's copies: the WebView2 assemblies resolve from its own resources.
            string alone = Directory.CreateDirectory(Path.Combine(home, "seul")).FullName, runtime = Path.Combine(home, "webview");
            // Only the exe is copied, with none of the assemblies beside it, so the run succeeds
            // only if it can resolve WebView2 from inside itself.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalviVan.App.exe"), Path.Combine(alone, "ZalviVan.App.exe"));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(alone, "ZalviVan.App.exe") + "\" --verify-runtime \"" + runtime + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start)) { output = Processes.Output(process); Assert.Equal(0, process.ExitCode); }
            Assert.Equal("WEBVIEW_SINGLE_EXE_RESOLVE_OK", output.Trim());
            // The runtime folder must hold exactly these six files. Ordinal order puts '-' (0x2D)
            // before '.' (0x2E), so the two hyphenated text files sort ahead of the dotted
            // assemblies.
            Assert.Equal(new[] { "Microsoft-WebView2-LICENSE.txt", "Microsoft-WebView2-NOTICE.txt", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "SOLNERA-GPL-LICENSE.txt", "WebView2Loader.dll" }, Directory.GetFiles(runtime).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        static IEnumerable<Control> All(Control parent) { return WindowDriver.Controls(parent); }
        /// <summary>
        /// CanSelect is false for hidden or disabled buttons, so a button with the same text on a
        /// page not shown is passed over.
        /// </summary>
        static Button ButtonNamed(Form form, string text) { return All(form).OfType<Button>().First(b => b.Text == text && b.CanSelect); }

        [Fact]
        public void MainWindowOpensEveryPageAndKeepsASession()
        {
            // The current XDG_DATA_HOME is saved so the finally block can restore it. The window
            // runs in this process and reads this process's environment.
            string data = Path.Combine(Directory.CreateDirectory(home).FullName, "data-v2.json"), saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
            var dialogs = new List<string>();
            WindowDriver.UseThisThread();
            try
            {
                using (var form = new FormApp(new Store(data)))
                using (var watch = new Timer { Interval = 100 })
                {
                    // Any other window that opens is the session editor (filled in and confirmed) or an error dialog (noted, closed).
                    watch.Tick += delegate
                    {
                        // ToArray takes a copy, because closing a form changes
                        // Application.OpenForms while it is being walked.
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToArray())
                        {
                            var editor = open as Editor;
                            // A dialog that is not the editor is recorded with its title and
                            // control texts, then closed so the test cannot hang. The
                            // Assert.Empty(dialogs) further down turns any such dialog into a
                            // failure.
                            if (editor == null) { dialogs.Add(open.Text + " : " + string.Join(" ", All(open).Select(c => c.Text))); open.Close(); continue; }
                            // The first two text boxes take the session name and the character.
                            // The test checks both values again after reloading the Store.
                            var fields = All(editor).OfType<TextBox>().ToArray();
                            fields[0].Text = "Sortie d'essai"; fields[1].Text = "Joueur essai";
                            ButtonNamed(editor, "Enregistrer").PerformClick();
                        }
                    };
                    // The timer only fires while messages are pumped: during DoEvents and inside
                    // any modal loop a click opens.
                    watch.Start();
                    // As Program does for --data-dir (internal members: reached by name).
                    foreach (var step in new[] { "EnableGameDetection", "EnableCentralBrowser", "EnableRegisterPermissions" }) typeof(FormApp).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                    form.Show(); Application.DoEvents();
                    Assert.Equal("ZalviVan — SOLNERA Manager", form.Text);
                    var workspace = All(form).OfType<Workspace>().Single();
                    // Pages are indexed 0 to 23, the same range the navigation entries must cover.
                    Assert.Equal(24, workspace.Pages.Count);
                    // Showing every tool and then opening each header marked "▸ " makes every
                    // navigation entry present before the loop collects them.
                    ButtonNamed(form, "Afficher tous les outils").PerformClick(); Application.DoEvents();
                    foreach (var header in All(form).OfType<ManagerButton>().Where(b => b.Text.StartsWith("▸ ")).ToArray()) header.PerformClick();
                    var opened = new HashSet<int>();
                    // Entries are named "navigation-N". Substring(11) drops the 11 characters of
                    // "navigation-", so for "navigation-17" clicking must leave workspace.Index at
                    // 17.
                    foreach (var entry in All(form).OfType<ManagerButton>().Where(b => b.Name.StartsWith("navigation-")).ToArray())
                    {
                        entry.PerformClick(); Application.DoEvents();
                        Assert.Equal(int.Parse(entry.Name.Substring(11)), workspace.Index); opened.Add(workspace.Index);
                    }
                    // Résultats du groupe (6) and Fame (15) are tabs of Combats & Fame (Navigate sends 6 and 15 there).
                    var tabs = All(workspace.Pages[2]).OfType<TabControl>().First(t => t.TabPages.Cast<TabPage>().Any(p => p.Text == "Résultats du groupe"));
                    // Selecting each tab in turn makes every tab page of that control lay itself
                    // out once.
                    foreach (TabPage tab in tabs.TabPages) { tabs.SelectedTab = tab; Application.DoEvents(); }
                    // Every index except 6 and 15 must have been opened by some entry, and no
                    // other index may appear: 22 values in order.
                    Assert.Equal(Enumerable.Range(0, 24).Except(new[] { 6, 15 }), opened.OrderBy(i => i));
                    // "Nouvelle sortie" stands in the "Session & relevés" bar, shown on Préparer une sortie once unfolded.
                    All(form).OfType<ManagerButton>().Single(b => b.Name == "navigation-3").PerformClick();
                    All(form).OfType<ManagerButton>().Single(b => b.AccessibleName == "Session & relevés").PerformClick(); Application.DoEvents();
                    ButtonNamed(form, "Nouvelle sortie").PerformClick(); Application.DoEvents();
                    // Sites et projets opens its first page in the central browser (here the WebView2 stand-in, which shows its address).
                    var until = DateTime.UtcNow.AddSeconds(120);
                    // Pumps messages every 50 ms until a text box on page 11 starts with the
                    // expected address. The browser control writes the address as the first line
                    // of what it shows.
                    while (DateTime.UtcNow < until && !All(workspace.Pages[11]).OfType<TextBox>().Any(c => c.Text.StartsWith("https://craft.portal.example/manager/"))) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                    Assert.Contains(All(workspace.Pages[11]).OfType<TextBox>(), c => c.Text.StartsWith("https://craft.portal.example/manager/"));
                    Assert.Empty(dialogs);
                    form.Close();
                }
                // A new Store reads the same file from disk. Single also fails if the editor saved
                // the session twice.
                var reloaded = new Store(data);
                Assert.Equal("Joueur essai", reloaded.Data.Sessions.Single(s => s.Name == "Sortie d'essai").Character);
                using (var again = new FormApp(reloaded))
                {
                    again.Show(); Application.DoEvents();
                    // The reopened window must list the session as its name, a dash, the character
                    // and the open state.
                    Assert.Contains(All(again).OfType<ComboBox>(), c => c.Items.Cast<object>().Any(i => c.GetItemText(i) == "Sortie d'essai — Joueur essai • ouverte"));
                    again.Close();
                }
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }
        }
    }
}
