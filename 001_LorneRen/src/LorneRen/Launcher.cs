/*
 * Starts the companion through an update step. Only one launcher may run at a time, and it stops
 * if the manually opened instance is already running. A splash window stays up while the
 * executable to run is resolved off the UI thread, and then that executable is started.
 * Updates.ResolveCurrent receives three callbacks: one reads the feed as UTF-8 text, one downloads
 * a release, and one reports status text. It returns the path to start, or null to start nothing.
 * Any failure, including one raised on the worker, ends in the outer catch, which shows a warning
 * and returns exit code 1.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace LorneRen {
    public static class Launcher {
        [STAThread]
        public static int Main() { Application.EnableVisualStyles();
            // A second launcher finds the named mutex already created and returns 0 at once. The
            // using block keeps the mutex held until Main ends.
            bool noDuplicate; using (Mutex single=new Mutex(true,"Local\\ZalviVanLauncher",out noDuplicate)) { if (!noDuplicate) return 0;
            // OpenExisting succeeds only while another process holds the manual-instance mutex.
            // When none exists it throws WaitHandleCannotBeOpenedException, which is swallowed so
            // startup continues.
            try { using (Mutex manual = Mutex.OpenExisting("Local\\ZalviVanManual")) { MessageBox.Show("SOLNERA Companion est déjà ouvert.","SOLNERA Companion"); return 0; } } catch (WaitHandleCannotBeOpenedException) {}
            try { using (Form splash=new Form { Text="SOLNERA Companion", Size=new Size(460,155), StartPosition=FormStartPosition.CenterScreen, FormBorderStyle=FormBorderStyle.FixedDialog, ControlBox=false, MaximizeBox=false, MinimizeBox=false, BackColor=Color.FromArgb(9,11,16), ForeColor=Color.White }) {
                Label label=new Label { Text="Vérification des mises à jour…", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter, Font=new Font("Segoe UI",11f) }; splash.Controls.Add(label);
                // The worker reports back through these captured locals, because its exceptions
                // must not escape onto the thread pool.
                string executable=null; Exception failure=null; splash.Shown += async delegate {
                    // Label updates go through BeginInvoke because this callback runs off the UI
                    // thread. Close ends Application.Run, after which Main rethrows any stored
                    // failure into the outer catch.
                    await Task.Run(delegate { try { executable=Updates.ResolveCurrent(delegate { return Encoding.UTF8.GetString(Updates.Download(Updates.Feed,50000,4000)); }, delegate(Release release) { return Updates.Download(release.url,release.size,30000); }, delegate(string text) { splash.BeginInvoke((Action)delegate { label.Text=text; }); }); } catch (Exception error) { failure=error; } }); splash.Close();
                }; Application.Run(splash); if (failure!=null) throw failure; if (executable != null) Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false }); return 0; }
            } catch (Exception error) {
                MessageBox.Show("Impossible de démarrer SOLNERA Companion. Tes données sont conservées.\n\n"+error.Message+"\n\nRéinstalle depuis https://updates.companion.example/compagnon/",
                    "SOLNERA Companion",MessageBoxButtons.OK,MessageBoxIcon.Warning); return 1; } } }
    }
}
