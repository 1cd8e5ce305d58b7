using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VideoManager
{
    // 列头上的「＋ 添加平台」：虚线圆角框，鼠标移上去变强调色（悬停状态沿用 UiButton 的）。
    internal class UiDash : UiButton
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            Skin s = Skin.Current;
            Graphics g = e.Graphics;
            using (SolidBrush back = new SolidBrush(hot ? s.Tint : s.Surface)) g.FillRectangle(back, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Ui.Round(new Rectangle(0, 0, Width - 1, Height - 1), 5))
            using (Pen pen = new Pen(hot ? s.Accent : s.Dashed))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, hot ? s.Accent : s.Ink2,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
