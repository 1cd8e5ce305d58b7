using System.Linq;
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
    }
}
