using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// Keeps the calibration presets in a JSON file in the user's local application data folder.
/// </summary>
public static class PresetStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScaleBarApp", "presets.json");

    private static readonly DataContractJsonSerializer Serializer = new(typeof(List<CalibrationPreset>));

    /// <summary>Never throws: a missing or unreadable file gives an empty list.</summary>
    public static List<CalibrationPreset> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<CalibrationPreset>();
            using var stream = File.OpenRead(FilePath);
            return Serializer.ReadObject(stream) as List<CalibrationPreset> ?? new List<CalibrationPreset>();
        }
        catch
        {
            return new List<CalibrationPreset>();
        }
    }

    public static void Save(List<CalibrationPreset> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        using var stream = File.Create(FilePath);
        Serializer.WriteObject(stream, list);
    }

    /// <summary>Replaces the preset with the same name (compared ordinally) or appends it.</summary>
    public static void Upsert(List<CalibrationPreset> list, CalibrationPreset p)
    {
        int i = list.FindIndex(x => string.Equals(x.Name, p.Name, StringComparison.Ordinal));
        if (i >= 0) list[i] = p;
        else list.Add(p);
    }
}
