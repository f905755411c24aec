namespace ScaleBarCSharp.ScaleBar;

/// <summary>
/// Stands in for Math.Clamp, which net48 lacks. Callers keep min ≤ max, so unlike Math.Clamp
/// nothing is thrown: a value below min gives min, one above max gives max.
/// </summary>
public static class MathEx
{
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

    public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
}
