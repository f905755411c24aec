using System.Drawing;

namespace ScaleBarCSharp.ScaleBar;

/// <summary>
/// What ScaleBarRenderer drew: the bar's pixel length, its value and unit, the caption and the
/// frame in image pixels. Empty (zero extent) when nothing was drawn.
/// </summary>
public sealed class ScaleBarInfo
{
    public double LengthPx { get; init; }
    public double Value { get; init; }
    public string Units { get; init; }
    public string ScaleText { get; init; }
    public RectangleF WindowExtent { get; init; }
}
