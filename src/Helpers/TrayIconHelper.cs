/*
 * Returns a tray icon for a state string: "recording" gets the recording icon and any other state
 * gets the idle one. Each result is cached by its state string, so repeated calls return the same
 * Icon instance. When loading fails, the system application icon is returned and cached in its
 * place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using Serilog;

namespace Tordedex.Helpers;

/// <summary>
/// Loads tray icons from embedded resources (.ico shipped in
/// Tordedex/Resources/) rather than synthesizing them at runtime.
/// </summary>
public static class TrayIconHelper
{
    private static readonly Dictionary<string, Icon> _cache = new();

    public static Icon GetIcon(string state)
    {
        if (_cache.TryGetValue(state, out var cached))
            return cached;

        var icon = state == "recording"
            ? LoadEmbeddedIcon("tray-recording.ico")
            : LoadEmbeddedIcon("tray-idle.ico");

        _cache[state] = icon;
        return icon;
    }

    private static Icon LoadEmbeddedIcon(string fileName)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/Tordedex;component/Resources/{fileName}", UriKind.Absolute);
            var info = System.Windows.Application.GetResourceStream(uri)
                ?? throw new FileNotFoundException(fileName);

            // The resource stream is copied into memory and rewound to position zero so the Icon
            // constructor reads the whole file from its start.
            using var ms = new MemoryStream();
            info.Stream.CopyTo(ms);
            ms.Position = 0;
            return new Icon(ms);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TRAY] Failed to load {Icon}, falling back to default", fileName);
            return System.Drawing.SystemIcons.Application;
        }
    }
}
