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
    // Drives the main window as a user does: the window on a notebook in a temporary folder, its buttons pressed, and each
    // modal dialog a job opens (Editor fields, message boxes, Mono's file dialogs) answered in turn from a queue on
    // Application.Idle. Shared by the local jobs tests. Needs a display: xvfb-run -a dotnet test.
    public abstract class WindowDriver : IDisposable
    {
        protected const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        protected readonly string dir;
        protected Store store; protected FormApp form;
        // A dialog opened by an await's continuation runs inside Application.DoEvents, where Mono raises no Idle: a timer answers it.
        readonly Timer answering = new Timer { Interval = 50 };
        protected readonly Queue<Action<Form>> answers = new Queue<Action<Form>>(); protected readonly List<string> unexpected = new List<string>(); readonly Dictionary<Form, DateTime> seen = new Dictionary<Form, DateTime>();

        // Mono's WindowsFormsSynchronizationContext posts every await's continuation to one static control, owned by the first
        // thread that used it, and reinstalls itself whenever a form is made: the control is moved to the thread that runs the test.
        internal static void UseThisThread()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
            if (field != null && ((Control)field.GetValue(null)).InvokeRequired) { var mine = new Control(); mine.CreateControl(); field.SetValue(null, mine); }
        }

        protected WindowDriver(string prefix) { dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"))).FullName; }

        // Opens the main window on the notebook of the folder (files written before are read at start, as after a restart).
        // This thread's context comes first, so that the jobs' awaits come back on this thread. Called in the test itself, not in
        // a constructor: there xunit would keep its own context for the test, wait for every async handler still running when the
        // test ends, and hang, since nothing pumps this thread's messages any more.
        // ONLINE: as the program starts it, with the central browser and the register rights (the guild jobs).
        // FOLDER: another data folder of the same PC (the window open before is closed first).
        protected void Open(bool online = false, string folder = null)
        {
            if (form != null) { form.Close(); form.Dispose(); }
            UseThisThread();
            // The browser's profile (its Discord cookie) in this test's folder, as on a PC of its own.
            if (online) Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "local"));
            store = new Store(Path.Combine(folder ?? dir, "data-v2.json")); form = new FormApp(store);
            if (online) foreach (var start in new[] { "EnableCentralBrowser", "EnableRegisterPermissions" }) typeof(FormApp).GetMethod(start, Any).Invoke(form, null);
            form.Show(); Application.DoEvents(); Application.Idle -= Answer; Application.Idle += Answer; answering.Tick -= Answer; answering.Tick += Answer; answering.Start();
        }
        // Closing the window makes Mono install its context again: xunit's own is put back, so that its next awaits don't wait on this thread's messages.
        public void Dispose()
        {
            var context = System.Threading.SynchronizationContext.Current;
            Application.Idle -= Answer; answering.Dispose(); answers.Clear(); Application.Idle += CancelAll;
            try { if (form != null && !form.IsDisposed) { form.Close(); form.Dispose(); } } finally { Application.Idle -= CancelAll; System.Threading.SynchronizationContext.SetSynchronizationContext(context); }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            try { Directory.Delete(dir, true); } catch { }
        }
        static void CancelAll(object o, EventArgs e) { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = DialogResult.Cancel; }

        // Each modal dialog the job opens gets the next answer; one nobody expected is cancelled and reported.
        // One still open 90 s after its answer (longer than the app's own 60 s retry) is cancelled and reported, so that the test fails instead of waiting for ever.
        void Answer(object o, EventArgs e)
        {
            foreach (var stuck in seen.Where(p => p.Key.Visible && DateTime.UtcNow - p.Value > TimeSpan.FromSeconds(90)).Select(p => p.Key).ToList()) { seen[stuck] = DateTime.MaxValue; unexpected.Add("resté ouvert : " + Describe(stuck)); stuck.DialogResult = DialogResult.Cancel; }
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !seen.ContainsKey(f));
            if (dialog == null) return;
            seen[dialog] = DateTime.UtcNow;
            if (answers.Count == 0) { unexpected.Add(Describe(dialog)); dialog.DialogResult = DialogResult.Cancel; return; }
            answers.Dequeue()(dialog);
        }
        protected static string Describe(Form f) { var text = f.GetType().GetField("msgbox_text", Any); return f.Text + " " + (text == null ? "" : text.GetValue(f)); }
        protected T Field<T>(string name) { return (T)typeof(FormApp).GetField(name, Any).GetValue(form); }
        protected Store Reloaded() { return new Store(store.PathName); }

        // Answers: fill an Editor and accept it; reply to a message box; type a path in a file dialog and accept it.
        protected static Action<Form> Fill(params string[] values)
        {
            return f => {
                var fields = (List<Control>)f.GetType().GetField("fields", Any).GetValue(f);
                for (int i = 0; i < values.Length; i++) if (values[i] != null) { if (fields[i] is ComboBox c) c.SelectedItem = values[i]; else fields[i].Text = values[i]; }
                f.DialogResult = DialogResult.OK;
            };
        }
        protected Action<Form> Reply(DialogResult result, string expected = null)
        {
            return f => { if (expected != null && !Describe(f).Contains(expected)) unexpected.Add(Describe(f)); f.DialogResult = result; };
        }
        // Mono's file dialog keeps its settings and recent files in the home folder: both are pointed at temporary files first.
        protected Action<Form> File(string path)
        {
            return f => {
                var swf = typeof(Form).Assembly; var vfs = typeof(FileDialog).GetField("vfs", Any).GetValue(f.GetType().GetField("owner", Any).GetValue(f));
                var files = swf.GetType("System.Windows.Forms.MWFVFS").GetField("fileSystem", Any).GetValue(vfs); files.GetType().GetField("recently_used_path", Any).SetValue(files, Path.Combine(dir, ".recently-used"));
                swf.GetType("System.Windows.Forms.MWFConfig+MWFConfigInstance").GetField("full_file_name", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalvivan-tests-mono")).FullName, "mwf_config"));
                Controls(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; ((Button)f.AcceptButton).PerformClick();
            };
        }

        // Every control below PARENT, at any depth.
        public static IEnumerable<Control> Controls(Control parent) { foreach (Control c in parent.Controls) { yield return c; foreach (var inner in Controls(c)) yield return inner; } }
        protected static void Press(Control button) { typeof(Control).GetMethod("OnClick", Any).Invoke(button, new object[] { EventArgs.Empty }); }
        protected static void Press(Control root, string name) { Press(Controls(root).OfType<Button>().First(b => b.Text == name)); }

        // Clicks the button NAME of workspace page PAGE (-1: the whole window) or of ROOT; the dialogs it opens, also after an await, get the replies in turn.
        protected void Click(int page, string name, params Action<Form>[] replies) { Click(page < 0 ? (Control)form : Field<Workspace>("workspace").Pages[page], name, replies); }
        protected void Click(Control root, string name, params Action<Form>[] replies) { Click(name, () => Press(root, name), replies); }
        // Clicks the item ITEM of the menu that the button NAME of page PAGE opens (a menu and its items are no controls).
        protected void Click(int page, string name, string item, params Action<Form>[] replies)
        {
            Click(name + " → " + item, () => {
                Press(Field<Workspace>("workspace").Pages[page], name);
                var menu = ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Select(w => w.Target).OfType<ContextMenuStrip>().Single(m => m.Visible);
                menu.Close(); menu.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
            }, replies);
        }
        void Click(string name, Action press, Action<Form>[] replies)
        {
            foreach (var r in replies) answers.Enqueue(r);
            press();
            var clock = Stopwatch.StartNew();
            do Application.DoEvents(); while (answers.Count > 0 && clock.ElapsedMilliseconds < 30000);
            Application.DoEvents();
            Assert.True(answers.Count == 0, name + " : dialogue attendu non ouvert");
            Assert.True(unexpected.Count == 0, name + " : " + string.Join(" | ", unexpected));
        }
        protected static void Until(Func<bool> done, Func<string> shown = null) { var clock = Stopwatch.StartNew(); while (!done() && clock.ElapsedMilliseconds < 30000) { Application.DoEvents(); System.Threading.Thread.Sleep(10); } Assert.True(done(), "délai dépassé" + (shown == null ? "" : " : " + shown())); }
    }
}
