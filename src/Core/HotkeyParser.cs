/*
 * Turns settings text into WPF key and modifier values, throwing ArgumentException on any unknown
 * token so hotkey registration fails before reaching the system.
 */
using System;
using System.Windows.Input;

namespace Tordedex.Core;

public static class HotkeyParser
{
    public static ModifierKeys ParseModifiers(string modifiers)
    {
        var result = ModifierKeys.None;
        // Modifier names are case-sensitive, unlike ParseKey: "Ctrl + Shift" gives Control|Shift,
        // but an empty string yields one empty part and throws.
        foreach (var part in modifiers.Split('+', StringSplitOptions.TrimEntries))
        {
            result |= part switch
            {
                "Alt" => ModifierKeys.Alt,
                "Control" or "Ctrl" => ModifierKeys.Control,
                "Shift" => ModifierKeys.Shift,
                "Windows" or "Win" => ModifierKeys.Windows,
                _ => throw new ArgumentException($"Unknown modifier: {part}"),
            };
        }

        return result;
    }

    public static Key ParseKey(string key)
    {
        if (Enum.TryParse<Key>(key, ignoreCase: true, out var result))
        {
            return result;
        }

        throw new ArgumentException($"Unknown key: {key}");
    }
}
