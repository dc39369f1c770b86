using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Tordedex.Core;

/// <summary>
/// Pure decision logic for hotkey collisions. Two cases:
/// <list type="bullet">
///   <item>Edit-time self-conflict — user is picking a new Activation Hotkey
///         that matches the current Recording Hold Key; the recording watcher
///         would fire onHold first and the toggle hotkey would never execute,
///         so reject before the hotkey manager commits.</item>
///   <item>Register-time hard collision — another app already owns the combo;
///         surface NHotkey's HotkeyAlreadyRegisteredException with a suggestion
///         rather than failing silently.</item>
/// </list>
/// </summary>
public static class HotkeyConflictDetector
{
    /// <summary>
    /// Returns true when the activation hotkey (unmodified key, nothing else held)
    /// would collide with a bare-key Recording Hold Key. Modifier+key combos never
    /// self-conflict because the recording watcher only sees the unmodified key.
    /// </summary>
    public static bool HasSelfConflict(Key hotkeyKey, ModifierKeys hotkeyMods, string holdKeyName)
    {
        // A hotkey with any modifier never counts as a self-conflict, because the hold key is
        // compared only as a bare key name.
        if (hotkeyMods != ModifierKeys.None)
        {
            return false;
        }

        // Key.ToString yields enum names such as "RightCtrl", while the hold key setting may spell
        // it "RightControl". Both sides are normalized so either spelling matches.
        var normalizedKey = NormalizeKeyName(hotkeyKey.ToString());
        var normalizedHold = NormalizeKeyName(holdKeyName);
        return string.Equals(normalizedKey, normalizedHold, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeKeyName(string name)
        => name.Replace("RightCtrl", "RightControl", StringComparison.OrdinalIgnoreCase)
               .Replace("LeftCtrl", "LeftControl", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces a human-readable alternative when a hotkey registration collides
    /// with another app: the first modifier variant of the same key that differs
    /// from the requested modifiers. F16 is the last resort because it's rarely used.
    /// </summary>
    public static string SuggestAlternative(Key requestedKey, ModifierKeys requestedMods)
    {
        var candidates = new (ModifierKeys mods, Key key)[]
        {
            (ModifierKeys.Control | ModifierKeys.Shift, requestedKey),
            (ModifierKeys.Control | ModifierKeys.Alt, requestedKey),
            (ModifierKeys.Alt | ModifierKeys.Shift, requestedKey),
            (ModifierKeys.Shift | ModifierKeys.Windows, requestedKey),
        };

        // The candidates are all distinct, so at most one can equal the requested modifiers. For
        // example, a requested Ctrl+Shift+F9 skips the first candidate and returns "Ctrl + Alt +
        // F9".
        foreach (var (mods, key) in candidates)
        {
            if (mods != requestedMods)
            {
                return FormatCombo(key, mods);
            }
        }

        return "F16";
    }

    /// <summary>
    /// Modifiers are always listed as Ctrl, Alt, Shift, Win, whatever order the flags were set in.
    /// For example, Shift|Windows with F9 gives "Shift + Win + F9".
    /// </summary>
    private static string FormatCombo(Key key, ModifierKeys mods)
    {
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join(" + ", parts);
    }
}
