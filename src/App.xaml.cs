/*
 * Startup sets up a daily rolling log under the user's .tordedex folder, then builds the settings,
 * history, usage, license, proxy and local-transcription objects and passes them to a
 * RecordingController. The controller's events go to the floating indicator, the purchase window
 * and the tray icon. ApplyInputSettings turns the saved shortcut and hold-to-talk key into live
 * hooks; it runs at startup, when onboarding finishes, when hold-to-talk settings change, when the
 * settings window closes and when onboarding saves a hotkey. Token registration, the license
 * check, crash reporting, the connectivity probe, the metrics flush and the Ollama checks run only
 * after the tray and onboarding are up. Quit releases the hooks, watchers, tray and local router,
 * then flushes the log before shutdown.
 */
using System.Reflection;
using System.Windows;
using NHotkey;
using Serilog;
using Tordedex.Core;
using Tordedex.Helpers;
using Tordedex.Services;
using Tordedex.Themes;
using Tordedex.Transcription;
using Tordedex.ViewModels;
using Tordedex.Views;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace Tordedex;

/// <summary>
/// Tray program: creates the services, the recording controller, the hotkeys and the tray icon,
/// and opens the windows on demand.
/// </summary>
public partial class App : Application
{
    private SettingsService _settings = null!;
    private HistoryService _history = null!;
    private UsageTracker _usage = null!;
    private LicenseManager _license = null!;
    private ProxyClient _proxy = null!;
    /// <summary>
    /// Hardware UUID read once in OnStartup and reused for the proxy, token manager, license, crash
    /// reporter and the settings and purchase view models.
    /// </summary>
    private string _deviceId = "";
    private LocalTranscriptionRouter _local = null!;
    private RecordingController _controller = null!;
    private readonly TordedexHotkeyManager _hotkeys = new();
    private HoldToTalkWatcher _holdWatcher = null!;
    /// <summary>
    /// These three stay null when optional: the device watcher's constructor threw, no update URL
    /// is baked in, or no test port is configured; every use goes through ?.
    /// </summary>
    private HotDeviceWatcher? _deviceWatcher;
    private UpdateService? _updates;
    private TestApiServer? _testApi;
    private NotifyIcon _tray = null!;
    /// <summary>
    /// Non-null only while the window is open; its Closed handler clears the field, which keeps
    /// these windows single-instance.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    private HistoryWindow? _historyWindow;

    /// <summary>
    /// Everything up to the first await that doesn't complete at once runs synchronously in
    /// startup, so the tray, hotkeys and onboarding exist before any network call.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tordedex");
        var logDir = Path.Combine(home, "logs");
        // Daily files named tordedex-<date>.log, the pattern CrashReporter.TailLog reads.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(logDir, "tordedex-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        Log.Information("[APP] Tordedex {Version} starting", version);

        _settings = new SettingsService();
        // Theme and accent are set before any window is created, so the first window opens with
        // them.
        TordedexTheme.SetTheme(TordedexTheme.ParseAppearance(_settings.Theme));
        TordedexTheme.SetAccent(TordedexTheme.ParseAccent(_settings.AccentColor));
        WhisperModelManager.BindToSettings(_settings);
        _history = new HistoryService();
        // Needs the settings loaded first, because it reads the retention period from them.
        _history.CleanupExpiredRecordings(_settings.AudioRetentionDays);
        _usage = new UsageTracker();
        var metrics = new MetricsStore();
        var storage = new SecureStorage();

        _deviceId = DeviceIdentifier.GetHardwareUuid();
        var proxyUrl = BakedConfig.ProxyUrl;
        _proxy = new ProxyClient(proxyUrl);
        _proxy.SetDeviceId(_deviceId);
        var http = _proxy.GetRawClient();
        var tokens = new DeviceTokenManager(storage, _deviceId);
        // A token cached by an earlier run is attached at once, so requests made before
        // registration finishes can still carry it.
        if (tokens.GetCachedToken() is { } cached) _proxy.SetDeviceToken(cached);

        _license = new LicenseManager(_settings, storage);
        _license.ConfigureForUsageRefresh(http, proxyUrl, _deviceId);

        _local = new LocalTranscriptionRouter(
            new ParakeetTranscriptionService(ParakeetModelManager.Shared),
            new LocalTranscriptionService(),
            () => _settings.Language);
        _controller = new RecordingController(
            new AudioRecorder(), new CloudTranscriptionService(http, proxyUrl), _settings, _history, _local, _usage, _license,
            scribeFactory: () => new RealtimeTranscriptionService(proxyUrl, tokens.GetCachedToken(), _deviceId),
            metrics: metrics);
        _controller.OnError += msg => FloatingIndicator.Show(msg, IndicatorState.Error);
        _controller.OnRetryableError += msg => FloatingIndicator.Show(msg, IndicatorState.Warning);
        _controller.OnFallbackNotice += msg => FloatingIndicator.Show(msg, IndicatorState.CloudFallback);
        // These two handlers open a window or change the tray icon, so they are posted to the UI
        // dispatcher; FloatingIndicator does its own dispatching.
        _controller.OnFreeTierExhausted += () => Dispatcher.BeginInvoke(OpenPurchase);
        _controller.OnStateChanged += state => Dispatcher.BeginInvoke(() => OnRecordingStateChanged(state));
        // Off unless the .env sets a port, so a normal start never listens.
        if (int.TryParse(DevEnvLoader.Get("TEST_API_PORT"), out var testApiPort))
        {
            try { _testApi = new TestApiServer(_controller, testApiPort); _testApi.Start(); }
            catch (Exception ex) { Log.Warning(ex, "[TEST-API] Not started"); }
        }

        CreateTrayIcon();
        // The watcher must exist before ApplyInputSettings, which starts or stops it.
        _holdWatcher = new HoldToTalkWatcher(_controller);
        ApplyInputSettings();
        OnboardingViewModel.OnboardingCompleted += ApplyInputSettings;
        OnboardingViewModel.HoldToTalkSettingsChanged += ApplyInputSettings;
        // If the watcher can't be built, the app runs on without it and the field stays null.
        try { _deviceWatcher = new HotDeviceWatcher(_controller); }
        catch (Exception ex) { Log.Warning(ex, "[AUDIO] Device watcher not started"); }
        _controller.RunStartupMicClassification();

        if (!string.IsNullOrEmpty(BakedConfig.UpdateUrl))
        {
            _updates = new UpdateService(BakedConfig.UpdateUrl);
            _updates.OnUpdateReady += pending => Dispatcher.BeginInvoke(() =>
            {
                // A version the user chose to skip raises no prompt.
                if (pending.Version != _settings.SkippedUpdateVersion)
                    new UpdatePromptWindow(_updates, _settings, pending).Show();
            });
        }

        if (!_settings.OnboardingComplete) OpenOnboarding();

        // Network start-up runs after the tray is up so a slow proxy never delays it.
        var token = await tokens.RegisterIfNeededAsync(_proxy, BakedConfig.AppToken ?? "");
        if (token != null) _proxy.SetDeviceToken(token);
        await _license.CheckLicenseAsync(http, proxyUrl, _deviceId);
        // Created after the license check so that the tier is current; the Local tier disables
        // reporting. The token may be null if registration gave none.
        new CrashReporter(proxyUrl, _deviceId, token, version, logDir, disabled: _license.CurrentTier == LicenseTier.Local).Install();
        var resolver = new ProxyResolver();
        await resolver.CheckConnectivityAsync(proxyUrl);
        Log.Information("[APP] Cloud unreachable={Unreachable} VPN={Vpn}", resolver.CloudUnreachable, resolver.VpnDetected);
        await metrics.FlushAsync(http, proxyUrl);
        // The pipeline formats through Ollama only once these two checks have set IsAvailable and
        // IsModelReady.
        if (_settings.LocalEnhancedEnabled && await OllamaService.Shared.CheckHealthAsync())
            await OllamaService.Shared.CheckModelAsync();
    }

    /// <summary>Registers the toggle hotkey and restarts the hold-to-talk watcher from settings.</summary>
    private void ApplyInputSettings()
    {
        var keyName = _settings.HotkeyKey;
        var modifierNames = _settings.HotkeyModifiers;
        try
        {
            var key = HotkeyParser.ParseKey(keyName);
            var modifiers = HotkeyParser.ParseModifiers(modifierNames);
            // A toggle shortcut equal to the hold-to-talk key would fire both. The old toggle
            // hotkey is then unregistered, so no stale shortcut stays active.
            if (_settings.HoldToTalkEnabled && HotkeyConflictDetector.HasSelfConflict(key, modifiers, _settings.HoldToTalkKey))
            {
                _hotkeys.Unregister();
                FloatingIndicator.Show($"{keyName} is also the hold-to-talk key — pick another shortcut", IndicatorState.Warning);
            }
            else
            {
                // Register takes the raw names; the parse above only validates them, and a bad
                // name throws ArgumentException, which is caught below.
                try { _hotkeys.Register(keyName, modifierNames, _controller); }
                catch (HotkeyAlreadyRegisteredException)
                {
                    FloatingIndicator.Show($"{modifierNames}+{keyName} is used by another app — try {HotkeyConflictDetector.SuggestAlternative(key, modifiers)}", IndicatorState.Warning);
                }
            }
        }
        catch (ArgumentException ex)
        {
            Log.Warning(ex, "[HOTKEY] Invalid shortcut {Modifiers}+{Key}", modifierNames, keyName);
            FloatingIndicator.Show($"Invalid shortcut {modifierNames}+{keyName}", IndicatorState.Warning);
        }

        // Kept apart from the toggle block, so an invalid or taken shortcut still lets
        // hold-to-talk start.
        try
        {
            if (_settings.HoldToTalkEnabled) _holdWatcher.Start(_settings.HoldToTalkKey);
            else _holdWatcher.Stop();
        }
        catch (Exception ex) when (ex is ArgumentException or System.ComponentModel.Win32Exception)
        {
            Log.Warning(ex, "[HOTKEY] Hold-to-talk key {Key} not watched", _settings.HoldToTalkKey);
            FloatingIndicator.Show($"Hold-to-talk key {_settings.HoldToTalkKey} could not be watched", IndicatorState.Warning);
        }
    }

    private void OnRecordingStateChanged(RecordingState state)
    {
        // Any state other than Recording shows the idle icon.
        _tray.Icon = TrayIconHelper.GetIcon(state == RecordingState.Recording ? "recording" : "idle");
        // Escape cancels only while recording, so it stays free for other apps the rest of the time.
        if (state == RecordingState.Recording) _hotkeys.RegisterCancelHotkey(_controller.Cancel);
        else _hotkeys.UnregisterCancelHotkey();
    }

    private void CreateTrayIcon()
    {
        _tray = new NotifyIcon { Icon = TrayIconHelper.GetIcon("idle"), Text = "Tordedex", Visible = true };
        // Each click builds a fresh view model and window, so the popover always shows current
        // license, usage and history.
        _tray.MouseClick += (_, _) => OpenPopover();
    }

    private void OpenPopover()
    {
        var vm = new TrayPopoverViewModel(_license, _usage, _history, _settings,
            onOpenSettings: OpenSettings,
            onOpenHistory: OpenHistory,
            onOpenAbout: () => new AboutWindow().Show(),
            onToggleRecording: _controller.Toggle,
            onCheckForUpdates: () => _ = _updates?.CheckAsync(),
            onOpenUpgrade: OpenPurchase,
            onQuit: Quit,
            onRetry: _controller.RetryFromHistoryAsync);
        var popover = new TrayPopoverWindow { DataContext = vm };
        // Anchored to the bottom-right corner of the work area, above the taskbar tray.
        var area = SystemParameters.WorkArea;
        popover.WindowStartupLocation = WindowStartupLocation.Manual;
        // ActualWidth and ActualHeight are zero until layout, so placement waits for Loaded. A
        // 360-wide popover on a work area ending at x=1920 gets Left = 1920 - 360 - 8 = 1552.
        popover.Loaded += (_, _) =>
        {
            popover.Left = area.Right - popover.ActualWidth - 8;
            popover.Top = area.Bottom - popover.ActualHeight - 8;
        };
        popover.Show();
        popover.Activate();
    }

    private void OpenSettings()
    {
        if (_settingsWindow != null) { _settingsWindow.Activate(); return; }
        var vm = new SettingsViewModel(_settings, _hotkeys, _license, WhisperModelManager.Shared,
            _proxy.GetRawClient(), BakedConfig.ProxyUrl, _deviceId);
        _settingsWindow = new SettingsWindow { DataContext = vm };
        // Saving closes the window, so the saved shortcut and hold key are applied on close.
        _settingsWindow.Closed += (_, _) => { _settingsWindow = null; ApplyInputSettings(); };
        _settingsWindow.Show();
    }

    private void OpenHistory()
    {
        if (_historyWindow != null) { _historyWindow.Activate(); return; }
        _historyWindow = new HistoryWindow { DataContext = new HistoryViewModel(_history, _controller) };
        _historyWindow.Closed += (_, _) => _historyWindow = null;
        _historyWindow.Show();
    }

    private void OpenPurchase()
    {
        // Purchase has no field. An open one is found among the application's windows, and its
        // view model is disposed when it closes.
        var existing = Windows.OfType<PurchaseWindow>().FirstOrDefault();
        if (existing != null) { existing.Activate(); return; }
        var vm = new PurchaseViewModel(_license, _proxy.GetRawClient(), BakedConfig.ProxyUrl, _deviceId);
        var win = new PurchaseWindow { DataContext = vm };
        win.Closed += (_, _) => vm.Dispose();
        win.Show();
    }

    private void OpenOnboarding()
    {
        var vm = new OnboardingViewModel(_settings, _controller);
        // Records whether EnterTestMode has been called and not yet undone, so each enter is
        // paired with exactly one exit.
        var inTest = false;
        void SyncTestMode()
        {
            // The controller runs in test mode only while the Test step is the current one.
            var wantTest = !vm.AllDone && vm.CurrentStep == OnboardingStep.Test;
            // CurrentStep can change without entering or leaving the Test step; nothing is called
            // then.
            if (wantTest == inTest) return;
            inTest = wantTest;
            if (inTest) vm.EnterTestMode(); else vm.ExitTestMode();
        }
        vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(OnboardingViewModel.CurrentStep)) SyncTestMode();
            // The Shortcut step saves a new hotkey at once; register it so the Test step can use it.
            else if (args.PropertyName == nameof(OnboardingViewModel.HotkeyDisplay)) ApplyInputSettings();
        };
        var window = new OnboardingWindow { DataContext = vm };
        // Closing the window during the Test step still takes the controller out of test mode.
        window.Closed += (_, _) => { if (inTest) { inTest = false; vm.ExitTestMode(); } };
        window.Show();
    }

    private void Quit()
    {
        Log.Information("[APP] Quitting");
        // The Escape hook is removed before the manager is disposed, in case Quit runs
        // mid-recording.
        _hotkeys.UnregisterCancelHotkey();
        _hotkeys.Dispose();
        _holdWatcher.Dispose();
        _deviceWatcher?.Dispose();
        _testApi?.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        _local.Dispose();
        // The log is flushed before Shutdown, so the "Quitting" line and earlier buffered entries
        // reach the file.
        Log.CloseAndFlush();
        Shutdown();
    }
}
