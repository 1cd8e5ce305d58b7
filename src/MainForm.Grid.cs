/*
 * Lays out the top toolbar and the status bar, applies the chosen skin, and fills and owner-draws
 * a grid of video files that has one column for each active platform. FillGrid is the central
 * path. It rebuilds the platform columns, sorts the record keys by sortCol and sortDesc, applies
 * the platform filter and writes one row per record, with the file name kept in row.Tag. It then
 * restores column widths, sort glyphs and the header add-platform button. ScanAndSync matches
 * data.records to the video files in data.videoFolder. The mouse handlers return early while
 * loading is raised. They change hoverRow, pickRow, the sort state, or a record's platforms and
 * dates, and most changes are written through SaveData.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;

namespace VideoManager
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Places toolbar items left to right from x = 14, each centred on the bar's vertical
        /// midpoint cy. The first five barButtons follow the brand block. Any further buttons are
        /// right-aligned, laid out from the last index backward, so index 5 ends up leftmost in the
        /// right-hand group.
        /// </summary>
        private void LayoutToolbar()
        {
            if (topBar == null) return;
            Control brandMark = FindIn(topBar, "brandMark");
            Control brand = FindIn(topBar, "brand");
            Control vline = FindIn(topBar, "vline");
            int cy = topBar.Height / 2;
            int x = 14;
            // Each present item moves x past its width plus a fixed gap. A control that FindIn
            // does not return is skipped and leaves no gap.
            if (brandMark != null) { brandMark.Location = new Point(x, cy - brandMark.Height / 2); x += brandMark.Width + 9; }
            if (brand != null) { brand.Location = new Point(x, cy - brand.Height / 2 - 1); x += brand.Width + 8; }
            if (lblBrandVer != null)
            {
                // The version badge is sized to its measured text plus 14 px of padding, at a
                // fixed 19 px height.
                Size sz = TextRenderer.MeasureText(lblBrandVer.Text, lblBrandVer.Font);
                lblBrandVer.Size = new Size(sz.Width + 14, 19);
                lblBrandVer.Location = new Point(x, cy - lblBrandVer.Height / 2);
                x += lblBrandVer.Width + 13;
            }
            if (vline != null) { vline.Location = new Point(x, cy - 10); x += 12; }
            // A left-group button is as wide as its text plus 30, but never under 74 px. Text
            // measuring 60 px gives 90, while text measuring 30 px still gives 74. A top of cy -
            // 17 with a 34 px height centres it.
            for (int i = 0; i < 5 && i < barButtons.Count; i++)
            {
                UiButton b = barButtons[i];
                int w = Math.Max(74, TextRenderer.MeasureText(b.Text, b.Font).Width + 30);
                b.SetBounds(x, cy - 17, w, 34);
                x += w + 8;
            }
            // rx walks leftward from 14 px inside the right edge: each button takes its width
            // (text + 20, at least 50) and then a 4 px gap. With five or fewer buttons this loop
            // does not run.
            int rx = topBar.Width - 14;
            for (int i = barButtons.Count - 1; i >= 5; i--)
            {
                UiButton b = barButtons[i];
                int w = Math.Max(50, TextRenderer.MeasureText(b.Text, b.Font).Width + 20);
                rx -= w;
                b.SetBounds(rx, cy - 17, w, 34);
                rx -= 4;
            }
            topBar.Invalidate();
        }

        /// <summary>
        /// Lays out the status bar right to left in the array's order, so lblLicense sits
        /// rightmost, then sep2, lblVersion, sep1 and lblUpdate. Null or hidden controls take no
        /// space. For example, at width 800 a license label measuring 98 px is set 100 wide at x =
        /// 686, and the next item ends at 676.
        /// </summary>
        private void LayoutStatus()
        {
            if (statusBar == null) return;
            int h = statusBar.Height, right = statusBar.Width - 14;
            Control[] rights = new Control[] { lblLicense, FindIn(statusBar, "sep2"), lblVersion, FindIn(statusBar, "sep1"), lblUpdate };
            for (int i = 0; i < rights.Length; i++)
            {
                Control c = rights[i];
                if (c == null || !c.Visible) continue;
                Size sz = TextRenderer.MeasureText(c.Text, c.Font);
                int w = sz.Width + 2;
                c.SetBounds(right - w, (h - sz.Height) / 2, w, sz.Height);
                right -= w + 10;
            }
            // The status text starts at x = 14 and takes whatever space the right-hand items left,
            // minus a 20 px margin, but never less than 80 px.
            if (lblStatus != null)
            {
                Size sz = TextRenderer.MeasureText(lblStatus.Text, lblStatus.Font);
                int avail = Math.Max(80, right - 20);
                lblStatus.SetBounds(14, (h - sz.Height) / 2 - 1, avail, sz.Height + 2);
            }
        }

        /// <summary>
        /// Replaces card's Region with one built from the Ui.Round path over the card's full
        /// bounds. It is skipped while card is missing or has no positive width and height.
        /// </summary>
        private void ApplyCardRegion()
        {
            if (card == null || card.Width <= 0 || card.Height <= 0) return;
            using (GraphicsPath p = Ui.Round(new Rectangle(0, 0, card.Width, card.Height), 6))
                card.Region = new Region(p);
        }

        /// <summary>
        /// Stores the new hover index even when grid is null, then invalidates the old and new rows
        /// so Grid_CellFormatting recolours both. Indexes outside the row range, such as -1, are
        /// stored but nothing is invalidated for them.
        /// </summary>
        private void SetHoverRow(int r)
        {
            if (hoverRow == r) return;
            int old = hoverRow;
            hoverRow = r;
            if (grid == null) return;
            if (old >= 0 && old < grid.Rows.Count) grid.InvalidateRow(old);
            if (r >= 0 && r < grid.Rows.Count) grid.InvalidateRow(r);
        }

        /// <summary>
        /// Same pattern as SetHoverRow, for the picked row. Grid_CellFormatting gives pickRow
        /// priority over hoverRow.
        /// </summary>
        private void SetPickRow(int r)
        {
            if (pickRow == r) return;
            int old = pickRow;
            pickRow = r;
            if (grid == null) return;
            if (old >= 0 && old < grid.Rows.Count) grid.InvalidateRow(old);
            if (r >= 0 && r < grid.Rows.Count) grid.InvalidateRow(r);
        }

        private void Grid_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            // Over the header, RowIndex is -1, so no data row matches hoverRow and the hover
            // highlight clears.
            SetHoverRow(e.RowIndex);
        }

        /// <summary>
        /// Sets each data cell's colours. The picked row beats the hovered row, which beats the
        /// plain surface. Selection colours are set to the same background, so the grid's own
        /// selection never shows a different highlight.
        /// </summary>
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            Color bg = Ui.Surface;
            if (e.RowIndex == pickRow) bg = Ui.Pick; else if (e.RowIndex == hoverRow) bg = Ui.Hover;
            e.CellStyle.BackColor = bg;
            e.CellStyle.SelectionBackColor = bg;
            e.CellStyle.SelectionForeColor = Ui.Ink;
            DataGridViewColumn col = grid.Columns[e.ColumnIndex];
            // Platform cells are fully owner-drawn in Grid_CellPainting, so only their text colour
            // is set here.
            if (col.Name.StartsWith("plat:"))
            {
                e.CellStyle.ForeColor = Ui.Ink;
            }
            else if (col.Name == "date")
            {
                string v = e.Value == null ? "" : e.Value.ToString();
                // A date counts as today only on an exact string match with NowEx formatted as
                // yyyy-MM-dd. A stored date in any other format is shown plainly.
                if (v.Length > 0 && v == NowEx().ToString("yyyy-MM-dd"))
                {
                    e.CellStyle.ForeColor = Ui.Today;
                    e.CellStyle.Font = Ui.FBold;
                }
                else
                {
                    e.CellStyle.ForeColor = Ui.Ink;
                    e.CellStyle.Font = Ui.FBase;
                }
            }
            else if (col.Name == "week")
            {
                e.CellStyle.ForeColor = Ui.Ink3;
            }
            else
            {
                e.CellStyle.ForeColor = Ui.Ink;
            }
        }

        /// <summary>
        /// Owner-draws platform cells only. Other columns return without setting Handled, so the
        /// grid paints them itself.
        /// </summary>
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewColumn col = grid.Columns[e.ColumnIndex];
            if (!col.Name.StartsWith("plat:")) return;
            bool locked = IsLockedPlatform(col.Name.Substring(5));
            // Because Handled is set at the end, the grid draws nothing else for this cell. The
            // bottom and right grid lines are therefore drawn by hand after the background.
            e.PaintBackground(e.CellBounds, true);
            using (Pen sep = new Pen(Ui.Sep))
            {
                e.Graphics.DrawLine(sep, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
                e.Graphics.DrawLine(sep, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
            }
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            string text = e.Value == null ? "" : e.Value.ToString();
            Rectangle r = e.CellBounds;
            // A recorded cell gets a pill that is the text width + 18 by 21 px, shrunk to the cell
            // minus 6 and 4 px, but not below 20 by 14. For text 40 px wide in an 80 x 30 cell,
            // the pill is 58 x 21 at offset (11, 4).
            if (text.Length > 0)
            {
                Font f = Ui.FBase;
                Size ts = TextRenderer.MeasureText(text, f);
                int w = ts.Width + 18, h = 21;
                if (w > r.Width - 6) w = Math.Max(20, r.Width - 6);
                if (h > r.Height - 4) h = Math.Max(14, r.Height - 4);
                Rectangle pill = new Rectangle(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
                // Locked platforms use the muted Hover, Ink2 and PhLine colours in place of the
                // tint and accent colours.
                Color fill = locked ? Ui.Hover : Ui.Tint;
                Color fg = locked ? Ui.Ink2 : Ui.Accent;
                Color border = locked ? Ui.PhLine : Ui.TintLine;
                using (GraphicsPath gp = Ui.Round(pill, 6))
                using (SolidBrush b = new SolidBrush(fill))
                using (Pen pn = new Pen(border))
                {
                    e.Graphics.FillPath(b, gp);
                    e.Graphics.DrawPath(pn, gp);
                }
                TextRenderer.DrawText(e.Graphics, text, f, pill, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                // An empty cell gets an outline-only placeholder. Its width is the cell width
                // minus 12, kept within 24..46, and its height is the cell height minus 6, kept
                // within 14..20. An 80 x 30 cell gives 46 x 20.
                int w = Math.Min(46, Math.Max(24, r.Width - 12)), h = Math.Min(20, Math.Max(14, r.Height - 6));
                Rectangle ph = new Rectangle(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
                using (GraphicsPath gp = Ui.Round(ph, 5))
                using (Pen pn = new Pen(Ui.PhLine)) e.Graphics.DrawPath(pn, gp);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Ui.Use is called with data.uiSkin before any Ui colour is read below, so the
        /// reassignments all pick up the same skin.
        /// </summary>
        private void ApplyTheme()
        {
            Ui.Use(data.uiSkin);
            BackColor = Ui.Bg;
            if (topBar != null) { topBar.BackColor = Ui.Surface; topBar.Invalidate(); }
            if (cardHost != null) cardHost.BackColor = Ui.Bg;
            if (card != null) card.Invalidate();
            if (lblBrandVer != null) { lblBrandVer.ForeColor = Ui.Ink3; lblBrandVer.Invalidate(); }
            if (lblEmptyHint != null) { lblEmptyHint.BackColor = Ui.Surface; lblEmptyHint.ForeColor = Ui.Ink2; }
            if (btnHeadAddPlat != null) btnHeadAddPlat.Invalidate();
            if (statusBar != null)
            {
                statusBar.BackColor = Ui.Surface;
                // Every status-bar child gets the surface background. Children whose name starts
                // with "sep" also get the separator colour as text colour.
                foreach (Control c in statusBar.Controls)
                {
                    c.BackColor = Ui.Surface;
                    if (c.Name != null && c.Name.StartsWith("sep")) c.ForeColor = Ui.Sep;
                }
                if (lblStatus != null) lblStatus.ForeColor = Ui.Ink2;
                if (lblVersion != null) lblVersion.ForeColor = Ui.Ink3;
                if (lblLicense != null) lblLicense.ForeColor = Ui.Ok;
                if (lblUpdate != null) lblUpdate.ForeColor = Ui.Accent;
                statusBar.Invalidate();
            }
            if (grid != null)
            {
                grid.BackgroundColor = Ui.Surface;
                grid.GridColor = Ui.Sep;
                grid.DefaultCellStyle.BackColor = Ui.Surface;
                grid.DefaultCellStyle.ForeColor = Ui.Ink;
                grid.DefaultCellStyle.SelectionBackColor = Ui.Tint;
                grid.DefaultCellStyle.SelectionForeColor = Ui.Ink;
                grid.ColumnHeadersDefaultCellStyle.BackColor = Ui.Surface;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Ui.Ink2;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui.Surface;
                grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ui.Ink2;
            }
            foreach (UiButton b in barButtons) b.Invalidate();
            // FillGrid rebuilds the platform columns, whose locked header colour comes from Ui.
            // The two layouts then re-measure text, and Invalidate(true) repaints all child
            // controls.
            FillGrid();
            LayoutToolbar();
            LayoutStatus();
            Invalidate(true);
        }

        /// <summary>
        /// Modal skin picker. The skin in data.uiSkin is remembered as prev before any card click
        /// calls Ui.Use to preview.
        /// </summary>
        private void ShowSkinDialog()
        {
            string prev = Skin.KeyOf(data.uiSkin);
            using (Form dlg = new Form())
            {
                dlg.Text = L("界面外观");
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.BackColor = Ui.Surface;
                dlg.Font = Ui.FBase;
                dlg.ClientSize = new Size(584, 226);
                List<SkinCard> cards = new List<SkinCard>();
                string[] keys = Skin.Keys();
                string sel = Skin.KeyOf(data.uiSkin);
                for (int i = 0; i < keys.Length; i++)
                {
                    SkinCard sc = new SkinCard();
                    sc.Key = keys[i];
                    // Cards sit 136 px apart from x = 20. With four keys the last card spans
                    // 428..556 inside the 584 px wide client area.
                    sc.SetBounds(20 + i * 136, 44, 128, 132);
                    sc.Selected = keys[i] == sel;
                    // A click marks only the clicked card as selected, previews that skin through
                    // Ui.Use, and repaints the dialog so its controls take the new colours.
                    sc.Click += delegate(object sender, EventArgs e)
                    {
                        sel = ((SkinCard)sender).Key;
                        for (int j = 0; j < cards.Count; j++) cards[j].Selected = cards[j].Key == sel;
                        Ui.Use(sel);
                        dlg.BackColor = Ui.Surface;
                        dlg.Invalidate(true);
                    };
                    cards.Add(sc);
                    dlg.Controls.Add(sc);
                }
                UiButton btnOk = new UiButton(); btnOk.Kind = UiButton.Style.Primary; btnOk.Text = L("应用");
                btnOk.DialogResult = DialogResult.OK;
                btnOk.SetBounds(dlg.ClientSize.Width - 200, 186, 88, 30);
                dlg.Controls.Add(btnOk);
                UiButton btnCancel = new UiButton(); btnCancel.Kind = UiButton.Style.Ghost; btnCancel.Text = L("取消");
                btnCancel.DialogResult = DialogResult.Cancel;
                btnCancel.SetBounds(dlg.ClientSize.Width - 104, 186, 88, 30);
                dlg.Controls.Add(btnCancel);
                dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
                Ui.DlgHead(dlg, L("界面外观"), L("选一套配色，选中即预览，点「应用」才保存。"));
                Ui.SkinDialog(dlg);
                DialogResult res = dlg.ShowDialog(this);
                // Only OK writes the chosen key into data.uiSkin and saves it. After either
                // result, ApplyTheme runs Ui.Use on data.uiSkin, so a cancelled preview is
                // replaced by the stored skin.
                if (res == DialogResult.OK)
                {
                    data.uiSkin = sel;
                    SaveData();
                }
                else
                {
                    sel = prev;
                }
                ApplyTheme();
            }
        }

        private string StripExt(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName);
        }

        /// <summary>
        /// The extension comes with its leading dot and is lowercased. VideoExts entries must match
        /// in that form to count.
        /// </summary>
        private bool IsVideoFile(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            for (int i = 0; i < VideoExts.Length; i++) if (VideoExts[i] == ext) return true;
            return false;
        }

        /// <summary>
        /// Matches data.records to the top-level files of data.videoFolder; subfolders are not
        /// searched. Record keys are bare file names, so matching is by name only. A null or empty
        /// folder does nothing, and a folder that no longer exists shows a message.
        /// </summary>
        private void ScanAndSync(bool askMissing)
        {
            if (string.IsNullOrEmpty(data.videoFolder)) return;
            if (!Directory.Exists(data.videoFolder))
            {
                MessageBox.Show(L("视频文件夹不存在：") + data.videoFolder + L("请点击\"切换目录\"重新选择。"), L("提示"));
                return;
            }
            List<string> files = Directory.GetFiles(data.videoFolder).Where(f => IsVideoFile(Path.GetFileName(f)))
                .Select(f => Path.GetFileName(f)).ToList();
            foreach (string f in files)
            {
                // A new video gets a Record dated by the file's last write time. If reading that
                // time throws, the date stays at whatever Record starts with.
                if (!data.records.ContainsKey(f))
                {
                    Record r = new Record();
                    try { r.date = File.GetLastWriteTime(Path.Combine(data.videoFolder, f)).ToString("yyyy-MM-dd"); } catch { }
                    data.records[f] = r;
                }
            }
            // Missing keys are records whose file name is no longer among the scanned video files.
            List<string> missing = data.records.Keys.Where(k => !files.Contains(k)).ToList();
            if (missing.Count > 0)
            {
                bool delRecords = false;
                if (askMissing)
                {
                    // At most 15 names are listed. With 20 missing, 15 are shown along with a
                    // count of 5 more, and all 20 are still handled.
                    string list = missing.Count <= 15
                        ? string.Join("\r\n", missing.ToArray())
                        : string.Join("\r\n", missing.Take(15).ToArray()) + "\r\n" + L("……还有 ") + (missing.Count - 15) + L(" 条未列出（删除时一并处理）");
                    string q = L("以下记录对应的视频文件已不在文件夹中：") + "\r\n\r\n" + list + "\r\n\r\n" + L("是否从表格中移除这些记录？（选\"否\"则保留记录）");
                    delRecords = MessageBox.Show(q, L("发现丢失的文件"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    // Removal needs two Yes answers: the list question, then a warning-icon
                    // confirmation showing the count.
                    if (delRecords)
                    {
                        delRecords = MessageBox.Show(L("您即将删除 ") + missing.Count + L(" 条打卡记录，此操作无法撤销。"),
                            L("最后确认"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
                    }
                }
                // When askMissing is false, missing records are removed with no prompt.
                if (delRecords || !askMissing)
                {
                    foreach (string f in missing) data.records.Remove(f);
                }
            }
        }

        /// <summary>
        /// A parseable date becomes its MM-dd part, and the value is returned unchanged if it
        /// cannot be parsed. FillGrid and the platform double-click use this for platform cells.
        /// </summary>
        private string ShortDate(string full)
        {
            DateTime dt;
            if (DateTime.TryParse(full, out dt)) return dt.ToString("MM-dd");
            return full;
        }

        private string WeekdayName(string full)
        {
            DateTime dt;
            if (!DateTime.TryParse(full, out dt)) return "";
            // The lookup is indexed by DayOfWeek, which starts at Sunday = 0. English is used only
            // when uiLang is "en". Otherwise a prefix is joined to one character of the
            // seven-character string, Sunday first.
            if (uiLang == "en") return new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" }[(int)dt.DayOfWeek];
            return "星期" + "日一二三四五六"[(int)dt.DayOfWeek];
        }

        private int WeekdayIndex(string full)
        {
            DateTime dt;
            if (!DateTime.TryParse(full, out dt)) return 99;
            // Shifts the week to start on Monday: Monday (1) becomes 0 and Sunday (0) becomes 6.
            // An unparseable date returns 99, so it sorts after every real weekday in ascending
            // order.
            return (((int)dt.DayOfWeek) + 6) % 7;
        }

        private void SyncDatePreview(TextBox txtDate, Label lblWeek, MonthCalendar cal)
        {
            DateTime dt;
            if (DateTime.TryParse(txtDate.Text.Trim(), out dt))
            {
                lblWeek.Text = L("星期：") + WeekdayName(dt.ToString("yyyy-MM-dd"));
                lblWeek.ForeColor = Color.FromArgb(0, 102, 204);
                // MonthCalendar throws when a date lies outside its MinDate..MaxDate range. The
                // try keeps the label update in that case.
                try { cal.SelectionStart = dt; cal.SelectionEnd = dt; } catch { }
            }
            else
            {
                lblWeek.Text = L("星期：（未设置）");
                lblWeek.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Removes every platform column and the addPlat column before adding them back, so
        /// repeated calls never duplicate columns. They are collected first because removing from
        /// grid.Columns while enumerating it would break the loop.
        /// </summary>
        private void BuildPlatformColumns()
        {
            List<DataGridViewColumn> toRemove = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn c in grid.Columns)
                if (c.Name.StartsWith("plat:") || c.Name == "addPlat") toRemove.Add(c);
            foreach (DataGridViewColumn c in toRemove) grid.Columns.Remove(c);
            foreach (string plat in ActivePlatforms())
            {
                bool locked = IsLockedPlatform(plat);
                DataGridViewTextBoxColumn pc = new DataGridViewTextBoxColumn();
                pc.Name = "plat:" + plat;
                pc.HeaderText = plat;
                pc.ReadOnly = true;
                pc.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                pc.FillWeight = 40;
                pc.MinimumWidth = 56;
                // Programmatic sort mode stops header clicks from sorting rows by themselves.
                // Sorting happens only through Grid_ColumnHeaderMouseDoubleClick and the
                // comparison in FillGrid.
                pc.SortMode = DataGridViewColumnSortMode.Programmatic;
                pc.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                pc.DefaultCellStyle.Padding = new Padding(0);
                if (locked)
                {
                    pc.HeaderCell.Style.ForeColor = Ui.Ink3;
                    pc.ToolTipText = L("已锁定：双击照常打卡，右键可改日期或删记录；只是不会自动打开上传页");
                }
                else pc.ToolTipText = L("双击=打钩并记录今天日期；右键=修改日期/删除记录");
                grid.Columns.Add(pc);
            }
            // The trailing addPlat column, which hosts btnHeadAddPlat, exists only while fewer
            // than ProLinks platforms are configured.
            if (data.platforms == null || data.platforms.Count < ProLinks)
            {
                DataGridViewTextBoxColumn ac = new DataGridViewTextBoxColumn();
                ac.Name = "addPlat";
                ac.HeaderText = "";
                ac.Width = 112;
                ac.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                ac.ReadOnly = true;
                ac.SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns.Add(ac);
            }
        }

        private void FillGrid()
        {
            if (grid == null) return;
            // loading stays raised while rows and columns are rebuilt, so the mouse handlers
            // ignore events during this time.
            loading = true;
            grid.Rows.Clear();
            BuildPlatformColumns();
            string mode = filterMode;
            List<string> plats = filterPlats;
            // A filter with no platforms selected falls back to showing everything.
            if (mode != "all" && plats.Count == 0) mode = "all";
            List<string> names = data.records.Keys.ToList();
            Comparison<string> cmp = delegate(string a, string b)
            {
                int d;
                // Name uses culture-aware comparison on names without extensions. Week, platform
                // and date sorts break ties by the full file name, ordinal. A null date compares
                // as empty, so undated records come first when sorting by date ascending.
                if (sortCol == "name") d = string.Compare(StripExt(a), StripExt(b));
                else if (sortCol == "week")
                {
                    d = WeekdayIndex(data.records[a].date).CompareTo(WeekdayIndex(data.records[b].date));
                    if (d == 0) d = string.Compare(a, b, StringComparison.Ordinal);
                }
                else if (sortCol.StartsWith("plat:"))
                {
                    string pl = sortCol.Substring(5);
                    bool an = data.records[a].platforms != null && data.records[a].platforms.Contains(pl);
                    bool bn = data.records[b].platforms != null && data.records[b].platforms.Contains(pl);
                    // For a platform column, records without that platform sort before records
                    // with it in ascending order. sortDesc negates every result.
                    d = an == bn ? 0 : (an ? 1 : -1);
                    if (d == 0) d = string.Compare(a, b, StringComparison.Ordinal);
                }
                else { Record ra = data.records[a], rb = data.records[b]; d = string.Compare(ra.date ?? "", rb.date ?? "", StringComparison.Ordinal); if (d == 0) d = string.Compare(a, b, StringComparison.Ordinal); }
                return sortDesc ? -d : d;
            };
            names.Sort(cmp);
            int shown = 0;
            foreach (string f in names)
            {
                Record r = data.records[f];
                if (mode != "all")
                {
                    bool any = false;
                    // "has" keeps records marked on any selected platform, and "not" keeps those
                    // marked on none. With filter {A, B}, a record marked on B is shown under
                    // "has" and hidden under "not".
                    if (r.platforms != null) foreach (string p in plats) if (r.platforms.Contains(p)) { any = true; break; }
                    if (mode == "not" && any) continue; if (mode == "has" && !any) continue;
                }
                int idx = grid.Rows.Add();
                DataGridViewRow row = grid.Rows[idx];
                // The Tag holds the full file name, the key into data.records that the click
                // handlers look up again.
                row.Tag = f;
                row.Cells["name"].Value = StripExt(f);
                row.Cells["date"].Value = r.date ?? "";
                row.Cells["week"].Value = WeekdayName(r.date ?? "");
                foreach (string plat in ActivePlatforms())
                {
                    string disp = "";
                    if (r.platforms != null && r.platforms.Contains(plat))
                    {
                        // A recorded platform shows its date as MM-dd, or a check mark when no
                        // date was stored for it.
                        string cd; disp = r.platformDates.TryGetValue(plat, out cd) ? ShortDate(cd) : "√";
                    }
                    row.Cells["plat:" + plat].Value = disp;
                }
                shown++;
            }
            loading = false;
            ApplyColWidths();
            UpdateSortGlyphs();
            UpdateAddPlatButton();
            // While a filter is active, the status shows the count of rows actually added.
            if (mode != "all") UpdateStatus(L("筛选显示 ") + shown + L(" 个"));
            else UpdateStatus(null);
        }

        /// <summary>
        /// Places the add-platform button at the right of the column header. It stays hidden when
        /// there is no addPlat column or the grid is too narrow. PlaceEmptyHint runs first on every
        /// call.
        /// </summary>
        private void UpdateAddPlatButton()
        {
            if (btnHeadAddPlat == null || grid == null) return;
            PlaceEmptyHint();
            DataGridViewColumn last = grid.Columns["addPlat"];
            if (last == null || !last.Visible || last.Index < 0) { btnHeadAddPlat.Visible = false; return; }
            Rectangle cr = grid.ClientRectangle;
            // Width is min(106, client width − 12), and below 40 the button is hidden. Height is
            // header − 3, kept within 16..28. A 32 px header gives a 28 px button at y = 2.
            int w = Math.Min(106, cr.Width - 12);
            if (w < 40) { btnHeadAddPlat.Visible = false; return; }
            int headerH = grid.ColumnHeadersHeight;
            int bh = Math.Min(28, Math.Max(16, headerH - 3));
            int bx = cr.Right - 2 - w;
            if (bx < cr.Left + 2) { btnHeadAddPlat.Visible = false; return; }
            int by = Math.Max(1, (headerH - bh) / 2);
            btnHeadAddPlat.SetBounds(bx, by, w, bh);
            btnHeadAddPlat.Visible = true;
        }

        /// <summary>
        /// The hint shows only when no platforms are configured. It is centred horizontally and
        /// sits below the header, 20 px above the centre of the remaining area, but at least 24 px
        /// down.
        /// </summary>
        private void PlaceEmptyHint()
        {
            if (lblEmptyHint == null || grid == null) return;
            bool empty = data == null || data.platforms == null || data.platforms.Count == 0;
            lblEmptyHint.Visible = empty;
            if (!empty) return;
            Rectangle cr = grid.ClientRectangle;
            int w = Math.Min(lblEmptyHint.Width, Math.Max(160, cr.Width - 40));
            int x = Math.Max(0, (cr.Width - w) / 2);
            int headerH = 0;
            try { headerH = grid.ColumnHeadersHeight; } catch { }
            int usable = cr.Height - headerH;
            int y = headerH + Math.Max(24, (usable - lblEmptyHint.Height) / 2 - 20);
            lblEmptyHint.SetBounds(x, y, w, lblEmptyHint.Height);
            // BringToFront keeps the label drawn above the grid's rows.
            lblEmptyHint.BringToFront();
        }

        /// <summary>
        /// Only the column whose Name equals sortCol shows a glyph. Every other column is cleared,
        /// including columns just rebuilt by FillGrid.
        /// </summary>
        private void UpdateSortGlyphs()
        {
            if (grid == null) return;
            foreach (DataGridViewColumn c in grid.Columns)
            {
                if (c.Name == sortCol) c.HeaderCell.SortGlyphDirection = sortDesc ? SortOrder.Descending : SortOrder.Ascending;
                else c.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
        }

        /// <summary>
        /// Restores saved widths to non-platform columns only, ignoring values under 30. Platform
        /// columns are fill columns whose widths are never saved, as MainForm_FormClosing also
        /// shows.
        /// </summary>
        private void ApplyColWidths()
        {
            if (data.colWidths == null || data.colWidths.Count == 0) return;
            loading = true;
            foreach (DataGridViewColumn c in grid.Columns)
            {
                if (c.Name.StartsWith("plat:")) continue;
                int w;
                if (data.colWidths.TryGetValue(c.Name, out w) && w >= 30) c.Width = w;
            }
            loading = false;
        }

        /// <summary>
        /// Debounces saving: every call restarts a 600 ms timer, so SaveData runs once, 600 ms
        /// after the last call in a burst. The WinForms Timer fires on the UI thread.
        /// </summary>
        private void SaveSoon()
        {
            if (saveDelayTimer == null)
            {
                saveDelayTimer = new Timer(); saveDelayTimer.Interval = 600;
                saveDelayTimer.Tick += delegate { saveDelayTimer.Stop(); SaveData(); };
            }
            saveDelayTimer.Stop();
            saveDelayTimer.Start();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The pending delayed save is stopped because SaveData runs directly below with the
            // final window size and column widths.
            if (saveDelayTimer != null) saveDelayTimer.Stop();
            data.uiWinW = Width; data.uiWinH = Height;
            foreach (DataGridViewColumn c in grid.Columns)
                if (!c.Name.StartsWith("plat:")) data.colWidths[c.Name] = c.Width;
            SaveData();
        }

        /// <summary>
        /// Only name, date, week and platform columns sort. Double-clicking the current sort column
        /// flips the direction, and a new column starts ascending.
        /// </summary>
        private void Grid_ColumnHeaderMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (loading || e.ColumnIndex < 0) return;
            string name = grid.Columns[e.ColumnIndex].Name;
            if (name != "name" && name != "date" && name != "week" && !name.StartsWith("plat:")) return;
            if (sortCol == name) sortDesc = !sortDesc; else { sortCol = name; sortDesc = false; }
            FillGrid();
        }

        private void Grid_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (loading || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string col = grid.Columns[e.ColumnIndex].Name;
            // A left click on name or date picks the row. A right click on a platform cell opens
            // the date dialog, but only if that platform is already recorded.
            if (e.Button == MouseButtons.Left && (col == "name" || col == "date"))
            {
                SetPickRow(e.RowIndex);
            }
            else if (col.StartsWith("plat:") && e.Button == MouseButtons.Right)
            {
                string f = grid.Rows[e.RowIndex].Tag as string;
                // The record may have been removed since the grid was filled, so the Tag key is
                // checked again.
                if (f == null || !data.records.ContainsKey(f)) return;
                string plat = col.Substring(5);
                Record r = data.records[f];
                if (r.platforms.Contains(plat)) ShowPlatDateDialog(e.RowIndex, e.ColumnIndex, plat);
            }
        }

        private void Grid_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (loading || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.Button != MouseButtons.Left) return;
            string col = grid.Columns[e.ColumnIndex].Name;
            // Double-clicking a date opens ShowPlanDialog. Double-clicking an unrecorded platform
            // cell records it with today's DateTime.Now date. An already recorded cell is left
            // unchanged.
            if (col == "date")
            {
                ShowPlanDialog(e.RowIndex);
            }
            else if (col.StartsWith("plat:"))
            {
                string f = grid.Rows[e.RowIndex].Tag as string;
                if (f == null || !data.records.ContainsKey(f)) return;
                string plat = col.Substring(5);
                Record r = data.records[f];
                if (r.platforms.Contains(plat))
                {
                    return;
                }
                r.platforms.Add(plat);
                r.platformDates[plat] = DateTime.Now.ToString("yyyy-MM-dd");
                // A locked platform gets a status message only. Any other platform also goes
                // through OpenPublishUrl.
                if (IsLockedPlatform(plat)) UpdateStatus(String.Format(L("「{0}」已锁定：打卡已记录，没有打开上传页（升级 Pro 解锁）"), plat));
                else OpenPublishUrl(plat);
                // Only this cell is rewritten instead of refilling the grid, and the change is
                // saved at once. The date was just stored, so the cell shows its MM-dd form.
                string pd; grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = r.platformDates.TryGetValue(plat, out pd) ? ShortDate(pd) : "√"; SaveData();
            }
        }
    }
}
