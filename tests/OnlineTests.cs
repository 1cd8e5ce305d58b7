/*
 * Tests MainForm's network paths, the update check and the licence re-check, which are answered by
 * the local stub server, plus the parsers they use. Serve writes or deletes the file that the stub
 * returns, in a folder named by an environment variable. A test changes the served file before
 * calling the check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using VideoManager;
using Xunit;

namespace VideoManager.Tests
{
    /// <summary>Update checks and the licence re-check, answered by stubs/hosts.py (started by tests/run.sh).</summary>
    public class OnlineTests
    {
        /// <summary>
        /// A null text deletes the file, so the stub has nothing to serve for that name.
        /// </summary>
        static void Serve(string file, string text)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE"), file);
            if (text == null) File.Delete(path); else File.WriteAllText(path, text);
        }

        [Fact]
        public void Check_updates_offers_a_newer_version_says_up_to_date_or_that_it_cannot_check()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                Serve("version.txt", "1.2.0\n");
                // A newer version gives a message naming the new and the current version, answered
                // No. An equal version reports up to date, and a missing file reports that the
                // check cannot be done.
                Assert.StartsWith("发现新版本 v1.2.0\r\n当前版本 v1.0.3", Dialogs.Run(() => Priv.Call(f, "CheckForUpdates"), Dialogs.No)[0]);
                Serve("version.txt", "1.0.3");
                Assert.Equal(new[] { "你已经是最新版本。 (v1.0.3)" }, Dialogs.Run(() => Priv.Call(f, "CheckForUpdates")));
                Serve("version.txt", null);
                Assert.StartsWith("无法检查更新，请稍后再试。", Dialogs.Run(() => Priv.Call(f, "CheckForUpdates"))[0]);
            }
        }

        [Fact]
        public void Silent_check_shows_the_new_version_in_the_status_bar()
        {
            using (TestApp app = new TestApp())
            {
                // The file is served before the window starts, because the silent check runs at
                // start. The test then waits up to 30 seconds for the status-bar label.
                Serve("version.txt", "1.2.0");
                MainForm f = app.Start();
                Label update = Priv.Get<Label>(f, "lblUpdate");
                Assert.True(TestApp.Until(() => update.Visible, 30000));
                Assert.StartsWith("新版本 v1.2.0", update.Text);
            }
        }

        [Fact]
        public void A_stored_key_is_rechecked_at_start_and_the_refusal_and_revocation_list_are_kept()
        {
            using (TestApp app = new TestApp())
            {
                // The stored key is re-checked in the background, so the test waits for dodoBad to
                // reach 1. The fetched list is then saved without its final line break.
                Serve("revoked.txt", "# refunds\r\n0123456789abcdef\r\n");
                AppData d = app.Data("P1");
                d.license.key = "WP-TESTKEY";
                MainForm f = app.Start(d);
                Assert.True(TestApp.Until(() => TestApp.DataOf(f).license.dodoBad == 1));
                Assert.Equal("# refunds\r\n0123456789abcdef", app.Read().license.revList);
                Assert.Equal(1, app.Read().license.dodoBad);
            }
        }

        [Fact]
        public void Check_results_move_the_bad_count_device_limit_and_list_only_when_a_source_answered()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                LicenseState ls = TestApp.DataOf(f).license;
                // With no key, nothing changes. After codes 0 and 2, dodoBad is 1 and devLimit is
                // "1", while the list and revChecked stay as they were. Code 1 clears both and
                // stamps revChecked. Code -1 with a list stores it trimmed and sets revoked to "1"
                // only if the key's hash is one of its lines.
                Action<int, string> apply = (dodo, list) => Priv.Call(f, "ApplyCheckResult", dodo, list);
                apply(0, null);
                Assert.Equal(0, ls.dodoBad);                                // no key: nothing to check
                ls.key = "WP-KEY";
                ls.revList = "old";
                ls.revChecked = "2026-01-01 00:00";
                apply(0, null);
                apply(2, null);
                Assert.Equal(1, ls.dodoBad);
                Assert.Equal("1", ls.devLimit);
                Assert.Equal("old", ls.revList);
                Assert.Equal("2026-01-01 00:00", ls.revChecked);
                apply(1, null);
                Assert.Equal(0, ls.dodoBad);
                Assert.Equal("", ls.devLimit);
                Assert.NotEqual("2026-01-01 00:00", ls.revChecked);
                string hash = Priv.Call<string>(typeof(MainForm), "KeyHash", "WP-KEY");
                apply(-1, "x\n" + hash + "\n");
                Assert.Equal("1", ls.revoked);
                Assert.Equal("x\n" + hash, ls.revList);
                apply(-1, "x");
                Assert.Equal("", ls.revoked);
            }
        }

        [Fact]
        public void Versions_compare_by_number_per_segment()
        {
            Func<string, string, int> cmp = (a, b) => Priv.Call<int>(typeof(MainForm), "CompareVersions", a, b);
            // Segments compare as numbers, so 1.10 is above 1.9, and missing segments count as
            // zero, so 1.2 equals 1.2.0. As asserted, 1.2-beta equals 1.0 and null equals "0".
            Assert.True(cmp("1.10", "1.9") > 0);
            Assert.True(cmp("1.0.3", "1.1") < 0);
            Assert.Equal(0, cmp("1.2", "1.2.0"));
            Assert.Equal(0, cmp("1.2-beta", "1.0"));
            Assert.Equal(0, cmp(null, "0"));
        }

        [Fact]
        public void Json_field_reads_the_first_string_value_of_a_name()
        {
            // Names match regardless of case, so "ID" comes first and gives lki_1. Keys inside
            // nested objects and values after a tab are found too. A line break after the colon, a
            // number value, an unclosed string or null input gives null.
            Func<string, string, string> field = (json, name) => Priv.Call<string>(typeof(MainForm), "JsonField", json, name);
            Assert.Equal("lki_1", field("{\"ID\": \"lki_1\",\"id\":\"lki_2\"}", "id"));
            Assert.Equal("a", field("{\"x\":{\"id\":\t\"a\"}}", "id"));
            Assert.Null(field("{\"id\":\n\"a\"}", "id"));
            Assert.Null(field("{\"id\":42}", "id"));
            Assert.Null(field("{\"id\":\"open", "id"));
            Assert.Null(field(null, "id"));
        }
    }
}
