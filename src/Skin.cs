using System.Collections.Generic;
using System.Drawing;

namespace VideoManager
{
    // 可换皮肤：皮肤只是一套颜色。把一个文件里这套颜色整体换掉，界面就跟着换。
    // 皮肤表放在源码里编译进程序，所以运行时那套颜色查表就够了，不碰文件、不改序列化。
    // 颜色只能在 Build() 里改；界面代码一律读 Skin.Current.*。
    internal class Skin
    {
        internal string KeyName;     // ink / peacock / gucci / sand  才是存在设置里的稳定键
        internal string ZhName;
        internal string EnName;

        internal Color Accent;
        internal Color AccentHover;
        internal Color AccentDown;
        internal Color Tint;
        internal Color TintLine;
        internal Color Bg;
        internal Color Surface;
        internal Color Line;
        internal Color LineSoft;
        internal Color Ink;
        internal Color Ink2;
        internal Color Ink3;
        internal Color Hover;
        internal Color Pick;
        internal Color Today;
        internal Color PhLine;
        internal Color Dashed;
        internal Color Sep;
        internal Color Ok;

        static Skin cur;
        static List<Skin> all;
        internal static List<Skin> All
        {
            get { if (all == null) all = Build(); return all; }
        }
        internal static Skin Current
        {
            // With no skin chosen yet, Current falls back to ink.
            get { if (cur == null) cur = ByKey("ink"); return cur; }
        }

        // 固定顺序，设置对话框的下拉就按这个顺序排
        internal static string[] Keys() { return new string[] { "ink", "peacock", "gucci", "sand" }; }

        // 允许值：不在表里的一律当成 ink
        internal static string KeyOf(string k)
        {
            // Keys are trimmed and lower-cased, so " Peacock " resolves to "peacock". Null or
            // unknown keys become "ink".
            string v = (k ?? "").Trim().ToLowerInvariant();
            List<Skin> l = All;
            for (int i = 0; i < l.Count; i++) if (l[i].KeyName == v) return v;
            return "ink";
        }
        internal static Skin ByKey(string k)
        {
            string v = KeyOf(k);
            List<Skin> l = All;
            for (int i = 0; i < l.Count; i++) if (l[i].KeyName == v) return l[i];
            // ink is the first entry, so this fallback and Current's default pick the same skin.
            return l[0];
        }
        internal static void Use(string k)
        {
            cur = ByKey(k);
        }

        /// <summary>
        /// FromArgb(r, g, b) gives a fully opaque colour.
        /// </summary>
        static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }

        static List<Skin> Build()
        {
            List<Skin> l = new List<Skin>();
            Skin s;

            // 一、墨绿（默认）
            s = new Skin();
            s.KeyName = "ink"; s.ZhName = "墨绿"; s.EnName = "Ink Green";
            s.Accent = C(15, 110, 86); s.AccentHover = C(12, 93, 73); s.AccentDown = C(10, 78, 61);
            s.Tint = C(231, 241, 237); s.TintLine = C(205, 227, 217);
            s.Bg = C(241, 243, 246); s.Surface = Color.White;
            s.Line = C(228, 232, 238); s.LineSoft = C(239, 242, 245);
            s.Ink = C(27, 36, 48); s.Ink2 = C(95, 107, 122); s.Ink3 = C(142, 153, 168);
            s.Hover = C(243, 246, 248); s.Pick = C(237, 240, 244);
            s.Today = C(194, 65, 12);
            s.PhLine = C(220, 226, 233); s.Dashed = C(185, 196, 190); s.Sep = C(201, 209, 217);
            s.Ok = C(15, 110, 86);
            l.Add(s);

            // 二、孔雀蓝
            s = new Skin();
            s.KeyName = "peacock"; s.ZhName = "孔雀蓝"; s.EnName = "Peacock Blue";
            s.Accent = C(11, 126, 157); s.AccentHover = C(10, 107, 134); s.AccentDown = C(8, 90, 113);
            s.Tint = C(228, 242, 246); s.TintLine = C(191, 221, 231);
            s.Bg = C(243, 246, 248); s.Surface = Color.White;
            s.Line = C(225, 233, 236); s.LineSoft = C(238, 243, 245);
            s.Ink = C(16, 34, 42); s.Ink2 = C(86, 104, 115); s.Ink3 = C(140, 154, 162);
            s.Hover = C(241, 246, 248); s.Pick = C(228, 237, 241);
            s.Today = C(143, 90, 42);
            s.PhLine = C(213, 225, 230); s.Dashed = C(169, 196, 206); s.Sep = C(198, 211, 216);
            s.Ok = C(11, 126, 157);
            l.Add(s);

            // 三、古驰绿
            s = new Skin();
            s.KeyName = "gucci"; s.ZhName = "古驰绿"; s.EnName = "Gucci Green";
            s.Accent = C(31, 68, 51); s.AccentHover = C(24, 56, 42); s.AccentDown = C(18, 41, 31);
            s.Tint = C(230, 239, 233); s.TintLine = C(201, 220, 207);
            s.Bg = C(242, 245, 241); s.Surface = Color.White;
            s.Line = C(226, 232, 224); s.LineSoft = C(238, 242, 236);
            s.Ink = C(20, 35, 27); s.Ink2 = C(86, 107, 95); s.Ink3 = C(138, 154, 144);
            s.Hover = C(244, 247, 243); s.Pick = C(230, 237, 230);
            s.Today = C(180, 83, 9);
            s.PhLine = C(214, 223, 216); s.Dashed = C(174, 189, 175); s.Sep = C(202, 213, 204);
            s.Ok = C(31, 68, 51);
            l.Add(s);

            // 四、米白（纸张感，最「小色」）
            s = new Skin();
            s.KeyName = "sand"; s.ZhName = "米白"; s.EnName = "Warm Sand";
            s.Accent = C(83, 74, 69); s.AccentHover = C(70, 62, 58); s.AccentDown = C(58, 51, 47);
            s.Tint = C(237, 232, 227); s.TintLine = C(216, 207, 199);
            // Unlike the other skins, sand uses an off-white surface instead of pure white.
            s.Bg = C(245, 243, 240); s.Surface = C(255, 253, 250);
            s.Line = C(230, 225, 220); s.LineSoft = C(241, 237, 233);
            s.Ink = C(34, 28, 25); s.Ink2 = C(107, 97, 91); s.Ink3 = C(154, 145, 139);
            s.Hover = C(247, 245, 242); s.Pick = C(234, 229, 224);
            s.Today = C(162, 86, 37);
            s.PhLine = C(220, 213, 207); s.Dashed = C(191, 182, 175); s.Sep = C(211, 204, 198);
            s.Ok = C(83, 74, 69);
            l.Add(s);

            return l;
        }
    }
}
