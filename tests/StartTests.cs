using System.IO;
using System.Linq;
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
                app.Video("a.mp4"); app.Video("b.mp4"); app.Video("notes.txt");
                MainForm f = app.Start(app.Data());
                Assert.Equal(new[] { "a", "b" }, TestApp.Names(f).OrderBy(n => n).ToArray());
            }
        }
    }
}
