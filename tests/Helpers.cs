using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using VideoManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoManager.Tests
{
    /// <summary>Private members of the program, reached by reflection.</summary>
    static class Priv
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object Call(object target, string name, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Call<T>(object target, string name, params object[] args) { return (T)Call(target, name, args); }

        public static T Get<T>(object target, string name)
        {
            Type t = target as Type ?? target.GetType();
            return (T)t.GetField(name, All).GetValue(target is Type ? null : target);
        }

        public static void Set(object target, string name, object value) { target.GetType().GetField(name, All).SetValue(target, value); }
    }

    /// <summary>
    /// The program's data under this test process's HOME (a fresh temp folder set by tests/run.sh;
    /// Mono reads HOME once). Each test starts with no data folder, no registry key and a new
    /// video folder.
    /// </summary>
    sealed class TestApp : IDisposable
    {
        static string dataDir;
        static int count;
        public readonly string Videos;
        readonly List<MainForm> forms = new List<MainForm>();

        static TestApp()
        {
            // Every window starts background checks that wait on the network from pool threads;
            // without spare threads and connections Mono queues those requests until they time out.
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            System.Net.ServicePointManager.DefaultConnectionLimit = 64;
        }

        public TestApp()
        {
            if (dataDir == null)
            {
                using (MainForm probe = new MainForm()) dataDir = Priv.Get<string>(probe, "dataDir");
            }
            if (Directory.Exists(AppDir)) Directory.Delete(AppDir, true);
            Registry.CurrentUser.DeleteSubKeyTree(Priv.Get<string>(typeof(MainForm), "RegPath"), false);
            Videos = Path.Combine(Path.GetTempPath(), "videos-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + (++count));
            Directory.CreateDirectory(Videos);
        }

        public string DataDir { get { return dataDir; } }
        public string AppDir { get { return Path.GetDirectoryName(dataDir); } }
        public string DataFile { get { return Path.Combine(dataDir, "videodata.json"); } }

        public string Video(string name)
        {
            string path = Path.Combine(Videos, name);
            File.WriteAllText(path, name);
            return path;
        }

        public void Write(AppData d)
        {
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(DataFile, new JavaScriptSerializer().Serialize(d));
        }

        public AppData Read() { return new JavaScriptSerializer().Deserialize<AppData>(File.ReadAllText(DataFile)); }

        /// <summary>A data file naming the video folder and these platforms, each with an upload URL.</summary>
        public AppData Data(params string[] platforms)
        {
            AppData d = new AppData();
            d.videoFolder = Videos;
            d.platforms = platforms.ToList();
            foreach (string p in platforms) d.links[p] = new PlatformInfo { url = "https://upload.example/" + p };
            return d;
        }

        /// <summary>Starts the main window as Program.Main does, with the given data file (if any).</summary>
        public MainForm Start(AppData d = null)
        {
            if (d != null) Write(d);
            MainForm f = new MainForm();
            forms.Add(f);
            f.Show();
            Application.DoEvents();
            return f;
        }

        public void Dispose()
        {
            foreach (MainForm f in forms) if (!f.IsDisposed) f.Dispose();
            try { Directory.Delete(Videos, true); } catch { }
        }

        public static DataGridView Grid(MainForm f) { return Priv.Get<DataGridView>(f, "grid"); }
        public static AppData DataOf(MainForm f) { return Priv.Get<AppData>(f, "data"); }

        public static List<string> Names(MainForm f)
        {
            return Grid(f).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["name"].Value).ToList();
        }

        public static int Row(MainForm f, string file)
        {
            return Grid(f).Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == file).Index;
        }

        /// <summary>Mouse arguments for the cell of this video and column, as the grid raises them.</summary>
        public static DataGridViewCellMouseEventArgs Mouse(MainForm f, string file, string column, MouseButtons button)
        {
            return new DataGridViewCellMouseEventArgs(Grid(f).Columns[column].Index, Row(f, file), 5, 5, new MouseEventArgs(button, 2, 5, 5, 0));
        }

        public static object Cell(MainForm f, string file, string column) { return Grid(f).Rows[Row(f, file)].Cells[column].Value; }

        /// <summary>Waits, pumping messages, until the condition holds or the time is up.</summary>
        public static bool Until(Func<bool> cond, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// Answers the modal windows an action opens: each new one is handed, in order, to the next
    /// step (posted to its message loop, so a step may open further windows; a step that throws
    /// fails the test). A window with no step left is cancelled. Returns the text of each window: a message box's message, else the
    /// window title.
    /// </summary>
    static class Dialogs
    {
        public static List<string> Run(Action act, params Action<Form>[] steps)
        {
            List<string> seen = new List<string>();
            HashSet<Form> known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            int next = 0;
            Exception failed = null;
            Timer timer = new Timer();
            timer.Interval = 50;
            DateTime end = DateTime.Now.AddSeconds(30);
            timer.Tick += delegate {
                if (DateTime.Now > end && failed == null)
                {
                    // A window left open by the test: close what is open, and fail.
                    failed = new TimeoutException("dialogs still open: " + string.Join(", ", seen));
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList()) f.Close();
                }
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (known.Contains(f) || !f.Visible || !f.Modal) continue;
                    known.Add(f);
                    seen.Add(TextOf(f));
                    Action<Form> step = next < steps.Length ? steps[next++] : Cancel;
                    f.BeginInvoke((MethodInvoker)delegate {
                        try { step(f); }
                        catch (Exception e) { if (failed == null) failed = e; f.Close(); }
                    });
                }
            };
            timer.Start();
            try { act(); }
            finally { timer.Stop(); timer.Dispose(); }
            if (failed != null) throw new Exception("a dialog step failed", failed);
            return seen;
        }

        public static string TextOf(Form f)
        {
            FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return msg != null ? (string)msg.GetValue(f) : f.Text;
        }

        public static void Cancel(Form f) { f.DialogResult = DialogResult.Cancel; }
        public static void Yes(Form f) { f.DialogResult = DialogResult.Yes; }
        public static void No(Form f) { f.DialogResult = DialogResult.No; }
        public static void Ok(Form f) { f.DialogResult = DialogResult.OK; }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T hit = c as T;
                if (hit != null && match(hit)) return hit;
                hit = Find(c, match);
                if (hit != null) return hit;
            }
            return null;
        }

        public static void Click(Control root, string text)
        {
            Button b = Find<Button>(root, x => x.Text == text);
            Assert.True(b != null, "no button " + text);
            b.PerformClick();
        }
    }

    /// <summary>A program (explorer.exe or a browser) that writes the arguments it is started with to a file.</summary>
    sealed class Recorder
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N"));
        public readonly string Program;

        public Recorder(string name)
        {
            Directory.CreateDirectory(Dir);
            Program = Path.Combine(Dir, name);
            File.WriteAllText(Program, "#!/bin/sh\nprintf '%s' \"$*\" > \"$0.args\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Program).WaitForExit();
        }

        /// <summary>The arguments of the first start, once it has happened.</summary>
        public string Args()
        {
            string log = Program + ".args";
            TestApp.Until(() => File.Exists(log) && File.ReadAllText(log).Length > 0, 5000);
            return File.Exists(log) ? File.ReadAllText(log) : null;
        }
    }
}
