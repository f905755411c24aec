using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ScaleBarCSharp.ScaleBar;

/// <summary>
/// A physical dimension: its units, each with a factor to the base unit and the text drawn for
/// it, and the units a bar value may be given in.
/// </summary>
public abstract class Dimension
{
    private sealed class Unit
    {
        internal double Factor;
        internal string Text;
        internal bool Preferred;
    }

    private readonly Dictionary<string, Unit> _units = new();

    protected void AddUnits(string units, double factor, string? text = null, bool preferred = false)
    {
        _units[units] = new Unit { Factor = factor, Text = text ?? units, Preferred = preferred };
    }

    public static Dimension CreateDimension(string name) => name switch
    {
        "si-length" => new SILengthDimension(),
        _ => throw new ArgumentException($"Unknown dimension ({name})"),
    };

    public bool IsValidUnits(string units) => units != null && _units.ContainsKey(units);

    public double Convert(double value, string fromUnits, string toUnits) =>
        value * Get(fromUnits).Factor / Get(toUnits).Factor;

    /// <summary>
    /// Re-expresses a value in the largest preferred unit (or the given one) that keeps it at 1 or
    /// more, e.g. 2500 µm becomes 2.5 mm; below every unit the smallest one is used.
    /// </summary>
    public (double value, string units) CalculatePreferred(double value, string units)
    {
        double baseValue = value * Get(units).Factor;
        var candidates = _units.Where(u => u.Value.Preferred || u.Key == units)
            .OrderBy(u => u.Value.Factor).ToList();
        var best = candidates[0];
        foreach (var u in candidates)
        {
            // The small tolerance keeps 1000 µm from staying 999.999… µm through rounding.
            if (u.Value.Factor <= baseValue * (1 + 1e-9)) best = u;
        }
        return (baseValue / best.Value.Factor, best.Key);
    }

    /// <summary>The unit as it is drawn (plain text, as GDI+ draws no markup).</summary>
    public string ToLatex(string units) => Get(units).Text;

    public string CreateLabel(double value, string unitRepr) =>
        $"{value.ToString("0.###", CultureInfo.InvariantCulture)} {unitRepr}";

    private Unit Get(string units) =>
        units != null && _units.TryGetValue(units, out var u) ? u : throw new ArgumentException($"Invalid unit ({units})");
}

/// <summary>
/// Length in SI units, based on the metre. "um" and the Greek "μm" are accepted for micrometres
/// and drawn as "µm".
/// </summary>
public sealed class SILengthDimension : Dimension
{
    public SILengthDimension()
    {
        AddUnits("nm", 1e-9, preferred: true);
        AddUnits("µm", 1e-6, preferred: true);
        AddUnits("um", 1e-6, "µm");
        AddUnits("μm", 1e-6, "µm");
        AddUnits("mm", 1e-3, preferred: true);
        AddUnits("cm", 1e-2);
        AddUnits("dm", 1e-1);
        AddUnits("m", 1, preferred: true);
        AddUnits("km", 1e3, preferred: true);
    }
}
