using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VideoManager;
using Xunit;

namespace VideoManager.Tests
{
    public class DialogTests
    {
        [Fact]
        public void Mouse_guide_opens_the_help_dialog()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                string help = null;
                var seen = Dialogs.Run(() => Priv.Call(f, "ShowMouseHelp"),
                    d => { help = Dialogs.Find<TextBox>(d, t => t.Multiline).Text; Dialogs.Click(d, "知道了"); });
                Assert.Equal(new[] { "鼠标操作说明" }, seen);
                Assert.Contains("双击空格子", help);
            }
        }
    
        static string CurrentSkin()
        {
            Type skin = typeof(MainForm).Assembly.GetType("VideoManager.Skin");
            object current = skin.GetProperty("Current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            return Priv.Get<string>(current, "KeyName");
        }

        static Action<Form> Pick(int card, string button, Action<string> previewed)
        {
            return d => {
                Control c = Dialogs.Find<Control>(d, x => x.GetType().Name == "SkinCard" && x.Left == 20 + card * 136);
                Priv.Call(c, "OnClick", EventArgs.Empty);
                previewed(CurrentSkin());
                Dialogs.Click(d, button);
            };
        }

        [Fact]
        public void Appearance_previews_a_skin_saves_it_on_apply_and_rolls_back_on_cancel()
        {
            using (TestApp app = new TestApp())
            {
                MainForm f = app.Start();
                string preview = null;
                Dialogs.Run(() => Priv.Call(f, "ShowSkinDialog"), Pick(1, "应用", s => preview = s));
                Assert.Equal("peacock", preview);
                Assert.Equal("peacock", app.Read().uiSkin);
                Dialogs.Run(() => Priv.Call(f, "ShowSkinDialog"), Pick(3, "取消", s => preview = s));
                Assert.Equal("sand", preview);
                Assert.Equal("peacock", CurrentSkin());
                Assert.Equal("peacock", app.Read().uiSkin);
            }
        }

        [Fact]
        public void Choosing_english_saves_it_and_closes_the_window_to_restart()
        {
            using (TestApp app = new TestApp())
            {
                // Application.Exit ends this thread's message loops, so the job runs on its own thread.
                MainForm f = null;
                Exception failed = null;
                Thread t = new Thread(() => {
                    try
                    {
                        f = app.Start();
                        Dialogs.Run(() => Priv.Call(f, "ShowLanguageDialog"), d => { Dialogs.Click(d, "English"); Dialogs.Click(d, "确定"); });
                    }
                    catch (Exception e) { failed = e; }
                });
                t.IsBackground = true;
                t.Start();
                Assert.True(t.Join(30000));
                Assert.Null(failed);
                Assert.Equal("en", app.Read().uiLang);
                Assert.True(f.IsDisposed);
            }
        }
    }
}
