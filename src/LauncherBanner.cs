/*
 * Paints the panel's background by hand: a dark horizontal gradient, faint horizontal lines, a
 * translucent slanted band at the right, a bottom border and a short thick accent stroke.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class LauncherBanner : Panel
{
    public LauncherBanner()
    {
        DoubleBuffered = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Skips painting when the panel has no area, since a gradient brush cannot be built from
        // an empty rectangle.
        if (Width < 1 || Height < 1)
        {
            return;
        }

        using (LinearGradientBrush backgroundBrush = new LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(24, 48, 50),
            Color.FromArgb(9, 17, 19),
            0f))
        {
            e.Graphics.FillRectangle(backgroundBrush, ClientRectangle);
        }

        using (Pen linePen = new Pen(Color.FromArgb(26, 0, 0, 0)))
        {
            // Draws one line every 4 pixels, and alpha 26 keeps the lines faint over the gradient.
            for (int y = 0; y < Height; y += 4)
            {
                e.Graphics.DrawLine(linePen, 0, y, Width, y);
            }
        }

        using (SolidBrush accentBrush = new SolidBrush(Color.FromArgb(17, 176, 195, 182)))
        {
            // The band's top edge starts 170 pixels from the right and its bottom edge 240, so its
            // left side slants.
            e.Graphics.FillPolygon(accentBrush, new Point[]
            {
                new Point(Width - 170, 0),
                new Point(Width, 0),
                new Point(Width, Height),
                new Point(Width - 240, Height),
            });
        }

        using (Pen borderPen = new Pen(Color.FromArgb(91, 117, 112)))
        {
            e.Graphics.DrawLine(borderPen, 0, Height - 1, Width, Height - 1);
        }

        using (Pen accentPen = new Pen(Color.FromArgb(168, 164, 111), 3f))
        {
            // Drawn after the border, this 3-pixel stroke centred on Height - 2 covers the
            // border's first 86 pixels.
            e.Graphics.DrawLine(accentPen, 0, Height - 2, 86, Height - 2);
        }
    }
}
