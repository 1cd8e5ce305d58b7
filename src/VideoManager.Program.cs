/*
 * Holds the app's saved settings, per-item records, platform links and license fields, and starts
 * the app so only one window can run at a time. Every data class's constructor fills each property
 * with an empty string, an empty collection, zero or a fixed default, so a fresh object has no
 * null properties. Main takes a named mutex before creating the main form and releases it after
 * the form closes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace VideoManager
{
    /// <summary>
    /// A new Record has an empty date and empty platform collections, so callers can add entries
    /// without null checks.
    /// </summary>
    public class Record { public string date { get; set; } public List<string> platforms { get; set; } public Dictionary<string, string> platformDates { get; set; } public Record() { date = ""; platforms = new List<string>(); platformDates = new Dictionary<string, string>(); } }
    public class PlatformInfo { public string url { get; set; } public string browser { get; set; } public bool auto { get; set; } public PlatformInfo() { url = ""; browser = ""; auto = false; } }
    /// <summary>
    /// The constructor sets every string here to empty and both ints to zero.
    /// </summary>
    public class LicenseState { public string key { get; set; } public string machine { get; set; } public string activatedAt { get; set; } public string expiresAt { get; set; }
        public int links { get; set; }
        public string trialStart { get; set; } public string trialMark { get; set; } public string revoked { get; set; } public string revList { get; set; } public string revChecked { get; set; }
        public int dodoBad { get; set; }
        public string instId { get; set; } public string devLimit { get; set; } public string lastSeen { get; set; } public string simState { get; set; }
        public LicenseState() { key = ""; machine = ""; activatedAt = ""; expiresAt = ""; links = 0; trialStart = ""; trialMark = ""; revoked = ""; revList = ""; revChecked = ""; dodoBad = 0; instId = ""; devLimit = ""; lastSeen = ""; simState = ""; } }
    public class AppData { public string videoFolder { get; set; } public List<string> platforms { get; set; }
        public Dictionary<string, Record> records { get; set; } public Dictionary<string, PlatformInfo> links { get; set; }
        public bool autoUpload { get; set; }
        public int uiWinW { get; set; } public int uiWinH { get; set; } public int uiHeadH { get; set; }   // last window size / layout heights (0 = default)
        public Dictionary<string, int> colWidths { get; set; }
        public string uiLang { get; set; }
        public string uiSkin { get; set; }
        public string licWelcome { get; set; }
        public LicenseState license { get; set; }
        /// <summary>
        /// uiHeadH is not assigned here, so it stays at the int default of 0, which the comment
        /// above treats as "use the default layout".
        /// </summary>
        public AppData() { videoFolder = ""; platforms = new List<string>(); records = new Dictionary<string, Record>(); links = new Dictionary<string, PlatformInfo>(); autoUpload = false; uiWinW = 0; uiWinH = 0; colWidths = new Dictionary<string, int>(); uiLang = "zh"; uiSkin = "ink"; licWelcome = ""; license = new LicenseState(); } }
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // Passing true asks for ownership, but ownership is granted only if createdNew comes
            // back true, meaning no other process already holds a mutex with this name.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "Zenbedor_MainForm_Mutex", out createdNew))
            {
                // The early return sits outside the try, so the finally never calls ReleaseMutex
                // on a mutex this process does not own; that call would throw.
                if (!createdNew) { MessageBox.Show("Zenbedor 已经打开了一个窗口，请查看任务栏。\r\nA Zenbedor window is already open — check your taskbar.", "Zenbedor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Visual styles are enabled before any form exists, and Run blocks until the main
                // form closes.
                try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm()); }
                catch (Exception ex) { MessageBox.Show(ex.ToString(), "Zenbedor - 启动错误 / Startup error"); }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
