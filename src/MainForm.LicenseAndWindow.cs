/*
 * Handles licence activation, the licence status text and dialog, and builds the main window.
 * Activation first checks the key locally with ParseKey, then posts the key and a machine-based
 * name to DodoActivateUrl on a worker thread, and marshals the result back with Invoke. A
 * successful activation stores the returned instance id in data.license and starts a background
 * revocation check, whose outcome ApplyCheckResult writes back into the same licence record.
 * Status strings from LicStatus drive both the status-bar text and the dialog wording. BuildUI
 * lays out a top toolbar, a grid inside a bordered card, and a bottom status bar, and restores the
 * saved window and header sizes.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VideoManager
{
    public partial class MainForm : Form
    {
        // ---------- Licensing ----------
        int DodoActivate(string key) {
            // Only the first 8 characters of the machine id go into the instance name. For
            // example, an id "ABCDEF123456" gives the name "Zenbedor ABCDEF12".
            string m = MachineId(); if (m.Length > 8) m = m.Substring(0, 8);
            // The key is normalised before it is quoted, and both values pass through JsonQuote,
            // so quotes or backslashes in them cannot break the hand-built JSON body.
            string body = "{\"license_key\":" + JsonQuote(NormalizeKey(key)) + ",\"name\":" + JsonQuote("Zenbedor " + m) + "}";
            int code; string resp;
            // Result codes: 1 means activated and the instance id is stored, 2 means HTTP 422, 0
            // means HTTP 403 or 404, and -1 means a network failure, any other status, or a reply
            // without a usable id.
            if (!PostJson(DodoActivateUrl, body, out code, out resp)) return -1;
            if (code == 200 || code == 201) {
                string inst = JsonField(resp, "id");
                // A success status alone is not enough. The reply's "id" must be present and start
                // with "lki_", or the call returns -1. data.license is created here if it is
                // missing, so callers can read instId after a result of 1.
                if (!string.IsNullOrEmpty(inst) && inst.StartsWith("lki_")) { if (data.license == null) data.license = new LicenseState(); data.license.instId = inst; return 1; }
                return -1;
            }
            if (code == 422) return 2;
            if (code == 403 || code == 404) return 0;
            return -1;
        }
        /// <summary>
        /// Returns the first string value whose key matches the name, ignoring case, anywhere in
        /// the text, including inside nested objects. Only spaces and tabs may follow the colon.
        /// Numbers, null, or a newline before the value give null. For {"id": "lki_7"} with name
        /// "id", the spaces are skipped and "lki_7" is returned.
        /// </summary>
        static string JsonField(string json, string name) {
            if (string.IsNullOrEmpty(json)) return null;
            string pat = "\"" + name + "\":"; int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase); if (i < 0) return null;
            i += pat.Length; while (i < json.Length && (json[i]==' '||json[i]=='\t')) i++;
            if (i >= json.Length || json[i] != '"') return null;
            // The value ends at the next double quote. No unescaping is done, so the result is the
            // raw text between the two quotes.
            int j = json.IndexOf('"', i + 1); if (j < 0) return null;
            return json.Substring(i + 1, j - i - 1);
        }
        /// <summary>
        /// Builds a JSON string literal by putting a backslash before each double quote and
        /// backslash, and turning control characters into spaces. For example, a"b gives "a\"b",
        /// and null gives "" (an empty literal).
        /// </summary>
        static string JsonQuote(string s) {
            if (s == null) return "\"\"";
            var b = new System.Text.StringBuilder("\"");
            foreach (char c in s) { if (c=='"' || c=='\\') b.Append('\\').Append(c); else if (c < 0x20) b.Append(' '); else b.Append(c); }
            return b.Append('"').ToString();
        }
        void StartRevocationCheck() {
            // Nothing is queued when there is no licence or no stored key, so a free or trial
            // install makes no network calls here.
            if (data.license == null || string.IsNullOrEmpty(data.license.key)) return;
            string key = data.license.key, inst = data.license.instId;
            // The key is copied before queuing, so the worker uses the values as they were when
            // the check started. Both network calls run in RevocationCheck.Run, off the UI thread,
            // and only the results are marshalled back.
            ThreadPool.QueueUserWorkItem(new RevocationCheck { key = key, inst = inst, form = this }.Run);
        }
        /// <summary>
        /// Merges a background check into the stored licence. dodo uses the DodoActivate codes: 1
        /// clears the failure count and the device-limit flag, 2 sets the device limit, and 0 adds
        /// one to the failure count. Any other value, such as -1, changes none of these. A null
        /// list means the list could not be fetched, so the stored list and the revoked flag are
        /// kept.
        /// </summary>
        void ApplyCheckResult(int dodo, string list) {
            try {
                if (data.license == null || string.IsNullOrEmpty(data.license.key)) return;
                // The status is read before and after the update, so the grid and status bar are
                // redrawn only when the change actually moves the licence to another state.
                var L = data.license; DateTime d; string before = LicStatus(out d);
                if (dodo == 1) { L.dodoBad = 0; L.devLimit = ""; }
                else if (dodo == 2) L.devLimit = "1";
                else if (dodo == 0) L.dodoBad = L.dodoBad + 1;
                if (list != null) { L.revList = list.Trim(); L.revoked = RevListHit(L.key, list) ? "1" : ""; }
                // The check time is stamped only when something was confirmed, either a successful
                // activation or a fetched list. A run where both parts fail leaves the last
                // confirmed time in place.
                if (dodo == 1 || list != null) L.revChecked = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                SaveData();
                string after = LicStatus(out d);
                if (after != before) { FillGrid(); UpdateStatus(null); }
                if (lblLicense != null) lblLicense.Text = LicStatusText();
            } catch { }
        }
        /// <summary>
        /// Turns the LicStatus code into status-bar text. The default branch covers "free" and any
        /// code not listed. The trial's days left are the whole days from today to d, never below
        /// 0. For example, a trial ending two days from today shows 2.
        /// </summary>
        string LicStatusText() {
            DateTime d; string st = LicStatus(out d);
            switch (st) {
                case "pro": return string.Format(L("Pro · 到期 {0}"), d.ToString("yyyy-MM-dd"));
                case "trial": return string.Format(L("试用中 · 剩 {0} 天"), Math.Max(0, (int)(d - DateTime.Today).TotalDays));
                case "trialover": return string.Format(L("试用已结束 · 免费版 {0} 个平台 · 点此续费"), FreeLinks);
                case "expired": return string.Format(L("授权已到期 · 免费版 {0} 个平台 · 点此续费"), FreeLinks);
                case "invalid": return L("授权码无效 · 点此重新输入");
                case "revoked": return string.Format(L("授权已被撤销 · 免费版 {0} 个平台 · 点此查看"), FreeLinks);
                case "stale": return string.Format(L("需要联网确认授权 · 免费版 {0} 个平台 · 点此查看"), FreeLinks);
                case "devlimit": return string.Format(L("授权已在另一台电脑激活 · 免费版 {0} 个平台 · 点此查看"), FreeLinks);
                case "wrongmachine": return L("授权属于另一台电脑 · 点此查看");
                default: return string.Format(L("免费版 · {0} 个平台 · 点此升级"), FreeLinks);
            }
        }
        /// <summary>
        /// Builds a modal licence dialog on each call. It shows the status, an explanation for that
        /// status, an optional trial button, the key box, the machine id, and the activate, buy and
        /// close buttons. The dialog is disposed in finally, even if building it throws.
        /// </summary>
        void ShowLicenseDialog() {
            DateTime d; string st = LicStatus(out d);
            var dlg = new Form();
            try {
                dlg.Text = L("授权");
                // The trial button is offered only to a free install that has never started a
                // trial and has no key saved.
                bool noTrial = st == "free" && TrialStartDate() == DateTime.MinValue && (data.license == null || string.IsNullOrEmpty(data.license.key));
                int extra = noTrial ? 86 : 0;   // room for the 开始试用 button
                // All controls below the trial area are shifted down by extra. For example, the
                // key label sits at 122 + 86 = 208 when the trial button shows, and at 122 when it
                // does not.
                dlg.Size = new Size(560, 400 + extra);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.Font = new Font("微软雅黑", 9.5f);
                var lbl = new Label(); lbl.Text = LicStatusText(); lbl.Left = 22; lbl.Top = 20; lbl.Width = 500; lbl.Height = 30;
                lbl.Font = new Font("微软雅黑", 12, FontStyle.Bold); dlg.Controls.Add(lbl);
                var note = new Label();
                string txt;
                if (st == "pro") txt = string.Format(L("已解锁 {0} 个平台位。到期后多余的平台会隐藏，记录不会被删除。"), data.license.links);
                else if (st == "trial") txt = string.Format(L("试用期内最多 {0} 个平台位，到期后回到 {1} 个。"), ProLinks, FreeLinks);
                else if (st == "trialover") txt = string.Format(L("试用已结束。已配置的平台从第 {0} 个起不再显示，数据仍保留在文件里，续费后立刻恢复。"), 3);
                else if (st == "expired") txt = string.Format(L("授权已到期。已配置的平台从第 {0} 个起不再显示，数据仍保留，续费后立刻恢复。"), 3);
                else if (st == "wrongmachine") txt = L("这个授权码是在另一台电脑上激活的。换电脑请联系支持换绑。");
                else if (st == "revoked") txt = string.Format(L("这个授权码已被撤销（通常是已退款）。已配置的平台从第 {0} 个起不再显示，数据仍保留在文件里。"), 3);
                else if (st == "stale") txt = string.Format(L("软件已有 72 小时没能确认授权状态，暂时回到 {0} 个平台位。联网后自动恢复，原来的平台不会丢。"), FreeLinks);
                else if (st == "devlimit") txt = string.Format(L("这枚授权码已经在另一台电脑上激活了（一码一机）。如果那是你的旧电脑，请在那里退出授权，或联系支持解绑后再用。当前回到 {0} 个平台位，数据不丢。"), FreeLinks);
                else if (st == "invalid") txt = L("本地保存的授权码校验不通过，请重新输入。");
                else if (noTrial) txt = string.Format(L("免费版最多 {0} 个平台位。点下方按钮开始 {1} 天试用，或直接输入授权码。"), FreeLinks, TrialDays);
                else txt = string.Format(L("免费版最多 {0} 个平台位。加到第 {1} 个时开始 {2} 天试用。"), FreeLinks, 3, TrialDays);
                note.Text = txt; note.Left = 24; note.Top = 56; note.Width = 500; note.Height = 52;
                note.ForeColor = Ui.Ink2; dlg.Controls.Add(note);
                // This block fills the band from 112 to about 188 that extra reserves. It holds
                // the trial button and a short note beneath it.
                if (noTrial) {
                    var btnTrial = new Button();
                    btnTrial.Text = string.Format(L("开始 {0} 天免费试用"), TrialDays); btnTrial.Left = 24; btnTrial.Top = 112; btnTrial.Width = 496; btnTrial.Height = 46;
                    // The font is set again after Ui.Primary, so whatever that call sets, the
                    // button ends up with the bold 12-point face.
                    btnTrial.Font = new Font("微软雅黑", 12, FontStyle.Bold); Ui.Primary(btnTrial); btnTrial.Font = new Font("微软雅黑", 12, FontStyle.Bold);
                    // A TrialDialog object carries the dialog and this form to the click handler.
                    btnTrial.Click += new TrialDialog { dlg = dlg, form = this }.StartTrial;
                    dlg.Controls.Add(btnTrial);
                    var note2 = new Label();
                    note2.Text = string.Format(L("试用期内不用填码，可用全部 {0} 个平台位；到期后回到 {1} 个，数据不会丢。"), ProLinks, FreeLinks);
                    note2.Left = 24; note2.Top = 162; note2.Width = 496; note2.Height = 26; note2.ForeColor = Color.DimGray;
                    dlg.Controls.Add(note2);
                }
                var lbl2 = new Label(); lbl2.Text = L("授权码"); lbl2.Left = 24; lbl2.Top = 122 + extra; lbl2.Width = 80; dlg.Controls.Add(lbl2);
                var txtKey = new TextBox(); txtKey.Left = 24; txtKey.Top = 146 + extra; txtKey.Width = 496; txtKey.Height = 28;
                // The box is prefilled with any saved key, so the user can re-activate it or
                // replace it.
                txtKey.Font = new Font("Consolas", 11); txtKey.Text = (data.license != null) ? data.license.key : "";
                dlg.Controls.Add(txtKey);
                var lbl3 = new Label();
                lbl3.Text = string.Format(L("本机识别码（换电脑换绑时需要提供）：{0}"), MachineId()); lbl3.Left = 24; lbl3.Top = 182 + extra; lbl3.Width = 500; lbl3.ForeColor = Color.Gray; dlg.Controls.Add(lbl3);
                var btnAct = new Button(); btnAct.Text = L("激活"); btnAct.Left = 24; btnAct.Top = 214 + extra; btnAct.Width = 120; btnAct.Height = 36; Ui.Primary(btnAct);
                btnAct.Click += delegate {
                    // Blank or whitespace-only input is rejected before any work is queued.
                    if (string.IsNullOrEmpty(txtKey.Text.Trim())) { MessageBox.Show(L("请先输入授权码。"), L("授权")); return; }
                    SetActivating(true);
                    // The key text is read here on the UI thread, because the worker below must
                    // not touch the TextBox.
                    string ac = txtKey.Text;
                    ThreadPool.QueueUserWorkItem(delegate {
                        // The local key check runs first with warnings off, because this is a
                        // worker thread. The server is contacted only when the key parses, and
                        // otherwise dodo stays at -2.
                        string r = IsLicenseKeyForThisApp(ac, false);
                        int dodo = -2;
                        if (r == "ok") dodo = DodoActivate(ac);
                        // The UI is updated through Invoke on the form's thread. Any exception
                        // from Invoke, for example after the form has closed, is swallowed.
                        try { this.Invoke(new MethodInvoker(delegate {
                            SetActivating(false);
                            if (r != "ok") { MessageBox.Show(L("授权码无效。"), L("授权")); return; }
                            // Only a result of 1 stores the key. ActivateLicense runs after
                            // DodoActivate has set data.license.instId, then the dialog closes
                            // with OK.
                            if (dodo == 1) { ActivateLicense(ac, true); dlg.DialogResult = DialogResult.OK; dlg.Close(); return; }
                            if (dodo == 2) MessageBox.Show(L("这枚授权码已经在另一台电脑上激活了（一码一机）。\n如果那是你的旧电脑，请在那里退出授权，或联系 support@vendor.example 解绑后再激活。"), L("授权"));
                            else if (dodo == 0) MessageBox.Show(L("授权码无效。"), L("授权"));
                            else MessageBox.Show(L("暂时连不上授权服务器，请联网后再激活。"), L("授权"));
                        })); } catch { }
                    });
                };
                dlg.Controls.Add(btnAct);
                var btnBuy = new Button(); btnBuy.Text = L("购买 / 续费"); btnBuy.Left = 156; btnBuy.Top = 214 + extra; btnBuy.Width = 120; btnBuy.Height = 36;
                btnBuy.Click += delegate { OpenUrl(BuyUrl); };
                dlg.Controls.Add(btnBuy);
                var btnClose = new Button(); btnClose.Text = L("关闭"); btnClose.Left = 400; btnClose.Top = 214 + extra; btnClose.Width = 120; btnClose.Height = 36; btnClose.DialogResult = DialogResult.Cancel;
                dlg.Controls.Add(btnClose);
                dlg.CancelButton = btnClose;
                Ui.DlgHead(dlg, L("授权"), L("付费版按电脑授权，换电脑可联系支持换绑。记录始终保存在你自己电脑上。"));
                Ui.SkinDialog(dlg);
                // The dialog blocks until it is closed. The grid and status are then refreshed,
                // whatever the dialog result, because an activation may have changed how many
                // platforms are shown.
                dlg.ShowDialog(this);
                FillGrid(); UpdateStatus(L("就绪"));
            } finally { if (dlg != null) dlg.Dispose(); }
        }
        /// <summary>
        /// Only the application-wide wait cursor is toggled. The dialog's controls stay enabled
        /// while the activation runs.
        /// </summary>
        void SetActivating(bool on) { Application.UseWaitCursor = on; }
        /// <summary>
        /// Returns "ok" for a key that ParseKey accepts, or otherwise the error text. A warning box
        /// is shown only when warn is true.
        /// </summary>
        string IsLicenseKeyForThisApp(string key, bool warn) {
            DateTime expires; int links; string err;
            if (ParseKey(key, out expires, out links, out err)) return "ok";
            if (warn) MessageBox.Show(err, L("激活失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return err;
        }
        void ActivateLicense(string key, bool announce) {
            // ActivateKey clears the instance id of a new key, so the one DodoActivate has just
            // stored is put back.
            string inst = data.license.instId, err;
            // On failure the error is shown and the method returns before saving, before the
            // announcement, and before any revocation check.
            if (!ActivateKey(key, out err)) { MessageBox.Show(err, L("激活失败"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            data.license.instId = inst; SaveData();
            if (announce) MessageBox.Show(string.Format(L("激活成功，已解锁 {0} 个平台位。"), data.license.links), L("授权"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Every successful activation is followed straight away by a background revocation
            // check.
            StartRevocationCheck();
        }
        // ---------- UI ----------
        void BuildUI()
        {
            // The skin is applied before any colours are read, because every control below takes
            // its colours from Ui.
            Ui.Use(data.uiSkin);
            this.Text = L("Zenbedor — 视频上传打卡器") + "  v" + AppVersion;
            // Saved window sizes are used only when above 400 by 300. Otherwise the default is
            // 1040 by 680. For example, a saved width of 0 gives 1040.
            int winW = data.uiWinW > 400 ? data.uiWinW : 1040;
            int winH = data.uiWinH > 300 ? data.uiWinH : 680;
            this.Size = new Size(winW, winH);

            this.MinimumSize = new Size(880, 460);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("微软雅黑", 9.5f);
            this.BackColor = Ui.Bg;
            this.DoubleBuffered = true;

            // top bar
            var top = new Panel();
            topBar = top;
            // The top bar's bottom border is painted at y = 57 of its 58-pixel height, across a
            // fixed 4000 pixels wide enough for the bar.
            top.Dock = DockStyle.Top; top.Height = 58;
            top.BackColor = Ui.Surface;
            top.Paint += delegate (object s, PaintEventArgs e) {
                using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 57, 4000, 57);
            };

            var brandMark = new Panel(); brandMark.Name = "brandMark"; brandMark.Size = new Size(4, 18); brandMark.BackColor = Ui.Accent; top.Controls.Add(brandMark);
            var brand = new Label(); brand.Name = "brand"; brand.Text = "Zenbedor";
            brand.Font = new Font("微软雅黑", 11.5f, FontStyle.Bold); brand.ForeColor = Ui.Ink; brand.AutoSize = true;
            top.Controls.Add(brand);
            lblBrandVer = new Label(); lblBrandVer.Name = "brandVer"; lblBrandVer.Text = "v" + AppVersion;
            lblBrandVer.Font = new Font("微软雅黑", 8f); lblBrandVer.ForeColor = Ui.Ink3;
            lblBrandVer.TextAlign = ContentAlignment.MiddleCenter;
            // The version badge draws its own rounded outline, with a 4-pixel corner radius,
            // inside its bounds.
            lblBrandVer.Paint += delegate (object s, PaintEventArgs e) {
                var l = (Label)s; e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (System.Drawing.Drawing2D.GraphicsPath pth = Ui.Round(new Rectangle(0, 0, l.Width - 1, l.Height - 1), 4))
                using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawPath(p, pth);
            };
            top.Controls.Add(lblBrandVer);
            var sep = new Panel(); sep.Name = "vline"; sep.Size = new Size(1, 20); sep.BackColor = Ui.Line; top.Controls.Add(sep);

            // The list is cleared before the buttons are added, so running BuildUI again does not
            // double the toolbar.
            barButtons.Clear();
            barButtons.Add(MakeBarButton("打开文件夹", UiButton.Style.Ghost, delegate { OpenFolder(); }));
            barButtons.Add(MakeBarButton("刷新扫描", UiButton.Style.Primary, delegate { DoRefresh(); }));
            barButtons.Add(MakeBarButton("链接设置", UiButton.Style.Ghost, delegate { ShowLinkSettings(); }));
            barButtons.Add(MakeBarButton("切换目录", UiButton.Style.Ghost, delegate { ChangeFolder(); }));
            // The filter button is also kept in btnFilter, so other code can reach it directly.
            var bFilter = MakeBarButton("筛选", UiButton.Style.Ghost, delegate { ShowFilterDialog(); }); btnFilter = bFilter; barButtons.Add(bFilter);
            barButtons.Add(MakeBarButton("外观", UiButton.Style.Quiet, delegate { ShowSkinDialog(); }));
            barButtons.Add(MakeBarButton("鼠标说明", UiButton.Style.Quiet, delegate { ShowMouseHelp(); }));
            barButtons.Add(MakeBarButton("语言", UiButton.Style.Quiet, delegate { ShowLanguageDialog(); }));
            barButtons.Add(MakeBarButton("检查更新", UiButton.Style.Quiet, delegate { CheckForUpdates(); }));
            foreach (var b in barButtons) top.Controls.Add(b);
            // The toolbar buttons are placed by LayoutToolbar on each resize of the bar, and again
            // once the form is shown.
            top.Resize += delegate { LayoutToolbar(); };

            // grid
            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            // Rows are never added or deleted through the grid. Rows come only from code.
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            // Single-cell selection, with multi-select off, means at most one cell is selected at
            // a time.
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.BackgroundColor = Ui.Surface;
            grid.BorderStyle = BorderStyle.None;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false;
            grid.EnableHeadersVisualStyles = false;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            grid.RowTemplate.Height = 34;
            grid.GridColor = Ui.Sep;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Ui.Surface;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Ui.Ink2;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui.Surface;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ui.Ink2;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 9f);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 0, 0);
            grid.DefaultCellStyle.BackColor = Ui.Surface;
            grid.DefaultCellStyle.ForeColor = Ui.Ink;
            grid.DefaultCellStyle.SelectionBackColor = Ui.Tint;
            grid.DefaultCellStyle.SelectionForeColor = Ui.Ink;
            grid.DefaultCellStyle.Padding = new Padding(6, 0, 0, 0);
            grid.DefaultCellStyle.Font = Ui.FBase;

            var colName = new DataGridViewTextBoxColumn();
            colName.Name = "name";
            colName.HeaderText = L("视频名称");
            colName.FillWeight = 40;
            // Programmatic sort mode means header clicks do not sort by themselves. Sorting
            // happens only when code does it.
            colName.SortMode = DataGridViewColumnSortMode.Programmatic;
            colName.ToolTipText = L("直接修改名称后按回车，文件夹里的视频文件会同步改名");

            var colDate = new DataGridViewTextBoxColumn();
            colDate.Name = "date";
            colDate.HeaderText = L("计划表");
            colDate.FillWeight = 40; colDate.MinimumWidth = 80;
            // The date and weekday columns are read-only, while the name column stays editable in
            // place and its edits end in Grid_CellEndEdit.
            colDate.ReadOnly = true;
            colDate.SortMode = DataGridViewColumnSortMode.Programmatic;
            colDate.ToolTipText = L("双击设置日期（只改记录，不影响视频文件本身的时间）");

            var colWeek = new DataGridViewTextBoxColumn();
            colWeek.Name = "week";
            colWeek.HeaderText = L("星期");
            colWeek.FillWeight = 24; colWeek.MinimumWidth = 56;
            colWeek.ReadOnly = true;
            colWeek.SortMode = DataGridViewColumnSortMode.Programmatic;
            colWeek.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colWeek.ToolTipText = L("自动跟随计划表日期，无需填写");

            grid.Columns.Add(colName);
            grid.Columns.Add(colDate);
            grid.Columns.Add(colWeek);

            grid.CellEndEdit += new DataGridViewCellEventHandler(Grid_CellEndEdit);
            grid.CellMouseClick += new DataGridViewCellMouseEventHandler(Grid_CellMouseClick);
            grid.CellMouseDoubleClick += new DataGridViewCellMouseEventHandler(Grid_CellMouseDoubleClick);
            // Mono never raises ColumnHeaderMouseDoubleClick: a hit-tested double-click reaches the
            // same handler on both runtimes, for the left button as .NET raises it.
            grid.MouseDoubleClick += delegate (object s, MouseEventArgs e) {
                DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
                if (e.Button == MouseButtons.Left && hit.Type == DataGridViewHitTestType.ColumnHeader)
                    Grid_ColumnHeaderMouseDoubleClick(s, new DataGridViewCellMouseEventArgs(hit.ColumnIndex, -1, e.X, e.Y, e));
            };
            // An empty handler stops DataGridView from showing its default error dialog when a
            // cell value fails to format or parse.
            grid.DataError += delegate { };
            grid.CellFormatting += new DataGridViewCellFormattingEventHandler(Grid_CellFormatting);
            grid.CellPainting += new DataGridViewCellPaintingEventHandler(Grid_CellPainting);
            grid.CellMouseEnter += new DataGridViewCellEventHandler(Grid_CellMouseEnter);
            // The hover highlight is cleared when the pointer leaves the grid or the grid scrolls,
            // because the row under the pointer then changes.
            grid.MouseLeave += delegate { SetHoverRow(-1); };
            grid.Scroll += delegate { SetHoverRow(-1); };
            // A line is drawn along the bottom of the header row, at ColumnHeadersHeight minus 1.
            // Nothing is drawn when that height is 1 or less.
            grid.Paint += delegate (object s, PaintEventArgs e) {
                int y = grid.ColumnHeadersHeight - 1;
                if (y <= 0) return;
                using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, y, grid.Width, y);
            };

            // "+ 添加平台" — parented to the grid.
            btnHeadAddPlat = new UiDash();
            btnHeadAddPlat.Text = L("＋ 添加平台");
            btnHeadAddPlat.Font = new Font("微软雅黑", 8.5f);
            btnHeadAddPlat.Cursor = Cursors.Hand;
            // The add-platform button and the empty hint start hidden. UpdateAddPlatButton places
            // and shows them once sizes are known.
            btnHeadAddPlat.Visible = false;
            btnHeadAddPlat.Click += delegate { ShowLinkSettings(); };
            grid.Controls.Add(btnHeadAddPlat);

            // empty-state hint
            lblEmptyHint = new Label();
            lblEmptyHint.AutoSize = false; lblEmptyHint.Width = 440; lblEmptyHint.Height = 62;
            lblEmptyHint.TextAlign = ContentAlignment.MiddleCenter;
            lblEmptyHint.Font = new Font("微软雅黑", 10.5f);
            lblEmptyHint.ForeColor = Ui.Ink2; lblEmptyHint.BackColor = Ui.Surface;
            lblEmptyHint.Text = L("还没有添加平台") + "\r\n" + L("点上面的「＋ 添加平台」，填上平台名和上传页网址就行");
            lblEmptyHint.Visible = false;
            grid.Controls.Add(lblEmptyHint);
            // These events can move the header area, so each one re-runs UpdateAddPlatButton to
            // keep its controls in place.
            grid.Resize += delegate { UpdateAddPlatButton(); };
            grid.Scroll += delegate { UpdateAddPlatButton(); };
            grid.ColumnWidthChanged += delegate { UpdateAddPlatButton(); };
            Shown += delegate { UpdateAddPlatButton(); };

            // A saved header height is applied only within 22 to 80. It is set before the handler
            // below is attached, so restoring it does not trigger a save.
            if (data.uiHeadH >= 22 && data.uiHeadH <= 80) grid.ColumnHeadersHeight = data.uiHeadH;
            grid.ColumnHeadersHeightChanged += delegate {
                // No save is made while loading or before data exists. Heights outside 22 to 80
                // are not stored, but the button is still repositioned.
                if (loading || data == null) return;
                if (grid.ColumnHeadersHeight >= 22 && grid.ColumnHeadersHeight <= 80) { data.uiHeadH = grid.ColumnHeadersHeight; SaveSoon(); }
                UpdateAddPlatButton();
            };
            FormClosing += new FormClosingEventHandler(MainForm_FormClosing);

            // status bar
            var status = new Panel();
            statusBar = status;
            status.Dock = DockStyle.Bottom; status.Height = 30;
            status.BackColor = Ui.Surface;
            // The status bar's top border is drawn at y = 0, the mirror image of the top bar's
            // bottom line.
            status.Paint += delegate (object s, PaintEventArgs e) {
                using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawLine(p, 0, 0, 4000, 0);
            };
            // The status bar's labels are placed by LayoutStatus on resize and once the form is
            // shown.
            status.Resize += delegate { LayoutStatus(); };

            lblStatus = new Label();
            lblStatus.AutoSize = false; lblStatus.AutoEllipsis = true;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.ForeColor = Ui.Ink2; lblStatus.BackColor = Ui.Surface;
            lblStatus.Font = new Font("微软雅黑", 8.5f);

            lblUpdate = new Label();
            lblUpdate.AutoSize = true; lblUpdate.Visible = false;
            lblUpdate.ForeColor = Ui.Accent; lblUpdate.BackColor = Ui.Surface;
            lblUpdate.Font = new Font("微软雅黑", 8.5f);
            lblUpdate.Cursor = Cursors.Hand;
            lblUpdate.Click += delegate { OpenUrl("https://github.com/example-user/example-app/releases/latest"); };

            lblVersion = new Label();
            lblVersion.AutoSize = true; lblVersion.Text = "v" + AppVersion;
            lblVersion.ForeColor = Ui.Ink3; lblVersion.BackColor = Ui.Surface;
            lblVersion.Font = new Font("微软雅黑", 8.5f);

            // The licence label's text is set elsewhere, for example by ApplyCheckResult. Clicking
            // it opens the licence dialog.
            lblLicense = new Label();
            lblLicense.AutoSize = true;
            lblLicense.ForeColor = Ui.Ok; lblLicense.BackColor = Ui.Surface;
            lblLicense.Font = new Font("微软雅黑", 8.5f);
            lblLicense.Cursor = Cursors.Hand;
            lblLicense.Click += delegate { ShowLicenseDialog(); };

            status.Controls.Add(lblStatus);
            status.Controls.Add(lblUpdate);
            status.Controls.Add(lblVersion);
            status.Controls.Add(lblLicense);
            status.Controls.Add(MakeStatusSep("sep1"));
            status.Controls.Add(MakeStatusSep("sep2"));

            // card host: the panel behind the grid.
            cardHost = new Panel(); cardHost.Dock = DockStyle.Fill; cardHost.BackColor = Ui.Bg;
            // The host's padding leaves a margin of background around the card. The card's 1-pixel
            // padding keeps the grid inside the rounded border the card paints at its edges.
            cardHost.Padding = new Padding(12, 12, 12, 8);
            card = new Panel(); card.Dock = DockStyle.Fill; card.BackColor = Ui.Surface;
            card.Padding = new Padding(1);
            card.Paint += delegate (object s, PaintEventArgs e) {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (System.Drawing.Drawing2D.GraphicsPath pth = Ui.Round(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 6))
                using (Pen p = new Pen(Ui.Line)) e.Graphics.DrawPath(p, pth);
            };
            // ApplyCardRegion runs on each card resize and once more when the form is shown, so
            // the card's region follows its size.
            card.Resize += delegate { ApplyCardRegion(); };
            cardHost.Controls.Add(card); card.Controls.Add(grid);

            // The fill panel is added before the top and bottom bars, so WinForms docking places
            // the bars first and the card takes only the space left.
            this.Controls.Add(cardHost);
            this.Controls.Add(top);
            this.Controls.Add(status);

            // Toolbar, status and card layout run again once the form is shown, when the final
            // sizes are known. The earlier Shown handler, for the add-platform button, runs first.
            Shown += delegate {
                LayoutToolbar(); LayoutStatus(); ApplyCardRegion();
            };
        }

        /// <summary>
        /// The label text goes through L, so toolbar buttons follow the language setting. Buttons
        /// are a fixed 90 by 34 with AutoSize off, and a null handler simply leaves the button
        /// unwired.
        /// </summary>
        UiButton MakeBarButton(string zh, UiButton.Style kind, EventHandler onClick) {
            var b = new UiButton(); b.Kind = kind; b.Text = L(zh);
            b.AutoSize = false;
            b.Font = new Font("微软雅黑", 9f);
            b.Size = new Size(90, 34);
            if (onClick != null) b.Click += onClick;
            return b;
        }
        /// <summary>
        /// Separators are given names so that FindIn can look them up by name.
        /// </summary>
        Label MakeStatusSep(string name) {
            return new Label() { Name = name, AutoSize = true, Text = "|", ForeColor = Ui.Sep, BackColor = Ui.Surface, Font = new Font("微软雅黑", 8.5f) };
        }
        /// <summary>
        /// Searches only the direct children of parent and returns the first one whose Name matches
        /// exactly. It returns null when parent is null or nothing matches.
        /// </summary>
        Control FindIn(Control parent, string name) {
            if (parent == null) return null;
            foreach (Control c in parent.Controls) if (c.Name == name) return c;
            return null;
        }
    }
}
