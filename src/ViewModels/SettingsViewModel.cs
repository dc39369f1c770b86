using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Tordedex.Core;
using Tordedex.Services;
using Tordedex.Themes;
using Tordedex.Transcription;
using Tordedex.Views;

namespace Tordedex.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly TordedexHotkeyManager _hotkeyManager;
    private readonly LicenseManager? _licenseManager;
    private readonly WhisperModelManager _modelManager;

    // Surfaces the Whisper.net model downloader's state on the General tab.
    // The user hits "Download" once and the model lands on disk.
    [ObservableProperty] private string _modelStatusText = "";
    [ObservableProperty] private double _modelDownloadProgress;
    [ObservableProperty] private bool _isModelDownloading;
    [ObservableProperty] private bool _isModelReady;
    [ObservableProperty] private bool _isModelFailed;
    [ObservableProperty] private string _modelErrorText = "";
    [ObservableProperty] private string _selectedWhisperModel = "tiny";
    public WhisperModelOption[] WhisperModelOptions => WhisperModelManager.AvailableModels;

    // ------ Parakeet (local model for supported languages) ------
    // Mirrors the Whisper model status block but for the separate ONNX-based
    // Parakeet transducer model. Surfaced in the Local model card when the
    // selected spoken language is one Parakeet supports.

    [ObservableProperty] private ParakeetModelState _parakeetModelState = ParakeetModelManager.Shared.State;
    [ObservableProperty] private double _parakeetDownloadProgress;
    [ObservableProperty] private string? _parakeetLastError;

    [ObservableProperty] private string _hotkeyKey;
    [ObservableProperty] private string _hotkeyModifiers;

    [ObservableProperty] private ObservableCollection<AudioDevice> _audioDevices = new();
    [ObservableProperty] private string _selectedDeviceId;
    [ObservableProperty] private bool _microphoneError;

    [ObservableProperty] private string _selectedLanguage;
    [ObservableProperty] private string _selectedOutputLanguage = "Same as spoken";
    [ObservableProperty] private bool _canTranslate;
    [ObservableProperty] private bool _showTranslateUpsell;

    // Visual / audio feedback at start / end. The user opts into either signal
    // independently.
    [ObservableProperty] private bool _visualFeedbackEnabled;
    [ObservableProperty] private bool _chirpSoundEnabled;

    // Push-to-talk alternative to the toggle binding. When on, the chosen key
    // press starts a recording, key release stops + transcribes.
    [ObservableProperty] private bool _holdToTalkEnabled;
    [ObservableProperty] private string _holdToTalkKey;

    // Audio retention. 0 means "delete immediately after transcription" (privacy-safe);
    // other values keep WAVs in the audio-history directory until cleanup logic
    // prunes anything older than N days.
    [ObservableProperty] private int _audioRetentionDays;

    public string[] TranscriptionModes { get; } = { "cloud", "local" };
    public string[] Models { get; } = { "whisper-large-v3-turbo", "whisper-large-v3" };
    public string[] Languages { get; } = { "auto", "en", "es", "fr", "de", "it", "pt", "nl", "ja", "zh", "ko", "ru", "ar", "hi", "pl", "sv", "da", "fi", "no", "tr", "cs", "ro", "hu", "el", "he", "th", "uk", "id", "ms", "vi", "ca", "ta", "te", "bn" };
    public string[] LanguageDisplayNames { get; } = { "Auto-detect", "English", "Spanish", "French", "German", "Italian", "Portuguese", "Dutch", "Japanese", "Chinese", "Korean", "Russian", "Arabic", "Hindi", "Polish", "Swedish", "Danish", "Finnish", "Norwegian", "Turkish", "Czech", "Romanian", "Hungarian", "Greek", "Hebrew", "Thai", "Ukrainian", "Indonesian", "Malay", "Vietnamese", "Catalan", "Tamil", "Telugu", "Bengali" };
    public string[] OutputLanguageDisplayNames { get; } = { "Same as spoken", "English" };
    private static readonly string[] OutputLanguageCodes = { "auto", "en" };

    // Keys offered for hold-to-talk.
    public string[] HoldKeyOptions { get; } = { "RightShift", "RightControl", "RightAlt", "F13", "F14", "F15" };

    // "Retention" presents audio disposition after transcription:
    //   0           → delete the WAV immediately after the transcription/history entry
    //                 has been recorded. Privacy-safe — no audio artifacts persist.
    //   1, 7, 30    → keep WAVs in the audio-history folder until cleanup pruning
    //                 removes anything older than N days.
    public int[] RetentionOptions { get; } = { 0, 1, 7, 30 };
    public string[] RetentionDisplayNames { get; } = { "Delete after transcription", "1 day", "7 days", "30 days" };

    public string SelectedRetentionDisplay
    {
        get
        {
            // A stored retention value that is not one of 0, 1, 7 or 30 displays as the first
            // entry. Setting an unknown label stores 0, which means delete after transcription.
            var idx = Array.IndexOf(RetentionOptions, AudioRetentionDays);
            return idx >= 0 ? RetentionDisplayNames[idx] : RetentionDisplayNames[0];
        }
        set
        {
            var idx = Array.IndexOf(RetentionDisplayNames, value);
            AudioRetentionDays = idx >= 0 ? RetentionOptions[idx] : 0;
        }
    }

    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private string _licenseTier = "";
    [ObservableProperty] private bool _showLicenseKeyEntry;
    [ObservableProperty] private bool _showUpgradeLink;
    [ObservableProperty] private string _licenseKey = "";
    [ObservableProperty] private string _licenseMessage = "";

    // Transcription mode selector
    [ObservableProperty] private string _selectedTranscriptionMode;
    [ObservableProperty] private bool _llmFormattingEnabled;
    [ObservableProperty] private bool _localFallbackEnabled;

    // ------ On-device formatting pipeline (Off / Fast / Enhanced) ------
    [ObservableProperty] private bool _localEnhancedEnabled;
    [ObservableProperty] private bool _fastFormatterEnabled;
    [ObservableProperty] private LocalFormattingMode _localFormattingMode;

    // Display-only metadata for the formatting-mode picker. ViewModel doesn't
    // bind to these; XAML iterates `FormattingModeOptions` directly. Kept beside
    // the enum so renaming a mode updates one place.
    public sealed record FormattingModeOption(LocalFormattingMode Value, string Label);
    public static IReadOnlyList<FormattingModeOption> FormattingModeOptions { get; } = new[]
    {
        new FormattingModeOption(LocalFormattingMode.Off, "Off"),
        new FormattingModeOption(LocalFormattingMode.Fast, "Fast"),
        new FormattingModeOption(LocalFormattingMode.Enhanced, "Enhanced"),
    };
    [ObservableProperty] private bool _showTranscriptionModeSelector;
    [ObservableProperty] private bool _showLocalFallback;
    [ObservableProperty] private bool _showLocalEnhancement;
    [ObservableProperty] private bool _showEnhancedDetails;
    [ObservableProperty] private bool _isCloudAllowed;
    // Cloud-side formatting toggle: shown on cloud-capable tiers; on Trial/Pro
    // only while the cloud transcription mode is selected.
    [ObservableProperty] private bool _showCloudFormattingToggle;

    // Embedded Ollama status
    [ObservableProperty] private bool _isOllamaAvailable;
    [ObservableProperty] private bool _isOllamaModelReady;
    [ObservableProperty] private bool _isOllamaPulling;
    [ObservableProperty] private bool _isOllamaInstalling;
    [ObservableProperty] private bool _isOllamaFailed;
    [ObservableProperty] private double _ollamaPullProgress;
    [ObservableProperty] private string _ollamaStatusText = "";
    [ObservableProperty] private string _ollamaProgressPercentText = "";
    [ObservableProperty] private bool _showLowRamWarning;
    [ObservableProperty] private string _lowRamWarningText = "";

    // Fixed label of the on-device formatting model.
    public string OllamaModelLabel => "Gemma 2 2B · ";

    // Small descriptor for the segmented picker, updates as the user toggles.
    public string FormattingModeSubtitle => LocalFormattingMode switch
    {
        LocalFormattingMode.Off => "Raw — no punctuation or capitalization",
        LocalFormattingMode.Fast => "Punctuation + caps, ~10 ms, English only",
        LocalFormattingMode.Enhanced => "Full cleanup: contractions, currency, email layouts. ~5-10s on integrated GPUs, ~1-2s on dedicated GPUs.",
        _ => "",
    };

    // Appearance
    [ObservableProperty] private string _selectedTheme;
    [ObservableProperty] private string _selectedAccentColor;
    public string[] Themes { get; } = { "Dark", "Light", "System" };
    public string[] AccentColors { get; } = { "Copper", "Amber", "Teal", "Sage", "Indigo", "Blue", "Mauve", "Rose" };

    // Start on login (per-user Run key)
    [ObservableProperty] private bool _startOnLogin;

    // Devices (cloud). Each row carries an "is current" flag for the locally-stored
    // device ID so the UI can treat the device this app is running on specially.
    public ObservableCollection<DeviceRow> Devices { get; } = new();
    [ObservableProperty] private bool _showDeviceManagement;
    [ObservableProperty] private bool _isDeviceLoading;
    [ObservableProperty] private string _deviceStatusMessage = "";
    private readonly HttpClient? _licenseHttp;
    private readonly string? _proxyUrl;
    private readonly string? _deviceId;

    public SettingsViewModel(SettingsService settings, TordedexHotkeyManager hotkeyManager, LicenseManager? licenseManager = null, WhisperModelManager? modelManager = null, HttpClient? licenseHttp = null, string? proxyUrl = null, string? deviceId = null)
    {
        _settings = settings;
        _hotkeyManager = hotkeyManager;
        _licenseManager = licenseManager;
        _licenseHttp = licenseHttp;
        _proxyUrl = proxyUrl;
        _deviceId = deviceId;
        _modelManager = modelManager ?? WhisperModelManager.Shared;
        // These handlers subscribe to process-wide singletons and are never removed in the code
        // shown, so each instance keeps receiving their events.
        _modelManager.StateChanged += UpdateModelUi;
        ParakeetModelManager.Shared.StateChanged += OnParakeetStateChanged;
        OnParakeetStateChanged();

        UpdateLicenseDisplay();

        // The constructor writes the backing fields directly, so none of the On…Changed handlers
        // run here. Loading settings does not save, start downloads, or map the formatting mode to
        // its booleans. That is why ShowEnhancedDetails is set by hand.
        _selectedTranscriptionMode = settings.TranscriptionMode;
        _llmFormattingEnabled = settings.LlmFormattingEnabled;
        _localFallbackEnabled = settings.LocalFallbackEnabled;
        _localEnhancedEnabled = settings.LocalEnhancedEnabled;
        _fastFormatterEnabled = settings.FastFormatterEnabled;
        _localFormattingMode = settings.LocalFormattingMode;
        _showEnhancedDetails = _localFormattingMode == LocalFormattingMode.Enhanced;
        _selectedWhisperModel = settings.LocalWhisperModel;
        UpdateTierGating();

        _hotkeyKey = settings.HotkeyKey;
        _hotkeyModifiers = settings.HotkeyModifiers;

        _selectedDeviceId = settings.AudioInputDeviceId ?? "";
        _microphoneError = settings.MicrophoneError;

        _selectedLanguage = LanguageCodeToDisplay(settings.Language);
        _selectedOutputLanguage = OutputCodeToDisplay(settings.OutputLanguage);
        _visualFeedbackEnabled = settings.VisualFeedbackEnabled;
        _chirpSoundEnabled = settings.ChirpSoundEnabled;
        _holdToTalkEnabled = settings.HoldToTalkEnabled;
        _holdToTalkKey = settings.HoldToTalkKey;
        _audioRetentionDays = settings.AudioRetentionDays;
        _selectedTheme = settings.Theme;
        _selectedAccentColor = settings.AccentColor;
        _startOnLogin = settings.StartOnLogin;

        LoadAudioDevices();
        UpdateModelUi();

        // Ollama binds from the singletons. Pinned to the *Shared members
        // so the UI reflects state even if the VM is recreated mid-session.
        OllamaService.Shared.StateChanged += UpdateOllamaUi;
        LocalFormatModelManager.Shared.StateChanged += UpdateOllamaUi;
        // The initial Ollama probe runs off the UI thread so opening Settings does not wait on it.
        // The model check is skipped when the service is not reachable.
        _ = Task.Run(async () =>
        {
            var oll = OllamaService.Shared;
            await oll.CheckHealthAsync();
            if (oll.IsAvailable) await oll.CheckModelAsync();
            UpdateOllamaUi();
            EnsureOllamaReadyIfRequested();
        });
        InitLowRamWarning();
    }

    private void UpdateOllamaUi()
    {
        var app = Application.Current;
        // Manager events can be raised from background download or install threads. The method
        // re-posts itself to the UI dispatcher so the bound properties are only ever set on the UI
        // thread. With no Application, as in tests, it runs inline.
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(UpdateOllamaUi);
            return;
        }
        var oll = OllamaService.Shared;
        var modelMgr = LocalFormatModelManager.Shared;
        IsOllamaAvailable = oll.IsAvailable;
        IsOllamaModelReady = oll.IsModelReady;
        IsOllamaInstalling = oll.IsInstalling;
        IsOllamaPulling = modelMgr.State == LocalFormatModelState.Downloading
                       || modelMgr.State == LocalFormatModelState.Registering;

        // Failed-state should be driven by the model manager OR the toggle-on
        // Ollama install error. We don't want an idle state to look "failed".
        IsOllamaFailed = modelMgr.State == LocalFormatModelState.Failed
                      || (!oll.IsInstalling
                          && !string.IsNullOrEmpty(oll.PullError)
                          && !IsOllamaPulling)
                         || (LocalEnhancedEnabled && !oll.IsAvailable && !oll.IsInstalling && !IsOllamaPulling);

        OllamaPullProgress = modelMgr.DownloadProgress;
        // Progress is a 0–1 fraction, and the cast truncates rather than rounds. For example,
        // 0.437 shows "43%" and 0.999 shows "99%".
        OllamaProgressPercentText = $"{(int)(modelMgr.DownloadProgress * 100)}%";
        // Installing takes precedence over the failure text, and failure takes precedence over the
        // model state. A specific PullError beats both generic failure messages.
        OllamaStatusText = oll.IsInstalling ? "Installing Ollama…"
                         : IsOllamaFailed ? (string.IsNullOrEmpty(oll.PullError) ? (modelMgr.State == LocalFormatModelState.Failed ? "Failed — model download error" : "Failed — Ollama not available") : $"Failed — {oll.PullError}")
                         : modelMgr.State switch
                         {
                             LocalFormatModelState.Downloading => "Downloading",
                             LocalFormatModelState.Registering => "Registering…",
                             LocalFormatModelState.Ready => "Ready",
                             _ => "Not installed (~4.7 GB)",
                         };
    }

    private void EnsureOllamaReadyIfRequested()
    {
        // This does nothing unless Enhanced formatting is on. It is reached from the constructor's
        // startup check, the retry and install commands, and every change to LocalEnhancedEnabled.
        if (!LocalEnhancedEnabled) return;
        _ = Task.Run(async () =>
        {
            var modelMgr = LocalFormatModelManager.Shared;
            var oll = OllamaService.Shared;

            // Two things happen here, in parallel:
            //   1. Kick off the .gguf download (if not already)
            //   2. Install Ollama runtime (if missing)
            // Both run to completion; then the local file is registered with Ollama.

            Task localFormatTask = (modelMgr.State == LocalFormatModelState.NotDownloaded ||
                                    modelMgr.State == LocalFormatModelState.Failed)
                ? modelMgr.DownloadAsync()
                : Task.CompletedTask;

            await oll.CheckHealthAsync();
            Task<bool> ollamaTask = oll.IsAvailable
                ? Task.FromResult(true)
                : oll.InstallViaWingetAsync();

            // Registration needs both the model file on disk and a running Ollama. Waiting on both
            // lets the download and the runtime install overlap instead of running one after the
            // other.
            await Task.WhenAll(localFormatTask, ollamaTask);

            // If the file did not reach Ready (cancelled or failed), the UI is refreshed and
            // registration is skipped.
            if (modelMgr.State != LocalFormatModelState.Ready)
            {
                UpdateOllamaUi();
                return;
            }

            // Re-check now that install (if any) has finished.
            await oll.CheckHealthAsync();
            if (!oll.IsAvailable)
            {
                UpdateOllamaUi();
                return;
            }

            await oll.CheckModelAsync();
            // Registration only happens when Ollama does not already list the model. Registering
            // is set first so the UI shows progress. On failure, RefreshState recomputes the state
            // from disk instead of leaving it stuck in Registering.
            if (!oll.IsModelReady)
            {
                modelMgr.MarkRegistering();
                if (await oll.RegisterLocalFileAsync(modelMgr.ModelFilePath))
                    modelMgr.MarkReady();
                else
                    modelMgr.RefreshState();
            }
            UpdateOllamaUi();
        });
    }

    [RelayCommand]
    private void CancelOllamaPull()
    {
        // Cancelling only stops the GGUF transfer. An Ollama install already in progress is not
        // aborted.
        LocalFormatModelManager.Shared.CancelDownload();
        // The cancel button only stops the GGUF transfer; an Ollama install
        // already in progress is not aborted.
    }

    [RelayCommand]
    private void RetryOllamaPull()
    {
        EnsureOllamaReadyIfRequested();
    }

    [RelayCommand]
    private async Task DeleteOllamaModel()
    {
        // The model is removed from Ollama first, then the local file is deleted.
        await OllamaService.Shared.DeleteModelAsync();
        LocalFormatModelManager.Shared.Delete();
    }

    [RelayCommand]
    private async Task InstallOllama()
    {
        var oll = OllamaService.Shared;
        // The browser is opened only when the install failed and left a PullError. A false result
        // with no error opens nothing.
        if (await oll.InstallViaWingetAsync())
        {
            await oll.CheckModelAsync();
            UpdateOllamaUi();
            EnsureOllamaReadyIfRequested();
        }
        else if (!string.IsNullOrEmpty(oll.PullError))
        {
            // Winget path failed outright — surface the official download
            // page so the user has an explicit next action.
            try { Process.Start(new ProcessStartInfo { FileName = "https://ollama.com/download/windows", UseShellExecute = true }); }
            catch (Exception ex) { Log.Warning(ex, "[OLLAMA] Failed to open fallback URL"); }
        }
    }

    private void InitLowRamWarning()
    {
        var gb = Helpers.SystemMemory.GetTotalGiB();
        // The warning appears only when total memory is known and under 7.5 GiB. For example, 6.9
        // shows "(6.9 GB)", while 7.9 shows nothing. When the size cannot be read, no warning is
        // shown.
        if (gb.HasValue && gb.Value < 7.5)
        {
            ShowLowRamWarning = true;
            LowRamWarningText = $"⚠ Less than 8 GB RAM ({gb.Value:F1} GB) — Ollama may be slow";
        }
    }

    private void UpdateModelUi()
    {
        var app = Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(UpdateModelUi);
            return;
        }
        ModelDownloadProgress = _modelManager.DownloadProgress;
        IsModelDownloading = _modelManager.State == WhisperModelState.Downloading;
        IsModelReady = _modelManager.State == WhisperModelState.Ready;
        IsModelFailed = _modelManager.State == WhisperModelState.Failed;
        ModelErrorText = _modelManager.LastError ?? "";
        // Integer division rounds the size down to whole MiB. For example, 77,691,904 bytes shows
        // "74 MB".
        var mb = _modelManager.ModelSizeBytes / (1024L * 1024L);
        ModelStatusText = _modelManager.State switch
        {
            WhisperModelState.Ready => $"{_modelManager.ModelDisplayName} · {mb} MB · Ready",
            WhisperModelState.Downloading => $"Downloading {_modelManager.ModelDisplayName} — {(int)(ModelDownloadProgress * 100)}%",
            WhisperModelState.Failed => "Download failed",
            _ => $"{_modelManager.ModelDisplayName} · {mb} MB · Not downloaded",
        };
    }

    [RelayCommand]
    private async Task DownloadModel()
    {
        await _modelManager.DownloadAsync();
    }

    [RelayCommand]
    private void CancelDownload()
    {
        _modelManager.CancelDownload();
    }

    [RelayCommand]
    private void DeleteModel()
    {
        _modelManager.Delete();
    }

    private void OnParakeetStateChanged()
    {
        var app = Application.Current;
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(OnParakeetStateChanged);
            return;
        }
        ParakeetModelState = ParakeetModelManager.Shared.State;
        ParakeetDownloadProgress = ParakeetModelManager.Shared.DownloadProgress;
        ParakeetLastError = ParakeetModelManager.Shared.LastError;
    }

    [RelayCommand]
    private async Task DownloadParakeet()
    {
        await ParakeetModelManager.Shared.DownloadAsync();
    }

    [RelayCommand]
    private void CancelParakeetDownload()
    {
        ParakeetModelManager.Shared.CancelDownload();
    }

    [RelayCommand]
    private void DeleteParakeet()
    {
        ParakeetModelManager.Shared.Delete();
    }

    private async Task LoadDevicesAsync()
    {
        // Without the licensing client, the proxy URL or a device ID, this returns quietly and
        // leaves the list and the status message untouched.
        if (_licenseManager == null || _licenseHttp == null || _proxyUrl == null || _deviceId == null) return;
        IsDeviceLoading = true;
        DeviceStatusMessage = "";
        try
        {
            var devices = await _licenseManager.FetchDevicesAsync(_licenseHttp, _proxyUrl, _deviceId);
            // The list is cleared only after the fetch succeeds. A failed fetch keeps the rows
            // already shown.
            Devices.Clear();
            foreach (var d in devices)
            {
                // The device IDs are compared case-insensitively, so the current machine is still
                // flagged if the server returns its ID in different casing.
                bool isCurrent = string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase);
                Devices.Add(new DeviceRow(d.DeviceId, d.Platform, d.LastSeenUtc, d.Name, isCurrent));
            }
            if (Devices.Count == 0)
                DeviceStatusMessage = "No devices registered yet.";
            // DeviceSummaryText is computed from Devices, which raises no property change of its
            // own, so it has to be refreshed by hand after every change to the collection.
            OnPropertyChanged(nameof(DeviceSummaryText));
        }
        catch (Exception ex)
        {
            DeviceStatusMessage = "Couldn't load devices: " + ex.Message;
            Log.Warning(ex, "[SETTINGS] FetchDevices failed");
        }
        finally
        {
            IsDeviceLoading = false;
        }
    }

    // ---------- Devices summary + expand ----------

    [ObservableProperty] private bool _devicesExpanded;

    /// <summary>
    /// Display-only count of active machines bound to this account, with the
    /// device limit when it is known.
    /// </summary>
    public string DeviceSummaryText
    {
        get
        {
            var count = Devices.Count;
            if (count == 0)
                return IsDeviceLoading ? "Loading…" : "—";
            // A missing or non-positive limit shows only the count. For example, 2 devices with
            // limit 3 shows "2 of 3", and with limit 0 it shows "2".
            var limit = _licenseManager?.Info?.DeviceLimit ?? 0;
            if (limit <= 0) return $"{count}";
            return $"{count} of {limit}";
        }
    }

    /// <summary>Manage / Hide toggle label for the Devices button.</summary>
    public string ManageButtonText => DevicesExpanded ? "Hide" : "Manage";

    partial void OnIsDeviceLoadingChanged(bool value) => OnPropertyChanged(nameof(DeviceSummaryText));
    partial void OnDevicesExpandedChanged(bool value) => OnPropertyChanged(nameof(ManageButtonText));

    [RelayCommand]
    private async Task ToggleDevices()
    {
        // Devices are fetched only on the first expand while the list is empty. Later expands
        // reuse the loaded rows until LoadDevices is run. The flag flips after the await, so the
        // panel opens already filled.
        if (!DevicesExpanded && Devices.Count == 0)
        {
            await LoadDevicesAsync();
        }
        DevicesExpanded = !DevicesExpanded;
    }

    [RelayCommand]
    private async Task LoadDevices()
    {
        await LoadDevicesAsync();
    }

    [RelayCommand]
    private async Task DeactivateDevice(DeviceRow row)
    {
        if (row == null || _licenseManager == null || _licenseHttp == null || _proxyUrl == null) return;

        // Removing the device we're running on kills our access — flag it so the user
        // doesn't blindly tap the deactivate button on their own machine.
        if (row.IsCurrent)
        {
            // Every tier other than Local is labelled "Pro" in this prompt.
            var tierLabel = _licenseManager.CurrentTier == Services.LicenseTier.Local ? "Local" : "Pro";
            bool confirmed = ConfirmDialog.Show(
                "Remove this device?",
                $"Removing this device from your license means you'll need to re-activate with your license key to use {tierLabel} features here again.",
                "Remove");
            // Other devices are removed without a prompt. Only the current machine asks for
            // confirmation.
            if (!confirmed) return;
        }

        IsDeviceLoading = true;
        DeviceStatusMessage = "";
        try
        {
            var ok = await _licenseManager.DeactivateDeviceAsync(_licenseHttp, _proxyUrl, row.DeviceId);
            if (ok)
            {
                // On success the row is removed locally instead of refetching the list.
                Devices.Remove(row);
                OnPropertyChanged(nameof(DeviceSummaryText));
            }
            else
            {
                DeviceStatusMessage = "Deactivate failed. Try again.";
            }
        }
        catch (Exception ex)
        {
            DeviceStatusMessage = "Deactivate failed: " + ex.Message;
            Log.Warning(ex, "[SETTINGS] DeactivateDevice failed");
        }
        finally
        {
            IsDeviceLoading = false;
        }
    }

    // Public read-only row for the devices list.
    public record DeviceRow(string DeviceId, string Platform, DateTime? LastSeenUtc, string Name, bool IsCurrent);

    private void UpdateLicenseDisplay()
    {
        if (_licenseManager == null)
        {
            LicenseStatus = "Unknown";
            LicenseTier = "unknown";
            ShowLicenseKeyEntry = true;
            return;
        }

        var tier = _licenseManager.CurrentTier;
        // The lower-cased enum name, for example "pro", is what LicenseTier exposes.
        LicenseTier = tier.ToString().ToLower();
        LicenseStatus = _licenseManager.CurrentTier switch
        {
            Services.LicenseTier.Trial => "Pro Trial",
            Services.LicenseTier.Free => "Tordedex Free",
            Services.LicenseTier.Pro => "Tordedex Pro",
            Services.LicenseTier.Local => "Tordedex Local",
            Services.LicenseTier.Expired => "Expired",
            _ => "Unknown",
        };

        // The key entry and the upgrade link are shown for exactly the same tiers: Trial, Free and
        // Expired.
        ShowLicenseKeyEntry = tier == Services.LicenseTier.Trial || tier == Services.LicenseTier.Free || tier == Services.LicenseTier.Expired;
        ShowUpgradeLink = tier == Services.LicenseTier.Trial || tier == Services.LicenseTier.Free || tier == Services.LicenseTier.Expired;
    }

    [RelayCommand]
    private void OpenUpgrade()
    {
        if (_licenseManager == null) return;
        // Only one purchase window is kept. If one is already open, it is brought forward.
        var existing = Application.Current.Windows.OfType<PurchaseWindow>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }
        var vm = new PurchaseViewModel(_licenseManager, _licenseHttp!, _proxyUrl!, _deviceId!);
        var win = new PurchaseWindow { DataContext = vm };
        // Purchase window is a peer of Settings, not a child — the user might want to
        // keep settings open while waiting on checkout. No owner so it's a top-level.
        win.Show();
    }

    private void UpdateTierGating()
    {
        // With no licence manager, gating behaves as for Trial. The licence card, however, reads
        // "Unknown".
        var tier = _licenseManager?.CurrentTier ?? Services.LicenseTier.Trial;
        IsCloudAllowed = tier == Services.LicenseTier.Trial || tier == Services.LicenseTier.Free || tier == Services.LicenseTier.Pro;
        ShowTranscriptionModeSelector = tier == Services.LicenseTier.Trial || tier == Services.LicenseTier.Pro;
        ShowLocalFallback = tier == Services.LicenseTier.Trial || tier == Services.LicenseTier.Pro;
        CanTranslate = tier == Services.LicenseTier.Trial || tier == Services.LicenseTier.Pro;
        ShowTranslateUpsell = !CanTranslate;
        // Local-tier users always see on-device enhancement. Trial and Pro users see it only while
        // "local" mode is selected.
        ShowLocalEnhancement = tier == Services.LicenseTier.Local
            || ((tier == Services.LicenseTier.Trial || tier == Services.LicenseTier.Pro) && SelectedTranscriptionMode == "local");
        // Operator precedence makes this "not Trial/Pro, or cloud mode selected". The toggle is
        // therefore always shown on Free, and on Trial and Pro only in cloud mode.
        ShowCloudFormattingToggle = IsCloudAllowed
            && (tier != Services.LicenseTier.Trial && tier != Services.LicenseTier.Pro || SelectedTranscriptionMode == "cloud");
        // Device management requires a Pro or Local license and the licensing
        // client. Hide the section otherwise to avoid surfacing a feature the
        // account doesn't own.
        ShowDeviceManagement = (tier == Services.LicenseTier.Pro || tier == Services.LicenseTier.Local)
            && _licenseHttp != null
            && _proxyUrl != null;
    }

    /// <summary>
    /// Switching mode re-runs gating so the enhancement and cloud-formatting cards swap
    /// immediately, before Save.
    /// </summary>
    partial void OnSelectedTranscriptionModeChanged(string value) => UpdateTierGating();

    partial void OnLocalEnhancedEnabledChanged(bool value) => EnsureOllamaReadyIfRequested();

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        if (_licenseManager == null || _licenseHttp == null || _proxyUrl == null || _deviceId == null)
        {
            LicenseMessage = "Licensing unavailable.";
            return;
        }
        // A null key is treated as empty, and surrounding whitespace is stripped before
        // activation.
        var key = (LicenseKey ?? "").Trim();
        if (string.IsNullOrEmpty(key))
        {
            LicenseMessage = "Enter a license key.";
            return;
        }
        LicenseMessage = "Activating…";
        try
        {
            await _licenseManager.ActivateLicenseAsync(_licenseHttp, _proxyUrl, _deviceId, key);
            var tier = _licenseManager.CurrentTier;
            // Activation counts as successful only if the tier afterwards is Pro or Local. Any
            // other resulting tier is reported as rejected, and the key stays in the box.
            if (tier == Services.LicenseTier.Pro || tier == Services.LicenseTier.Local)
            {
                LicenseMessage = $"Activated — {tier}.";
                LicenseKey = "";
                // A Local-tier licence switches to on-device transcription.
                if (tier == Services.LicenseTier.Local)
                {
                    // The mode is persisted at once rather than waiting for Save, so a Local
                    // licence switches to on-device transcription even if the window is closed
                    // unsaved.
                    SelectedTranscriptionMode = "local";
                    _settings.TranscriptionMode = "local";
                    _settings.Save();
                }
                UpdateLicenseDisplay();
                UpdateTierGating();
            }
            else
            {
                LicenseMessage = "Activation rejected. Check the key and try again.";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SETTINGS] Activate failed");
            LicenseMessage = "Activation failed. Check your connection.";
        }
    }

    [RelayCommand]
    private void Save()
    {
        _settings.TranscriptionMode = SelectedTranscriptionMode;
        _settings.LlmFormattingEnabled = LlmFormattingEnabled;
        _settings.LocalFallbackEnabled = LocalFallbackEnabled;
        _settings.LocalEnhancedEnabled = LocalEnhancedEnabled;
        _settings.FastFormatterEnabled = FastFormatterEnabled;

        // A blank hotkey keeps the saved binding, and a null modifiers string keeps the saved
        // modifiers.
        if (!string.IsNullOrWhiteSpace(HotkeyKey))
            _settings.HotkeyKey = HotkeyKey;
        if (HotkeyModifiers != null)
            _settings.HotkeyModifiers = HotkeyModifiers;

        // An empty string is the "System Default" entry.
        _settings.AudioInputDeviceId = SelectedDeviceId;
        // An unrecognised display name is stored as "auto".
        _settings.Language = LanguageDisplayToCode(SelectedLanguage);
        _settings.VisualFeedbackEnabled = VisualFeedbackEnabled;
        _settings.ChirpSoundEnabled = ChirpSoundEnabled;
        _settings.HoldToTalkEnabled = HoldToTalkEnabled;
        // A null hold key is saved as RightControl.
        _settings.HoldToTalkKey = HoldToTalkKey ?? "RightControl";
        _settings.AudioRetentionDays = AudioRetentionDays;
        _settings.Theme = SelectedTheme;
        _settings.AccentColor = SelectedAccentColor;
        _settings.StartOnLogin = StartOnLogin;
        _settings.Save();

        TordedexTheme.SetTheme(TordedexTheme.ParseAppearance(SelectedTheme));
        TordedexTheme.SetAccent(TordedexTheme.ParseAccent(SelectedAccentColor));
        SetStartupRegistration(StartOnLogin);
        Log.Information("[SETTINGS] Saved");

        // Download the Whisper model in the background if a path that needs it is
        // now active. Local-only or local-fallback both require a downloaded model,
        // so kick the download off as part of Save.
        // The task is fire-and-forget; the General tab's existing binding to
        // WhisperModelManager surfaces the progress / completion / failure.
        bool needsModel = _settings.TranscriptionMode == "local"
            || (_settings.TranscriptionMode == "cloud" && _settings.LocalFallbackEnabled)
            || (_licenseManager?.CurrentTier == Services.LicenseTier.Local);
        // The download starts only from NotDownloaded. A model that is Failed, already downloading
        // or Ready is left alone here.
        if (needsModel && _modelManager.State == WhisperModelState.NotDownloaded)
        {
            _ = Task.Run(async () =>
            {
                Log.Information("[MODEL] Settings change triggered Whisper download ({Model})",
                    _modelManager.ModelName);
                try
                {
                    await _modelManager.DownloadAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[MODEL] Post-save download failed");
                }
            });
        }

        // If the enhanced formatter is now enabled, check Ollama and warm the model in
        // the background so the first transcription doesn't pay the cold-start cost.
        if (_settings.LocalEnhancedEnabled)
        {
            _ = Task.Run(async () =>
            {
                var ollama = OllamaService.Shared;
                // Each step runs only if the previous one succeeded. The model is warmed only when
                // the service is up and the model is present.
                bool ready = await ollama.CheckHealthAsync();
                if (ready) ready = await ollama.CheckModelAsync();
                if (ready) await ollama.WarmUpModelAsync();
            });
        }
        if (_settings.FastFormatterEnabled)
        {
            // The warm-up runs on a worker thread, and any exception is logged rather than lost
            // from the unobserved task.
            _ = Task.Run(() =>
            {
                try { FormatChain.Shared.WarmUp(); }
                catch (Exception ex) { Log.Warning(ex, "[FAST] Post-save pre-warm failed"); }
            });
        }
    }

    [RelayCommand]
    private void RefreshDevices()
    {
        LoadAudioDevices();
    }

    private void LoadAudioDevices()
    {
        AudioDevices.Clear();
        // The empty-ID "System Default" entry always comes first, before the enumerated devices,
        // so a saved empty ID matches it.
        AudioDevices.Add(new AudioDevice("", "System Default"));
        foreach (var device in AudioRecorder.GetAvailableDevices())
        {
            AudioDevices.Add(device);
        }
    }

    private string LanguageCodeToDisplay(string code)
    {
        var idx = Array.IndexOf(Languages, code);
        // An unknown stored code displays as "Auto-detect".
        return idx >= 0 ? LanguageDisplayNames[idx] : LanguageDisplayNames[0];
    }

    /// <summary>
    /// True when the selected spoken language (or, for auto-detect, the current
    /// UI culture's language) is supported by Parakeet. The binding flips the
    /// Local model card between the Parakeet and the Whisper variant.
    /// </summary>
    public bool ShowParakeetCard => IsCurrentLanguageParakeet;
    public bool ShowWhisperCard => !IsCurrentLanguageParakeet;

    private bool IsCurrentLanguageParakeet
    {
        get
        {
            var code = LanguageDisplayToCode(SelectedLanguage);
            // In auto-detect mode, the current culture's two-letter language stands in for the
            // spoken language when choosing between the Parakeet and Whisper cards.
            var twoLetterCode = code.Equals("auto", StringComparison.OrdinalIgnoreCase)
                ? System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName
                : code;
            return LocalTranscriptionRouter.ParakeetSupported.Contains(twoLetterCode);
        }
    }

    private string LanguageDisplayToCode(string display)
    {
        var idx = Array.IndexOf(LanguageDisplayNames, display);
        // An unknown display name maps to "auto", which the check above treats as the culture
        // language.
        return idx >= 0 ? Languages[idx] : "auto";
    }

    partial void OnSelectedLanguageChanged(string value)
    {
        // Both card visibilities depend on the language, so both are raised together.
        OnPropertyChanged(nameof(ShowParakeetCard));
        OnPropertyChanged(nameof(ShowWhisperCard));
    }

    private string OutputCodeToDisplay(string code)
    {
        var idx = Array.IndexOf(OutputLanguageCodes, code);
        return idx >= 0 ? OutputLanguageDisplayNames[idx] : OutputLanguageDisplayNames[0];
    }

    private string OutputDisplayToCode(string display)
    {
        var idx = Array.IndexOf(OutputLanguageDisplayNames, display);
        return idx >= 0 ? OutputLanguageCodes[idx] : "auto";
    }

    /// <summary>
    /// Formatting-mode segmented control. Maps the three-state enum back to the
    /// existing two/three booleans the rest of the pipeline reads.
    /// </summary>
    partial void OnLocalFormattingModeChanged(LocalFormattingMode value)
    {
        // Exactly one of the two pipeline flags is ever true, and Off clears both. Setting
        // LocalEnhancedEnabled to true also triggers the Ollama readiness flow.
        switch (value)
        {
            case LocalFormattingMode.Off:
                FastFormatterEnabled = false;
                LocalEnhancedEnabled = false;
                break;
            case LocalFormattingMode.Fast:
                FastFormatterEnabled = true;
                LocalEnhancedEnabled = false;
                break;
            case LocalFormattingMode.Enhanced:
                FastFormatterEnabled = false;
                LocalEnhancedEnabled = true;
                break;
        }
        ShowEnhancedDetails = value == LocalFormattingMode.Enhanced;
        // The subtitle is computed from LocalFormattingMode, so it is raised here.
        OnPropertyChanged(nameof(FormattingModeSubtitle));
    }

    /// <summary>
    /// Persists the Whisper variant immediately when the user picks a different
    /// one from the dropdown. Unlike the formatter toggles (which stage in-memory
    /// until Save), the model selection is committed right away.
    /// </summary>
    partial void OnSelectedWhisperModelChanged(string value)
    {
        // Empty values are ignored and nothing is written.
        if (string.IsNullOrEmpty(value) || _settings == null) return;
        if (_settings.LocalWhisperModel == value) return;  // idempotent — XAML re-binds may fire multiple times.

        _settings.LocalWhisperModel = value;
        _settings.Save();
        // The state is refreshed after saving so the manager reflects whether the newly chosen
        // model is on disk before the download check below.
        _modelManager.RefreshState();

        Log.Information("[SETTINGS] Whisper model changed to {Model}", value);

        // If the new model isn't on disk yet, kick off the download.
        if (_modelManager.State == WhisperModelState.NotDownloaded)
        {
            _ = Task.Run(async () =>
            {
                try { await _modelManager.DownloadAsync(); }
                catch (Exception ex) { Log.Warning(ex, "[MODEL] Download on switch failed"); }
            });
        }
    }

    partial void OnSelectedOutputLanguageChanged(string value)
    {
        if (_settings == null) return;
        var code = OutputDisplayToCode(value);
        // Only persist translation if gating would allow it; otherwise quietly fall back.
        if (code == "en" && !CanTranslate) code = "auto";
        _settings.OutputLanguage = code;
        _settings.Save();
    }

    partial void OnAudioRetentionDaysChanged(int value) =>
        OnPropertyChanged(nameof(SelectedRetentionDisplay));

    private static void SetStartupRegistration(bool enable)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        if (key == null) return;
        if (enable)
        {
            var exe = Environment.ProcessPath;
            // The path is quoted so a path containing spaces launches as a single command. Nothing
            // is written if the process path is unknown.
            if (exe != null)
                key.SetValue("Tordedex", $"\"{exe}\"");
        }
        else
        {
            // Passing false means a missing value does not throw. If the Run key cannot be opened,
            // the method does nothing.
            key.DeleteValue("Tordedex", false);
        }
    }
}
