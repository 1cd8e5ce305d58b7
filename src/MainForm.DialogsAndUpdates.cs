/*
 * Holds the main form's modal dialogs (mouse help, language choice, one platform's posting date,
 * and the link settings list) together with update checking and the opening of publish pages. The
 * update check reads a version from a JSON source and falls back to the GitHub latest-release API.
 * A background check stores a newer version in pendingUpdate, and a later manual check reuses it
 * instead of fetching again. The link settings dialog keeps linkRows, linkFlow, linkAddBtn and
 * linkTip in fields only while it is open, so that RenumberRows, ApplyRowLock and UpdateLinkCount
 * can reach the rows. After the dialog closes these fields are cleared and the grid is rebuilt.
 * Row lock state depends on position: rows at or beyond MaxLinks() keep an editable name and
 * delete button, but their address and browser cannot be changed.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace VideoManager
{
    // ================= 主界面 =================
    public partial class MainForm : Form
    {
        void ShowMouseHelp()
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // releases it and its controls after the dialog returns.
            using (Form f = new Form())
            {
                f.Text = L("鼠标操作说明");
                f.Size = new Size(520, 420);
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.Font = new Font("微软雅黑", 10);

                TextBox txt = new TextBox();
                txt.Left = 14; txt.Top = 14;
                txt.Width = 476; txt.Height = 300;
                txt.Multiline = true;
                txt.ReadOnly = true;
                txt.ScrollBars = ScrollBars.Vertical;
                txt.BackColor = Color.White;
                string[] lines = new string[] {
                    L("【平台格子】你自己加的每个平台各一列"),
                    L("  双击空格子 = 打钩，记录今天日期，并打开该平台的上传页"),
                    L("  右键已打钩格子 = 修改日期 / 删除记录"),
                    L("  双击已打钩格子 = 无操作（防止误删）"),
                    L("  已锁定的平台格子：照样能打卡、改日期、删记录，只是不会自动打开上传页"),
                    "",
                    L("【计划表】列"),
                    L("  双击 = 设置计划日期（可填 ±天数快速换算，如 7、-7）"),
                    "",
                    L("【视频名称】列"),
                    L("  双击进入编辑，改完按回车 = 文件夹里的视频同步改名"),
                    "",
                    L("【列头】视频名称 / 计划表 / 星期 / 各平台"),
                    L("  双击 = 排序；再双击一下 = 正序/倒序切换"),
                    "",
                    L("所有改动自动保存，无需手动保存。")
                };
                // A multiline TextBox only breaks lines on "\r\n".
                txt.Text = string.Join("\r\n", lines);
                f.Controls.Add(txt);

                Button ok = new Button();
                ok.Text = L("知道了");
                ok.Left = 200; ok.Top = 326; ok.Width = 100; ok.Height = 34;
                // Cancel result lets both the button and Esc close the help.
                ok.DialogResult = DialogResult.Cancel;
                f.Controls.Add(ok);
                f.CancelButton = ok;
                Ui.DlgHead(f, L("鼠标操作说明"), L("所有改动自动保存，不需要手动保存。"));
                Ui.Primary(ok);
                Ui.SkinDialog(f);

                // Blocks until the help is closed. Passing this as owner is what lets CenterParent
                // centre the dialog on the main window.
                f.ShowDialog(this);
            }
        }

        // ============= 检查更新 =============
        string FetchLatestVersion(out string err)
        {
            // Each failing attempt overwrites err, so after two failures only the second message
            // remains. If the first source fails but the second succeeds, a version is returned
            // while err still holds the first error.
            err = null;

            // 先试 version.json（镜像，快）
            try
            {
                // Timeout is in milliseconds and covers GetResponse, so this source is given up
                // after 6 seconds.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(VersionUrl);
                req.UserAgent = "Widepost-Update-Check";
                req.Timeout = 6000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // The shared serializer turns a top-level JSON object into a dictionary. Any
                    // other JSON shape throws, which the catch records in err before the second
                    // source is tried.
                    Dictionary<string, object> m = serializer.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    // Strips whitespace and a leading v/V, so "v1.2.3" becomes "1.2.3". A
                    // non-string value throws, gets caught, and the second source is tried.
                    if (m != null && m.ContainsKey("version")) return ((string)m["version"]).Trim().TrimStart('v', 'V');
                }
            }
            catch (Exception ex) { err = ex.Message; }

            // 兜底：GitHub latest release
            try
            {
                // Second source: the latest release of the project's GitHub repository, read from
                // its tag_name field.
                string u = "https://api.github.com/repos/DalneMex/widepost/releases/latest";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                // A User-Agent header is set on both requests. The GitHub API rejects requests
                // that lack one.
                req.UserAgent = "Widepost-Update-Check";
                req.Timeout = 8000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    Dictionary<string, object> m = serializer.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    // Only a leading v or V is removed here, so a tag of "v2.0.1" yields "2.0.1".
                    if (m != null && m.ContainsKey("tag_name")) return ((string)m["tag_name"]).TrimStart('v', 'V');
                }
            }
            catch (Exception ex) { err = ex.Message; }

            // Null means neither source gave a version. err holds the message of the last request
            // that threw, or null if both answered without the expected key.
            return null;
        }

        /// <summary>
        /// Returns at once. The delay, fetch and comparison all run on a thread-pool thread, and
        /// only the notice is sent back to the window's thread.
        /// </summary>
        void StartSilentUpdateCheck()
        {
            // 后台跑，发现新版本就记下版本号，再切回主线程。
            ThreadPool.QueueUserWorkItem(delegate(object param) {
                // An unhandled exception on a pool thread ends the whole process, so everything
                // inside is wrapped and any failure is dropped silently.
                try
                {
                    // Runs on a pool thread, so this sleep does not hold up the window.
                    Thread.Sleep(4000);                      // 让首屏先渲染完
                    string err;
                    string latest = FetchLatestVersion(out err);
                    if (latest == null) return;              // 网络差就静默
                    // Silent unless the remote version is strictly newer. For example, "1.4.0"
                    // against "1.3.9" compares 4 with 3 and proceeds, while an equal or older
                    // version returns.
                    if (CompareVersions(latest, AppVersion) <= 0) return;  // 没有新版就静默
                    // Written on a pool thread and read by CheckForUpdates on the UI thread. That
                    // way a manual check can reuse this result without going to the network again.
                    pendingUpdate = latest;

                    // BeginInvoke queues Show to run on the UI thread. It throws if the window
                    // handle no longer exists, for example when the app was closed during the 4 s
                    // wait, and that throw is ignored.
                    try { this.BeginInvoke((MethodInvoker)new UpdateNotice { latest = latest, form = this }.Show); } catch { }
                }
                catch { }
            });
        }

        void CheckForUpdates()
        {
            // The wait cursor is shown before the blocking fetch. FetchLatestVersion catches its
            // own exceptions, so the reset below is always reached.
            this.Cursor = Cursors.WaitCursor;
            string err = null;
            // When the cached value is used, err stays null.
            string latest = pendingUpdate;
            // This runs on the UI thread, so the window waits through up to both requests: a 6 s
            // timeout, then 8 s.
            if (latest == null) latest = FetchLatestVersion(out err);
            this.Cursor = Cursors.Default;

            if (latest == null)
            {
                // The message shows the last network error when there is one, and otherwise only
                // the generic text.
                MessageBox.Show(L("无法检查更新，请稍后再试。") + "\r\n\r\n" + (err == null ? "" : err),
                                L("检查更新"));
                return;
            }

            // Any result of zero or below, which covers both equal versions and a local build
            // newer than the release, counts as up to date.
            int cmp = CompareVersions(latest, AppVersion);
            if (cmp > 0)
            {
                DialogResult r = MessageBox.Show(
                    L("发现新版本") + " v" + latest + "\r\n" +
                    L("当前版本") + " v" + AppVersion + "\r\n\r\n" +
                    L("要打开下载页面吗？"),
                    L("检查更新"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Only a Yes answer opens the release page. OpenUrl reports failures in its own
                // message box.
                if (r == DialogResult.Yes) OpenUrl("https://github.com/DalneMex/widepost/releases/latest");
            }
            else
            {
                MessageBox.Show(L("你已经是最新版本。") + " (v" + AppVersion + ")", L("检查更新"));
            }
        }

        /// <summary>
        /// Compares dotted versions one segment at a time as integers. A missing segment counts as
        /// 0 and a segment that does not parse also counts as 0. So "1.10" beats "1.9" (10 &gt; 9),
        /// "1.2" equals "1.2.0", and "1.2-beta" compares like "1.0".
        /// </summary>
        static int CompareVersions(string a, string b)
        {
            // A null version becomes "", which splits into one empty segment that parses as 0. As
            // a result null compares equal to "0" and to "0.0".
            string[] x = (a == null ? "" : a).Split('.');
            string[] y = (b == null ? "" : b).Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                int xi = 0, yi = 0;
                int.TryParse(i < x.Length ? x[i] : "0", out xi);
                int.TryParse(i < y.Length ? y[i] : "0", out yi);
                // The first differing segment decides the result. With "2.0" against "1.9.9", 2 vs
                // 1 returns a positive value at once, and the later segments are never read.
                if (xi != yi) return xi.CompareTo(yi);
            }
            return 0;
        }

        void OpenUrl(string url)
        {
            // Passing a bare URL to Process.Start goes through the shell on .NET Framework, which
            // opens it in the default browser.
            try { Process.Start(url); }
            catch (Exception ex) { MessageBox.Show(L("打开网页失败：") + ex.Message, L("错误")); }
        }

        // ============= 界面语言设置（仅存本机，重启生效）=============
        void ShowLanguageDialog()
        {
            // The chosen language is written to data and takes effect only through the restart at
            // the end. Cancelling, or choosing the current language, changes nothing.
            using (Form f = new Form())
            {
                f.Text = L("选择语言 / Choose language");
                f.Size = new Size(360, 230);
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.Font = new Font("微软雅黑", 10);

                // 单选按钮：用两个自绘按钮实现单选效果
                string langSel = (uiLang == "en") ? "en" : "zh";
                // Any stored uiLang other than "en" starts the selection on Chinese.
                UiButton btnZh = new UiButton();
                btnZh.Text = "中文"; btnZh.Font = new Font("微软雅黑", 10.5f); btnZh.Size = new Size(108, 36);
                btnZh.Location = new Point(24, 24);
                f.Controls.Add(btnZh);
                UiButton btnEn = new UiButton();
                btnEn.Text = "English"; btnEn.Font = new Font("微软雅黑", 10.5f); btnEn.Size = new Size(108, 36);
                btnEn.Location = new Point(144, 24);
                f.Controls.Add(btnEn);

                // 选中态 vs 未选中态：刷新当面的两个按钮
                EventHandler refreshLang = delegate {
                    // Both buttons are redrawn on every change, so exactly one of them appears
                    // selected.
                    Ui.MakePill(btnZh, langSel == "zh", false);
                    Ui.MakePill(btnEn, langSel == "en", false);
                };
                // Clicks change only the local langSel. Nothing is saved until OK.
                btnZh.Click += delegate { langSel = "zh"; refreshLang(null, EventArgs.Empty); };
                btnEn.Click += delegate { langSel = "en"; refreshLang(null, EventArgs.Empty); };
                // Called once by hand so the buttons show the starting selection before the dialog
                // opens.
                refreshLang(null, EventArgs.Empty);

                Button ok = new Button();
                ok.Text = L("确定"); ok.Left = 130; ok.Top = 138; ok.Width = 90; ok.Height = 34;
                ok.DialogResult = DialogResult.OK;
                f.Controls.Add(ok);

                Button cancel = new Button();
                cancel.Text = L("取消"); cancel.Left = 232; cancel.Top = 138; cancel.Width = 90; cancel.Height = 34;
                cancel.DialogResult = DialogResult.Cancel;
                f.Controls.Add(cancel);

                f.AcceptButton = ok;
                f.CancelButton = cancel;
                Ui.DlgHead(f, L("选择语言"), L("切换后软件会自动重开一次。"));
                Ui.Primary(ok);
                Ui.SkinDialog(f);

                // Cancel, Esc or closing the window leaves the language unchanged.
                if (f.ShowDialog(this) != DialogResult.OK) return;

                // Choosing the language already in use closes the dialog without saving or
                // restarting.
                if (langSel == uiLang) return;

                // The choice must be saved before the new process starts, because that process
                // reads it at startup.
                data.uiLang = langSel;
                // Saved together with the language so the new process can reopen at the same size.
                data.uiWinW = this.Width;     // 顺手记下当前窗口尺寸，重启后尽量还原
                data.uiWinH = this.Height;
                SaveData();

                // 立刻重启程序 —— 语言在启动时就固定了，运行中切了也看不出来
                try { Process.Start(Application.ExecutablePath); } catch { }
                // Application.Exit is called even if starting the new process threw, because that
                // error is swallowed.
                Application.Exit();
            }
        }

        /// <summary>
        /// Edits the posting date of platform p for the record behind one grid row. The OK and
        /// Delete handlers share a single PlatformCell describing the row, record, column and
        /// platform, and the OK handler also gets the delete handler.
        /// </summary>
        void ShowPlatDateDialog(int rowIndex, int colIndex, string p)
        {
            DataGridViewRow row = grid.Rows[rowIndex];
            string fileName = row.Tag as string;
            // The row Tag holds the record key. Rows without a matching record open nothing.
            if (fileName == null || !data.records.ContainsKey(fileName)) return;

            Record rec = data.records[fileName];
            string curDate = "";
            // If there is no entry, curDate becomes null, and the text box shows that as empty.
            rec.platformDates.TryGetValue(p, out curDate);   // 已有日期;没有格子 = 未打卡

            using (Form dlg = new Form())
            {
                // Title shows the platform and the video name without its extension.
                dlg.Text = p + " - " + StripExt(fileName);
                dlg.Size = new Size(410, 470);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.Font = new Font("微软雅黑", 10);

                // 左上角：日期框 + 输入天数
                TextBox txtDate = new TextBox();
                txtDate.Left = 14; txtDate.Top = 20; txtDate.Width = 130;
                txtDate.Text = curDate;
                dlg.Controls.Add(txtDate);

                TextBox txtDays = new TextBox();
                txtDays.Left = 158; txtDays.Top = 20; txtDays.Width = 52;
                dlg.Controls.Add(txtDays);

                Label lblUnit = new Label();
                lblUnit.Text = L("天"); lblUnit.Left = 214; lblUnit.Top = 23; lblUnit.AutoSize = true;
                dlg.Controls.Add(lblUnit);

                // 星期预览
                Label lblWeek = new Label();
                lblWeek.Left = 14; lblWeek.Top = 48; lblWeek.AutoSize = true;
                lblWeek.Font = new Font("微软雅黑", 11, FontStyle.Bold);
                dlg.Controls.Add(lblWeek);

                // 日历选日期（月视图，选完自动填框）
                MonthCalendar cal = new MonthCalendar();
                cal.Left = 14; cal.Top = 80;
                // Limits the calendar to one day, so e.Start in its DateChanged handler is the
                // picked date.
                cal.MaxSelectionCount = 1;
                dlg.Controls.Add(cal);

                Label tip = new Label();
                tip.Text = L("在日历上直接点选日期\r\n「天」快捷换算：填 7 = 加 7 天，填 -7 = 减 7 天\r\n留空确定 = 显示为√");
                tip.Left = 14; tip.Top = cal.Bottom + 8; tip.AutoSize = true;
                tip.ForeColor = Color.Gray;
                dlg.Controls.Add(tip);

                // The tip, the buttons and the client height are all placed from the calendar's
                // bottom edge, so the layout follows whatever size the MonthCalendar gives itself.
                int btnTop = cal.Bottom + 95;

                // ---- 三向联动（防循环）----
                bool syncing = false;

                // 1) 改日期框 → 同步日历 / 星期
                txtDate.TextChanged += delegate {
                    // SyncDatePreview sets the calendar selection, which raises DateChanged. The
                    // flag makes handler 3 return at that point, so a date typed without leading
                    // zeros is not rewritten into yyyy-MM-dd while the user is typing.
                    if (syncing) return;
                    syncing = true;
                    SyncDatePreview(txtDate, lblWeek, cal);
                    syncing = false;
                };

                // 2) 填「天」→ 按今天加减天数，填进日期框
                txtDays.TextChanged += delegate {
                    if (syncing) return;
                    int n;
                    // Text that is not an integer, such as an empty box or a lone "-", leaves the
                    // current date untouched.
                    if (!int.TryParse(txtDays.Text.Trim(), out n)) return;
                    syncing = true;
                    // The syncing flag keeps handler 1 from running here, so the preview has to be
                    // refreshed by hand on the next line. For example, 7 gives today plus 7 days,
                    // and -7 gives the same weekday one week ago.
                    txtDate.Text = DateTime.Today.AddDays(n).ToString("yyyy-MM-dd");
                    SyncDatePreview(txtDate, lblWeek, cal);
                    syncing = false;
                };

                // 3) 改日历 → 同步日期框
                cal.DateChanged += delegate(object s, DateRangeEventArgs e) {
                    if (syncing) return;
                    syncing = true;
                    // The picked day is written in the same yyyy-MM-dd form that the record dates
                    // use.
                    txtDate.Text = e.Start.Date.ToString("yyyy-MM-dd");
                    // The calendar now sets the date, so a leftover day offset would no longer
                    // match it.
                    txtDays.Text = "";
                    SyncDatePreview(txtDate, lblWeek, cal);
                    syncing = false;
                };
                // ---- 联动结束 ----

                // 初始化：先按现有日期把日历和星期预览填上
                SyncDatePreview(txtDate, lblWeek, cal);

                Button del = new Button();
                del.Text = L("删除"); del.Left = 20; del.Top = btnTop; del.Width = 100; del.Height = 38;
                // Red text marks Delete as the destructive choice.
                del.ForeColor = Color.FromArgb(180, 58, 58);
                // Handlers hold this bundle instead of capturing local variables.
                PlatformCell cell = new PlatformCell { row = row, rec = rec, form = this, colIndex = colIndex, p = p };
                PlatformDeleteHandler delHandler = new PlatformDeleteHandler { cell = cell, dlg = dlg };
                del.Click += delHandler.Delete;
                dlg.Controls.Add(del);

                Button ok = new Button();
                ok.Text = L("确定"); ok.Left = 140; ok.Top = btnTop; ok.Width = 100; ok.Height = 38;
                // 留空 = 不指定日期（显示为√）
                ok.Click += new PlatformDateEditor { deleteHandler = delHandler, cell = cell, txtDate = txtDate }.Confirm;
                // OK sets no DialogResult, so pressing it or Enter closes the dialog only if the
                // Confirm handler closes it.
                dlg.Controls.Add(ok);

                Button cancel = new Button();
                cancel.Text = L("取消"); cancel.Left = 260; cancel.Top = btnTop; cancel.Width = 100; cancel.Height = 38;
                // Cancel closes through its DialogResult and leaves the record unchanged.
                cancel.DialogResult = DialogResult.Cancel;
                dlg.Controls.Add(cancel);

                dlg.CancelButton = cancel;
                dlg.AcceptButton = ok;
                // The height is the button row plus 52 px: a 38 px button and a 14 px bottom
                // margin.
                dlg.ClientSize = new Size(dlg.ClientSize.Width, btnTop + 52);
                Ui.DlgHead(dlg, p, StripExt(fileName) + "　·　" + L("改这个平台的打卡日期"));
                Ui.Primary(ok);
                Ui.SkinDialog(dlg);

                // Modal. The grid cell is updated, if at all, by the OK and Delete handlers.
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Never returns null. A missing platform gets an empty entry added to data.links, so just
        /// reading changes the dictionary.
        /// </summary>
        PlatformInfo GetLink(string p)
        {
            PlatformInfo i;
            if (!data.links.TryGetValue(p, out i))
            {
                i = new PlatformInfo();
                // The entry is stored before it is returned, so later changes to its fields
                // persist in data.links.
                data.links[p] = i;
            }
            return i;
        }

        // 规范化网址：空返回 null；缺 http(s):// 前缀自动补 https://
        string NormalizeUrl(string raw)
        {
            string s = raw == null ? "" : raw.Trim();
            if (s.Length == 0) return null;
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "https://" + s;
            return s;
        }

        // 平台网址
        void OpenPublishUrl(string platform)
        {
            // GetLink adds an empty entry for an unknown platform, so this lookup can itself add
            // to data.links.
            PlatformInfo info = GetLink(platform);
            string url = info.url == null ? "" : info.url.Trim();
            if (url.Length == 0)
            {
                MessageBox.Show(L("还没有设置「") + platform + L("」的网址。\r\n请点击顶部\"链接设置\"配置一次即可。"), L("提示"));
                return;
            }
            // Same prefix rule as NormalizeUrl, applied again when opening.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url;
            try
            {
                // An empty browser setting means the default browser, which matches the empty path
                // at index 0 in the link settings list.
                string br = info.browser == null ? "" : info.browser.Trim();
                // For a chosen browser the URL goes in quotes as a single argument, so spaces and
                // & are not split apart. Inner quotes become %22, the URL encoding of a quote, so
                // they cannot end the argument early.
                if (br.Length == 0)
                    Process.Start(url);                                        // 系统默认浏览器
                else
                    Process.Start(br, "\"" + url.Replace("\"", "%22") + "\"");  // 指定浏览器
            }
            catch (Exception ex)
            {
                MessageBox.Show(L("打开网页失败：") + ex.Message, L("错误"));
            }
        }

        // ============= 链接设置：顶栏 + 列表 =============
        //   行格式：[≡拖拽][序号][平台名][网址][浏览器…][✕删除]。
        //   超出上限的行锁定：还能改平台名、能删除，但不能改网址和浏览器，也不能拖动。
        void ShowLinkSettings()
        {
            // Builds the platform list editor. The rows are made by AddLinkRow and kept in
            // linkRows, while the Add button, layout and Save logic live in LinkDialogLayout and
            // LinkDialog.
            using (Form dlg = new Form())
            {
                dlg.Text = L("链接设置（平台名 + 上传页网址 + 浏览器）");
                dlg.Size = new Size(880, 540);
                dlg.MinimumSize = new Size(640, 360);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.Sizable;
                dlg.MaximizeBox = true;
                dlg.MinimizeBox = false;
                dlg.Font = new Font("微软雅黑", 9.5f);

                // 浏览器选项：系统默认 + 当前电脑上装了的
                List<string> browserLabels = new List<string>();
                // The two lists run in parallel: the label at index i belongs to the path at index
                // i.
                List<string> browserPaths = new List<string>();
                browserLabels.Add(L("系统默认浏览器")); browserPaths.Add("");
                // Fixed install locations are probed. A browser is offered only when its exe
                // exists, so the same name can appear twice when both Program Files folders hold a
                // copy.
                string[][] known = new string[][] {
                    new string[]{ "Google Chrome",  @"C:\Program Files\Google\Chrome\Application\chrome.exe" },
                    new string[]{ "Google Chrome",  @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe" },
                    new string[]{ "Microsoft Edge", @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe" },
                    new string[]{ "Microsoft Edge", @"C:\Program Files\Microsoft\Edge\Application\msedge.exe" },
                    new string[]{ "Mozilla Firefox",@"C:\Program Files\Mozilla Firefox\firefox.exe" },
                    new string[]{ "Mozilla Firefox",@"C:\Program Files (x86)\Mozilla Firefox\firefox.exe" }
                };
                // The Contains check skips a path that is already listed.
                foreach (string[] b in known)
                    if (File.Exists(b[1]) && !browserPaths.Contains(b[1]))
                    {
                        browserLabels.Add(b[0]);
                        browserPaths.Add(b[1]);
                    }
                browserLabels.Add(L("浏览选择…"));
                // A marker value, not a path. Index 0 (empty path) means the system default
                // browser.
                browserPaths.Add("__browse__");

                // 表头：平台名 / 上传页网址 / 浏览器
                Panel header = new Panel();
                header.Dock = DockStyle.Top;
                header.Height = 30;
                Label h1 = new Label(); h1.Text = L("平台名"); h1.Left = 40; h1.Top = 8; h1.Width = 160; h1.ForeColor = Ui.Ink2; h1.Font = new Font("微软雅黑", 9, FontStyle.Bold);
                header.Controls.Add(h1);
                Label h2 = new Label(); h2.Text = L("上传页网址"); h2.Left = 200; h2.Top = 8; h2.Width = 400; h2.ForeColor = Ui.Ink2; h2.Font = new Font("微软雅黑", 9, FontStyle.Bold);
                header.Controls.Add(h2);
                Label h3 = new Label(); h3.Text = L("浏览器"); h3.Left = 628; h3.Top = 8; h3.Width = 160; h3.ForeColor = Ui.Ink2; h3.Font = new Font("微软雅黑", 9, FontStyle.Bold);
                header.Controls.Add(h3);

                // Created fresh each time the dialog opens and disposed after it closes.
                // ApplyRowLock uses it only when it is set.
                linkTip = new ToolTip();
                linkRows = new List<Panel>();

                // 行容器
                linkFlow = new FlowLayoutPanel();
                // Kept in a field so other code can reach the row container while the dialog is
                // open.
                FlowLayoutPanel flow = linkFlow;
                flow.Dock = DockStyle.Fill;
                flow.FlowDirection = FlowDirection.TopDown;
                flow.AutoScroll = true;
                // TopDown flow without wrapping gives a single column of rows that scrolls
                // vertically when it overflows.
                flow.WrapContents = false;
                flow.Padding = new Padding(8, 6, 6, 6);
                // 试用圈：用虚线框把超出上限、被锁定的行圈出来
                flow.Paint += delegate (object s, PaintEventArgs e) {
                    // Paints only while the dialog is open, because linkRows is null otherwise.
                    if (linkRows == null) return;
                    DateTime until;
                    string status = LicStatus(out until);
                    int maxL = MaxLinks();
                    if (linkRows.Count <= maxL) return;           // 没到锁定那行
                    int first = maxL;                              // 第一行被锁定的行号(0起)
                    // Rows beyond ProLinks are not enclosed, even when they exist.
                    int last  = Math.Min(linkRows.Count, ProLinks) - 1;   // 最多圈到第 8 行
                    if (last < first) return;                      // 没有被锁定的行
                    Rectangle a = linkRows[first].Bounds;
                    Rectangle b = linkRows[last].Bounds;
                    // The frame extends 20 px above the first locked row to leave room for its
                    // caption, plus 6 px on each side and 4 px below the last row.
                    Rectangle r = Rectangle.FromLTRB(a.Left - 6, a.Top - 20, b.Right + 6, b.Bottom + 4);
                    // The trial state uses the accent colour and a trial caption. Every other
                    // status gets the muted colour and the locked caption.
                    bool trial = (status == "trial");
                    Color c = trial ? Ui.Accent : Ui.Ink3;
                    using (Pen pen = new Pen(c))
                    {
                        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        e.Graphics.DrawRectangle(pen, r);
                    }
                    string txt = trial ? string.Format(L("试用期（{0} 天）"), TrialDays)
                                       : L("已锁定：可打卡，不能自动打开上传页");
                    using (Font f = new Font("微软雅黑", 8.5f, FontStyle.Bold))
                    using (SolidBrush brush = new SolidBrush(c))
                        e.Graphics.DrawString(txt, f, brush, r.Left + 12, r.Top + 2);
                };
                // Rows follow the order of data.platforms, and that order becomes the grid's
                // column order when saved.
                foreach (string p in data.platforms)
                    AddLinkRow(p, browserLabels, browserPaths);
                // Keeps at least two rows even with no platforms. Blank rows are dropped on save.
                while (linkRows.Count < 2)                         // 至少给 2 行
                    AddLinkRow("", browserLabels, browserPaths);
                // Must run after all rows exist, because it sets each row's number and lock state
                // by position.
                RenumberRows();

                // ---- 当前用量 / 试用期 ----
                LayoutTrialZone();

                // 窗口或列表尺寸变了就重新摆放试用圈
                EventHandler relayout = delegate { LayoutTrialZone(); };
                // Both the window and the list can change size on their own, so both trigger the
                // re-layout.
                dlg.Resize += relayout;
                flow.Resize += relayout;
                // Holds the dialog and form for the Save handler.
                LinkDialog linkDialog = new LinkDialog { dlg = dlg, form = this };
                LinkDialogLayout layout = new LinkDialogLayout { dialog = linkDialog, browserLabels = browserLabels, browserPaths = browserPaths, h1 = h1, h2 = h2, h3 = h3 };
                // 行宽和表头跟着窗口宽度走
                flow.Resize += layout.Relayout;

                // 首次弹链接设置 = 欢迎/提醒（只弹一次）
                dlg.Shown += delegate {
                    // The flag is saved as soon as the welcome appears, so it stays shown once
                    // even if the dialog is then cancelled.
                    DateTime until;
                    if (LicStatus(out until) != "trial") return;
                    if (data.licWelcome == "Y") return;   // 弹过了就不再弹
                    data.licWelcome = "Y";
                    SaveData();
                    MessageBox.Show(
                              L("欢迎使用 Widepost！") + "\r\n\r\n" +
                              L("试用期内可以免费使用 2 个平台的链接设置。") + "\r\n" +
                              L("试用期结束后（或从第 3 行起），要现在就解锁更多平台吗？") + "\r\n" +
                              L("免去 Widepost 自己管账号、绑定、心跳的麻烦，不需要联网、登录、配置任何后台。"),
                              L("欢迎使用 Widepost"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                };

                // 底部区域
                Panel bottom = new Panel();
                bottom.Dock = DockStyle.Bottom;
                bottom.Height = 62;

                // 「＋ 添加平台」：底栏左侧
                UiButton add = new UiButton();
                add.Kind = UiButton.Style.Ghost;
                add.Text = L("＋ 添加平台");
                add.Left = 16; add.Top = 14; add.Width = 140; add.Height = 34;
                // The Add handler needs the browser lists to build a new row with the same
                // choices.
                add.Click += layout.OnAddLink;
                bottom.Controls.Add(add);
                // Stored so UpdateLinkCount can rewrite this button's text as rows are added or
                // removed.
                linkAddBtn = add;                       // ＋添加平台 · 用量
                UpdateLinkCount();

                // 底栏右下角：保存 + 取消
                UiButton ok = new UiButton();
                ok.Kind = UiButton.Style.Primary;
                ok.Text = L("保存");
                ok.Left = 640; ok.Top = 14; ok.Width = 100; ok.Height = 34;
                // Save has no DialogResult. Closing after a save is left to LinkDialog.Confirm.
                ok.Click += linkDialog.Confirm;
                UiButton cancel = new UiButton();
                cancel.Kind = UiButton.Style.Ghost;
                cancel.Text = L("取消");
                cancel.Left = 752; cancel.Top = 14; cancel.Width = 100; cancel.Height = 34;
                // Cancel closes through its DialogResult and discards the edits in the rows.
                cancel.DialogResult = DialogResult.Cancel;
                bottom.Controls.Add(ok);
                bottom.Controls.Add(cancel);
                // 保存/取消靠右，跟随窗口宽度
                EventHandler alignRight = delegate {
                    // Right-aligned with a 68 px right margin. For example, at a bar width of 864,
                    // Cancel sits at 864 − 100 − 68 = 696 and Save at 696 − 100 − 12 = 584.
                    int pad = 68;
                    cancel.Left = bottom.ClientSize.Width  - cancel.Width  - pad;
                    ok.Left     = cancel.Left - ok.Width - 12;
                };
                bottom.Resize += alignRight;
                // Aligned again once shown, because the final width is only known after skinning
                // and layout.
                dlg.Shown += delegate { alignRight(null, EventArgs.Empty); };
                // Called once now so the first layout pass already has the buttons in place.
                alignRight(null, EventArgs.Empty);
                // Enter clicks Save and Esc clicks Cancel.
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // 停靠顺序：后加入的先占位，所以 Fill 的 flow 最先加入
                dlg.Controls.Add(flow);
                dlg.Controls.Add(bottom);
                dlg.Controls.Add(header);
                Ui.BarLine(bottom);            // 按钮栏上边的细线
                Ui.DlgHead(dlg, L("链接设置"), L("平台名和上传页网址都填好，双击格子才会打开上传页。登录一次以后免登录，网址随时可以改。"));
                Ui.SkinDialog(dlg);

                // Modal. Execution continues only after Save or Cancel has closed the dialog.
                dlg.ShowDialog(this);

                // With these cleared, UpdateLinkCount and RenumberRows do nothing outside this
                // dialog. FillGrid redraws the grid for both Save and Cancel.
                linkRows = null;
                linkFlow = null;
                linkAddBtn = null;
                // The tooltip component is disposed here, since it is created anew on each
                // opening.
                if (linkTip != null) { linkTip.Dispose(); linkTip = null; }
                FillGrid();
            }
        }

        // 「＋ 添加平台」按钮上显示当前行数 / 上限
        void UpdateLinkCount()
        {
            // Does nothing when the dialog is not open, so callers elsewhere need no check.
            if (linkAddBtn == null || linkRows == null) return;
            int n = linkRows.Count;
            linkAddBtn.Text = string.Format(L("＋ 添加平台 {0}/{1}"), n, ProLinks);
        }

        // 重排序号，并按上限给每行上锁 / 解锁
        void RenumberRows()
        {
            if (linkRows == null) return;
            int maxL = MaxLinks();
            for (int i = 0; i < linkRows.Count; i++)
            {
                // Controls are found by Name. A row without a "seq" control keeps its number slot
                // empty.
                Control seq = linkRows[i].Controls["seq"];
                // Numbers are shown 1-based, while positions in linkRows start at 0.
                if (seq != null) seq.Text = (i + 1).ToString();
                // Rows at index MaxLinks() or above are locked. With a limit of 2, rows 3 and up
                // are locked.
                ApplyRowLock(linkRows[i], i >= maxL);
            }
        }

        // 锁定行：能改平台名、能删除，不能改网址和浏览器，也不能拖动
        void ApplyRowLock(Panel row, bool locked)
        {
            // A missing named control yields null, and that part of the lock is skipped.
            Label grip = (Label)row.Controls["grip"];
            TextBox url = (TextBox)row.Controls["url"];
            Panel brWrap = (Panel)row.Controls["brwrap"];
            // The combo sits inside its wrapper panel, so it is looked up there.
            ComboBox combo = brWrap != null ? (ComboBox)brWrap.Controls["br"] : null;

            if (grip != null)
            {
                // The grip's Tag carries the lock state alongside its look.
                grip.Tag = locked ? "locked" : "";
                grip.Text = locked ? "锁" : "≡";
                // The resize cursor signals that the row can be dragged. Locked rows show the
                // normal cursor.
                grip.Cursor = locked ? Cursors.Default : Cursors.SizeNS;
                // The grip colour is the same whether locked or not. Only its text, cursor and
                // tooltip change.
                grip.ForeColor = Ui.Ink3;
                if (linkTip != null)
                    linkTip.SetToolTip(grip, locked ? L("已锁定：可以改平台名、可以删除，只是不能改网址和浏览器，也不能拖动")
                                                    : L("按住拖动，调整平台顺序"));
            }

            Button del = (Button)row.Controls["del"];
            if (del != null)
            {
                // Delete stays enabled on locked rows too.
                del.Enabled = true;
                // The tooltip says the platform's check-in log is deleted together with it.
                if (linkTip != null)
                    linkTip.SetToolTip(del, locked ? L("删除平台 + 打卡日志（锁定的平台也能删）")
                                                   : L("删除平台 + 打卡日志"));
            }

            if (url != null)
            {
                // ReadOnly instead of Enabled, so a locked URL can still be selected and copied.
                url.ReadOnly = locked;
                // Locked addresses are greyed to match the row background set at the end.
                url.BackColor = locked ? Ui.Hover : Ui.Surface;
                url.ForeColor = locked ? Ui.Ink3 : Ui.Ink;
                // The locked explanation is attached only when locking.
                if (linkTip != null && locked)
                    linkTip.SetToolTip(url, L("已锁定：网址不能改（平台名可以改，也可以直接删掉这个平台）"));
            }

            if (combo != null)
            {
                // Disabling the combo blocks changes to a locked row's browser.
                combo.Enabled = !locked;
                combo.BackColor = locked ? Ui.Hover : Ui.Surface;
                combo.ForeColor = locked ? Ui.Ink3 : Ui.Ink;
                // Repaints the wrapper so it picks up the combo's new state.
                if (brWrap != null) brWrap.Invalidate();
            }

            // The whole row takes the hover colour when locked, which sets it apart inside the
            // dashed frame.
            row.BackColor = locked ? Ui.Hover : Ui.Surface;
        }
    }
}
