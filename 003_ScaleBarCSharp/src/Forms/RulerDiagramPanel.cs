using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// The calibration dialog's illustration: a photographed ruler with millimetre ticks and the
/// calibration line laid from the left edge of one tick to the left edge of another, so both ends
/// sit on the same side of the tick marks.
/// </summary>
public sealed class RulerDiagramPanel : Panel
{
    public RulerDiagramPanel()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float w = ClientSize.Width, h = ClientSize.Height;
        if (w < 40 || h < 40) return;

        // Ruler body across the middle, 30 millimetre ticks.
        const int mm = 30;
        var ruler = new RectangleF(w * 0.06f, h * 0.3f, w * 0.88f, h * 0.45f);
        float step = ruler.Width / (mm + 1);
        float tickW = Math.Max(1.5f, step * 0.18f);
        using (var body = new SolidBrush(Color.FromArgb(245, 222, 150)))
        using (var edge = new Pen(Color.FromArgb(150, 120, 60), 1.5f))
        {
            g.FillRectangle(body, ruler);
            g.DrawRectangle(edge, ruler.X, ruler.Y, ruler.Width, ruler.Height);
        }

        using var tickBrush = new SolidBrush(Color.FromArgb(40, 40, 40));
        using var font = new Font(FontFamily.GenericSansSerif, Math.Max(6f, Math.Min(step * 0.9f, ruler.Height * 0.18f)), GraphicsUnit.Pixel);
        using var centre = new StringFormat { Alignment = StringAlignment.Center };
        for (int i = 0; i <= mm; i++)
        {
            float x = ruler.X + step * (i + 0.5f);
            float len = ruler.Height * (i % 10 == 0 ? 0.55f : i % 5 == 0 ? 0.4f : 0.25f);
            g.FillRectangle(tickBrush, x, ruler.Y, tickW, len);
            if (i % 10 == 0)
                g.DrawString((i / 10).ToString(), font, tickBrush, x + tickW / 2f, ruler.Y + len + 2f, centre);
        }

        // Calibration line from the left edge of tick 5 to the left edge of tick 25, drawn like the
        // preview's: yellow over black with round handles at both ends.
        float x1 = ruler.X + step * 5.5f, x2 = ruler.X + step * 25.5f;
        float y = ruler.Y + ruler.Height * 0.12f;
        using (var basePen = new Pen(Color.Black, 3f))
            g.DrawLine(basePen, x1, y, x2, y);
        using (var pen = new Pen(Color.Yellow, 1.5f))
            g.DrawLine(pen, x1, y, x2, y);
        foreach (var x in new[] { x1, x2 })
        {
            var r = new RectangleF(x - 5f, y - 5f, 10f, 10f);
            g.FillEllipse(Brushes.White, r);
            using var ring = new Pen(Color.Black, 1.5f);
            g.DrawEllipse(ring, r);
        }

        // The real length above the line, with guides down to the two tick edges.
        using (var guide = new Pen(Color.SteelBlue, 1f) { DashStyle = DashStyle.Dash })
        {
            g.DrawLine(guide, x1, ruler.Y - 18f, x1, y);
            g.DrawLine(guide, x2, ruler.Y - 18f, x2, y);
            g.DrawLine(guide, x1, ruler.Y - 12f, x2, ruler.Y - 12f);
        }
        using var blue = new SolidBrush(Color.SteelBlue);
        g.DrawString("20 mm", font, blue, (x1 + x2) / 2f, ruler.Y - 14f - font.Height, centre);
    }
}
