using System;
using System.Windows.Input;
using NHotkey;
using NHotkey.Wpf;
using Serilog;

namespace Tordedex.Core;

public class TordedexHotkeyManager : IDisposable
{
    private const string HotkeyName = "TordedexToggle";
    private IHotkeyCallback? _callback;
    private bool _registered;

    // Escape cancels an in-progress recording without transcribing. Kept separate from the main
    // toggle hotkey so users who bind a modifier combo don't have to use Escape as part of it.
    private const string CancelHotkeyName = "TordedexCancel";
    private Action? _cancelCallback;
    private bool _cancelRegistered;

    public bool IsRegistered => _registered;

    /// <summary>
    /// Registers the global hotkey. Throws <see cref="HotkeyAlreadyRegisteredException"/>
    /// when another app owns the combo — caller is expected to catch and surface a
    /// rebind prompt instead of crashing the settings save.
    /// </summary>
    public void Register(string keyName, string modifierNames, IHotkeyCallback callback)
    {
        // The callback is stored before parsing, so it is kept even when a bad key or modifier
        // name makes this method throw.
        _callback = callback;

        var key = HotkeyParser.ParseKey(keyName);
        var modifiers = HotkeyParser.ParseModifiers(modifierNames);
        try
        {
            // AddOrReplace reuses the same name, so registering again swaps the previous toggle
            // binding without calling Unregister first.
            HotkeyManager.Current.AddOrReplace(HotkeyName, key, modifiers, OnHotkeyPressed);
            _registered = true;
            Log.Information("[HOTKEY] Registered {Modifiers}+{Key}", modifierNames, keyName);
        }
        catch (HotkeyAlreadyRegisteredException)
        {
            _registered = false;
            var suggestion = HotkeyConflictDetector.SuggestAlternative(key, modifiers);
            Log.Warning("[HOTKEY] {Modifiers}+{Key} already in use — try {Suggestion}", modifierNames, keyName, suggestion);
            // The exception is rethrown with _registered left false, so the caller still decides
            // how to prompt for a rebind. The suggestion only goes to the log.
            throw;
        }
    }

    public void Unregister()
    {
        if (!_registered)
        {
            return;
        }

        HotkeyManager.Current.Remove(HotkeyName);
        _registered = false;
        Log.Information("[HOTKEY] Unregistered");
    }

    public void RegisterCancelHotkey(Action callback)
    {
        // A repeat call while registered returns early and keeps the first callback, not the one
        // passed in now.
        if (_cancelRegistered)
        {
            return;
        }

        _cancelCallback = callback;
        try
        {
            HotkeyManager.Current.AddOrReplace(CancelHotkeyName, Key.Escape, ModifierKeys.None, OnCancelPressed);
            _cancelRegistered = true;
        }
        catch (Exception ex)
        {
            // Escape may already be claimed by another app (rare). Cancel just won't work this
            // session — recording still runs and re-registers the hotkey on the next attempt.
            Log.Warning(ex, "[HOTKEY] Failed to register Escape");
        }
    }

    public void UnregisterCancelHotkey()
    {
        if (!_cancelRegistered)
        {
            return;
        }

        try
        {
            // Any exception from Remove is swallowed so the flag below is still cleared and later
            // registration can retry.
            HotkeyManager.Current.Remove(CancelHotkeyName);
        }
        catch
        {
            // Already gone (e.g. registration never succeeded).
        }

        _cancelRegistered = false;
    }

    private void OnCancelPressed(object? sender, HotkeyEventArgs e)
    {
        // Marking the event handled stops the key press from also being processed as ordinary
        // input by the application.
        e.Handled = true;
        _cancelCallback?.Invoke();
    }

    private void OnHotkeyPressed(object? sender, HotkeyEventArgs e)
    {
        e.Handled = true;
        _callback?.OnHotkeyPressed();
    }

    public void Dispose()
    {
        // Both hotkeys are removed, so a registered Escape does not outlive the manager.
        Unregister();
        UnregisterCancelHotkey();
    }
}
