using System;

namespace ScaleBarCSharp.ScaleBar;

/// <summary>
/// Turns a pixel size into a bar: the pixel length for a fixed value, or the "nice" value and its
/// pixel length closest below a target length.
/// </summary>
public static class ScaleBarCalculator
{
    private static readonly double[] NiceValues = [1, 2, 5, 10, 20, 25, 50, 100, 200, 500];

    /// <summary>Pixel length of <paramref name="value" /> given in units, at dx baseUnits per pixel.</summary>
    public static double CalculateExactLength(double value, string units, string baseUnits, double dx, Dimension dim) =>
        dim.Convert(value, units, baseUnits) / dx;

    /// <summary>
    /// The target length (targetPx × dx) is re-expressed in a preferred unit and rounded down to
    /// the largest nice value, e.g. 300 µm gives 200 µm and 3500 µm gives 2 mm.
    /// </summary>
    public static (double lengthPx, double value, string units) CalculateBestLength(
        double dx, double targetPx, string units, Dimension dim)
    {
        var (target, preferred) = dim.CalculatePreferred(targetPx * dx, units);
        // Values outside 1..1000 (beyond the largest or smallest unit) use the same nice values
        // shifted by powers of 1000.
        double scale = Math.Pow(1000, Math.Floor(Math.Log10(target) / 3));
        double value = NiceValues[0] * scale;
        foreach (var nice in NiceValues)
        {
            if (nice * scale <= target * (1 + 1e-9)) value = nice * scale;
        }
        return (CalculateExactLength(value, preferred, units, dx, dim), value, preferred);
    }
}
