/*
 * Exercises the video manager's startup through a TestApp harness. The areas covered are loading
 * the grid from the folder named in the data file, creating and backing up that file, pruning old
 * backups, recovering from a damaged file, importing data found beside the executable, refusing a
 * second instance, and restoring window layout. Each test owns its TestApp inside a using block.
 * Dialog texts are captured with Dialogs.Run and matched against expected messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VideoManager;
using Xunit;

namespace VideoManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void Grid_shows_the_videos_of_the_folder_named_in_the_data_file()
        {
            using (TestApp app = new TestApp())
            {
                // The .txt file checks that non-video files are left out, and names are sorted
                // before comparing because grid order is not asserted.
                app.Video("a.mp4"); app.Video("b.mp4"); app.Video("notes.txt");
                MainForm f = app.Start(app.Data());
                Assert.Equal(new[] { "a", "b" }, TestApp.Names(f).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void First_start_creates_the_data_file_and_the_next_one_backs_it_up()
        {
            using (TestApp app = new TestApp())
            {
                // The first start has no data file, so it writes one whose skin value is checked;
                // the second start then finds it and copies it to a backup named by today's date.
                app.Start();
                Assert.Equal("ink", app.Read().uiSkin);
                app.Start();
                string backup = Path.Combine(app.DataDir, "backup", "videodata-" + DateTime.Now.ToString("yyyyMMdd") + ".json");
                Assert.True(File.Exists(backup));
            }
        }

        [Fact]
        public void Daily_backups_keep_the_newest_five_and_skip_a_near_empty_file()
        {
            using (TestApp app = new TestApp())
            {
                string dir = Path.Combine(app.DataDir, "backup");
                Directory.CreateDirectory(dir);
                for (int day = 1; day <= 6; day++) File.WriteAllText(Path.Combine(dir, "videodata-2026010" + day + ".json"), "{}");
                File.WriteAllText(app.DataFile, "{}");
                app.Start();
                // The first start adds no backup, because a data file holding only "{}" counts as
                // too small to keep.
                Assert.Equal(6, Directory.GetFiles(dir).Length);
                // The first start rewrote the data file, so this start adds today's backup. Six
                // old ones plus today's make seven, and only the newest five are kept, so the two
                // oldest names go.
                app.Start();
                string[] kept = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { "videodata-20260103.json", "videodata-20260104.json", "videodata-20260105.json",
                    "videodata-20260106.json", "videodata-" + DateTime.Now.ToString("yyyyMMdd") + ".json" }, kept);
            }
        }

        /// <summary>
        /// "null" is parsed as no data, with an empty reason that always matches; a single space
        /// gives the incomplete-file reason.
        /// </summary>
        [Theory]
        [InlineData("null", "")]
        [InlineData(" ", "文件是空的或内容不完整")]
        public void A_damaged_data_file_is_copied_aside_and_the_app_starts_empty(string text, string reason)
        {
            using (TestApp app = new TestApp())
            {
                app.Video("a.mp4");
                Directory.CreateDirectory(app.DataDir);
                File.WriteAllText(app.DataFile, text);
                MainForm f = null;
                // Exactly one error dialog is expected. The original text is copied to a
                // videodata.broken-* file, and the app continues with an empty grid and no video
                // folder even though a.mp4 exists.
                List<string> seen = Dialogs.Run(() => f = app.Start());
                Assert.StartsWith("读取记录时出错。", seen.Single());
                Assert.Contains(reason, seen.Single());
                string broken = Directory.GetFiles(app.DataDir, "videodata.broken-*.json").Single();
                Assert.Equal(text, File.ReadAllText(broken));
                Assert.Empty(TestApp.Names(f));
                Assert.Equal("", app.Read().videoFolder);
            }
        }

        [Fact]
        public void Old_data_beside_the_program_is_offered_for_import()
        {
            using (TestApp app = new TestApp())
            {
                string oldDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data");
                // made records whether the test created the folder, so finally removes only what
                // the test added.
                bool made = !Directory.Exists(oldDir);
                Directory.CreateDirectory(oldDir);
                string oldFile = Path.Combine(oldDir, "videodata.json");
                try
                {
                    AppData old = app.Data("P1");
                    app.Video("a.mp4");
                    File.WriteAllText(oldFile, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(old));
                    MainForm f = null;
                    Assert.Equal(new[] { "检测到软件文件夹里有旧数据。\r\n要导入到文档文件夹吗？（选\"否\"则从空白开始，旧数据仍保留在原处）" },
                        Dialogs.Run(() => f = app.Start(), Dialogs.Yes));
                    Assert.Equal(new[] { "a" }, TestApp.Names(f));
                    Assert.Equal(new[] { "P1" }, app.Read().platforms);
                }
                finally
                {
                    File.Delete(oldFile);
                    if (made) Directory.Delete(oldDir);
                }
            }
        }

        [Fact]
        public void A_second_start_says_a_window_is_already_open()
        {
            using (TestApp app = new TestApp())
            {
                // Program.Main is non-public, so it is reached by reflection and run on a
                // background thread that cannot keep the test process alive.
                MethodInfo main = typeof(MainForm).Assembly.GetType("VideoManager.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Thread first = new Thread(() => main.Invoke(null, null));
                first.IsBackground = true;
                first.Start();
                MainForm running = null;
                // The second Main must run only after the first instance's window is visible.
                Assert.True(TestApp.Until(() => (running = Application.OpenForms.OfType<MainForm>().FirstOrDefault(x => x.Visible)) != null));
                List<string> seen = Dialogs.Run(() => main.Invoke(null, null));
                // The form belongs to the first thread, so Close is sent there with BeginInvoke;
                // Join then confirms the first Main returned within ten seconds.
                running.BeginInvoke((MethodInvoker)running.Close);
                Assert.True(first.Join(10000));
                Assert.Contains("已经打开了一个窗口", seen.Single());
            }
        }

        [Fact]
        public void Window_size_column_widths_and_header_height_come_back_at_the_next_start()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(app.Data("P1"));
                f.Size = new Size(1100, 720);
                TestApp.Grid(f).ColumnHeadersHeight = 40;
                // The week width is read before closing and compared with both the saved record
                // and the reopened grid.
                int week = TestApp.Grid(f).Columns["week"].Width;
                f.Close();
                Assert.Equal(week, app.Read().colWidths["week"]);
                f = app.Start();
                Assert.Equal(new Size(1100, 720), f.Size);
                Assert.Equal(40, TestApp.Grid(f).ColumnHeadersHeight);
                Assert.Equal(week, TestApp.Grid(f).Columns["week"].Width);
            }
        }
    }
}
