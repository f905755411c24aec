using System;
using System.Drawing;

namespace ScaleBarCSharp.ScaleBar;

/// <summary>
/// Everything ScaleBarRenderer needs to size, place and colour a scale bar. Sizes given in points
/// (FontSize, Sep, and Pad and BorderPad as multiples of the font size) are turned into pixels at
/// the renderer's dpi.
/// </summary>
public sealed class ScaleBarOptions
{
    /// <summary>Physical length of one pixel, in Units. Zero draws no bar.</summary>
    public double Dx { get; set; } = 1.0;
    public string Units { get; set; } = "m";
    public string Dimension { get; set; } = "si-length";
    /// <summary>Target bar length as a fraction of the image extent along the bar.</summary>
    public double LengthFraction { get; set; } = 0.2;
    /// <summary>Bar thickness as a fraction of the image extent across the bar.</summary>
    public double WidthFraction { get; set; } = 0.01;
    public ScaleBarLocation Location { get; set; } = ScaleBarLocation.UpperRight;
    /// <summary>Top-left corner of the frame in image pixels; overrides Location when set.</summary>
    public PointF? CustomPosition { get; set; }
    /// <summary>"#RRGGBB" or an HTML colour name.</summary>
    public string Color { get; set; } = "black";
    public string BoxColor { get; set; } = "white";
    /// <summary>Opacity of the frame, 0 to 1.</summary>
    public double BoxAlpha { get; set; } = 1.0;
    public double Pad { get; set; } = 0.2;
    public double BorderPad { get; set; } = 0.1;
    public double Sep { get; set; } = 5.0;
    public bool FrameOn { get; set; } = true;
    public float FontSize { get; set; } = 12f;
    public string? FontFamily { get; set; }
    /// <summary>Side of the value caption; None hides it.</summary>
    public SidePlacement ScaleLoc { get; set; } = SidePlacement.Bottom;
    public SidePlacement LabelLoc { get; set; } = SidePlacement.Top;
    public string? Label { get; set; }
    /// <summary>A fixed bar value in FixedUnits (or Units) instead of the best length.</summary>
    public double? FixedValue { get; set; }
    public string? FixedUnits { get; set; }
    public ScaleBarRotation Rotation { get; set; } = ScaleBarRotation.Horizontal;
    /// <summary>Formats (value, unit text) into the caption; null uses the dimension's label.</summary>
    public Func<double, string, string>? ScaleFormatter { get; set; }

    /// <summary>A shallow copy, so a preview can move the copy without touching the original.</summary>
    public ScaleBarOptions Clone() => (ScaleBarOptions)MemberwiseClone();
}

public enum ScaleBarLocation
{
    UpperRight,
    UpperLeft,
    LowerLeft,
    LowerRight,
    Right,
    CenterLeft,
    CenterRight,
    LowerCenter,
    UpperCenter,
    Center,
}

public enum SidePlacement
{
    None,
    Bottom,
    Top,
    Left,
    Right,
}

public enum ScaleBarRotation
{
    Horizontal,
    Vertical,
}
