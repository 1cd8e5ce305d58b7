/*
 * Builds the editable platform link rows, the platform filter dialog, the status text, folder
 * handling, file renames from the grid and the per-video plan date dialog. Each link row lives in
 * both linkRows and linkFlow's controls, and drag and delete change both together so their order
 * stays equal. ApplyLinkRows reads the rows back into data: it moves a renamed platform's data
 * with RenamePlatformData, deletes dropped platforms with DeletePlatformData, and then saves. The
 * filter dialog edits local copies of the mode and selected platforms and writes filterMode and
 * filterPlats only on OK or Clear, then refills the grid. A grid rename moves the file on disk
 * first and rekeys data.records only after that move succeeds.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace VideoManager
{
    public partial class MainForm : Form
    {
        // 平台链接区：每个平台一行（拖手柄换序 + 名称/网址 + 浏览器 + ✕）。

        /// <summary>
        /// 往链接区加一行平台。name 为空时是空白可编辑行（Add 的默认值）。
        /// 行用自绘：左侧一格序号 + 拖动手柄，名称/网址为无边框文本框（自绘行色）。
        /// </summary>
        private void AddLinkRow(string name, List<string> browserLabels, List<string> browserPaths)
        {
            // For a blank row a fresh PlatformInfo is used, so url and browser start empty;
            // otherwise the stored link for that name supplies them.
            PlatformInfo info = string.IsNullOrEmpty(name) ? new PlatformInfo() : GetLink(name);

            Panel row = new Panel();
            // The fixed row width and the child offsets below (seq 1, grip 27, name 53, url 209,
            // browser wrapper 622, delete 796) are absolute positions, so columns match only while
            // every row uses the same numbers.
            row.Width = 838;
            row.Height = 36;
            row.Margin = new Padding(2, 3, 2, 3);
            // Tag keeps the name the row was loaded or last applied with. ApplyLinkRows compares it
            // with the edited text to detect a rename. An empty Tag marks a new row, which is never
            // treated as a rename.
            row.Tag = name ?? "";

            Label seq = new Label();
            seq.Name = "seq";
            seq.Text = "?";
            seq.Left = 1;
            seq.Top = 8;
            seq.Width = 26;
            seq.Height = 22;
            seq.TextAlign = ContentAlignment.MiddleCenter;
            seq.ForeColor = Color.Gray;
            seq.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            row.Controls.Add(seq);

            Label grip = new Label();
            grip.Name = "grip";
            grip.Text = "≡";
            grip.Left = 27;
            grip.Top = 8;
            grip.Width = 20;
            grip.Height = 22;
            grip.TextAlign = ContentAlignment.MiddleCenter;
            grip.ForeColor = Color.Silver;
            grip.Font = new Font("微软雅黑", 11f, FontStyle.Bold);
            grip.Cursor = Cursors.SizeNS;
            grip.BackColor = Color.Transparent;
            if (linkTip != null) linkTip.SetToolTip(grip, L("按住拖动，调整平台顺序"));
            // Pressing the grip starts a drag. The row and grip are kept in shared fields, and the
            // grip captures the mouse so MouseMove and MouseUp keep arriving outside it. The row
            // is tinted while it is dragged. Other buttons, and a grip whose Tag is "locked",
            // start nothing.
            grip.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                if ((string)(grip.Tag ?? "") == "locked") return;
                draggingRow = row;
                draggingGrip = grip;
                grip.Capture = true;
                row.BackColor = Ui.PhLine;
            };
            grip.MouseMove += (s, e) =>
            {
                // Only the row being dragged reacts. The pointer is turned into linkFlow
                // coordinates. When it lies inside another row's vertical span, the dragged row
                // takes that row's place in both the control order and linkRows. Example: with
                // rows A, B, C and A dragged over C (index 2), SetChildIndex gives B, C, A.
                // RemoveAt(0) followed by Insert(2, A) gives the same B, C, A in the list.
                if (draggingRow != row) return;
                Point pt = linkFlow.PointToClient(grip.PointToScreen(e.Location));
                int from = linkRows.IndexOf(row);
                for (int idx = 0; idx < linkRows.Count; idx++)
                {
                    Panel other = linkRows[idx];
                    if (idx == from || pt.Y < other.Top || pt.Y >= other.Bottom) continue;
                    linkFlow.Controls.SetChildIndex(row, linkFlow.Controls.GetChildIndex(other));
                    linkRows.RemoveAt(from);
                    linkRows.Insert(idx, row);
                    break;
                }
            };
            grip.MouseUp += (s, e) =>
            {
                // Ending a drag releases capture, restores the row color and clears the shared
                // fields. It then reapplies the divider margins and the numbering, because the
                // order changed. The new order is not written to data here.
                if (draggingGrip != null)
                {
                    draggingGrip.Capture = false;
                    draggingGrip = null;
                }
                if (draggingRow != null)
                {
                    draggingRow.BackColor = Ui.Surface;
                    draggingRow = null;
                    LayoutTrialZone();
                    RenumberRows();
                }
            };
            row.Controls.Add(grip);

            TextBox txtName = new TextBox();
            // ApplyLinkRows finds these controls again by their Names ("nm", "url", "brwrap",
            // "br"), so changing a Name breaks that lookup.
            txtName.Name = "nm";
            txtName.Left = 53;
            txtName.Top = 9;
            txtName.Width = 146;
            txtName.Text = name;
            txtName.BorderStyle = BorderStyle.None;
            row.Controls.Add(txtName);

            TextBox txtUrl = new TextBox();
            txtUrl.Name = "url";
            txtUrl.Left = 209;
            txtUrl.Top = 9;
            txtUrl.Width = 406;
            txtUrl.Text = info.url ?? "";
            txtUrl.BorderStyle = BorderStyle.None;
            row.Controls.Add(txtUrl);

            // The text boxes have no border, so the row paints a frame 4 pixels outside each one.
            row.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Ui.PhLine))
                {
                    e.Graphics.DrawRectangle(pen, txtName.Left - 4, txtName.Top - 4, txtName.Width + 7, txtName.Height + 7);
                    e.Graphics.DrawRectangle(pen, txtUrl.Left - 4, txtUrl.Top - 4, txtUrl.Width + 7, txtUrl.Height + 7);
                }
            };

            ComboBox combo = new ComboBox();
            combo.Name = "br";
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.FlatStyle = FlatStyle.Flat;
            combo.Left = 1;
            combo.Top = 1;
            combo.Width = 158;

            // The flat combo sits at (1,1) inside a wrapper that paints a one-pixel border. After
            // the combo is added, the wrapper is resized to the combo's height plus 2 so the
            // border fits tightly around it.
            Panel brWrap = new Panel();
            brWrap.Name = "brwrap";
            brWrap.Left = 622;
            brWrap.Top = 5;
            brWrap.Width = 162;
            brWrap.Height = 25;
            brWrap.BackColor = Ui.Surface;
            brWrap.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Ui.PhLine))
                    e.Graphics.DrawRectangle(pen, 0, 0, brWrap.Width - 1, brWrap.Height - 1);
            };
            brWrap.Controls.Add(combo);
            brWrap.Height = combo.Height + 2;

            // The path list is a per-row copy, so paths inserted for this row leave other rows
            // alone. It is later stored in combo.Tag, and its indices match combo.Items one to
            // one.
            List<string> paths = new List<string>(browserPaths);
            foreach (string label in browserLabels) combo.Items.Add(label);
            int selIndex = 0;
            // A stored browser path is matched against the known paths, ignoring case. If none
            // matches, it is inserted before the last entry, labelled by its file name without
            // extension, and selected. With no stored browser, index 0 is selected.
            string browser = info.browser == null ? "" : info.browser.Trim();
            if (browser.Length > 0)
            {
                int found = -1;
                for (int i = 0; i < paths.Count; i++)
                {
                    if (string.Compare(paths[i], browser, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        found = i;
                        break;
                    }
                }
                if (found < 0)
                {
                    // Example: with paths [p0, p1, last], a stored path goes in at index 2 and
                    // pushes the last entry to index 3. The label is inserted at the same index so
                    // both lists stay aligned.
                    int at = paths.Count - 1;
                    paths.Insert(at, browser);
                    combo.Items.Insert(at, Path.GetFileNameWithoutExtension(browser));
                    found = at;
                }
                selIndex = found;
            }
            combo.SelectedIndex = selIndex;
            combo.Tag = paths;
            combo.SelectedIndexChanged += (s, e) =>
            {
                // Only the entry whose path is "__browse__" opens the exe picker. A picked file is
                // inserted before the last entry and selected. The second SelectedIndexChanged
                // this causes lands on a real path and returns at once. Cancelling falls back to
                // index 0.
                List<string> list = (List<string>)combo.Tag;
                int chosen = combo.SelectedIndex;
                if (chosen < 0 || chosen >= list.Count || list[chosen] != "__browse__") return;
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = L("浏览器程序") + " (*.exe)|*.exe";
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                    {
                        int insertAt = list.Count - 1;
                        list.Insert(insertAt, ofd.FileName);
                        combo.Items.Insert(insertAt, Path.GetFileNameWithoutExtension(ofd.FileName));
                        combo.SelectedIndex = insertAt;
                    }
                    else
                    {
                        combo.SelectedIndex = 0;
                    }
                }
            };
            row.Controls.Add(brWrap);

            UiButton btnDel = new UiButton();
            btnDel.Kind = UiButton.Style.Quiet;
            btnDel.Name = "del";
            btnDel.Text = "✕";
            btnDel.Left = 796;
            btnDel.Top = 5;
            btnDel.Width = 26;
            btnDel.Height = 26;
            if (linkTip != null) linkTip.SetToolTip(btnDel, L("删除平台 + 打卡日志"));
            btnDel.Click += (s, e) =>
            {
                // A new row with a blank name is removed without asking; a cleared row asks by the
                // name in its Tag.
                string platName = txtName.Text.Trim();
                if (platName.Length == 0) platName = (string)row.Tag;
                // Only a named platform asks for confirmation; answering No leaves the row and the
                // data unchanged.
                if (platName.Length > 0 &&
                    MessageBox.Show(L("删除平台及其打卡日志：") + platName, L("提示"), MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return;
                // The row is taken out of linkRows and linkFlow and disposed. ApplyLinkRows then
                // runs, and since the platform is no longer among the rows, it is deleted from the
                // data and the list is saved. If ApplyLinkRows fails, its error is shown.
                linkRows.Remove(row);
                linkFlow.Controls.Remove(row);
                row.Dispose();
                string applyErr;
                if (!ApplyLinkRows(out applyErr)) MessageBox.Show(applyErr, L("提示"));
                LayoutTrialZone();
                RenumberRows();
            };
            row.Controls.Add(btnDel);

            // A one-pixel panel docked to the bottom draws the separator line under the row.
            Panel line = new Panel();
            line.Dock = DockStyle.Bottom;
            line.Height = 1;
            line.BackColor = Ui.PhLine;
            row.Controls.Add(line);

            // Adding to linkRows and linkFlow together keeps the two in the same order, and the
            // drag and delete handlers rely on that.
            linkRows.Add(row);
            linkFlow.Controls.Add(row);
        }

        // 试用期超出的平台行前加一道分界，提醒「接下去要续费」。
        // 分界画在这一行的顶边上，所以多占一截空白。
        private void LayoutTrialZone()
        {
            // Returns quietly if called before the link area exists.
            if (linkRows == null || linkFlow == null) return;
            DateTime until;
            string status = LicStatus(out until);
            int max = MaxLinks();
            // The divider shows in trial status, or when there are more rows than MaxLinks allows.
            // It sits on the row at index max, the first one past the allowance. Example: with max
            // 3 and 5 rows, row index 3 gets a top margin of 26 instead of 3. If max is at least
            // the row count, no row matches and every row keeps 3.
            bool showDivider = status == "trial" || linkRows.Count > max;
            for (int i = 0; i < linkRows.Count; i++)
            {
                Padding current = linkRows[i].Margin;
                Padding wanted = showDivider && i == max ? new Padding(2, 26, 2, 3) : new Padding(2, 3, 2, 3);
                // Margin is assigned only when its top differs, so unchanged rows do not trigger
                // another layout of the flow panel.
                if (current.Top != wanted.Top) linkRows[i].Margin = wanted;
            }
            // Invalidating repaints the flow panel so the divider follows the new margins.
            linkFlow.Invalidate();
        }

        /// <summary>删平台连带它的打卡数据（链接表 + 每个视频的打卡都删；重命名用 RenamePlatformData 不走这条）。</summary>
        private void DeletePlatformData(string name)
        {
            // Removes the name from the links table and from each record's platform list and date
            // map. data.platforms is not changed here; ApplyLinkRows replaces it afterwards.
            if (data.links != null) data.links.Remove(name);
            foreach (KeyValuePair<string, Record> pair in data.records)
            {
                Record rec = pair.Value;
                if (rec.platforms != null) rec.platforms.Remove(name);
                if (rec.platformDates != null) rec.platformDates.Remove(name);
            }
        }

        /// <summary>把当前表单里的平台链接行整理写回 data（实时，不用单独按钮）。</summary>
        private bool ApplyLinkRows(out string err)
        {
            // The first pass collects the trimmed non-blank names and refuses a duplicate before
            // any data changes. It pairs each row whose Tag is non-empty and differs from its text
            // as a rename. Blank rows are ignored throughout.
            err = null;
            List<string> names = new List<string>();
            List<string> oldNames = new List<string>();
            List<string> newNames = new List<string>();
            foreach (Panel row in linkRows)
            {
                TextBox txtName = (TextBox)row.Controls["nm"];
                string platName = txtName.Text.Trim();
                if (platName.Length == 0) continue;
                // List.Contains compares exactly, so names that differ only in letter case count
                // as distinct.
                if (names.Contains(platName))
                {
                    err = L("平台名不能重复：") + platName;
                    return false;
                }
                names.Add(platName);
                string oldName = row.Tag == null ? "" : (string)row.Tag;
                if (oldName.Length > 0 && oldName != platName)
                {
                    oldNames.Add(oldName);
                    newNames.Add(platName);
                }
            }
            // Renames are applied before the second pass, so the link entry already sits under its
            // new name when GetLink looks it up below.
            for (int i = 0; i < oldNames.Count; i++) RenamePlatformData(oldNames[i], newNames[i]);

            foreach (Panel row in linkRows)
            {
                TextBox txtName = (TextBox)row.Controls["nm"];
                string platName = txtName.Text.Trim();
                if (platName.Length == 0) continue;
                // The row now stands for its current name, so a later rename in the same dialog
                // starts from it.
                row.Tag = platName;
                TextBox txtUrl = (TextBox)row.Controls["url"];
                ComboBox combo = (ComboBox)((Panel)row.Controls["brwrap"]).Controls["br"];
                // Each non-blank row overwrites url and sets auto to false. The browser changes
                // only when the combo has a valid selection, and the browse marker is stored as an
                // empty string.
                PlatformInfo info = GetLink(platName);
                string url = NormalizeUrl(txtUrl.Text);
                info.url = url ?? "";
                info.auto = false;
                List<string> paths = (List<string>)combo.Tag;
                if (combo.SelectedIndex >= 0 && combo.SelectedIndex < paths.Count)
                {
                    string path = paths[combo.SelectedIndex];
                    info.browser = path == "__browse__" ? "" : path;
                }
            }

            // Platforms in the previous list that no named row holds any more lose all their data.
            if (data.platforms != null)
            {
                foreach (string existing in new List<string>(data.platforms))
                {
                    if (!names.Contains(existing)) DeletePlatformData(existing);
                }
            }
            // The new list is in linkRows order, so the row order on screen becomes the stored
            // platform order.
            data.platforms = names;
            TouchTrial();
            SaveData();
            return true;
        }

        private void RenamePlatformData(string oldName, string newName)
        {
            // Moves everything keyed by the old name to the new one: the record platform entries,
            // the record dates, the link info, the saved column width under the "plat:" key, the
            // selected filter platforms and the current sort column.
            foreach (Record rec in data.records.Values)
            {
                if (rec.platforms != null && rec.platforms.Contains(oldName))
                {
                    rec.platforms.Remove(oldName);
                    // If a record already lists the new name, the old entry is only removed, so
                    // the list gets no duplicate.
                    if (!rec.platforms.Contains(newName)) rec.platforms.Add(newName);
                }
                if (rec.platformDates != null && rec.platformDates.ContainsKey(oldName))
                {
                    string date = rec.platformDates[oldName];
                    rec.platformDates.Remove(oldName);
                    // A date already stored under the new name is overwritten by the old name's
                    // date.
                    rec.platformDates[newName] = date;
                }
            }
            PlatformInfo info;
            if (data.links.TryGetValue(oldName, out info))
            {
                data.links.Remove(oldName);
                data.links[newName] = info;
            }
            int width;
            if (data.colWidths.TryGetValue("plat:" + oldName, out width))
            {
                data.colWidths.Remove("plat:" + oldName);
                data.colWidths["plat:" + newName] = width;
            }
            for (int i = 0; i < filterPlats.Count; i++)
            {
                if (filterPlats[i] == oldName) filterPlats[i] = newName;
            }
            if (sortCol == "plat:" + oldName) sortCol = "plat:" + newName;
        }

        private string FilterText()
        {
            // Shows the plain label for the all mode or when no platform is chosen. Otherwise it
            // shows the mode word plus the chosen names, joined with a separator that depends on
            // uiLang and cut to 12 characters. Example: Alpha, Beta, Gamma joined with ", " is 18
            // characters long, so the text becomes "Alpha, Beta," plus an ellipsis.
            if (filterMode == "all" || filterPlats.Count == 0) return L("筛选");
            string mode = L(filterMode == "not" ? "未发到" : "已发到");
            string plats = string.Join(uiLang == "en" ? ", " : "、", filterPlats.ToArray());
            if (plats.Length > 12) plats = plats.Substring(0, 12) + "…";
            return L("筛选: ") + mode + " " + plats;
        }

        /// <summary>筛选 dialog：全部 / 没发过 X / 已发到 X，可多选平台</summary>
        private void ShowFilterDialog()
        {
            // Mode and platform choices are edited in locals (modeSel, sel) and copied to the form
            // fields only on OK or Clear; Cancel leaves the current filter untouched.
            using (Form dlg = new Form())
            {
                dlg.Text = L("筛选");
                dlg.Size = new Size(400, 580);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.Font = new Font("微软雅黑", 9.5f);

                Panel modePanel = new Panel();
                modePanel.Dock = DockStyle.Top;
                modePanel.Height = 150;
                modePanel.Padding = new Padding(14, 12, 6, 0);

                // A stored not or has mode is shown only if platforms were selected; otherwise the
                // dialog opens on all.
                string modeSel = filterMode == "not" && filterPlats.Count > 0 ? "not"
                    : filterMode == "has" && filterPlats.Count > 0 ? "has" : "all";
                Font btnFont = new Font("微软雅黑", 10.5f);

                UiButton btnAll = new UiButton();
                btnAll.Text = L("全部视频");
                btnAll.Font = btnFont;
                btnAll.Size = new Size(320, 36);
                btnAll.Location = new Point(14, 10);
                modePanel.Controls.Add(btnAll);

                UiButton btnNot = new UiButton();
                btnNot.Text = L("未发到所选平台（找到缺口）");
                btnNot.Font = btnFont;
                btnNot.Size = new Size(320, 36);
                btnNot.Location = new Point(14, 54);
                modePanel.Controls.Add(btnNot);

                UiButton btnHas = new UiButton();
                btnHas.Text = L("已发到所选平台");
                btnHas.Font = btnFont;
                btnHas.Size = new Size(320, 36);
                btnHas.Location = new Point(14, 98);
                modePanel.Controls.Add(btnHas);

                // Restyles the three mode buttons so only the chosen one uses the primary style.
                EventHandler refreshMode = (s, e) =>
                {
                    btnAll.Kind = modeSel == "all" ? UiButton.Style.Primary : UiButton.Style.Ghost;
                    btnNot.Kind = modeSel == "not" ? UiButton.Style.Primary : UiButton.Style.Ghost;
                    btnHas.Kind = modeSel == "has" ? UiButton.Style.Primary : UiButton.Style.Ghost;
                    btnAll.Invalidate();
                    btnNot.Invalidate();
                    btnHas.Invalidate();
                };
                btnAll.Click += (s, e) => { modeSel = "all"; refreshMode(null, EventArgs.Empty); };
                btnNot.Click += (s, e) => { modeSel = "not"; refreshMode(null, EventArgs.Empty); };
                btnHas.Click += (s, e) => { modeSel = "has"; refreshMode(null, EventArgs.Empty); };
                refreshMode(null, EventArgs.Empty);

                FlowLayoutPanel platFlow = new FlowLayoutPanel();
                platFlow.Dock = DockStyle.Fill;
                platFlow.FlowDirection = FlowDirection.TopDown;
                platFlow.AutoScroll = true;
                platFlow.Padding = new Padding(14, 10, 6, 6);
                platFlow.WrapContents = false;

                // Only platforms from ActivePlatforms get buttons. Previously selected names that
                // are not among them are dropped from the working selection.
                List<string> platforms = new List<string>(ActivePlatforms());
                List<string> sel = new List<string>();
                foreach (string plat in filterPlats)
                {
                    if (platforms.Contains(plat)) sel.Add(plat);
                }
                List<UiButton> platBtns = new List<UiButton>();
                foreach (string plat in platforms)
                {
                    UiButton platBtn = new UiButton();
                    platBtn.Tag = plat;
                    platBtn.Font = btnFont;
                    platBtn.Size = new Size(230, 34);
                    platBtn.Margin = new Padding(6, 6, 6, 6);
                    platBtns.Add(platBtn);
                    platFlow.Controls.Add(platBtn);
                }
                EventHandler refreshPlats = (s, e) =>
                {
                    // A selected platform shows a check mark and the primary style.
                    foreach (UiButton btn in platBtns)
                    {
                        string tagName = (string)btn.Tag;
                        bool on = sel.Contains(tagName);
                        btn.Text = (on ? "✓ " : "") + tagName;
                        btn.Kind = on ? UiButton.Style.Primary : UiButton.Style.Ghost;
                        btn.Invalidate();
                    }
                };
                foreach (UiButton platBtn in platBtns)
                {
                    // Each click toggles its platform in sel and restyles every platform button.
                    platBtn.Click += (s, e) =>
                    {
                        string tagName = (string)platBtn.Tag;
                        if (sel.Contains(tagName)) sel.Remove(tagName); else sel.Add(tagName);
                        refreshPlats(null, EventArgs.Empty);
                    };
                }
                refreshPlats(null, EventArgs.Empty);

                Panel bottom = new Panel();
                bottom.Dock = DockStyle.Bottom;
                bottom.Height = 62;
                bottom.BackColor = Ui.Surface;

                UiButton btnClear = new UiButton();
                btnClear.Kind = UiButton.Style.Ghost;
                btnClear.Text = L("清除筛选");
                btnClear.Size = new Size(116, 34);
                btnClear.Location = new Point(16, 14);
                // Clear writes the all mode and an empty list right away, updates the button text
                // and the grid, and closes without going through OK.
                btnClear.Click += (s, e) =>
                {
                    filterMode = "all";
                    filterPlats = new List<string>();
                    btnFilter.Text = FilterText();
                    FillGrid();
                    dlg.Close();
                };

                UiButton btnOk = new UiButton();
                btnOk.Kind = UiButton.Style.Primary;
                btnOk.Text = L("确定");
                btnOk.Size = new Size(100, 34);
                btnOk.DialogResult = DialogResult.OK;

                UiButton btnCancel = new UiButton();
                btnCancel.Kind = UiButton.Style.Ghost;
                btnCancel.Text = L("取消");
                btnCancel.Size = new Size(100, 34);
                btnCancel.DialogResult = DialogResult.Cancel;

                bottom.Controls.Add(btnClear);
                bottom.Controls.Add(btnOk);
                bottom.Controls.Add(btnCancel);

                EventHandler alignFilterButtons = (s, e) =>
                {
                    // Cancel is pinned 16 pixels from the bar's right edge, with OK 10 pixels to
                    // its left. This reruns on resize and when the dialog is shown, because the
                    // bar's final width is known only after layout.
                    btnCancel.Location = new Point(bottom.ClientSize.Width - btnCancel.Width - 16, 14);
                    btnOk.Location = new Point(btnCancel.Left - btnOk.Width - 10, 14);
                };
                bottom.Resize += alignFilterButtons;
                dlg.Shown += (s, e) => alignFilterButtons(null, EventArgs.Empty);
                alignFilterButtons(null, EventArgs.Empty);

                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;
                // The fill panel is added before the top and bottom panels. Docking lays out
                // later-added controls first, so the edge panels claim their space before platFlow
                // takes the rest.
                dlg.Controls.Add(platFlow);
                dlg.Controls.Add(modePanel);
                dlg.Controls.Add(bottom);
                Ui.DlgHead(dlg, L("筛选"), L("先勾选平台，再选「未发到」找缺口或「已发到」回看。"));
                Ui.BarLine(bottom);
                Ui.SkinDialog(dlg);

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // On OK, not or has is kept only when at least one platform is selected;
                    // otherwise the mode falls back to all, and the selection is copied in either
                    // case.
                    if (modeSel == "not" && sel.Count > 0) filterMode = "not";
                    else if (modeSel == "has" && sel.Count > 0) filterMode = "has";
                    else filterMode = "all";
                    filterPlats = new List<string>(sel);
                    btnFilter.Text = FilterText();
                    FillGrid();
                }
                // The fonts made for this dialog are disposed once it has closed.
                btnFont.Dispose();
                dlg.Font.Dispose();
            }
        }

        /// <summary>状态栏底部文字</summary>
        private void UpdateStatus(string extra)
        {
            // Builds the status line from the record count and the folder. The extra text, when
            // given, goes in front. When no platform exists yet, a hint for adding one goes ahead
            // of everything.
            string folder = string.IsNullOrEmpty(data.videoFolder) ? L("（未选择）") : data.videoFolder;
            string text = L("共 ") + data.records.Count + L(" 个视频") + L("\u3000|\u3000目录：") + folder;
            if (extra != null) text = extra + "\u3000|\u3000" + text;
            if (data.platforms.Count == 0) text = L("还没有平台：点列头上的「＋ 添加平台」添加第一个") + "\u3000|\u3000" + text;
            lblStatus.Text = text;
            if (lblLicense != null) lblLicense.Text = LicStatusText();
            LayoutStatus();
        }

        private void OpenFolder()
        {
            try
            {
                // Explorer is started only for a folder that exists. The path is quoted so spaces
                // survive, and any launch error is shown as a message.
                if (string.IsNullOrEmpty(data.videoFolder) || !Directory.Exists(data.videoFolder))
                {
                    MessageBox.Show(L("请先点「切换目录」选择视频文件夹。"), L("提示"));
                    return;
                }
                Process.Start("explorer.exe", "\"" + data.videoFolder + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, L("提示"));
            }
        }

        private void DoRefresh()
        {
            // The rescan runs before the grid fill and the save, so both of them see its result.
            ScanAndSync(true);
            FillGrid();
            SaveData();
            UpdateStatus(L("已刷新"));
        }

        private void ChangeFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = L("选择视频所在的文件夹");
                // The picker starts in the current folder, or in the user's Videos folder when the
                // current one does not exist.
                if (Directory.Exists(data.videoFolder))
                {
                    dlg.SelectedPath = data.videoFolder;
                }
                else
                {
                    string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                    if (Directory.Exists(videos)) dlg.SelectedPath = videos;
                }
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // The new folder is stored before the rescan, grid fill and save, so all three
                    // work on it; cancelling changes nothing.
                    data.videoFolder = dlg.SelectedPath;
                    ScanAndSync(true);
                    FillGrid();
                    SaveData();
                    UpdateStatus(L("目录已切换"));
                }
            }
        }

        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Ignored while loading and for the header row; only edits in the name column lead to
            // a file rename.
            if (loading || e.RowIndex < 0) return;
            string colName = grid.Columns[e.ColumnIndex].Name;
            if (colName == "name") HandleRename(e.RowIndex);
        }

        private void HandleRename(int rowIndex)
        {
            // row.Tag holds the file name with its extension, while the cell shows the name
            // without it. Each rejected case writes the old base name back into the cell. Example:
            // a Tag of clip.mp4 edited to intro becomes intro.mp4 in the same folder.
            DataGridViewRow row = grid.Rows[rowIndex];
            string oldFile = row.Tag as string;
            if (oldFile == null) return;
            string newBase = row.Cells["name"].Value == null ? "" : row.Cells["name"].Value.ToString().Trim();
            string ext = Path.GetExtension(oldFile);
            string oldBase = StripExt(oldFile);
            // An empty or unchanged name is not a rename, so the cell is just reset.
            if (newBase.Length == 0 || newBase == oldBase)
            {
                row.Cells["name"].Value = oldBase;
                return;
            }
            string invalid = new string(Path.GetInvalidFileNameChars());
            if (newBase.IndexOfAny(invalid.ToCharArray()) >= 0)
            {
                MessageBox.Show(L("名称不能包含以下字符：\\ / : * ? \" < > |"), L("非法名称"));
                row.Cells["name"].Value = oldBase;
                return;
            }
            string newFile = newBase + ext;
            // The clash check covers only known records; a file on disk that has no record makes
            // the move below fail, and the catch reports that failure.
            if (data.records.ContainsKey(newFile))
            {
                MessageBox.Show(L("已存在同名视频：") + newFile, L("重命名失败"));
                row.Cells["name"].Value = oldBase;
                return;
            }
            string oldPath = Path.Combine(data.videoFolder, oldFile);
            string newPath = Path.Combine(data.videoFolder, newFile);
            if (!File.Exists(oldPath))
            {
                MessageBox.Show(L("找不到源文件：") + oldPath, L("重命名失败"));
                row.Cells["name"].Value = oldBase;
                return;
            }
            try
            {
                File.Move(oldPath, newPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(L("重命名失败：") + ex.Message, L("错误"));
                row.Cells["name"].Value = oldBase;
                return;
            }
            // Records are rekeyed only after the file has moved, so a failed move leaves the data
            // unchanged. The row Tag follows the new name, so a later edit starts from the new
            // file.
            Record rec = data.records[oldFile];
            data.records.Remove(oldFile);
            data.records[newFile] = rec;
            row.Tag = newFile;
            row.Cells["name"].Value = newBase;
            SaveData();
            UpdateStatus(L("已重命名：") + oldFile + " → " + newFile);
        }

        private void ShowPlanDialog(int rowIndex)
        {
            // Edits one record's planned date. The date box, the day-offset box and the calendar
            // update one another, and the syncing flag stops the change each one writes from
            // echoing back into the others.
            DataGridViewRow row = grid.Rows[rowIndex];
            string file = row.Tag as string;
            if (file == null || !data.records.ContainsKey(file)) return;
            Record rec = data.records[file];

            using (Form dlg = new Form())
            {
                dlg.Text = L("计划表 - ") + StripExt(file);
                dlg.Size = new Size(410, 470);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.Font = new Font("微软雅黑", 10f);

                TextBox txtDate = new TextBox();
                txtDate.Left = 14;
                txtDate.Top = 20;
                txtDate.Width = 130;
                txtDate.Text = rec.date ?? "";
                dlg.Controls.Add(txtDate);

                TextBox txtDays = new TextBox();
                txtDays.Left = 158;
                txtDays.Top = 20;
                txtDays.Width = 52;
                dlg.Controls.Add(txtDays);

                Label lblDays = new Label();
                lblDays.Text = L("天");
                lblDays.Left = 214;
                lblDays.Top = 23;
                lblDays.AutoSize = true;
                dlg.Controls.Add(lblDays);

                Label lblWeek = new Label();
                lblWeek.Left = 14;
                lblWeek.Top = 48;
                lblWeek.AutoSize = true;
                lblWeek.Font = new Font("微软雅黑", 11f, FontStyle.Bold);
                dlg.Controls.Add(lblWeek);

                MonthCalendar cal = new MonthCalendar();
                cal.Left = 14;
                cal.Top = 80;
                cal.MaxSelectionCount = 1;
                dlg.Controls.Add(cal);

                Label lblHint = new Label();
                lblHint.Text = L("在日历上直接点选日期\r\n「天」快捷换算：填 7 = 加 7 天，填 -7 = 减 7 天\r\n留空确定 = 清空日期");
                lblHint.Left = 14;
                lblHint.Top = cal.Bottom + 8;
                lblHint.AutoSize = true;
                lblHint.ForeColor = Color.Gray;
                dlg.Controls.Add(lblHint);

                // The buttons sit 95 pixels below the calendar, leaving room for the three-line
                // hint.
                int btnTop = cal.Bottom + 95;

                bool syncing = false;
                txtDate.TextChanged += (s, e) =>
                {
                    if (syncing) return;
                    syncing = true;
                    SyncDatePreview(txtDate, lblWeek, cal);
                    syncing = false;
                };
                txtDays.TextChanged += (s, e) =>
                {
                    if (syncing) return;
                    int days;
                    // The offset counts from today, not from the date shown: 7 gives today plus
                    // seven days and -7 gives seven days back. Text that is not a whole number is
                    // ignored.
                    if (!int.TryParse(txtDays.Text.Trim(), out days)) return;
                    syncing = true;
                    txtDate.Text = DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
                    SyncDatePreview(txtDate, lblWeek, cal);
                    syncing = false;
                };
                cal.DateChanged += (s, e) =>
                {
                    if (syncing) return;
                    syncing = true;
                    txtDate.Text = e.Start.ToString("yyyy-MM-dd");
                    SyncDatePreview(txtDate, lblWeek, cal);
                    syncing = false;
                };
                SyncDatePreview(txtDate, lblWeek, cal);

                Button btnOk = new Button();
                btnOk.Text = L("确定");
                btnOk.Left = 100;
                btnOk.Top = btnTop;
                btnOk.Width = 100;
                btnOk.Height = 38;
                btnOk.Click += (s, e) =>
                {
                    // An empty box clears the date, and a date that parses is saved as yyyy-MM-dd.
                    // Anything else shows a message and keeps the dialog open, because
                    // DialogResult stays unset.
                    string text = txtDate.Text.Trim();
                    DateTime date;
                    if (text.Length == 0)
                    {
                        rec.date = "";
                    }
                    else if (DateTime.TryParse(text, out date))
                    {
                        rec.date = date.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        MessageBox.Show(L("日期格式不对，例如 2024-05-01"), L("提示"));
                        return;
                    }
                    SaveData();
                    FillGrid();
                    // Setting DialogResult closes the modal dialog after the save and the grid
                    // refresh.
                    dlg.DialogResult = DialogResult.OK;
                };
                dlg.Controls.Add(btnOk);

                Button btnCancel = new Button();
                btnCancel.Text = L("取消");
                btnCancel.Left = 225;
                btnCancel.Top = btnTop;
                btnCancel.Width = 100;
                btnCancel.Height = 38;
                btnCancel.DialogResult = DialogResult.Cancel;
                dlg.Controls.Add(btnCancel);

                dlg.CancelButton = btnCancel;
                dlg.AcceptButton = btnOk;
                // The client height is fitted to the buttons: their top, plus their 38-pixel
                // height, plus a margin.
                dlg.ClientSize = new Size(dlg.ClientSize.Width, btnTop + 52);
                Ui.DlgHead(dlg, L("计划表"), StripExt(file) + "\u3000·\u3000" + L("设置计划发布日期"));
                Ui.Primary(btnOk);
                Ui.SkinDialog(dlg);
                dlg.ShowDialog(this);
            }
        }
    }
}
