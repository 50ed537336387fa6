/*
 * Paints a small clickable glyph: an accent-colored circle outline with one text symbol centered
 * inside it. The control is double-buffered and redrawn on resize, so it stays round at any size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace App.Dialogs;

class CircleIcon : Control
{
    public CircleIcon()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        Cursor    = Cursors.Hand;
        Size      = new Size(22, 22);
        BackColor = Color.Transparent;
    }


    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // The rectangle is one pixel smaller than the control because DrawEllipse strokes up to
        // the right and bottom edges inclusive; at full size the ring would be clipped.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var pen = new Pen(UiTheme.Accent, 1.6f);
        g.DrawEllipse(pen, rect);
        // This font is created and disposed on each paint rather than shared, so it does not
        // depend on the theme fonts.
        using var font  = new Font(Strings.L(), 11f, FontStyle.Bold);
        using var brush = new SolidBrush(UiTheme.Accent);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The symbol is centered in the full client rectangle, so it stays centered when the
        // control is resized from its 22 by 22 default.
        g.DrawString(Strings.bF(), font, brush, new RectangleF(0, 0, Width, Height), sf);
    }
}
