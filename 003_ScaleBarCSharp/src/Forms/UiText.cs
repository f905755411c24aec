using System;
using System.Globalization;

namespace ScaleBarCSharp.Forms;

/// <summary>
/// The interface language, "zh" or "en". Program sets it from --language before MainForm's
/// captions are built; without it the UI culture decides (Chinese for zh, else English).
/// </summary>
public static class UiText
{
    public static string Language { get; private set; } = Normalize(CultureInfo.CurrentUICulture.Name);

    /// <summary>Accepts any case and a region suffix ("zh-CN", "EN-us").</summary>
    public static void SetLanguage(string code) => Language = Normalize(code);

    public static string T(string zh, string en) => Language == "zh" ? zh : en;

    private static string Normalize(string code) =>
        code != null && code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh" : "en";
}
