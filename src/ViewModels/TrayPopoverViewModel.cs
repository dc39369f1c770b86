/*
 * Keeps a snapshot of license, usage, settings and history state for the tray popover, and sends
 * its button commands to callbacks supplied by the host. The constructor stores the services and
 * callbacks, then calls Refresh once so every bound property has a value before the window binds
 * to it. Refresh overwrites each property on every call, so calling it again is how the view is
 * updated. Retrying an entry awaits the host's retry callback and then calls Refresh again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordedex.Core;
using Tordedex.Services;

namespace Tordedex.ViewModels;

/// <summary>
/// Backs the custom tray popover window: tier badge, word counter, status
/// line, primary actions (settings / history / recording toggle), and the 3
/// most-recent transcriptions.
///
/// State is rebuilt in <see cref="Refresh"/> from primitive reads, with no
/// long-lived service subscriptions.
/// </summary>
public partial class TrayPopoverViewModel : ObservableObject
{
    private readonly LicenseManager _license;
    private readonly UsageTracker _usage;
    private readonly HistoryService _history;
    private readonly SettingsService _settings;
    private readonly Action _onOpenSettings;
    private readonly Action _onOpenHistory;
    private readonly Action _onOpenAbout;
    private readonly Action _onToggleRecording;
    private readonly Action _onCheckForUpdates;
    private readonly Action _onOpenUpgrade;
    private readonly Action _onQuit;
    /// <summary>
    /// Optional; when it is null, RetryEntry returns without doing anything.
    /// </summary>
    private readonly Func<HistoryEntry, System.Threading.Tasks.Task>? _onRetry;

    [ObservableProperty] private string _tierBadge = "";
    [ObservableProperty] private string _trialDaysText = "";
    [ObservableProperty] private string _wordsThisMonthValue = "";
    [ObservableProperty] private string _timeSavedValue = "";
    [ObservableProperty] private string _hotkeyHint = "";
    [ObservableProperty] private string _holdToTalkHint = "";
    [ObservableProperty] private string _micName = "";

    /// <summary>True if the user is on the Free tier with a word limit.</summary>
    [ObservableProperty] private bool _showQuotaBadge;
    [ObservableProperty] private string _quotaProgressText = "";
    [ObservableProperty] private bool _isAtQuota;
    [ObservableProperty] private bool _isNearQuota;

    public ObservableCollection<HistoryEntry> RecentEntries { get; } = new();

    public TrayPopoverViewModel(
        LicenseManager license,
        UsageTracker usage,
        HistoryService history,
        SettingsService settings,
        Action onOpenSettings,
        Action onOpenHistory,
        Action onOpenAbout,
        Action onToggleRecording,
        Action onCheckForUpdates,
        Action onOpenUpgrade,
        Action onQuit,
        Func<HistoryEntry, System.Threading.Tasks.Task>? onRetry = null)
    {
        _license = license;
        _usage = usage;
        _history = history;
        _settings = settings;
        _onOpenSettings = onOpenSettings;
        _onOpenHistory = onOpenHistory;
        _onOpenAbout = onOpenAbout;
        _onToggleRecording = onToggleRecording;
        _onCheckForUpdates = onCheckForUpdates;
        _onOpenUpgrade = onOpenUpgrade;
        _onQuit = onQuit;
        _onRetry = onRetry;

        // Fills the properties at construction so the first binding doesn't show empty strings.
        Refresh();
    }

    /// <summary>Pull the latest snapshot from each underlying service.</summary>
    public void Refresh()
    {
        TierBadge = _license.CurrentTier.ToString();
        // The pattern match binds li only when Info is non-null, so the trial text appears only
        // for a Free license with at least one trial day left.
        TrialDaysText = _license.Info is { } li && _license.CurrentTier == LicenseTier.Free && li.TrialDaysRemaining > 0
            ? $"{li.TrialDaysRemaining} trial days left"
            : "";

        WordsThisMonthValue = $"{_usage.WordsLifetime:N0}";
        TimeSavedValue = UsageTracker.FormatSecondsSaved(_usage.SecondsSavedLifetime);

        var isFree = _license.CurrentTier == LicenseTier.Free;
        var used = _license.WordsUsedThisWeek;
        var limit = _license.WordsLimit;
        // Any limit of zero or less hides all quota UI, so a zero limit counts as unlimited rather
        // than always exhausted.
        ShowQuotaBadge = isFree && limit > 0;
        IsAtQuota = isFree && limit > 0 && used >= limit;
        // The cast to double avoids integer division. With limit 2000 and used 1600, 1600/2000 is
        // 0 as integers but 0.8 as doubles, so the near-quota flag turns on. At used 2000
        // IsAtQuota is set and this flag goes off.
        IsNearQuota = isFree && limit > 0 && used < limit && (double)used / limit >= 0.8;
        // IsAtQuota is checked first so "Quota reached" replaces the counter once the limit is
        // hit.
        QuotaProgressText = IsAtQuota
            ? "Quota reached"
            : ShowQuotaBadge
                ? $"{used:N0} of {limit:N0} this week"
                : "";

        HotkeyHint = _settings.HotkeyModifiers + " + " + _settings.HotkeyKey;
        // Shows "Off" either when hold-to-talk is disabled or when no key is set.
        HoldToTalkHint = _settings.HoldToTalkEnabled && !string.IsNullOrEmpty(_settings.HoldToTalkKey)
            ? _settings.HoldToTalkKey
            : "Off";
        MicName = RecordingController.ResolveMicName(_settings.AudioInputDeviceId);

        // The collection is cleared first so repeated refreshes don't stack duplicate entries.
        RecentEntries.Clear();
        // Takes the last three items of Entries, with the final item shown first. If there are
        // fewer than three, all of them are shown.
        foreach (var entry in _history.Entries.AsEnumerable().Reverse().Take(3))
        {
            RecentEntries.Add(entry);
        }
    }

    /// <summary>
    /// The toolkit generates an OpenSettingsCommand property from this method. Each method below
    /// gets a matching command named after it.
    /// </summary>
    [RelayCommand]
    private void OpenSettings() => _onOpenSettings();

    [RelayCommand]
    private void OpenHistory() => _onOpenHistory();

    [RelayCommand]
    private void OpenAbout() => _onOpenAbout();

    [RelayCommand]
    private void ToggleRecording() => _onToggleRecording();

    [RelayCommand]
    private void CheckForUpdates() => _onCheckForUpdates();

    [RelayCommand]
    private void OpenUpgrade() => _onOpenUpgrade();

    [RelayCommand]
    private void Quit() => _onQuit();

    [RelayCommand]
    private void CopyEntry(HistoryEntry? entry)
    {
        if (entry is null || string.IsNullOrEmpty(entry.Text)) return;
        // Clipboard.SetText can throw when another process holds the clipboard. The error is
        // swallowed, so the copy just does nothing.
        try { Clipboard.SetText(entry.Text); } catch { /* clipboard busy — silent */ }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RetryEntry(HistoryEntry? entry)
    {
        if (entry is null || _onRetry is null) return;
        await _onRetry(entry);
        // Refresh runs only after the retry completes, so the recent list and counters show its
        // result. If the callback throws, the refresh is skipped.
        Refresh();
    }
}
