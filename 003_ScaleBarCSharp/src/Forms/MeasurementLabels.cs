using System;
using System.Drawing;
using System.Globalization;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// Result text of a measurement, from its image-pixel points and the pixel size dx (unit per
/// pixel).
/// </summary>
public static class MeasurementLabels
{
    /// <summary>The angle at the vertex Points[1] between the arms to Points[0] and Points[2].</summary>
    public static string AngleLabel(Measurement m)
    {
        PointF a = m.Points[0], v = m.Points[1], b = m.Points[2];
        double ax = a.X - v.X, ay = a.Y - v.Y, bx = b.X - v.X, by = b.Y - v.Y;
        double degrees = Math.Abs(Math.Atan2(ax * by - ay * bx, ax * bx + ay * by)) * 180.0 / Math.PI;
        return $"{Format(degrees)}°";
    }

    public static string DistanceLabel(Measurement m, double dx, string unit)
    {
        PointF a = m.Points[0], b = m.Points[1];
        double px = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        return $"{Format(px * dx)} {unit}";
    }

    /// <summary>
    /// Polygon: the shoelace area of its vertices. Circle: π r² with r from the centre Points[0] to
    /// Points[1]. Both scaled by dx².
    /// </summary>
    public static string AreaLabel(Measurement m, double dx, string unit)
    {
        var p = m.Points;
        double areaPx;
        if (m.Kind == MeasurementKind.Circle)
        {
            double rx = p[1].X - p[0].X, ry = p[1].Y - p[0].Y;
            areaPx = Math.PI * (rx * rx + ry * ry);
        }
        else
        {
            double twice = 0;
            for (int i = 0; i < p.Count; i++)
            {
                PointF c = p[i], n = p[(i + 1) % p.Count];
                twice += (double)c.X * n.Y - (double)n.X * c.Y;
            }
            areaPx = Math.Abs(twice) / 2.0;
        }
        return $"{Format(areaPx * dx * dx)} {unit}²";
    }

    private static string Format(double v) => v.ToString(Math.Abs(v) >= 100 ? "0.#" : "0.###", CultureInfo.InvariantCulture);
}
