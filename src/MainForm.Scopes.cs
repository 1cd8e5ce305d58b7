/*
 * Event handlers for the main form's dialogs, each held on a small scope object whose fields carry
 * the controls and shared state that one dialog or row needs. The link dialog caps named rows at
 * ProLinks, chooses its full-slots message from the licence status, and requires every row to be
 * named before it adds another. Each link row keeps its list position and its child index in
 * linkFlow in step while it is dragged or deleted. The filter scopes share a mode string and a
 * list of selected platforms until the dialog closes. The date editor keeps its text box, weekday
 * label and calendar in sync through a re-entrancy flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace VideoManager
{
    public partial class MainForm : Form
    {
        // 平台链接对话框
        private sealed partial class LinkDialogLayout
        {
            /// <summary>
            /// Forwards the event to the stored relayout handler with a null sender, so any
            /// control's event can trigger the dialog's layout pass.
            /// </summary>
            public void OnRelayout(object sender, EventArgs e)
            {
                relayout(null, EventArgs.Empty);
            }

            /// <summary>
            /// Counts only rows whose name is non-blank after trimming, so empty rows do not use a
            /// slot. Once that count reaches ProLinks, a message is shown and nothing is added.
            /// </summary>
            public void OnAddLink(object sender, EventArgs e)
            {
                int named = 0;
                foreach (Panel r in dialog.form.linkRows)
                {
                    TextBox t = (TextBox)r.Controls["nm"];
                    if (t.Text.Trim().Length > 0) named++;
                }
                int maxSlots = ProLinks;
                if (named >= maxSlots)
                {
                    DateTime expires;
                    string status = dialog.form.LicStatus(out expires);
                    string title = string.Format(L("平台位已满 ({0}/{1})"), named, ProLinks);
                    string body;
                    // Only a status other than "pro" or "trial" leads on to the licence dialog
                    // after the message closes.
                    bool offerUpgrade = true;
                    if (status == "pro")
                    {
                        title = string.Format(L("平台数量已满 ({0}/{1})"), named, ProLinks);
                        body = string.Format(L("Pro 版最多 {0} 个平台位，已经加满了。"), ProLinks)
                            + "\r\n" + string.Format(L("免费版：{0} 个平台位"), FreeLinks)
                            + "\r\n" + string.Format(L("Pro：{0} 个平台位"), ProLinks);
                        offerUpgrade = false;
                    }
                    else if (status == "trial")
                    {
                        body = string.Format(L("目前您正处于试用期，已解锁全部 {0} 个平台位（与 Pro 版相同）。"), ProLinks)
                            + "\r\n" + string.Format(L("试用期结束后，若未升级，平台位将降至免费版的 {0} 个。"), FreeLinks)
                            + "\r\n" + string.Format(L("升级 Pro 版即可保留 {0} 个平台位。"), ProLinks)
                            + "\r\n\r\n" + string.Format(L("当前状态：试用期（{0} 个平台位，与 Pro 版相同）"), ProLinks)
                            + "\r\n" + string.Format(L("免费版：{0} 个平台位"), FreeLinks)
                            + "\r\n" + string.Format(L("升级 Pro：保留这 {0} 个平台位。"), ProLinks);
                        offerUpgrade = false;
                    }
                    else
                    {
                        body = string.Format(L("最多 {0} 个平台位，已经加满了。"), ProLinks)
                            + "\r\n\r\n" + string.Format(L("第 {0} 个起的平台现在只能打卡记日期，不会自动打开上传页。"), 3)
                            + "\r\n" + string.Format(L("升级 Pro 后这 {0} 个平台全部可用。"), ProLinks);
                    }
                    MessageBox.Show(body, title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    if (offerUpgrade) dialog.form.ShowLicenseDialog();
                    return;
                }

                // 有空行就先让用户填上，不再加新行
                foreach (Panel r in dialog.form.linkRows)
                {
                    TextBox t = (TextBox)r.Controls["nm"];
                    if (t.Text.Trim().Length == 0)
                    {
                        MessageBox.Show(L("有一行的平台名还空着：先填上名字，或把空行删掉，再添加新的。"), L("提示"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        dialog.form.linkFlow.ScrollControlIntoView(r);
                        return;
                    }
                }
                // The new row is appended last, then the trial zone, the row numbers and the count
                // are refreshed in that order, and the new row is scrolled into view.
                dialog.form.AddLinkRow("", browserLabels, browserPaths);
                dialog.form.LayoutTrialZone();
                dialog.form.RenumberRows();
                dialog.form.UpdateLinkCount();
                dialog.form.linkFlow.ScrollControlIntoView(dialog.form.linkRows[dialog.form.linkRows.Count - 1]);
            }

            /// <summary>
            /// Right-aligns the pair: Cancel ends 14 px from the panel's right edge and OK sits 12
            /// px to its left. For example, width 400 with 80 px buttons gives Cancel.Left 306 and
            /// OK.Left 214.
            /// </summary>
            public void AlignButtons(object sender, EventArgs e)
            {
                int w = bottom.ClientSize.Width;
                btnCancel.Left = w - btnCancel.Width - 14;
                btnOk.Left = btnCancel.Left - btnOk.Width - 12;
            }

            /// <summary>
            /// Delegates to the stored alignRight handler so the buttons stay right-aligned
            /// whenever the bottom panel is resized.
            /// </summary>
            public void OnBottomResize(object sender, EventArgs e)
            {
                alignRight(null, EventArgs.Empty);
            }
        }

        // 平台链接里的一行
        private sealed class LinkRowScope
        {
            public Panel row;
            public Label grip;
            public TextBox txtName;
            public ComboBox combo;
            public Panel brWrap;
            public MainForm owner;

            /// <summary>
            /// Starts a drag only on a left press on a grip whose Tag is not "locked". It records
            /// the row and grip on the owner, captures the mouse so the grip keeps getting move
            /// events, and tints the row.
            /// </summary>
            public void OnGripDown(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                if ((string)(grip.Tag ?? "") == "locked") return;
                owner.draggingRow = row;
                owner.draggingGrip = grip;
                grip.Capture = true;
                row.BackColor = Ui.Tint;
            }

            /// <summary>
            /// Acts only for the row recorded as being dragged. The cursor's screen position is
            /// converted to linkFlow coordinates, and the first other row whose vertical span holds
            /// that point becomes the target.
            /// </summary>
            public void OnGripMove(object s, MouseEventArgs e)
            {
                if (owner.draggingRow != row || owner.draggingGrip == null) return;
                if (e.Button != MouseButtons.Left) return;
                Point p = owner.linkFlow.PointToClient(Cursor.Position);
                int from = owner.linkRows.IndexOf(row);
                if (from < 0) return;
                foreach (Panel other in owner.linkRows)
                {
                    if (other == row) continue;
                    if (p.Y < other.Top || p.Y > other.Bottom) continue;
                    int to = owner.linkRows.IndexOf(other);
                    if (to == from) break;
                    // The row is moved both in linkRows and in linkFlow's child order so both
                    // orders stay equal. The target index is taken before removal, so moving from
                    // index 1 over the row at 3 ends with the dragged row at index 3, after that
                    // row.
                    owner.linkRows.Remove(row);
                    owner.linkRows.Insert(to, row);
                    owner.linkFlow.Controls.SetChildIndex(row, to);
                    owner.LayoutTrialZone();
                    owner.RenumberRows();
                    break;
                }
            }

            /// <summary>
            /// Draws a one-pixel frame 1 px wider on each side around the "nm" and "url" text
            /// boxes, at y 5 with height 25. Either frame is skipped if its text box is absent.
            /// </summary>
            public void OnRowPaint(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Ui.PhLine))
                {
                    TextBox nm = row.Controls["nm"] as TextBox;
                    TextBox url = row.Controls["url"] as TextBox;
                    if (nm != null) e.Graphics.DrawRectangle(pen, nm.Left - 1, 5, nm.Width + 2, 25);
                    if (url != null) e.Graphics.DrawRectangle(pen, url.Left - 1, 5, url.Width + 2, 25);
                }
            }

            /// <summary>
            /// Draws the border just inside brWrap, hence the minus-one on width and height.
            /// </summary>
            public void OnBrowserWrapPaint(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Ui.PhLine))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, brWrap.Width - 1, brWrap.Height - 1);
                }
            }

            /// <summary>
            /// combo.Tag holds a path list parallel to combo.Items, and the "__browse__" entry acts
            /// as a picker. Any other selection is left as chosen.
            /// </summary>
            public void OnBrowserChanged(object sender, EventArgs e)
            {
                if (combo.SelectedIndex < 0) return;
                List<string> paths = (List<string>)combo.Tag;
                if (paths[combo.SelectedIndex] != "__browse__") return;
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = L("选择浏览器程序");
                    ofd.Filter = L("程序") + " (*.exe)|*.exe";
                    // Cancelling the file dialog puts the selection back on index 0 rather than
                    // leaving it on the picker entry.
                    if (ofd.ShowDialog() != DialogResult.OK)
                    {
                        combo.SelectedIndex = 0;
                        return;
                    }
                    int idx = -1;
                    for (int i = 0; i < paths.Count; i++)
                    {
                        // An exe already listed is matched without regard to case and selected, so
                        // it is not added twice.
                        if (string.Compare(paths[i], ofd.FileName, StringComparison.OrdinalIgnoreCase) == 0) { idx = i; break; }
                    }
                    if (idx < 0)
                    {
                        // 新浏览器插在「浏览…」那一项前面
                        int at = paths.Count - 1;
                        // Inserting at Count - 1 keeps the final entry last. With paths [A, B,
                        // __browse__], the new path goes to index 2. The re-fired selection event
                        // then sees a real path and returns early.
                        paths.Insert(at, ofd.FileName);
                        combo.Items.Insert(at, Path.GetFileNameWithoutExtension(ofd.FileName));
                        idx = at;
                    }
                    combo.SelectedIndex = idx;
                }
            }

            /// <summary>
            /// A row with a non-blank name needs a Yes to the warning before it is deleted. A blank
            /// row is removed without asking.
            /// </summary>
            public void OnDelete(object sender, EventArgs e)
            {
                string name = txtName.Text.Trim();
                if (name.Length > 0)
                {
                    DialogResult r = MessageBox.Show(
                        string.Format(L("删除平台「{0}」和它的所有打卡记录？"), name) + "\r\n\r\n" + L("打卡记录将被永久删除，无法恢复。"),
                        L("删除平台 + 打卡日志"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                    if (r != DialogResult.Yes) return;
                }
                // Removes the row from the list and from the flow panel before disposing it, then
                // refreshes the layout, numbering and count as an add does.
                owner.linkRows.Remove(row);
                owner.linkFlow.Controls.Remove(row);
                row.Dispose();
                owner.LayoutTrialZone();
                owner.RenumberRows();
                owner.UpdateLinkCount();
            }
        }

        // 筛选对话框
        private sealed class FilterDialogScope
        {
            public Form dlg;
            public MainForm owner;

            /// <summary>
            /// Resets the owner to mode "all" with an empty platform list, refreshes the button
            /// caption and the grid at once, and closes with Cancel rather than OK.
            /// </summary>
            public void OnClearFilter(object sender, EventArgs e)
            {
                owner.filterMode = "all";
                owner.filterPlats = new List<string>();
                owner.btnFilter.Text = owner.FilterText();
                owner.FillGrid();
                dlg.DialogResult = DialogResult.Cancel;
                dlg.Close();
            }
        }

        /// <summary>
        /// Working state of the filter dialog. modeSel and sel hold the user's choices until the
        /// dialog ends, and the EventHandler fields hold the handlers the pick methods call.
        /// </summary>
        private sealed class FilterChoiceScope
        {
            public FilterDialogScope dialogScope;
            public string modeSel;
            public UiButton btnAll;
            public UiButton btnNot;
            public UiButton btnHas;
            public EventHandler refreshMode;
            public List<string> sel;
            public List<UiButton> platBtns;
            public EventHandler refreshPlats;
            public Panel bottom;
            public UiButton btnOk;
            public UiButton btnCancel;
            public EventHandler alignFilterButtons;

            /// <summary>
            /// Exactly one of the three mode buttons matches modeSel and gets the Primary style.
            /// Each is invalidated so its new style is painted.
            /// </summary>
            public void RefreshMode(object sender, EventArgs e)
            {
                btnAll.Kind = modeSel == "all" ? UiButton.Style.Primary : UiButton.Style.Secondary;
                btnNot.Kind = modeSel == "not" ? UiButton.Style.Primary : UiButton.Style.Secondary;
                btnHas.Kind = modeSel == "has" ? UiButton.Style.Primary : UiButton.Style.Secondary;
                btnAll.Invalidate();
                btnNot.Invalidate();
                btnHas.Invalidate();
            }

            /// <summary>
            /// The pick methods only set modeSel and repaint through the stored refreshMode
            /// handler. Nothing reaches the owner form until the dialog ends.
            /// </summary>
            public void PickAll(object sender, EventArgs e)
            {
                modeSel = "all";
                refreshMode(null, EventArgs.Empty);
            }

            public void PickNot(object sender, EventArgs e)
            {
                modeSel = "not";
                refreshMode(null, EventArgs.Empty);
            }

            public void PickHas(object sender, EventArgs e)
            {
                modeSel = "has";
                refreshMode(null, EventArgs.Empty);
            }

            /// <summary>
            /// Each button's Tag holds the platform name and stays fixed, while Text gains a "✓ "
            /// prefix when that name is in sel.
            /// </summary>
            public void RefreshPlats(object sender, EventArgs e)
            {
                foreach (UiButton btn in platBtns)
                {
                    string plat = (string)btn.Tag;
                    bool on = sel.Contains(plat);
                    btn.Kind = on ? UiButton.Style.Primary : UiButton.Style.Secondary;
                    btn.Text = on ? "✓ " + plat : plat;
                    btn.Invalidate();
                }
            }

            /// <summary>
            /// Unlike the link dialog, this also centres the buttons vertically: a 50 px panel with
            /// 30 px buttons gives Top 10. The gap between them is 10 px.
            /// </summary>
            public void AlignButtons(object sender, EventArgs e)
            {
                int w = bottom.ClientSize.Width;
                int top = (bottom.Height - btnOk.Height) / 2;
                btnCancel.Left = w - btnCancel.Width - 14;
                btnOk.Left = btnCancel.Left - btnOk.Width - 10;
                btnOk.Top = top;
                btnCancel.Top = top;
            }

            public void OnBottomResize(object sender, EventArgs e)
            {
                alignFilterButtons(null, EventArgs.Empty);
            }
        }

        private sealed class PlatformButtonScope
        {
            public FilterChoiceScope choices;
            public FilterDialogScope dialogScope;
            public UiButton button;

            /// <summary>
            /// Adds the platform to the shared sel list or removes it, so a name appears at most
            /// once. All platform buttons are then restyled.
            /// </summary>
            public void OnToggle(object sender, EventArgs e)
            {
                string plat = (string)button.Tag;
                if (choices.sel.Contains(plat)) choices.sel.Remove(plat);
                else choices.sel.Add(plat);
                choices.refreshPlats(null, EventArgs.Empty);
            }
        }

        // 改日期对话框
        private sealed class RecordRowScope
        {
            public DataGridViewRow row;
            public Record rec;
            public MainForm owner;
        }

        private sealed class DateDialogScope
        {
            public Form dlg;
        }

        /// <summary>
        /// syncing guards against re-entry. Writing txtDate.Text or the calendar from one handler
        /// raises the others' change events, and those return at once while the flag is set.
        /// </summary>
        private sealed class DateEditScope
        {
            public DateDialogScope dialogScope;
            public RecordRowScope rowScope;
            public TextBox txtDate;
            public TextBox txtDays;
            public Label lblWeek;
            public MonthCalendar cal;
            public bool syncing;

            public void OnDateTyped(object sender, EventArgs e)
            {
                // Typed text is passed to the owner's SyncDatePreview, which receives the text
                // box, the weekday label and the calendar.
                if (syncing) return;
                syncing = true;
                rowScope.owner.SyncDatePreview(txtDate, lblWeek, cal);
                syncing = false;
            }

            // 输入天数：从当前日期往后（或往前）推
            public void OnDaysTyped(object sender, EventArgs e)
            {
                // Empty or non-integer input is ignored, so the date box keeps its last value.
                // Negative numbers move backwards: "-3" gives three days before today.
                if (syncing) return;
                string s = txtDays.Text.Trim();
                if (s.Length == 0) return;
                int days;
                if (!int.TryParse(s, out days)) return;
                // The offset counts from today, not from the date in the box, which an earlier
                // keystroke of the same number has already shifted.
                DateTime from = DateTime.Now.Date;
                syncing = true;
                // Written as yyyy-MM-dd; for example, "7" yields the date one week from today.
                txtDate.Text = from.AddDays(days).ToString("yyyy-MM-dd");
                rowScope.owner.SyncDatePreview(txtDate, lblWeek, cal);
                syncing = false;
            }

            public void OnCalendarChanged(object sender, DateRangeEventArgs e)
            {
                if (syncing) return;
                syncing = true;
                // Copies the calendar's first selected day into the text box in the same format.
                txtDate.Text = cal.SelectionStart.ToString("yyyy-MM-dd");
                rowScope.owner.SyncDatePreview(txtDate, lblWeek, cal);
                syncing = false;
            }

            /// <summary>
            /// An empty box clears the record's date. Other text is parsed with DateTime.TryParse
            /// and stored as yyyy-MM-dd.
            /// </summary>
            public void OnSave(object sender, EventArgs e)
            {
                string s = txtDate.Text.Trim();
                if (s.Length == 0)
                {
                    rowScope.rec.date = "";
                }
                else
                {
                    DateTime d;
                    if (!DateTime.TryParse(s, out d))
                    {
                        MessageBox.Show(L("日期格式不对，请输入如 2026-11-01"), L("提示"));
                        // On a parse failure the dialog stays open and nothing is saved.
                        return;
                    }
                    rowScope.rec.date = d.ToString("yyyy-MM-dd");
                }
                // The grid's date and weekday cells are updated from the record, then SaveData
                // persists it and the dialog closes with OK.
                rowScope.row.Cells["date"].Value = rowScope.rec.date ?? "";
                rowScope.row.Cells["week"].Value = rowScope.owner.WeekdayName(rowScope.rec.date ?? "");
                rowScope.owner.SaveData();
                dialogScope.dlg.DialogResult = DialogResult.OK;
                dialogScope.dlg.Close();
            }
        }
    }
}
