using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VideoManager;
using Xunit;

namespace VideoManager.Tests
{
    public class GridTests
    {
        static AppData Ticked(TestApp app, params string[] platforms)
        {
            AppData d = app.Data(platforms);
            app.Video("a.mp4");
            Record r = new Record { date = "2026-01-01" };
            r.platforms.Add("P1");
            r.platformDates["P1"] = "2026-01-01";
            d.records["a.mp4"] = r;
            return d;
        }

        static TextBox DateBox(Form dlg) { return Dialogs.Find<TextBox>(dlg, t => true); }

        [Fact]
        public void Choosing_a_folder_lists_its_videos_with_the_file_date_as_plan_date()
        {
            using (TestApp app = new TestApp())
            {
                string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                Directory.CreateDirectory(videos);
                string clip = Path.Combine(videos, "clip.mov");
                File.WriteAllText(clip, "x");
                File.SetLastWriteTime(clip, new DateTime(2026, 3, 4, 10, 0, 0));
                try
                {
                    MainForm f = app.Start();
                    Dialogs.Run(() => Priv.Call(f, "ChangeFolder"), d => Dialogs.Click(d, "OK"));
                    Assert.Equal(videos, app.Read().videoFolder);
                    Assert.Equal("2026-03-04", TestApp.Cell(f, "clip.mov", "date"));
                }
                finally { Directory.Delete(videos, true); }
            }
        }

        [Fact]
        public void Refresh_adds_new_files_and_removes_gone_ones_after_two_confirmations()
        {
            using (TestApp app = new TestApp())
            {
                app.Video("a.mp4"); string b = app.Video("b.mp4");
                MainForm f = app.Start(app.Data());
                File.Delete(b); app.Video("c.mp4");
                List<string> seen = Dialogs.Run(() => Priv.Call(f, "DoRefresh"), Dialogs.Yes, Dialogs.Yes);
                Assert.Contains("b.mp4", seen[0]);
                Assert.Equal(new[] { "a", "c" }, TestApp.Names(f).OrderBy(n => n));
                Assert.Equal(new[] { "a.mp4", "c.mp4" }, app.Read().records.Keys.OrderBy(n => n));
            }
        }

        [Fact]
        public void Missing_files_stay_unless_both_questions_are_answered_yes_and_go_without_asking()
        {
            using (TestApp app = new TestApp())
            {
                string a = app.Video("a.mp4");
                MainForm f = app.Start(app.Data());
                File.Delete(a);
                Dialogs.Run(() => Priv.Call(f, "ScanAndSync", true), Dialogs.No);
                Assert.True(TestApp.DataOf(f).records.ContainsKey("a.mp4"));
                Assert.Equal(2, Dialogs.Run(() => Priv.Call(f, "ScanAndSync", true), Dialogs.Yes, Dialogs.No).Count);
                Assert.True(TestApp.DataOf(f).records.ContainsKey("a.mp4"));
                Assert.Empty(Dialogs.Run(() => Priv.Call(f, "ScanAndSync", false)));
                Assert.Empty(TestApp.DataOf(f).records);
            }
        }

        [Fact]
        public void Open_folder_starts_the_file_browser_on_the_folder_or_asks_for_one()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                Assert.Equal(new[] { "请先点「切换目录」选择视频文件夹。" }, Dialogs.Run(() => Priv.Call(f, "OpenFolder")));
                TestApp.DataOf(f).videoFolder = app.Videos;
                Recorder explorer = new Recorder("explorer.exe");
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", explorer.Dir + ":" + path);
                try
                {
                    Assert.Empty(Dialogs.Run(() => Priv.Call(f, "OpenFolder")));
                    Assert.Equal(app.Videos, explorer.Args());
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
            }
        }

        [Fact]
        public void Double_click_ticks_today_and_opens_the_upload_page_in_its_browser()
        {
            using (TestApp app = new TestApp())
            {
                Recorder browser = new Recorder("browser");
                AppData d = app.Data("P1", "P2");
                d.links["P1"].browser = browser.Program;
                app.Video("a.mp4");
                MainForm f = app.Start(d);
                Priv.Call(f, "Grid_CellMouseDoubleClick", TestApp.Grid(f), TestApp.Mouse(f, "a.mp4", "plat:P1", MouseButtons.Left));
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), app.Read().records["a.mp4"].platformDates["P1"]);
                Assert.Equal(DateTime.Now.ToString("MM-dd"), TestApp.Cell(f, "a.mp4", "plat:P1"));
                Assert.Equal("https://upload.example/P1", browser.Args());
            }
        }

        [Fact]
        public void Tick_on_a_locked_platform_only_notes_it_and_one_without_url_asks_for_it()
        {
            using (TestApp app = new TestApp())
            {
                AppData d = app.Data("P1", "P2", "P3");
                d.links["P2"].url = "";
                app.Video("a.mp4");
                MainForm f = app.Start(d);
                Assert.Empty(Dialogs.Run(() => Priv.Call(f, "Grid_CellMouseDoubleClick", TestApp.Grid(f), TestApp.Mouse(f, "a.mp4", "plat:P3", MouseButtons.Left))));
                Assert.StartsWith("「P3」已锁定", Priv.Get<Label>(f, "lblStatus").Text);
                Assert.Equal(DateTime.Now.ToString("MM-dd"), TestApp.Cell(f, "a.mp4", "plat:P3"));
                List<string> seen = Dialogs.Run(() => Priv.Call(f, "Grid_CellMouseDoubleClick", TestApp.Grid(f), TestApp.Mouse(f, "a.mp4", "plat:P2", MouseButtons.Left)));
                Assert.StartsWith("还没有设置「P2」的网址", seen.Single());
                Assert.Contains("P2", app.Read().records["a.mp4"].platforms);
            }
        }

        [Fact]
        public void Right_click_on_a_tick_changes_its_date()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(Ticked(app, "P1"));
                Action open = () => Priv.Call(f, "Grid_CellMouseClick", TestApp.Grid(f), TestApp.Mouse(f, "a.mp4", "plat:P1", MouseButtons.Right));
                Dialogs.Run(open, d => { DateBox(d).Text = "2026-02-03"; Dialogs.Click(d, "确定"); });
                Assert.Equal("2026-02-03", app.Read().records["a.mp4"].platformDates["P1"]);
                Assert.Equal("02-03", TestApp.Cell(f, "a.mp4", "plat:P1"));

                string week = null;
                Dialogs.Run(open, d => {
                    Dialogs.Find<MonthCalendar>(d, c => true).SetDate(new DateTime(2026, 3, 2));
                    week = Dialogs.Find<Label>(d, l => l.Text.StartsWith("星期：")).Text;
                    Dialogs.Click(d, "确定");
                });
                Assert.Equal("星期：星期一", week);
                Assert.Equal("2026-03-02", app.Read().records["a.mp4"].platformDates["P1"]);
            }
        }

        [Fact]
        public void Tick_date_dialog_keeps_an_empty_date_as_tick_refuses_a_bad_one_and_deletes_only_after_yes()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(Ticked(app, "P1"));
                Action open = () => Priv.Call(f, "Grid_CellMouseClick", TestApp.Grid(f), TestApp.Mouse(f, "a.mp4", "plat:P1", MouseButtons.Right));
                bool stayed = false;
                List<string> seen = Dialogs.Run(open, d => { DateBox(d).Text = "someday"; Dialogs.Click(d, "确定"); stayed = d.Visible; d.Close(); });
                Assert.Equal("日期格式不对，请输入如 2026-11-01", seen[1]);
                Assert.True(stayed);
                Assert.Equal("2026-01-01", app.Read().records["a.mp4"].platformDates["P1"]);

                Dialogs.Run(open, d => { DateBox(d).Text = ""; Dialogs.Click(d, "确定"); });
                Record r = app.Read().records["a.mp4"];
                Assert.Equal(new[] { "P1" }, r.platforms);
                Assert.False(r.platformDates.ContainsKey("P1"));
                Assert.Equal("√", TestApp.Cell(f, "a.mp4", "plat:P1"));

                Dialogs.Run(open, d => { Dialogs.Click(d, "删除"); d.Close(); }, Dialogs.No);
                Assert.Equal(new[] { "P1" }, app.Read().records["a.mp4"].platforms);
                Dialogs.Run(open, d => Dialogs.Click(d, "删除"), Dialogs.Yes);
                Assert.Empty(app.Read().records["a.mp4"].platforms);
                Assert.Equal("", TestApp.Cell(f, "a.mp4", "plat:P1"));
            }
        }

        [Fact]
        public void Plan_date_dialog_sets_the_date_and_the_weekday_follows()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(Ticked(app));
                Dialogs.Run(() => Priv.Call(f, "Grid_CellMouseDoubleClick", TestApp.Grid(f), TestApp.Mouse(f, "a.mp4", "date", MouseButtons.Left)),
                    d => { DateBox(d).Text = "2026-03-02"; Dialogs.Click(d, "确定"); });
                Assert.Equal("2026-03-02", app.Read().records["a.mp4"].date);
                Assert.Equal("星期一", TestApp.Cell(f, "a.mp4", "week"));
            }
        }

        [Fact]
        public void Plan_date_dialog_takes_a_day_offset_clears_on_empty_and_refuses_a_bad_date()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(Ticked(app));
                Action open = () => Priv.Call(f, "ShowPlanDialog", TestApp.Row(f, "a.mp4"));
                Dialogs.Run(open, d => { Dialogs.Find<TextBox>(d, t => t != DateBox(d)).Text = "-7"; Dialogs.Click(d, "确定"); });
                Assert.Equal(DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"), app.Read().records["a.mp4"].date);
                bool stayed = false;
                List<string> seen = Dialogs.Run(open, d => { DateBox(d).Text = "2026-13-40"; Dialogs.Click(d, "确定"); stayed = d.Visible; d.Close(); });
                Assert.Equal("日期格式不对，例如 2024-05-01", seen[1]);
                Assert.True(stayed);
                Dialogs.Run(open, d => { DateBox(d).Text = ""; Dialogs.Click(d, "确定"); });
                Assert.Equal("", app.Read().records["a.mp4"].date);
                Assert.Equal("", TestApp.Cell(f, "a.mp4", "week"));
            }
        }

        static List<string> Rename(MainForm f, string file, string name)
        {
            DataGridView grid = TestApp.Grid(f);
            int row = TestApp.Row(f, file);
            grid.Rows[row].Cells["name"].Value = name;
            return Dialogs.Run(() => Priv.Call(f, "Grid_CellEndEdit", grid, new DataGridViewCellEventArgs(grid.Columns["name"].Index, row)));
        }

        [Fact]
        public void Editing_a_name_renames_the_file_and_keeps_its_record()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(Ticked(app, "P1"));
                Assert.Empty(Rename(f, "a.mp4", "intro"));
                Assert.True(File.Exists(Path.Combine(app.Videos, "intro.mp4")));
                Assert.False(File.Exists(Path.Combine(app.Videos, "a.mp4")));
                Assert.Equal("2026-01-01", app.Read().records["intro.mp4"].platformDates["P1"]);
            }
        }

        [Fact]
        public void Rename_refuses_bad_characters_a_taken_name_and_a_missing_file()
        {
            using (TestApp app = new TestApp())
            {
                app.Video("b.mp4");
                MainForm f = app.Start(Ticked(app, "P1"));
                Assert.StartsWith("名称不能包含", Rename(f, "a.mp4", "x/y").Single());
                Assert.StartsWith("已存在同名视频", Rename(f, "a.mp4", "b").Single());
                File.Delete(Path.Combine(app.Videos, "a.mp4"));
                Assert.StartsWith("找不到源文件", Rename(f, "a.mp4", "c").Single());
                Assert.Equal("a", TestApp.Cell(f, "a.mp4", "name"));
                Assert.Equal(new[] { "a.mp4", "b.mp4" }, app.Read().records.Keys.OrderBy(k => k));
            }
        }

        [Fact]
        public void Header_double_click_sorts_by_the_column_and_again_reverses()
        {
            using (TestApp app = new TestApp())
            {
                app.Video("b.mp4"); app.Video("c.mp4"); app.Video("a.mp4");
                MainForm f = app.Start(app.Data());
                DataGridView grid = TestApp.Grid(f);
                System.Drawing.Rectangle head = grid.GetCellDisplayRectangle(grid.Columns["name"].Index, -1, false);
                Action sort = () => Priv.Call(grid, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, head.X + 5, head.Y + 5, 0));
                sort();
                Assert.Equal(new[] { "a", "b", "c" }, TestApp.Names(f));
                sort();
                Assert.Equal(new[] { "c", "b", "a" }, TestApp.Names(f));
                Assert.Equal(SortOrder.Descending, grid.Columns["name"].HeaderCell.SortGlyphDirection);
            }
        }

        [Fact]
        public void Fill_grid_sorts_by_weekday_and_platform_and_filters_by_platform()
        {
            using (TestApp app = new TestApp())
            {
                AppData d = app.Data("P1", "P2");
                string[] dates = { "2026-03-08", "2026-03-02", "2026-03-04" };   // Sunday, Monday, Wednesday
                for (int i = 0; i < 3; i++)
                {
                    app.Video("v" + i + ".mp4");
                    d.records["v" + i + ".mp4"] = new Record { date = dates[i] };
                }
                d.records["v0.mp4"].platforms.Add("P1");
                d.records["v2.mp4"].platforms.Add("P2");
                MainForm f = app.Start(d);
                Priv.Set(f, "sortDesc", false);
                Priv.Set(f, "sortCol", "week");
                Priv.Call(f, "FillGrid");
                Assert.Equal(new[] { "v1", "v2", "v0" }, TestApp.Names(f));
                Priv.Set(f, "sortCol", "plat:P1");
                Priv.Call(f, "FillGrid");
                Assert.Equal(new[] { "v1", "v2", "v0" }, TestApp.Names(f));
                Priv.Set(f, "filterPlats", new List<string> { "P1", "P2" });
                Priv.Set(f, "filterMode", "has");
                Priv.Call(f, "FillGrid");
                Assert.Equal(new[] { "v2", "v0" }, TestApp.Names(f));
                Priv.Set(f, "filterMode", "not");
                Priv.Call(f, "FillGrid");
                Assert.Equal(new[] { "v1" }, TestApp.Names(f));
                Priv.Set(f, "filterPlats", new List<string>());
                Priv.Call(f, "FillGrid");
                Assert.Equal(3, TestApp.Names(f).Count);
            }
        }

        [Fact]
        public void Filter_shows_videos_not_yet_on_the_chosen_platform_until_cleared()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(Ticked(app, "P1"));
                app.Video("b.mp4");
                Priv.Call(f, "DoRefresh");
                Dialogs.Run(() => Priv.Call(f, "ShowFilterDialog"),
                    d => { Dialogs.Click(d, "未发到所选平台（找到缺口）"); Dialogs.Click(d, "P1"); Dialogs.Click(d, "确定"); });
                Assert.Equal(new[] { "b" }, TestApp.Names(f));
                Assert.Equal("筛选: 未发到 P1", Priv.Get<Button>(f, "btnFilter").Text);
                Dialogs.Run(() => Priv.Call(f, "ShowFilterDialog"), d => Dialogs.Click(d, "清除筛选"));
                Assert.Equal(2, TestApp.Names(f).Count);
                Assert.Equal("筛选", Priv.Get<Button>(f, "btnFilter").Text);
            }
        }
    }
}
