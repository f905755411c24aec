/*
 * Holds a calibration's Dx, its units (µm unless set) and an optional preset name.
 */
namespace ScaleBarCSharp.Forms;

public sealed class CalibrationResult
{
    public double Dx { get; init; }
    public string Units { get; init; } = "µm";
    public string? PresetName { get; init; }
}
