using System.Collections.Generic;
using System.Drawing;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// One finished measurement. Points are in image pixels and are moved in place when the image is
/// turned or a grip is dragged: Distance has two ends, Angle an arm point, the vertex and the other
/// arm point, Polygon its vertices, Circle the centre and a point on the circle.
/// </summary>
public sealed class Measurement
{
    public MeasurementKind Kind { get; set; }
    public List<PointF> Points { get; } = new();
}

public enum MeasurementKind
{
    Distance,
    Angle,
    Polygon,
    Circle,
}

/// <summary>
/// The preview's active tool. Off and None are the same value, the default: no tool.
/// </summary>
public enum MeasurementTool
{
    Off = 0,
    None = Off,
    Distance,
    Angle,
    Polygon,
    Circle,
}
