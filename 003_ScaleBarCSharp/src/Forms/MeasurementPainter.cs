using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// Draws measurements: cyan strokes over a dark outline, and result labels on a dark plate, so
/// both stay legible on any image. map takes image pixels to the target surface; lineScale widens
/// the strokes for large saved images.
/// </summary>
public static class MeasurementPainter
{
    private static readonly Color StrokeColor = Color.Cyan;

    public static void Draw(Graphics g, Measurement m, Func<PointF, PointF> map, float lineScale, string label,
        float fontPx, Color labelColor)
    {
        var pts = m.Points.Select(map).ToArray();
        if (pts.Length == 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        PointF at;
        switch (m.Kind)
        {
            case MeasurementKind.Distance when pts.Length >= 2:
                DrawOutlinedLine(g, pts[0], pts[1], lineScale);
                at = Mid(pts[0], pts[1]);
                break;
            case MeasurementKind.Angle when pts.Length >= 3:
                DrawOutlinedLine(g, pts[1], pts[0], lineScale);
                DrawOutlinedLine(g, pts[1], pts[2], lineScale);
                DrawAngleArc(g, pts[0], pts[1], pts[2], lineScale);
                at = pts[1];
                break;
            case MeasurementKind.Polygon when pts.Length >= 3:
                using (var fill = new SolidBrush(Color.FromArgb(50, StrokeColor)))
                    g.FillPolygon(fill, pts);
                for (int i = 0; i < pts.Length; i++)
                    DrawOutlinedLine(g, pts[i], pts[(i + 1) % pts.Length], lineScale);
                at = new PointF(pts.Average(p => p.X), pts.Average(p => p.Y));
                break;
            case MeasurementKind.Circle when pts.Length >= 2:
                float r = Dist(pts[0], pts[1]);
                var rect = new RectangleF(pts[0].X - r, pts[0].Y - r, 2 * r, 2 * r);
                using (var fill = new SolidBrush(Color.FromArgb(50, StrokeColor)))
                    g.FillEllipse(fill, rect);
                using (var basePen = new Pen(Color.Black, 4f * lineScale))
                    g.DrawEllipse(basePen, rect);
                using (var pen = new Pen(StrokeColor, 2f * lineScale))
                    g.DrawEllipse(pen, rect);
                DrawDashedLine(g, pts[0], pts[1], lineScale);
                at = pts[0];
                break;
            default:
                return;
        }

        // The label sits just above its anchor so it does not hide the point or line under it.
        if (!string.IsNullOrEmpty(label))
            DrawLabel(g, label, new PointF(at.X, at.Y - fontPx), fontPx, labelColor);
    }

    /// <summary>Burns every measurement into a saved image, each with its own label.</summary>
    public static void DrawAll(Graphics g, IEnumerable<Measurement> measurements, Func<PointF, PointF> map,
        float lineScale, Func<Measurement, string> label, float fontPx, Color labelColor)
    {
        foreach (var m in measurements)
            Draw(g, m, map, lineScale, label(m), fontPx, labelColor);
    }

    /// <summary>The rubber band from the last placed point to the cursor.</summary>
    public static void DrawDashedLine(Graphics g, PointF a, PointF b) => DrawDashedLine(g, a, b, 1f);

    private static void DrawDashedLine(Graphics g, PointF a, PointF b, float lineScale)
    {
        using var pen = new Pen(StrokeColor, 1.5f * lineScale) { DashStyle = DashStyle.Dash };
        g.DrawLine(pen, a, b);
    }

    public static void DrawOutlinedLine(Graphics g, PointF a, PointF b, float lineScale)
    {
        using (var basePen = new Pen(Color.Black, 4f * lineScale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(basePen, a, b);
        using var pen = new Pen(StrokeColor, 2f * lineScale) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, a, b);
    }

    /// <summary>Text centred on at, on a translucent dark plate.</summary>
    public static void DrawLabel(Graphics g, string text, PointF at, float fontPx, Color color)
    {
        using var font = new Font("Microsoft YaHei UI", Math.Max(1f, fontPx), GraphicsUnit.Pixel);
        SizeF size = g.MeasureString(text, font);
        var plate = new RectangleF(at.X - size.Width / 2f - 3f, at.Y - size.Height / 2f - 1f, size.Width + 6f, size.Height + 2f);
        using (var bg = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            g.FillRectangle(bg, plate);
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, plate.X + 3f, plate.Y + 1f);
    }

    /// <summary>An arc at the vertex v sweeping the smaller angle from arm a to arm b.</summary>
    private static void DrawAngleArc(Graphics g, PointF a, PointF v, PointF b, float lineScale)
    {
        float r = Math.Min(30f * lineScale, 0.4f * Math.Min(Dist(v, a), Dist(v, b)));
        if (r < 2f) return;
        double start = Math.Atan2(a.Y - v.Y, a.X - v.X) * 180.0 / Math.PI;
        double sweep = Math.Atan2(b.Y - v.Y, b.X - v.X) * 180.0 / Math.PI - start;
        if (sweep > 180) sweep -= 360;
        if (sweep < -180) sweep += 360;
        using var pen = new Pen(Color.Yellow, 1.5f * lineScale);
        g.DrawArc(pen, v.X - r, v.Y - r, 2 * r, 2 * r, (float)start, (float)sweep);
    }

    private static PointF Mid(PointF a, PointF b) => new((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);

    private static float Dist(PointF a, PointF b) =>
        (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
