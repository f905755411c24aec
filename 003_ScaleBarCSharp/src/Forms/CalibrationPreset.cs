using System.Runtime.Serialization;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// A named calibration (for example an objective's magnification): the pixel size Dx in Units per
/// pixel. Shown by its name in the preset lists.
/// </summary>
[DataContract]
public sealed class CalibrationPreset
{
    [DataMember] public string Name { get; set; }
    [DataMember] public double Dx { get; set; }
    /// <summary>Older presets may hold "um" for micrometres.</summary>
    [DataMember] public string Units { get; set; } = "µm";

    public override string ToString() => Name;
}
