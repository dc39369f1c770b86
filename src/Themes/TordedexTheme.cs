using System.Windows;
using System.Windows.Media;
using Serilog;

namespace Tordedex.Themes;

public enum Appearance { Dark, Light, System }

public enum AccentColor { Copper, Amber, Teal, Sage, Indigo, Blue, Mauve, Rose }

/// <summary>
/// Swaps the brushes that App.xaml defines and the windows read through DynamicResource, so an
/// open window follows a change at once.
/// </summary>
public static class TordedexTheme
{
    private const string BackgroundKey = "BackgroundBrush";
    private const string SurfaceKey = "SurfaceBrush";
    private const string ForegroundKey = "ForegroundBrush";
    private const string MutedKey = "MutedBrush";
    private const string AccentKey = "AccentBrush";

    // Background, surface, foreground, muted text.
    private static readonly string[] DarkPalette = { "#1E1E1E", "#2A2A2A", "#F0F0F0", "#A0A0A0" };
    private static readonly string[] LightPalette = { "#FAFAFA", "#FFFFFF", "#1E1E1E", "#6B6B6B" };

    /// <summary>Unknown names fall back to System, the settings default.</summary>
    public static Appearance ParseAppearance(string name) =>
        Enum.TryParse<Appearance>(name, ignoreCase: true, out var a) && Enum.IsDefined(a) ? a : Appearance.System;

    /// <summary>Unknown names fall back to Copper, the settings default.</summary>
    public static AccentColor ParseAccent(string name) =>
        Enum.TryParse<AccentColor>(name, ignoreCase: true, out var c) && Enum.IsDefined(c) ? c : AccentColor.Copper;

    public static void SetTheme(Appearance appearance)
    {
        var app = Application.Current;
        if (app == null) return;

        var dark = appearance switch
        {
            Appearance.Dark => true,
            Appearance.Light => false,
            _ => !SystemUsesLightTheme(),
        };
        var palette = dark ? DarkPalette : LightPalette;
        // New brush objects, not edits of the old ones: resources loaded from XAML are frozen,
        // and replacing the entry is what DynamicResource listens for.
        app.Resources[BackgroundKey] = Brush(palette[0]);
        app.Resources[SurfaceKey] = Brush(palette[1]);
        app.Resources[ForegroundKey] = Brush(palette[2]);
        app.Resources[MutedKey] = Brush(palette[3]);
        Log.Information("[THEME] Appearance {Appearance} ({Mode})", appearance, dark ? "dark" : "light");
    }

    public static void SetAccent(AccentColor accent)
    {
        var app = Application.Current;
        if (app == null) return;

        app.Resources[AccentKey] = Brush(accent switch
        {
            AccentColor.Amber => "#E0A030",
            AccentColor.Teal => "#2A9D8F",
            AccentColor.Sage => "#7FA07A",
            AccentColor.Indigo => "#5C6BC0",
            AccentColor.Blue => "#3B82F6",
            AccentColor.Mauve => "#9C6B98",
            AccentColor.Rose => "#E36588",
            _ => "#C87533",
        });
    }

    /// <summary>
    /// Windows' "app mode" choice: AppsUseLightTheme is 0 for dark, 1 for light. A missing value
    /// (older Windows) or an unreadable key means light, the Windows default.
    /// </summary>
    private static bool SystemUsesLightTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is not int v || v != 0;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[THEME] Could not read the system app theme");
            return true;
        }
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
