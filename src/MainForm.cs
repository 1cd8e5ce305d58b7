/*
 * Main window for a video-records tool: it keeps all records in one JSON file under the user's
 * Documents folder and gates how many platform links may be used behind a license or trial. On
 * start the constructor migrates data from an older folder next to the executable, takes a daily
 * snapshot, loads and repairs the data, builds the UI and then starts update and revocation
 * checks. Every save goes through SaveData, which also advances the last-seen clock used by the
 * license checks. License state is worked out from a signed key, or from a trial start date kept
 * in three places, plus revocation data from lists and a remote validation call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VideoManager
{
    public partial class MainForm : Form
    {
        const string AppVersion = "1.0.3";
        const string UpdateRepo = "jdoe/zenbedor";
        /// <summary>
        /// Link limit when the status is anything other than trial or pro; with 2, the third
        /// platform in the list (index 2) is locked.
        /// </summary>
        const int FreeLinks = 2;
        /// <summary>
        /// Link limit during a trial. It is also the pro limit when the stored license carries no
        /// link count, and the cap on how many platforms ActivePlatforms returns.
        /// </summary>
        const int ProLinks = 8;
        const int TrialDays = 14;
        /// <summary>
        /// A key last checked for revocation more than this many hours ago makes LicStatus report
        /// "stale" rather than "pro".
        /// </summary>
        const int RevGraceHours = 72;
        const string LicPrefix = "WP";
        const string LicPubX = "d09f67e2317719bdc2897c881829d4c79d890cdf256b04cc240be8a2ba44302d";
        const string LicPubY = "f70c4e8570f49055436aa18e96c8612d126aaf80304e912e1df2631319f9352e";
        /// <summary>
        /// Key length after CleanKey strips prefix, hyphens and whitespace: 116 characters of 5
        /// bits each give 580 bits, which decode to 72 full bytes (8 payload plus a 64-byte
        /// signature) with 4 bits left over.
        /// </summary>
        const int LicChars = 116;
        const string BuyUrl = "https://zenbedor.example";
        /// <summary>
        /// 32-symbol key alphabet without I, L, O and U; a symbol's index is its 5-bit value, and
        /// B32Decode maps the four missing letters back to values.
        /// </summary>
        const string B32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        const string RegPath = "Software\\Zenbedor";
        const string RevListUrl = "https://zenbedor.example/revoked.txt";
        const string RevListUrlAlt = "https://zenbedor-mirror.example/revoked.txt";
        const string VersionUrl = "https://zenbedor.example/version.json";
        const string DodoValidateUrl = "https://live.dodopayments.com/licenses/validate";
        const string DodoActivateUrl = "https://live.dodopayments.com/licenses/activate";

        AppData data;
        string dataDir;
        string dataFile;
        DataGridView grid;
        Label lblStatus;
        Label lblUpdate;
        Label lblLicense;
        Label lblVersion;
        Timer revTimer;
        Button btnFilter;
        JavaScriptSerializer serializer;
        Button btnHeadAddPlat;
        Label lblEmptyHint;
        Timer saveDelayTimer;
        Panel topBar;
        Panel cardHost;
        Panel card;
        Label lblBrandVer;
        Panel statusBar;
        /// <summary>
        /// Single-entry cache for ParseKey: the last key string it was given and the result,
        /// outputs and error it produced.
        /// </summary>
        DateTime ckExp;
        int ckLinks;
        string ckErr;
        bool ckOk;
        List<Panel> linkRows;
        FlowLayoutPanel linkFlow;
        Panel draggingRow;
        Label draggingGrip;
        ToolTip linkTip;
        Button linkAddBtn;

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetVolumeInformation(string root, StringBuilder volName, int volNameSize, out uint serial, out uint maxComponent, out uint flags, StringBuilder fsName, int fsNameSize);

        static string L0(string zh) { return zh; }
        internal static string L(string zh)
        {
            if (zh == null) return "";
            if (uiLang != "en") return zh;
            string en; return EN.TryGetValue(zh, out en) ? en : zh;
        }

        /// <summary>
        /// Marked volatile so a value written on another thread is seen by the UI thread.
        /// </summary>
        volatile string pendingUpdate = null;
        string filterMode = "all";
        List<string> filterPlats = new List<string>();
        string sortCol = "date";
        bool sortDesc = true;
        bool loading = false;
        int hoverRow = -1;
        int pickRow = -1;
        List<UiButton> barButtons = new List<UiButton>();
        ToolTip tipBar = new ToolTip();
        /// <summary>
        /// Set by LoadData when a damaged data file could not be backed up; while true, SaveData
        /// returns without writing so the damaged original stays untouched.
        /// </summary>
        bool dataSaveBlocked = false;
        /// <summary>
        /// Lazily filled by MachineId so the hash and the volume query run once per form instance.
        /// </summary>
        string machineCache = null;
        string ckKey = null;

        public MainForm()
        {
            serializer = new JavaScriptSerializer();
            // Older location of the data file beside the executable, only used for the one-time
            // migration below.
            string oldFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data", "videodata.json");
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zenbedor", "data");
            dataFile = Path.Combine(dataDir, "videodata.json");
            // Migration only runs when the new file is missing and the old one exists. "No" writes
            // an empty "{}" object so the prompt does not come back on the next start, while the
            // old file stays where it is.
            if (!File.Exists(dataFile) && File.Exists(oldFile))
            {
                DialogResult answer = MessageBox.Show(L("检测到软件文件夹里有旧数据。") + "\r\n" + L("要导入到文档文件夹吗？（选\"否\"则从空白开始，旧数据仍保留在原处）"), L("检测到旧数据"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
                if (answer == DialogResult.Yes) File.Copy(oldFile, dataFile);
                else File.WriteAllText(dataFile, "{}", Encoding.UTF8);
            }
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            // The snapshot is taken before LoadData and SaveData, so it holds the file as it was
            // on disk before this session changed anything.
            BackupDailySnapshot();
            LoadData();
            uiLang = data.uiLang == "en" ? "en" : "zh";
            if (data.platforms == null) data.platforms = new List<string>();
            // Each stored platform's link info has its auto flag cleared on every start.
            foreach (string p in data.platforms)
            {
                PlatformInfo info = GetLink(p);
                info.auto = false;
            }
            BuildUI();
            if (!string.IsNullOrEmpty(data.videoFolder) && Directory.Exists(data.videoFolder)) ScanAndSync(true);
            FillGrid();
            // Saving right after loading writes back what NormalizeData and the folder scan filled
            // in; this does nothing if a broken file blocked saving.
            SaveData();
            UpdateStatus(L("就绪"));
            StartSilentUpdateCheck();
            StartRevocationCheck();
            revTimer = new Timer();
            // 21600000 ms is 6 hours, so the revocation check repeats every 6 hours while the
            // window stays open.
            revTimer.Interval = 21600000;
            revTimer.Tick += (s, e) => StartRevocationCheck();
            revTimer.Start();
        }

        // ---------------- 数据 ----------------
        void NormalizeData()
        {
            // Fills every missing collection with an empty one, so later code can use
            // data.records, platforms, links, colWidths and license without null checks, whether
            // the file was old, partial or new.
            if (data == null) data = new AppData();
            if (data.records == null) data.records = new Dictionary<string, Record>();
            if (data.platforms == null) data.platforms = new List<string>();
            if (data.links == null) data.links = new Dictionary<string, PlatformInfo>();
            foreach (Record r in data.records.Values) if (r.platformDates == null) r.platformDates = new Dictionary<string, string>();
            if (data.colWidths == null) data.colWidths = new Dictionary<string, int>();
            if (data.license == null) data.license = new LicenseState();
            // A key that has never been checked for revocation gets the current time, so it starts
            // with a full 72-hour grace window instead of showing as stale at once.
            if (!string.IsNullOrEmpty(data.license.key) && string.IsNullOrEmpty(data.license.revChecked)) data.license.revChecked = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Replaces data with the file's contents, or with an empty normalized AppData. An empty
        /// file, text shorter than two characters after trimming, a null result or a parse
        /// exception all take the damaged-file path below. The "{}" written during migration is
        /// exactly two characters and passes.
        /// </summary>
        void LoadData()
        {
            // Cleared first so a successful reload allows saving again after an earlier failure.
            dataSaveBlocked = false;
            if (!File.Exists(dataFile))
            {
                data = new AppData();
                NormalizeData();
                return;
            }
            string text = null;
            string error = null;
            try { text = File.ReadAllText(dataFile, Encoding.UTF8); }
            catch (Exception ex) { error = ex.Message; }
            if (error == null)
            {
                if (text == null || text.Trim().Length < 2)
                {
                    error = L("文件是空的或内容不完整");
                }
                else
                {
                    try
                    {
                        data = serializer.Deserialize<AppData>(text);
                        if (data == null) error = L("内容不是有效的记录格式");
                    }
                    catch (Exception ex) { error = ex.Message; }
                }
            }
            if (error == null)
            {
                NormalizeData();
                return;
            }
            // 读坏了：先把原文件整份备份，备份不成就禁止保存，免得覆盖原始数据
            string backup = null;
            try
            {
                // The second-level timestamp keeps each failed start's backup separate instead of
                // overwriting the previous one.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                backup = Path.Combine(dataDir, "videodata.broken-" + stamp + ".json");
                File.Copy(dataFile, backup, true);
            }
            catch { backup = null; }
            data = new AppData();
            NormalizeData();
            dataSaveBlocked = backup == null;
            string head = L("读取记录时出错。") + "\r\n\r\n" + L("原因：") + error + "\r\n\r\n";
            string tail;
            if (backup == null)
                tail = L("备份失败，本次不会保存任何改动，以免覆盖原始文件。") + "\r\n" + L("请先把下面这个文件手工复制一份再继续：") + "\r\n" + dataFile;
            else
                tail = L("原始文件已完整备份到：") + "\r\n" + backup + "\r\n\r\n" + L("本次以空记录启动，你可以继续使用；坏掉的那份一直保留着。");
            MessageBox.Show(head + tail, L("数据读取失败"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        void SaveData()
        {
            // Both guards return without writing anything, so neither an error message nor a
            // lastSeen update happens then.
            if (dataSaveBlocked) return;
            if (data == null) return;
            // Advances lastSeen before serializing, so every save stores the latest clock reading
            // that NowEx falls back on.
            BumpSeen();
            try
            {
                if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
                // Writing the whole JSON to a temporary file first means a crash mid-write leaves
                // the old data file intact.
                string tmp = dataFile + ".tmp";
                string json = serializer.Serialize(data);
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // UTF8Encoding(true) adds a byte-order mark; LoadData reads with
                    // Encoding.UTF8, which accepts it.
                    byte[] bytes = new UTF8Encoding(true).GetBytes(json);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush();
                }
                if (File.Exists(dataFile))
                {
                    // File.Replace swaps the finished temp file in over the existing one. If that
                    // throws, the fallback deletes and moves, which leaves a short window with no
                    // data file.
                    try { File.Replace(tmp, dataFile, null); }
                    catch
                    {
                        try { File.Delete(dataFile); } catch { }
                        File.Move(tmp, dataFile);
                    }
                }
                else
                {
                    File.Move(tmp, dataFile);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(L("保存数据失败：") + ex.Message, L("提示"));
            }
        }

        // 每天留一份快照，只保留最近 5 份
        void BackupDailySnapshot()
        {
            // Any failure here is swallowed so backups never stop the app from starting.
            try
            {
                if (!File.Exists(dataFile)) return;
                // Files under 10 bytes, such as the "{}" written during migration, are not worth a
                // snapshot and are skipped.
                if (new FileInfo(dataFile).Length < 10L) return;
                string dir = Path.Combine(dataDir, "backup");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string today = Path.Combine(dir, "videodata-" + DateTime.Now.ToString("yyyyMMdd") + ".json");
                // One copy per calendar day: the first start of a day makes it, later starts that
                // day leave it alone.
                if (!File.Exists(today)) File.Copy(dataFile, today, true);
                string[] files = Directory.GetFiles(dir, "videodata-*.json");
                // The yyyyMMdd names sort oldest first under ordinal order, so with 7 snapshots
                // the loop deletes files[0] and files[1] and keeps the newest 5.
                Array.Sort(files, StringComparer.Ordinal);
                for (int i = 0; i < files.Length - 5; i++)
                {
                    try { File.Delete(files[i]); } catch { }
                }
            }
            catch { }
        }

        // ---------------- 授权 ----------------
        static string VolumeSerial(string drive)
        {
            // Returns the volume serial of the given drive letter as 8 uppercase hex digits, or
            // "00000000" when the call fails or throws.
            try
            {
                uint serial, maxComponent, flags;
                StringBuilder volName = new StringBuilder(261);
                StringBuilder fsName = new StringBuilder(261);
                if (GetVolumeInformation(drive + ":\\", volName, 261, out serial, out maxComponent, out flags, fsName, 261)) return serial.ToString("X8");
            }
            catch { }
            return "00000000";
        }

        /// <summary>
        /// Derives a machine ID from the machine name, the C: volume serial and the OS version
        /// string: SHA-256 of the three joined with '|', first 8 bytes as 16 uppercase hex
        /// characters. A change in any of the three gives a different ID, which LicStatus reports
        /// as "wrongmachine" for a key bound to the old one.
        /// </summary>
        string MachineId()
        {
            if (machineCache != null) return machineCache;
            string raw = Environment.MachineName + "|" + VolumeSerial("C") + "|" + Environment.OSVersion.VersionString;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("X2"));
                machineCache = sb.ToString();
            }
            return machineCache;
        }

        /// <summary>
        /// Turns each character into its 5-bit value and emits a byte whenever 8 or more bits are
        /// pending, so leftover bits below a full byte are dropped. Returns null on any character
        /// it cannot map.
        /// </summary>
        static byte[] B32Decode(string s)
        {
            List<byte> result = new List<byte>();
            int bits = 0;
            uint acc = 0u;
            string upper = s.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char ch = upper[i];
                int v = B32.IndexOf(ch);
                if (v < 0)
                {
                    if (ch == 'I' || ch == 'L') v = 1;
                    else if (ch == 'O') v = 0;
                    else if (ch == 'U') v = 27;
                }
                if (v < 0) return null;
                // Bits above the low 13 can be shifted out of the uint, but only the pending bits
                // (at most 12) are ever read, so that loss does not matter.
                acc = acc << 5 | (uint)v;
                bits += 5;
                if (bits >= 8)
                {
                    // Takes the 8 oldest pending bits: with bits = 10 it shifts right by 2 and
                    // masks to one byte, leaving 2 bits pending.
                    result.Add((byte)(acc >> bits - 8 & 255u));
                    bits -= 8;
                }
            }
            return result.ToArray();
        }

        static byte[] HexToBytes(string hex)
        {
            // Reads two hex digits per byte; a 64-digit constant gives the 32 bytes LicPubBlob
            // copies.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        // 公钥 blob："ECS1" + 32 字节长度，再接 X、Y
        static byte[] LicPubBlob()
        {
            byte[] x = HexToBytes(LicPubX);
            byte[] y = HexToBytes(LicPubY);
            // 72 bytes: an 8-byte header (4-byte magic and the 4-byte little-endian key length 32
            // at offset 4), then X at offset 8 and Y at offset 40.
            byte[] blob = new byte[72];
            blob[0] = 69;
            blob[1] = 67;
            blob[2] = 83;
            blob[3] = 49;
            blob[4] = 32;
            Array.Copy(x, 0, blob, 8, 32);
            Array.Copy(y, 0, blob, 40, 32);
            return blob;
        }

        /// <summary>
        /// Checks an ECDSA signature over the payload with the embedded public key. A wrong
        /// signature length and any exception from key import or verification both count as
        /// invalid.
        /// </summary>
        static bool LicVerify(byte[] payload, byte[] sig)
        {
            try
            {
                if (sig == null || sig.Length != 64) return false;
                using (CngKey key = CngKey.Import(LicPubBlob(), CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(key))
                {
                    return ecdsa.VerifyData(payload, sig);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reduces user input to the bare key: trims, uppercases, drops all whitespace and hyphens,
        /// then removes one leading "WP" prefix. Null gives an empty string.
        /// </summary>
        static string CleanKey(string key)
        {
            if (key == null) return "";
            StringBuilder sb = new StringBuilder(key.Length);
            foreach (char ch in key.Trim().ToUpperInvariant())
            {
                if (char.IsWhiteSpace(ch) || ch == '-') continue;
                sb.Append(ch);
            }
            string clean = sb.ToString();
            if (clean.StartsWith(LicPrefix)) clean = clean.Substring(LicPrefix.Length);
            return clean;
        }

        /// <summary>
        /// Puts a key into the stored display form. A 116-character body becomes "WP" followed by
        /// five hyphenated groups of 20 and a final group of 16. Any other length is returned
        /// cleaned but not grouped.
        /// </summary>
        static string NormalizeKey(string key)
        {
            string clean = CleanKey(key);
            if (clean.Length != LicChars) return clean;
            StringBuilder sb = new StringBuilder(LicPrefix);
            for (int i = 0; i < clean.Length; i += 20)
            {
                sb.Append('-');
                sb.Append(clean.Substring(i, Math.Min(20, clean.Length - i)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the cached outcome when the same exact string is asked for again, since
        /// LicStatus runs on each status query. Keys that differ only in spacing or hyphens miss
        /// the cache and are parsed again.
        /// </summary>
        bool ParseKey(string key, out DateTime expires, out int links, out string err)
        {
            if (ckKey != null && ckKey == key)
            {
                expires = ckExp;
                links = ckLinks;
                err = ckErr;
                return ckOk;
            }
            bool ok = ParseKeyCore(key, out expires, out links, out err);
            ckKey = key;
            ckExp = expires;
            ckLinks = links;
            ckErr = err;
            ckOk = ok;
            return ok;
        }

        /// <summary>
        /// Checks the key in order (empty, length, alphabet, signature, version, link count) and
        /// stops at the first failure with a translated message. On success the link limit and
        /// expiry date come from the signed 8-byte payload.
        /// </summary>
        bool ParseKeyCore(string key, out DateTime expires, out int links, out string err)
        {
            expires = DateTime.MinValue;
            links = 0;
            err = null;
            if (string.IsNullOrEmpty(key) || key.Trim().Length == 0)
            {
                err = L("请先填入授权码");
                return false;
            }
            string clean = CleanKey(key);
            if (clean.Length != LicChars)
            {
                err = string.Format(L("授权码长度不对（应为 {0} 个字符，不含前缀和横线）"), LicChars);
                return false;
            }
            byte[] raw = B32Decode(clean);
            // 116 valid characters always decode to exactly 72 bytes, so this catches the null
            // returned for an unmappable character.
            if (raw == null || raw.Length < 72)
            {
                err = L("授权码里有无法识别的字符");
                return false;
            }
            byte[] payload = new byte[8];
            byte[] sig = new byte[64];
            Array.Copy(raw, 0, payload, 0, 8);
            Array.Copy(raw, 8, sig, 0, 64);
            if (!LicVerify(payload, sig))
            {
                err = L("授权码无效，请检查是否输错");
                return false;
            }
            // Payload byte 0 is a format version; only 1 is understood. It is checked after the
            // signature so a forged byte cannot change the message shown.
            if (payload[0] != 1)
            {
                err = L("这个授权码版本太新，请升级软件");
                return false;
            }
            links = payload[1];
            if (links < 1 || links > 64)
            {
                err = L("授权码内容异常");
                return false;
            }
            // Bytes 2 to 4 are a big-endian day count added to LicEpoch; for example 00 01 6D is
            // 365, one year after the epoch.
            int days = payload[2] << 16 | payload[3] << 8 | payload[4];
            expires = LicEpoch.AddDays(days);
            return true;
        }

        // 系统时间被往回调时，以记录里见过的最晚时间为准
        DateTime NowEx()
        {
            // Returns whichever is later: the system clock or the last-seen time stored by
            // BumpSeen. Setting the clock back therefore cannot bring an expired trial or key back
            // into range.
            DateTime now = DateTime.Now;
            if (data != null && data.license != null && !string.IsNullOrEmpty(data.license.lastSeen))
            {
                DateTime seen;
                if (DateTime.TryParse(data.license.lastSeen, out seen) && seen > now) return seen;
            }
            return now;
        }

        void BumpSeen()
        {
            if (data == null) return;
            if (data.license == null) data.license = new LicenseState();
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The fixed-width "yyyy-MM-dd HH:mm:ss" format sorts in time order under ordinal
            // comparison, so lastSeen only ever moves forward.
            if (string.IsNullOrEmpty(data.license.lastSeen) || string.CompareOrdinal(now, data.license.lastSeen) > 0) data.license.lastSeen = now;
        }

        /// <summary>
        /// Returns the license status string and sets until to the relevant end date when there is
        /// one. A non-empty simState of "free", "trialover" or "expired" overrides everything else.
        /// With a key, checks run in order (parse, machine, revoked flag, two failed remote checks,
        /// device limit, revocation list, expiry, staleness), so the first failing one decides the
        /// result. Without a key, the trial start date decides between free, trial and trialover.
        /// </summary>
        string LicStatus(out DateTime until)
        {
            until = DateTime.MinValue;
            if (data.license == null) data.license = new LicenseState();
            LicenseState ls = data.license;
            string sim = ls.simState == null ? "" : ls.simState.Trim();
            if (sim == "free") return "free";
            if (sim == "trialover" || sim == "expired")
            {
                DateTime start = TrialStartDate();
                // With no recorded trial start, a simulated end date of yesterday is used so the
                // period shows as already over.
                until = start != DateTime.MinValue ? start.AddDays(TrialDays) : NowEx().Date.AddDays(-1);
                return sim;
            }
            if (!string.IsNullOrEmpty(ls.key))
            {
                DateTime expires; int links; string err;
                if (!ParseKey(ls.key, out expires, out links, out err)) return "invalid";
                if (!string.IsNullOrEmpty(ls.machine) && ls.machine != MachineId()) return "wrongmachine";
                if (ls.revoked == "1") return "revoked";
                if (ls.dodoBad >= 2) return "revoked";
                if (ls.devLimit == "1") return "devlimit";
                if (RevListHit(ls.key, ls.revList)) return "revoked";
                until = expires;
                // The key stays valid through its whole expiry day, because the comparison uses
                // dates and only a later day counts as expired.
                if (NowEx().Date > expires) return "expired";
                return StaleHours(ls) > RevGraceHours ? "stale" : "pro";
            }
            DateTime trialStart = TrialStartDate();
            if (trialStart == DateTime.MinValue) return "free";
            until = trialStart.AddDays(TrialDays);
            return NowEx().Date < until ? "trial" : "trialover";
        }

        double StaleHours(LicenseState ls)
        {
            // 73 is one hour past the 72-hour grace, so a missing, unparsable or future check time
            // makes the key "stale" rather than "pro".
            if (ls == null || string.IsNullOrEmpty(ls.revChecked)) return 73d;
            DateTime checkedAt;
            if (!DateTime.TryParse(ls.revChecked, out checkedAt)) return 73d;
            double hours = (NowEx() - checkedAt).TotalHours;
            return hours < 0d ? 73d : hours;
        }

        // 试用开始日取三处记录里最早的一个
        DateTime TrialStartDate()
        {
            DateTime start = DateTime.MinValue;
            DateTime d;
            string machine = MachineId();
            string fromData = data.license != null ? data.license.trialStart : "";
            string fromReg = RegRead("TrialStart");
            string fromMark = data.license != null ? UnmarkTrial(data.license.trialMark, machine) : "";
            if (!string.IsNullOrEmpty(fromData) && DateTime.TryParse(fromData, out d)) start = d;
            if (!string.IsNullOrEmpty(fromReg) && DateTime.TryParse(fromReg, out d) && (start == DateTime.MinValue || d < start)) start = d;
            if (!string.IsNullOrEmpty(fromMark) && DateTime.TryParse(fromMark, out d) && (start == DateTime.MinValue || d < start)) start = d;
            return start;
        }

        /// <summary>
        /// Wraps a day as "WPT|day|check", XORs each byte with a position-based key byte (91 plus
        /// i*37 mod 251, cut to a byte) and Base64-encodes it without padding. UnmarkTrial applies
        /// the same XOR to reverse it.
        /// </summary>
        static string MarkTrial(string day, string machine)
        {
            string plain = "WPT|" + day + "|" + CheckOf(day, machine);
            byte[] src = Encoding.UTF8.GetBytes(plain);
            byte[] dst = new byte[src.Length];
            for (int i = 0; i < src.Length; i++) dst[i] = (byte)(src[i] ^ (byte)(91 + i * 37 % 251));
            return Convert.ToBase64String(dst).TrimEnd('=');
        }

        string UnmarkTrial(string mark, string machine)
        {
            try
            {
                if (string.IsNullOrEmpty(mark)) return "";
                // Spaces become '+' again and the stripped '=' padding is put back to a multiple
                // of 4 before decoding.
                string b64 = mark.Replace(" ", "+");
                while (b64.Length % 4 != 0) b64 += "=";
                byte[] src = Convert.FromBase64String(b64);
                byte[] dst = new byte[src.Length];
                for (int i = 0; i < src.Length; i++) dst[i] = (byte)(src[i] ^ (byte)(91 + i * 37 % 251));
                string[] parts = Encoding.UTF8.GetString(dst).Split('|');
                if (parts.Length != 3 || parts[0] != "WPT") return "";
                // The check value depends on the machine ID, so a mark copied from another machine
                // gives an empty result here.
                if (parts[2] != CheckOf(parts[1], machine)) return "";
                DateTime d;
                if (!DateTime.TryParse(parts[1], out d)) return "";
                return parts[1];
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// First 4 bytes of SHA-256 over the day and machine ID, as 8 uppercase hex characters.
        /// </summary>
        static string CheckOf(string day, string machine)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(day + "#" + machine + "#wp"));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 4; i++) sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Stores a string under the current user's app key, creating the key if needed. Any
        /// failure is ignored, which leaves the other two trial copies as the record.
        /// </summary>
        static void RegWrite(string name, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key != null) key.SetValue(name, value, RegistryValueKind.String);
                }
            }
            catch { }
        }

        static string RegRead(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (key == null) return "";
                    object v = key.GetValue(name);
                    return v == null ? "" : v.ToString();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Pro uses the link count from the activated key, or 8 if it is zero; a trial gets 8;
        /// every other status, including stale, expired and revoked, falls back to 2.
        /// </summary>
        int MaxLinks()
        {
            DateTime until;
            string status = LicStatus(out until);
            if (status == "pro") return data.license.links > 0 ? data.license.links : ProLinks;
            if (status == "trial") return ProLinks;
            return FreeLinks;
        }

        List<string> ActivePlatforms()
        {
            if (data.platforms == null) return new List<string>();
            // Always limited to the first 8 platforms regardless of license; in order, the ones
            // from MaxLinks onward are the ones IsLockedPlatform reports as locked.
            return data.platforms.Take(ProLinks).ToList();
        }

        bool IsLockedPlatform(string p)
        {
            if (data.platforms == null) return false;
            int idx = data.platforms.IndexOf(p);
            // Order in the list decides locking: on the free limit of 2, the platforms at index 2
            // and above are locked; a platform not in the list never is.
            return idx >= 0 && idx >= MaxLinks();
        }

        /// <summary>
        /// Starts the trial automatically once a third platform is listed, but only with no key and
        /// no trial start in any of the three places. It does not save, so the caller must call
        /// SaveData for the data-file copy to persist.
        /// </summary>
        void TouchTrial()
        {
            if (data.license == null) data.license = new LicenseState();
            if (!string.IsNullOrEmpty(data.license.key)) return;
            if (TrialStartDate() != DateTime.MinValue) return;
            if (data.platforms != null && data.platforms.Count >= 3)
            {
                string day = NowEx().Date.ToString("yyyy-MM-dd");
                data.license.trialStart = day;
                data.license.trialMark = MarkTrial(day, MachineId());
                RegWrite("TrialStart", day);
            }
        }

        /// <summary>
        /// Starts the trial on request under the same conditions as TouchTrial, and saves straight
        /// away; it returns false if a key is set or a trial was ever started.
        /// </summary>
        bool StartTrialNow()
        {
            if (data.license == null) data.license = new LicenseState();
            if (!string.IsNullOrEmpty(data.license.key)) return false;
            if (TrialStartDate() != DateTime.MinValue) return false;
            string day = NowEx().Date.ToString("yyyy-MM-dd");
            data.license.trialStart = day;
            data.license.trialMark = MarkTrial(day, MachineId());
            RegWrite("TrialStart", day);
            SaveData();
            return true;
        }

        bool ActivateKey(string key, out string err)
        {
            DateTime expires;
            int links;
            if (!ParseKey(key, out expires, out links, out err)) return false;
            // Expiry is compared with the guarded date from NowEx, and the expiry day itself still
            // activates.
            if (expires < NowEx().Date)
            {
                err = L("这个授权码已经过期了：") + expires.ToString("yyyy-MM-dd");
                return false;
            }
            if (data.license != null && RevListHit(key, data.license.revList))
            {
                err = L("这个授权码已被撤销（已退款），无法再次激活。");
                return false;
            }
            string normalized = NormalizeKey(key);
            // Compared in normalized form, so entering the same key with different spacing or
            // hyphens counts as the same key.
            bool sameKey = data.license != null && data.license.key == normalized;
            if (data.license == null) data.license = new LicenseState();
            data.license.key = normalized;
            data.license.machine = MachineId();
            data.license.activatedAt = DateTime.Today.ToString("yyyy-MM-dd");
            data.license.expiresAt = expires.ToString("yyyy-MM-dd");
            data.license.links = links;
            data.license.trialStart = "";
            data.license.trialMark = "";
            // Re-entering the same key keeps its revoked, failure-count, instance and device-limit
            // state, so activating it again cannot clear a revocation. A different key starts with
            // that state cleared.
            if (!sameKey)
            {
                data.license.revoked = "";
                data.license.dodoBad = 0;
                data.license.instId = "";
                data.license.devLimit = "";
            }
            // Marks the key as just checked, so it shows as "pro" for the next 72 hours before a
            // revocation check is needed.
            data.license.revChecked = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            SaveData();
            return true;
        }

        // ---------------- 联网校验 ----------------
        static void EnableTls12()
        {
            // Adds TLS 1.2 to the allowed protocols without removing others; failures are ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        /// <summary>
        /// Identifies a key in revocation lists without the list holding the key itself: SHA-256 of
        /// the normalized form, first 8 bytes as 16 lowercase hex characters.
        /// </summary>
        static string KeyHash(string key)
        {
            string normalized = NormalizeKey(key);
            if (string.IsNullOrEmpty(normalized)) return "";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        static bool RevListHit(string key, string list)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(list)) return false;
            string hash = KeyHash(key);
            if (hash.Length == 0) return false;
            // Trimming each line also removes a trailing '\r', so lists with either line ending
            // work; blank lines and lines starting with '#' are skipped.
            foreach (string line in list.Split('\n'))
            {
                string entry = line.Trim().ToLowerInvariant();
                if (entry.Length == 0 || entry[0] == '#') continue;
                if (entry == hash) return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the primary list and then the mirror, each with 8-second timeouts, and returns the
        /// first body read, even if it is empty. Null means both requests failed.
        /// </summary>
        string FetchRevList()
        {
            string[] urls = new string[] { RevListUrl, RevListUrlAlt };
            foreach (string url in urls)
            {
                try
                {
                    EnableTls12();
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 8000;
                    req.ReadWriteTimeout = 8000;
                    req.UserAgent = "Zenbedor/1.0.3";
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string text = reader.ReadToEnd();
                        if (text != null) return text;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns true whenever the server answered, including error statuses that arrive as a
        /// WebException, with status and body filled in. Returns false only when no HTTP response
        /// came back at all.
        /// </summary>
        static bool PostJson(string url, string json, out int status, out string text)
        {
            status = 0;
            text = null;
            try
            {
                EnableTls12();
                byte[] body = Encoding.UTF8.GetBytes(json);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "Zenbedor/1.0.3";
                req.ContentLength = body.Length;
                using (Stream rs = req.GetRequestStream())
                {
                    rs.Write(body, 0, body.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                    }
                    return true;
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null) return false;
                status = (int)resp.StatusCode;
                try
                {
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                    }
                }
                catch { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 1 = 有效，0 = 无效，-1 = 查不到
        int DodoCheck(string key, string instId)
        {
            // The JSON is built by hand, with values escaped through JsonQuote. The instance ID is
            // added only when one is known.
            string json = "{\"license_key\":" + JsonQuote(NormalizeKey(key));
            if (!string.IsNullOrEmpty(instId)) json = json + ",\"license_key_instance_id\":" + JsonQuote(instId);
            json += "}";
            int status;
            string text;
            if (!PostJson(DodoValidateUrl, json, out status, out text)) return -1;
            // A failed request or any status other than 200 counts as "unknown" (-1), not
            // "invalid", so network trouble alone never marks a key bad.
            if (status != 200 || text == null) return -1;
            // The body is searched case-insensitively for the literal "valid":true or
            // "valid":false, with no space after the colon, instead of being parsed. Any other
            // body gives -1.
            if (text.IndexOf("\"valid\":true", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (text.IndexOf("\"valid\":false", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            return -1;
        }
    }
}
