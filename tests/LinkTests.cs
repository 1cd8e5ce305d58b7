/*
 * Drives the platform settings dialog of a running MainForm. Each step edits the live rows from
 * the linkRows field and usually saves with 保存, and the test then checks the saved data file and
 * the grid. Row controls are found by name: nm is the platform name, grip is the drag handle whose
 * Tag "locked" marks a locked row, and del deletes the row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VideoManager;
using Xunit;

namespace VideoManager.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// Returns the window's live list, which adding or deleting changes while the dialog is
        /// open. A caller copies it with ToList to keep the order from before a drag.
        /// </summary>
        static List<Panel> Rows(MainForm f) { return Priv.Get<List<Panel>>(f, "linkRows"); }
        static TextBox Name(Panel row) { return (TextBox)row.Controls["nm"]; }

        /// <summary>
        /// The settings dialog is always the first window, so seen[0] is its title and later
        /// entries come from the steps.
        /// </summary>
        static List<string> Links(MainForm f, params Action<Form>[] steps)
        {
            return Dialogs.Run(() => Priv.Call(f, "ShowLinkSettings"), steps);
        }

        /// <summary>
        /// The add button is matched by the start of its text only.
        /// </summary>
        static void AddRow(Form d) { Dialogs.Find<Button>(d, b => b.Text.StartsWith("＋ 添加平台")).PerformClick(); }

        static string Status(MainForm f)
        {
            // Only the status is needed; the out date in the array is never read.
            object[] args = { DateTime.MinValue };
            return Priv.Call<string>(f, "LicStatus", args);
        }

        [Fact]
        public void Adding_a_third_platform_keeps_all_three_starts_the_trial_and_adds_its_column()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(app.Data("P1", "P2"));
                // With two platforms and no trial, the new third row shows as locked before
                // saving. Saving three names starts the trial today and adds a third plat: column
                // to the grid.
                bool lockedBeforeSave = false;
                Links(f, d => {
                    AddRow(d);
                    Panel third = Rows(f)[2];
                    lockedBeforeSave = (string)third.Controls["grip"].Tag == "locked";
                    Name(third).Text = "P3";
                    Dialogs.Click(d, "保存");
                });
                Assert.True(lockedBeforeSave);
                Assert.Equal(new[] { "P1", "P2", "P3" }, app.Read().platforms);
                Assert.Equal("trial", Status(f));
                Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), app.Read().license.trialStart);
                Assert.Equal(3, TestApp.Grid(f).Columns.Cast<DataGridViewColumn>().Count(c => c.Name.StartsWith("plat:")));
            }
        }

        [Fact]
        public void Renaming_a_platform_moves_its_ticks_and_deleting_one_drops_them()
        {
            using (TestApp app = new TestApp())
            {
                // A record's ticks are dates keyed by platform name in platformDates. The grid
                // cell shows the month and day, so 2026-01-01 shows as 01-01.
                AppData d0 = app.Data("P1", "P2");
                app.Video("a.mp4");
                Record r = new Record();
                r.platforms.AddRange(new[] { "P1", "P2" });
                r.platformDates["P1"] = "2026-01-01";
                r.platformDates["P2"] = "2026-01-02";
                d0.records["a.mp4"] = r;
                MainForm f = app.Start(d0);
                // Renaming row 0 from P1 to Q1 moves P1's date to the key Q1.
                Links(f, d => { Name(Rows(f)[0]).Text = "Q1"; Dialogs.Click(d, "保存"); });
                Record saved = app.Read().records["a.mp4"];
                Assert.Equal(new[] { "Q1", "P2" }, app.Read().platforms);
                Assert.Equal("2026-01-01", saved.platformDates["Q1"]);
                Assert.Equal("01-01", TestApp.Cell(f, "a.mp4", "plat:Q1"));

                // The second row is deleted and then 取消 is pressed. The one further window that
                // opens is answered Yes. Afterwards P2 is gone from the platform list, from the
                // record's platforms and from its dates.
                Links(f, d => { ((Button)Rows(f)[1].Controls["del"]).PerformClick(); Dialogs.Click(d, "取消"); }, Dialogs.Yes);
                saved = app.Read().records["a.mp4"];
                Assert.Equal(new[] { "Q1" }, app.Read().platforms);
                Assert.Equal(new[] { "Q1" }, saved.platforms);
                Assert.False(saved.platformDates.ContainsKey("P2"));

                // Deleting a row applies the rename typed before it; renaming back afterwards
                // still keeps the ticks.
                Links(f, d => {
                    // After R1, a blank row added and deleted, and a rename back, the saved list
                    // is just Q1 with its date.
                    Name(Rows(f)[0]).Text = "R1";
                    AddRow(d);
                    ((Button)Rows(f)[1].Controls["del"]).PerformClick();
                    Name(Rows(f)[0]).Text = "Q1";
                    Dialogs.Click(d, "保存");
                });
                Assert.Equal(new[] { "Q1" }, app.Read().platforms);
                Assert.Equal("2026-01-01", app.Read().records["a.mp4"].platformDates["Q1"]);
            }
        }

        [Fact]
        public void Duplicate_names_are_refused_and_the_dialog_stays()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(app.Data("P1", "P2"));
                bool stayed = false;
                // Naming row 1 P1 makes save show a message naming the duplicate. The dialog is
                // still visible after that message, so the step closes it itself, and the file
                // still lists P1 and P2.
                List<string> seen = Links(f, d => { Name(Rows(f)[1]).Text = "P1"; Dialogs.Click(d, "保存"); stayed = d.Visible; d.Close(); });
                Assert.Equal("平台名不能重复：P1", seen[1]);
                Assert.True(stayed);
                Assert.Equal(new[] { "P1", "P2" }, app.Read().platforms);
            }
        }

        /// <summary>
        /// Simulates a drag by calling the grip's protected mouse handlers directly. The drop point
        /// is the target row's top-left plus 10 pixels, converted from the flow panel's coordinates
        /// to the grip's own.
        /// </summary>
        static void Drag(MainForm f, Panel from, Panel to)
        {
            Control grip = from.Controls["grip"];
            Control flow = Priv.Get<Control>(f, "linkFlow");
            Point over = grip.PointToClient(flow.PointToScreen(new Point(to.Left + 10, to.Top + 10)));
            Priv.Call(grip, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Priv.Call(grip, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, over.X, over.Y, 0));
            Priv.Call(grip, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, over.X, over.Y, 0));
        }

        [Fact]
        public void Rows_are_reordered_by_drag_but_a_locked_row_is_not()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(app.Data("P1", "P2", "P3"));
                Links(f, d => {
                    List<Panel> rows = Rows(f).ToList();
                    // Dragging the locked P3 onto row 0 changes nothing. Dragging P1 onto P2's row
                    // swaps the two, giving P2, P1, P3.
                    Drag(f, rows[2], rows[0]);
                    Drag(f, rows[0], rows[1]);
                    Dialogs.Click(d, "保存");
                });
                Assert.Equal(new[] { "P2", "P1", "P3" }, app.Read().platforms);
            }
        }

        [Fact]
        public void Add_asks_to_fill_a_blank_row_first_and_stops_at_eight_named_rows()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(app.Data("P1"));
                int rows = 0;
                // With one platform, pressing add once leaves two rows and shows the message
                // asking to fill the blank row first. That message has no step, so Dialogs.Run
                // cancels it.
                List<string> seen = Links(f, d => { AddRow(d); rows = Rows(f).Count; d.Close(); });
                Assert.Equal(2, rows);
                Assert.StartsWith("有一行的平台名还空着", seen[1]);

                // With eight named rows, add adds nothing. Its message that all 8 slots are full
                // is answered Ok, and then the licence dialog opens, which has no step and is
                // cancelled.
                f = app.Start(app.Data("P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8"));
                seen = Links(f, d => { AddRow(d); rows = Rows(f).Count; d.Close(); }, Dialogs.Ok);
                Assert.Equal(8, rows);
                Assert.StartsWith("最多 8 个平台位，已经加满了。", seen[1]);
                Assert.Equal("授权", seen[2]);
            }
        }
    }
}
