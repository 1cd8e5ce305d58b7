/*
 * Tests MainForm's licence rules through Priv reflection: the status it reports, trial start, key
 * cleaning, base32 reading, revocation matching and the licence dialog. Tests that need a window
 * use a TestApp, which removes the data folder and registry key first, so each one starts with no
 * key and no trial. The pure helpers are called on typeof(MainForm) and need no window. Dialog
 * tests give Dialogs.Run one step per modal window, in the order the windows open, and compare the
 * texts it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VideoManager;
using Xunit;

namespace VideoManager.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// LicStatus returns its end date through an out parameter, and reflection writes that
        /// value back into the args array, so the array has to be kept and read after the call.
        /// </summary>
        static string Status(MainForm f, out DateTime until)
        {
            // The initial value only fills the out slot; the call replaces it.
            object[] args = { DateTime.MinValue };
            string status = Priv.Call<string>(f, "LicStatus", args);
            until = (DateTime)args[0];
            return status;
        }

        static string Status(MainForm f) { DateTime until; return Status(f, out until); }

        /// <summary>
        /// Dates are stored as yyyy-MM-dd strings. An offset of -13 gives the day thirteen days
        /// before today.
        /// </summary>
        static string Day(int offset) { return DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd"); }

        [Fact]
        public void Licence_dialog_asks_for_a_key_and_refuses_one_that_fails_the_local_check()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                Form dlg = null;
                // Three windows are expected: the dialog, then one message box for each press of
                // 激活. Pressing before typing gives the empty-key message, and a typed key that
                // fails the check gives the invalid-key message. The first step keeps the dialog
                // so that the last step can close it after answering the second message.
                List<string> seen = Dialogs.Run(() => Priv.Call(f, "ShowLicenseDialog"),
                    d => {
                        dlg = d;
                        Dialogs.Click(d, "激活");
                        Dialogs.Find<TextBox>(d, t => true).Text = "WP-ABCDE-FGHIJ";
                        Dialogs.Click(d, "激活");
                    },
                    Dialogs.Ok,
                    m => { Dialogs.Ok(m); dlg.Close(); });
                Assert.Equal(new[] { "授权", "请先输入授权码。", "授权码无效。" }, seen);
                // A refused key is not stored: the data file keeps an empty key and the status
                // stays free.
                Assert.Equal("", app.Read().license.key);
                Assert.Equal("free", Status(f));
            }
        }

        [Fact]
        public void Start_trial_gives_eight_slots_for_fourteen_days()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start(app.Data("P1", "P2", "P3"));
                // Before any trial, the third of three platforms is locked.
                Assert.True(Priv.Call<bool>(f, "IsLockedPlatform", "P3"));
                // The trial button opens a message box, which Ok answers. seen[0] is the dialog's
                // title and seen[1] is that message.
                List<string> seen = Dialogs.Run(() => Priv.Call(f, "ShowLicenseDialog"), d => Dialogs.Click(d, "开始 14 天免费试用"), Dialogs.Ok);
                Assert.Equal("试用已开始，14 天内可用全部 8 个平台位。", seen[1]);
                DateTime until;
                Assert.Equal("trial", Status(f, out until));
                // The trial ends fourteen days from today. The slot count rises to 8, which
                // unlocks P3, the label shows 14 days left, and the saved start is today's date.
                Assert.Equal(DateTime.Today.AddDays(14), until);
                Assert.Equal(8, Priv.Call<int>(f, "MaxLinks"));
                Assert.False(Priv.Call<bool>(f, "IsLockedPlatform", "P3"));
                Assert.Equal("试用中 · 剩 14 天", Priv.Get<Label>(f, "lblLicense").Text);
                Assert.Equal(Day(0), app.Read().license.trialStart);
            }
        }

        [Fact]
        public void Status_follows_simulation_then_the_stored_key_then_the_trial_dates()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                LicenseState ls = TestApp.DataOf(f).license;
                DateTime until;
                Assert.Equal("free", Status(f));
                // The test edits the window's live LicenseState, so each Status call sees the
                // changed fields. A start 13 days back is still a trial. A start 14 days back
                // gives trialover, ending today (start plus 14), and MaxLinks drops to 2.
                ls.trialStart = Day(-13);
                Assert.Equal("trial", Status(f));
                ls.trialStart = Day(-14);
                Assert.Equal("trialover", Status(f, out until));
                Assert.Equal(DateTime.Today, until);
                Assert.Equal(2, Priv.Call<int>(f, "MaxLinks"));
                // A stored key outranks the trial dates: a key that fails the check reports
                // invalid.
                ls.key = "WP-NOT-A-REAL-KEY";
                Assert.Equal("invalid", Status(f));
                // simState outranks both the key and the trial. It is trimmed, so " expired "
                // reads as expired, ending today.
                ls.simState = "free";
                Assert.Equal("free", Status(f));
                ls.simState = " expired ";
                Assert.Equal("expired", Status(f, out until));
                Assert.Equal(DateTime.Today, until);
                // With no trial start and a simulated trialover, the reported end is yesterday.
                ls.trialStart = "";
                ls.simState = "trialover";
                Status(f, out until);
                Assert.Equal(DateTime.Today.AddDays(-1), until);
            }
        }

        [Fact]
        public void Trial_start_is_the_earliest_of_data_registry_and_a_mark_from_this_machine()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                LicenseState ls = TestApp.DataOf(f).license;
                // TrialStartDate takes the earliest of three sources: trialStart in the data, the
                // registry value TrialStart, and trialMark, which MarkTrial builds from a day and
                // a machine id.
                Func<DateTime> start = () => Priv.Call<DateTime>(f, "TrialStartDate");
                Func<string, string, string> mark = (day, id) => Priv.Call<string>(typeof(MainForm), "MarkTrial", day, id);
                string machine = Priv.Call<string>(f, "MachineId");
                // With no source set, the result is DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, start());
                ls.trialStart = Day(-2);
                // The data says two days back and the registry says five, so the earlier one,
                // five, wins.
                Priv.Call(typeof(MainForm), "RegWrite", "TrialStart", Day(-5));
                Assert.Equal(DateTime.Today.AddDays(-5), start());
                // A mark made for another machine id is ignored, so the registry date stands even
                // though the mark's day is earlier.
                ls.trialMark = mark(Day(-9), "ANOTHERMACHINE00");
                Assert.Equal(DateTime.Today.AddDays(-5), start());
                ls.trialMark = mark(Day(-9), machine);
                Assert.Equal(DateTime.Today.AddDays(-9), start());
                // A mark with every + turned into a space is still read as the same mark.
                ls.trialMark = mark(Day(-9), machine).Replace("+", " ");
                Assert.Equal(DateTime.Today.AddDays(-9), start());
            }
        }

        [Fact]
        public void Keys_are_cleaned_of_prefix_dashes_spaces_and_case_and_grouped_at_full_length()
        {
            Func<string, string> clean = k => Priv.Call<string>(typeof(MainForm), "CleanKey", k);
            Func<string, string> normalize = k => Priv.Call<string>(typeof(MainForm), "NormalizeKey", k);
            // CleanKey trims, drops the wp prefix, dashes and spaces, and upper-cases, so "  wp-ab
            // c-12 " becomes ABC12. A null key gives the empty string.
            Assert.Equal("ABC12", clean("  wp-ab c-12 "));
            Assert.Equal("", clean(null));
            // A short body comes back without prefix or grouping.
            Assert.Equal("ABC12", normalize("wp-abc12"));
            string body = new string('A', 100) + new string('B', 16);
            // The 116-character body comes back as WP- followed by five groups of 20 A, then the
            // 16 B, all joined by dashes. Normalizing that result again leaves it unchanged.
            string grouped = normalize("wp " + body.ToLowerInvariant());
            Assert.Equal("WP-" + string.Join("-", Enumerable.Range(0, 5).Select(i => new string('A', 20))) + "-" + new string('B', 16), grouped);
            Assert.Equal(grouped, normalize(grouped));
        }

        [Fact]
        public void Base32_reads_look_alike_letters_and_refuses_other_characters()
        {
            Func<string, byte[]> decode = s => Priv.Call<byte[]>(typeof(MainForm), "B32Decode", s);
            Assert.Equal(new byte[] { 0x08, 0x42, 0x10 }, decode("11111"));
            Assert.Equal(decode("11111"), decode("iLlI1"));
            Assert.Equal(decode("00000000"), decode("oOoOoOoO"));
            Assert.Equal(decode("VVVVVVVV"), decode("uuuuuuuu"));
            Assert.Null(decode("AB*D"));
        }

        [Fact]
        public void Revocation_list_matches_the_key_hash_across_crlf_comments_and_case()
        {
            // The key is cleaned before hashing, so "wp abc" matches the hash of WP-ABC. Neither
            // CRLF line endings nor the hash's case stop a match. A line starting with # is a
            // comment even if it holds the hash. A different key, an empty key or a null list does
            // not match.
            Func<string, string, bool> hit = (key, list) => Priv.Call<bool>(typeof(MainForm), "RevListHit", key, list);
            string hash = Priv.Call<string>(typeof(MainForm), "KeyHash", "WP-ABC");
            Assert.Equal(16, hash.Length);
            Assert.True(hit("wp abc", "# refunds\r\n" + hash.ToUpperInvariant() + "\r\n"));
            Assert.False(hit("WP-ABC", "#" + hash + "\n"));
            Assert.False(hit("WP-ABD", hash));
            Assert.False(hit("", hash));
            Assert.False(hit("WP-ABC", null));
        }
    }
}
