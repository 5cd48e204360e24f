/*
 * Switches the app between a light and a dark palette at run time. Each dictionary key is both a
 * light hex color and the suffix of ThemeColor and ThemeBrush resources. Apply rewrites those
 * resources, the brand gradient and the system brushes, and sets each open window's title bar;
 * Track handles later windows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Garvibex.Converter.Desktop;

internal static class ThemePalette
{
    /// <summary>
    /// Only the exact string "Dark" counts as dark; any other value gives light colors and a light
    /// title bar.
    /// </summary>
    private static string currentTheme = "Light";
    /// <summary>
    /// Maps each light color (key, hex without '#') to its dark replacement; light mode reuses the
    /// key, so only dark values are stored. FAFFFFFF includes alpha.
    /// </summary>
    private static readonly Dictionary<string, string> Dark = new()
    {
        ["F14F04"] = "#FF8C51", ["BA264B"] = "#FF80A9", ["0334B4"] = "#79B6FF",
        ["27282B"] = "#111827", ["283B73"] = "#000000", ["FFF3EF"] = "#1C1823",
        ["EEF2FF"] = "#1A2943", ["EBF1FF"] = "#15243B", ["243C55"] = "#E5EDF8",
        ["253147"] = "#E5EDF8", ["34435D"] = "#E5EDF8", ["6C7890"] = "#A8B7CE",
        ["8992A4"] = "#A8B7CE", ["78859B"] = "#A8B7CE", ["69758A"] = "#A8B7CE",
        ["758096"] = "#A8B7CE", ["FDFEFF"] = "#151D29",
        ["F7F7FC"] = "#131B29", ["F6F7FB"] = "#111722", ["F2F5FA"] = "#263245",
        ["F8FAFD"] = "#202938", ["DDE4EF"] = "#39465B", ["DAE1F6"] = "#39465B",
        ["E8EBF1"] = "#39465B", ["E5E7F0"] = "#39465B", ["F3CEC5"] = "#39465B",
        ["DCE1EB"] = "#39465B", ["E1E6EF"] = "#39465B",
        ["EDF0F5"] = "#39465B", ["56657D"] = "#BECCE0", ["FFFFFF"] = "#1C2330",
        ["455169"] = "#CCD6E6", ["A72D58"] = "#FF80A9", ["B83359"] = "#FF80A9",
        ["AB3E77"] = "#EE86B9", ["965C00"] = "#FFD48A", ["9D3423"] = "#FFB4A6",
        ["2D66B3"] = "#79B6FF", ["FAFFFFFF"] = "#FA1C2330",
        ["FFF1EE"] = "#392128"
    };
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);
    public static void Track(Window window)
    {
        // The handle is zero until the native window exists, so the title bar is reapplied on
        // SourceInitialized; the direct call covers windows already shown.
        window.SourceInitialized += (_, _) => ApplyTitleBar(window);
        ApplyTitleBar(window);
    }
    public static void ApplyTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return;
        var useDark = currentTheme == "Dark" ? 1 : 0;
        _ = DwmSetWindowAttribute(handle, 20, ref useDark, sizeof(int));
    }
    public static void Apply(string theme)
    {
        currentTheme = theme;
        foreach (Window window in Application.Current.Windows) ApplyTitleBar(window);
        var resources = Application.Current.Resources;
        SolidColorBrush Brush(string key) => (SolidColorBrush)resources["ThemeBrush" + key];
        foreach (var pair in Dark)
        {
            // For example, key F14F04 yields #FF8C51 in dark mode and #F14F04 otherwise.
            var next = (Color)ColorConverter.ConvertFromString(theme == "Dark" ? pair.Value : "#" + pair.Key);
            resources["ThemeColor" + pair.Key] = next;
            if (resources["ThemeBrush" + pair.Key] is SolidColorBrush brush)
            {
                // A frozen brush cannot be changed, so it is replaced; an unfrozen one is
                // recolored in place so existing users update.
                if (brush.IsFrozen) resources["ThemeBrush" + pair.Key] = new SolidColorBrush(next); else brush.Color = next;
            }
        }
        // Must run after the loop because the stops read the just-updated ThemeColor values; at
        // most three stops change.
        if (resources["BrandGradient"] is LinearGradientBrush gradient && !gradient.IsFrozen)
        {
            string[] brand = ["F14F04", "BA264B", "0334B4"];
            for (var i = 0; i < Math.Min(brand.Length, gradient.GradientStops.Count); i++)
                gradient.GradientStops[i].Color = (Color)resources["ThemeColor" + brand[i]];
        }
        // Points the system color keys at theme brushes so stock controls follow the palette,
        // reading brushes already replaced above.
        resources[SystemColors.WindowBrushKey] = Brush("FFFFFF");
        resources[SystemColors.WindowTextBrushKey] = Brush("253147");
        resources[SystemColors.ControlBrushKey] = Brush("F6F7FB");
        resources[SystemColors.ControlTextBrushKey] = Brush("253147");
        resources[SystemColors.MenuBrushKey] = Brush("FFFFFF");
        resources[SystemColors.MenuTextBrushKey] = Brush("253147");
        resources[SystemColors.HighlightBrushKey] = Brush("EEF2FF");
        resources[SystemColors.HighlightTextBrushKey] = Brush("253147");
        resources[SystemColors.InactiveSelectionHighlightBrushKey] = Brush("EEF2FF");
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brush("253147");
    }
}
