using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using Tordedex.Helpers;
using Tordedex.Models;
using Tordedex.Services;
using Tordedex.Transcription;

namespace Tordedex.Core;

public class RecordingController : IHotkeyCallback
{
    private readonly IAudioRecorder _recorder;
    private readonly ITranscriptionService _transcription;
    private readonly SettingsService _settings;
    private readonly HistoryService _history;
    private readonly ITranscriptionService? _localFallback;
    private readonly UsageTracker? _usage;
    private readonly LicenseManager? _license;
    private readonly Func<RealtimeTranscriptionService>? _scribeFactory;
    private readonly MetricsStore? _metrics;
    private RealtimeTranscriptionService? _activeScribe;
    private RecordingState _state = RecordingState.Idle;
    private IntPtr _targetWindow;
    private string? _targetWindowTitle;
    private InputContext? _inputContext;
    private DateTime _recordingStartUtc;

    public RecordingState State => _state;
    public event Action<string>? OnTextReady;
    public event Action<string>? OnError;
    public event Action<string>? OnRetryableError;
    public event Action<string>? OnFallbackNotice;
    public event Action<RecordingState>? OnStateChanged;
    public event Action? OnFreeTierExhausted;
    public event Action? OnRecordingStarted;
    public event Action<string>? OnRawTextReady;

    /// <summary>
    /// True when this instance drives E2E tests — skips clipboard paste, history writes,
    /// and license-driven model requirements so tests run without OS integration.
    /// Set after construction by TestApiServer.
    /// </summary>
    public bool IsTestMode { get; set; }

    /// <summary>
    /// Watchdog timer that fires if the mic driver stops delivering PCM after recording starts.
    /// Auto-dispose on Stop or on fire. Kept as a nullable to avoid allocating unless watching.
    /// </summary>
    private Timer? _micWatchdog;

    /// <summary>
    /// PCM peak level thresholds. Below LowAudioThreshold we treat transcriptions as
    /// Whisper hallucinations on noise (e.g. "Thank you." from pure silence) and show
    /// a friendlier error. Below QuietThreshold we tell the user to speak louder.
    /// </summary>
    private const float LowAudioThreshold = 0.15f;
    private const float QuietThreshold = 0.05f;

    /// <summary>
    /// Absolute floor below which the mic is considered not delivering any signal.
    /// At this threshold we force-save the setting and flip to the "no audio" error
    /// even if the input device is the preferred one.
    /// </summary>
    private const float SilenceFloor = 0.003f;

    /// <summary>
    /// Minimum audio duration (seconds) below which we trust the OS system locale
    /// over Whisper's LID. A 0.76s recording IS, physically, too short for honest
    /// audio-based language detection.
    /// </summary>
    private const double ShortAudioSeconds = 3.0;

    /// <summary>
    /// Resolves which "language" option string to forward to the transcription service.
    /// For short clips (&lt; 3s) when the user is on Auto, we substitute their OS language
    /// so a 0.76s "bonjour" isn't misclassified as English by Whisper's LID.
    /// A concrete user pick (e.g. "fr" on a French Windows) passes through unchanged.
    /// </summary>
    /// <param name="settingLanguage">User's configured language: "auto" or an ISO code.</param>
    /// <param name="audioDurationSec">Duration of the recorded clip in seconds.</param>
    /// <param name="osIsoCode">Two-letter lowercase ISO from CultureInfo.CurrentUICulture.</param>
    public static string ResolveLanguage(string settingLanguage, double audioDurationSec, string osIsoCode)
    {
        // Only clips under 3 seconds are overridden; for example a 0.76s clip with "auto" becomes
        // the OS code, while a 5s clip keeps "auto".
        if (audioDurationSec < ShortAudioSeconds)
        {
            // Null, empty, "auto" and "Auto-detect" are all treated as automatic,
            // case-insensitively.
            if (string.IsNullOrEmpty(settingLanguage)
                || settingLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase)
                || settingLanguage.Equals("Auto-detect", StringComparison.OrdinalIgnoreCase))
            {
                // The OS code is returned as is, even if empty; ResolveScribeLanguage is the
                // variant that falls back to "en".
                return osIsoCode;
            }
        }
        // Explicit picks pass through at any duration.
        return settingLanguage;
    }

    /// <summary>
    /// Maps the cloud rate-limit window ("minute", "hour", "day") to a user-facing message.
    /// </summary>
    public static string MapRateLimitMessage(string type) => type switch
    {
        "minute" => "Too many recordings — retry in a minute",
        "hour" => "Hourly limit reached — retry in an hour",
        "day" => "Daily limit reached — retry tomorrow",
        _ => "Rate limit reached — retry later",
    };

    /// <summary>
    /// True when the clip is a whisper/hallucination pattern that commonly appears on
    /// sub-1s noise bursts. Combined with the low-peak gate this lets us reject
    /// "Thank you." from a phantom-mic scenario without suppressing real speech.
    /// </summary>
    private static readonly HashSet<string> WhisperHallucinations = new(StringComparer.OrdinalIgnoreCase)
    {
        "thank you.", "thank you",
        "thanks for watching.", "thanks for watching",
        "thank you for watching.", "thank you for watching",
        "please subscribe.", "please subscribe",
        "please like and subscribe.",
        "[blank_audio]", "[silence]", "[music]", "(music)", "[applause]",
        "you", ".", "...", "so.", "bye.", "okay.", "ok.",
    };

    public static bool IsLikelyHallucination(string text, float peakLevel)
    {
        // Text is never dropped when the peak reached LowAudioThreshold (0.15), so a real "Thank
        // you." spoken at normal volume is kept.
        if (peakLevel >= LowAudioThreshold) return false;
        // Both the punctuation-stripped and the trimmed forms are looked up, so "Thank you!"
        // matches "thank you" and "..." still matches its own entry even though stripping would
        // leave it empty.
        var normalised = text.Trim().TrimEnd('.', '!', '?');
        return WhisperHallucinations.Contains(normalised) || WhisperHallucinations.Contains(text.Trim());
    }

    /// <summary>
    /// Names for built-in laptop microphones, used to decide whether an alternative mic is worth
    /// suggesting when transcription fails. Lowercase for case-insensitive substring matching.
    /// </summary>
    private static readonly string[] BuiltInMicIndicators =
    {
        "built-in", "internal", "microphone array", "laptop", "realtek",
    };

    /// <summary>
    /// Process-name fragments of terminal emulators, matched against the lowercased app name.
    /// </summary>
    private static readonly string[] TerminalAppIndicators =
    {
        "windowsterminal", "mintty", "wezterm", "alacritty", "kitty",
    };

    /// <summary>
    /// Scans the device list for a non-built-in input (typically a USB mic) that is NOT the
    /// currently-selected one. Returns the device name for UI display, or null if no alternative
    /// is worth pointing at.
    /// </summary>
    public static string? SuggestAlternativeMic(IEnumerable<AudioDevice> devices, string? currentDeviceId)
    {
        foreach (var device in devices)
        {
            // A null currentDeviceId matches only a device whose Id is also null.
            if (device.Id == currentDeviceId) continue;
            var lower = device.Name.ToLowerInvariant();
            var isBuiltIn = BuiltInMicIndicators.Any(b => lower.Contains(b));
            // The first non-built-in device in enumeration order wins; there is no ranking and no
            // signal check here.
            if (!isBuiltIn) return device.Name;
        }
        return null;
    }

    /// <summary>
    /// Picks the best candidate mic by probing each one for a brief window and returning the one
    /// with the highest peak above the silence floor. Returns null when every candidate reads below
    /// the floor (dead / muted mics) or when the list is empty.
    /// Pure function — takes peak readings as input so it's testable without NAudio.
    /// </summary>
    public static AudioDevice? PickBestActiveMic(IEnumerable<(AudioDevice device, float peak)> candidates, float minThreshold = SilenceFloor)
    {
        AudioDevice? best = null;
        // Starting at 0 means any peak at or above minThreshold beats the initial value when
        // minThreshold is positive.
        var bestPeak = 0f;
        foreach (var (device, peak) in candidates)
        {
            // Candidates below the floor are skipped even if they are the only ones, so a list of
            // muted mics yields null.
            if (peak < minThreshold) continue;
            // Ties keep the earlier device, because an equal peak does not replace the current
            // best.
            if (peak <= bestPeak) continue;
            best = device;
            bestPeak = peak;
        }
        return best;
    }

    /// <summary>
    /// Like SuggestAlternativeMic but probes each candidate's peak level before
    /// suggesting it. Never returns a mic with peak below SilenceFloor — surfaces only
    /// mics that are demonstrably producing signal. Injectable probe for testing.
    /// </summary>
    public static string? SuggestAlternativeMicWithProbe(
        IEnumerable<AudioDevice> devices,
        string? currentDeviceId,
        Func<string?, float>? probe = null)
    {
        // The default probe captures 300 ms per candidate, so the whole call takes roughly 300 ms
        // times the number of candidates.
        probe ??= id => AudioInputSignalProbe.Probe(id, 300);

        var candidates = new List<AudioDevice>();
        foreach (var device in devices)
        {
            // Skip empty-ID candidates — GetCapabilities("") returns 0 channels and
            // probe("") captures on the wrong device, producing false alarms in the picker UI.
            if (string.IsNullOrEmpty(device.Id)) continue;
            if (device.Id == currentDeviceId) continue;
            var lower = device.Name.ToLowerInvariant();
            if (BuiltInMicIndicators.Any(b => lower.Contains(b))) continue;
            candidates.Add(device);
        }

        // Returning before probing avoids opening any capture device when no candidate survives
        // the filters.
        if (candidates.Count == 0) return null;

        // The probe list is materialised so each device is probed exactly once.
        var probed = candidates.Select(c => (device: c, peak: probe(c.Id))).ToList();
        var picked = PickBestActiveMic(probed, minThreshold: SilenceFloor);
        return picked?.Name;
    }

    /// <summary>
    /// Shortens verbose Windows WASAPI device names for UI display.
    /// "Headset Microphone (Arctis Nova 4X)" → "Headset Microphone"
    /// "USB Audio Device" → "USB Audio Device" (no parentheses, kept as-is)
    /// </summary>
    public static string? ShortenMicName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return name;
        var shortened = name.Trim();
        // Strip parenthesized portion (model name, driver info, etc.)
        var parenIdx = shortened.IndexOf('(');
        // A name that starts with "(" has parenIdx 0 and is left whole, so it never shortens to an
        // empty string.
        if (parenIdx > 0) shortened = shortened[..parenIdx].TrimEnd();
        // Collapse whitespace
        shortened = System.Text.RegularExpressions.Regex.Replace(shortened, @"\s+", " ");
        // Hard cap for extreme cases
        if (shortened.Length > 32) shortened = shortened[..29] + "…";
        // If trimming and collapsing leave nothing, the original name is returned instead of an
        // empty label.
        return string.IsNullOrEmpty(shortened) ? name : shortened;
    }

    /// <summary>
    /// Resolves an input device ID to a human-readable name. Returns "System Default" when the
    /// ID is null/empty (WaveIn device 0) and "Microphone" if enumeration fails or the device
    /// has been unplugged since it was saved.
    /// </summary>
    public static string ResolveMicName(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return "System Default";
        try
        {
            var match = AudioRecorder.GetAvailableDevices().FirstOrDefault(d => d.Id == deviceId);
            // An unplugged device gives a null match, and ShortenMicName(null) returns null, so
            // the label falls back to "Microphone".
            return ShortenMicName(match?.Name) ?? "Microphone";
        }
        catch
        {
            return "Microphone";
        }
    }

    public RecordingController(IAudioRecorder recorder, ITranscriptionService transcription, SettingsService settings, HistoryService history, ITranscriptionService? localFallback = null, UsageTracker? usage = null, LicenseManager? license = null, Func<RealtimeTranscriptionService>? scribeFactory = null, MetricsStore? metrics = null)
    {
        _recorder = recorder;
        _transcription = transcription;
        _settings = settings;
        _history = history;
        _localFallback = localFallback;
        _usage = usage;
        _license = license;
        _scribeFactory = scribeFactory;
        _metrics = metrics;

        // Auto-stop from the recorder uses the same path as a second hotkey press;
        // StopAndTranscribe ignores it when the state is no longer Recording.
        _recorder.OnAutoStopped += () => StopAndTranscribe();
        // Audio chunks are streamed to the realtime session only once it reports connected; chunks
        // captured while it is still connecting are not sent to it, and the batch path still has
        // the full recording.
        _recorder.OnPcmChunk += chunk =>
        {
            // The field is copied to a local because the connect task and Cancel can set it to
            // null on other threads between the check and the send.
            var scribe = _activeScribe;
            if (scribe?.IsConnected == true)
                scribe.SendAudioChunkAsync(chunk);
            // The zero-buffer check runs on every PCM chunk, but FireSilenceWatchdog claims
            // _silenceWatchdogFired atomically, so only the first chunk past the threshold aborts
            // the recording and later chunks return early.
            if (_recorder.InitialZeroBufferRunExceeded && _silenceWatchdogFired == 0)
            {
                FireSilenceWatchdog("initial-zero-buffer-run");
            }
        };
    }

    /// <summary>
    /// Startup sanity: shortly after launch, when the user has no explicit mic selection and the
    /// OS default capture device is a built-in laptop mic, probe the non-built-in inputs and
    /// switch silently to the one with the strongest signal above SilenceFloor.
    /// </summary>
    public void RunStartupMicClassification()
    {
        Task.Run(async () =>
        {
            // The short delay lets startup finish before the device probes begin.
            await Task.Delay(500);
            try
            {
                // Three-layer race guard:
                // (1) An explicit user mic pick already exists in settings → don't touch it.
                // (2) OS default is already non-built-in → nothing for us to fix.
                // (3) Candidate probe finds another useful mic → switch to it, else leave Default.
                if (!string.IsNullOrEmpty(_settings.AudioInputDeviceId))
                {
                    Log.Information("[STARTUP-MIC] Skipped — user has explicit mic preference");
                    return;
                }

                // The default is read for the Communications role, so a built-in mic set only as
                // the Multimedia default does not trigger classification.
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                using var defaultDevice = enumerator
                    .GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
                var defaultLower = defaultDevice
                    .FriendlyName
                    .ToLowerInvariant();
                var defaultIsBuiltIn = BuiltInMicIndicators.Any(b => defaultLower.Contains(b));
                if (!defaultIsBuiltIn)
                {
                    Log.Information("[STARTUP-MIC] Skipped — OS default already non-built-in ({Name})", defaultLower);
                    return;
                }

                var devices = AudioRecorder.GetAvailableDevices()
                    .Where(d => !string.IsNullOrEmpty(d.Id))
                    .Where(d =>
                    {
                        var lower = d.Name.ToLowerInvariant();
                        return !BuiltInMicIndicators.Any(b => lower.Contains(b));
                    })
                    .ToList();
                // With no non-built-in inputs there is nothing to switch to, and System Default
                // stays selected.
                if (devices.Count == 0) return;

                var candidates = devices
                    .Select(c => (device: c, peak: AudioInputSignalProbe.Probe(c.Id, 300)))
                    .ToList();
                var winner = PickBestActiveMic(candidates);
                if (winner is null)
                {
                    Log.Information("[STARTUP-MIC] No candidate above threshold, keeping System Default");
                    return;
                }

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // The probe took time on a background thread, so state and the explicit-pick
                    // check are repeated on the UI thread; a recording started or a mic picked
                    // meanwhile wins over the auto-switch.
                    if (_state != RecordingState.Idle) return;
                    if (!string.IsNullOrEmpty(_settings.AudioInputDeviceId)) return;
                    _settings.AudioInputDeviceId = winner.Id;
                    _settings.Save();
                    FloatingIndicator.Show($"Switched to {winner.Name}", IndicatorState.Info);
                    Log.Information("[STARTUP-MIC] Auto-switched to {Name}", winner.Name);
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[STARTUP-MIC] Failed");
            }
        });
    }

    /// <summary>
    /// Hot-plug handler: if a non-built-in mic just appeared AND the user has no explicit
    /// mic selection AND we're idle, peek at it and switch to it only if it actually has signal.
    /// Mirrors RunStartupMicClassification but triggered by HotDeviceWatcher events.
    /// Only auto-switches if there's real audio input (skip dead mics that are plugged in doing nothing).
    /// </summary>
    public void HandleNewAudioDevice(string deviceId, string friendlyName)
    {
        // These checks run first on the caller's thread so no probe is opened while recording or
        // when the user has pinned a device.
        if (_state != RecordingState.Idle) return;
        if (!string.IsNullOrEmpty(_settings.AudioInputDeviceId)) return;

        if (AudioRecorder.IsGenericUSBPassthrough(friendlyName)) return;

        var lower = friendlyName.ToLowerInvariant();
        var isBuiltIn = BuiltInMicIndicators.Any(b => lower.Contains(b));
        if (isBuiltIn) return;

        // Probing captures for 300 ms, so it runs off the calling thread to keep the device-change
        // notification from blocking.
        Task.Run(() =>
        {
            var peak = AudioInputSignalProbe.Probe(deviceId, 300);
            if (peak < SilenceFloor)
            {
                Log.Information("[NEW-MIC] {Name} below signal threshold (peak={Peak:F4}), no auto-switch", friendlyName, peak);
                return;
            }

            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Same recheck as at startup: the probe ran on a pool thread, so the user may have
                // started recording or chosen a mic in the meantime.
                if (_state != RecordingState.Idle) return;
                if (!string.IsNullOrEmpty(_settings.AudioInputDeviceId)) return;
                _settings.AudioInputDeviceId = deviceId;
                _settings.Save();
                FloatingIndicator.Show($"Switched to {friendlyName}", IndicatorState.Info);
                Log.Information("[NEW-MIC] Auto-switched to {Name} (peak={Peak:F4})", friendlyName, peak);
            });
        });
    }

    public void OnHotkeyPressed()
    {
        Toggle();
    }

    public void Toggle()
    {
        switch (_state)
        {
            case RecordingState.Idle:
                StartRecording();
                break;
            case RecordingState.Recording:
                StopAndTranscribe();
                break;
        }
    }

    /// <summary>
    /// Escape key handler — recording-only, strict. If recording, flips state back to Idle and
    /// discards the captured chunks. Does nothing in any other state (idle, processing, inserted)
    /// because cancelling mid-transcription or POST-insert has nothing to unwind and a stray
    /// Escape on a living indicator would feel buggy.
    /// </summary>
    public void Cancel()
    {
        // Cancel is a no-op outside Recording, which also makes the watchdog's Cancel call
        // harmless if the state changed before the dispatcher ran it.
        if (_state != RecordingState.Recording) return;
        Log.Information("[PIPE] Recording cancelled by user");
        StopMicWatchdog();
        RecordingPill.Hide();
        // The realtime session is disposed before the recorder stops so no further chunks are
        // forwarded to it.
        _activeScribe?.Dispose();
        _activeScribe = null;
        _recorder.StopRecording();
        // The captured audio from StopRecording is discarded; nothing is saved to history for a
        // cancelled recording.
        SetState(RecordingState.Idle);
    }

    /// <summary>
    /// The silence watchdog has fired at most once per recording. Claimed via
    /// Interlocked.Exchange so the 5s timer and the PCM-zero-buffer callback can't
    /// both issue a duplicate error toast when different failure modes overlap.
    /// </summary>
    private int _silenceWatchdogFired;

    /// <summary>
    /// Both codes mean Windows refused capture, which StartRecording reports with the
    /// privacy-settings message instead of the generic one.
    /// </summary>
    private static bool IsAccessDeniedHResult(int hresult) =>
        hresult == unchecked((int)0x80070005)        // E_ACCESSDENIED
        || hresult == unchecked((int)0x88890010);    // AUDCLNT_E_SERVICE_NOT_RUNNING

    /// <summary>
    /// Arms a 5s watchdog that fires if the recorder's peak atomic stays below SilenceFloor for
    /// the duration. Catches the case where the OS mic driver stops delivering PCM after recording
    /// has started: instead of waiting for the user to press Stop, bail after 5s and ask for a
    /// mic switch.
    /// </summary>
    private void StartMicWatchdog()
    {
        // Any timer left from the previous recording is disposed first, so two watchdogs never run
        // at once.
        StopMicWatchdog();
        // The flag is reset only when a new watchdog is armed, so each recording gets exactly one
        // chance to fire the silence error.
        _silenceWatchdogFired = 0;
        // One-shot timer: the period is Timeout.InfiniteTimeSpan, so it fires once, 5 seconds
        // after Start, and checks the peak only at that moment.
        _micWatchdog = new Timer(_ =>
        {
            if (_state != RecordingState.Recording) return;
            // Any peak at or above SilenceFloor during the first 5 seconds means the driver is
            // delivering PCM, even if the user has not spoken yet.
            if (_recorder.PeakLevel >= SilenceFloor) return;
            FireSilenceWatchdog("no audio after 5s");
        }, null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Shared handler for both failure modes: the 5s peak-atomic watchdog and the PCM-zero-buffer
    /// run. Idempotent via _silenceWatchdogFired — only the first fire aborts and emits.
    /// </summary>
    private void FireSilenceWatchdog(string reason)
    {
        // A watchdog firing after Stop or Cancel has already moved the state away from Recording
        // is ignored, so a late timer tick never aborts a transcription in progress.
        if (_state != RecordingState.Recording) return;
        // Interlocked.Exchange returns the previous value, so exactly one caller sees 0 and
        // proceeds; the 5s timer and the per-chunk zero-buffer check can race here on different
        // threads.
        if (Interlocked.Exchange(ref _silenceWatchdogFired, 1) != 0) return;

        Log.Warning("[PIPE] Mic watchdog: {Reason} — aborting recording", reason);
        // The timer callback and the PCM callback run off the UI thread, so Cancel and the error
        // event are marshalled to the dispatcher, where the recording pill and indicator live.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            Cancel();
            OnError?.Invoke("Microphone not responding — check privacy settings or try another device");
        });
    }

    private void StopMicWatchdog()
    {
        _micWatchdog?.Dispose();
        _micWatchdog = null;
    }

    /// <summary>
    /// Resolves which language/locale to feed Scribe v2 Realtime's KeepAlive detection_language.
    /// Empty / "auto" settings fall back to the user's Windows UI culture first, then "en".
    /// Explicit user picks pass through unchanged (e.g. "fr" on an English Windows).
    /// </summary>
    public static string ResolveScribeLanguage(string settingLanguage, string osIsoCode)
    {
        if (string.IsNullOrEmpty(settingLanguage) ||
            settingLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase) ||
            settingLanguage.Equals("Auto-detect", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike ResolveLanguage this never returns an empty string: an empty OS code becomes
            // "en".
            return !string.IsNullOrEmpty(osIsoCode) ? osIsoCode : "en";
        }
        return settingLanguage;
    }

    /// <summary>
    /// True when the captured input context points at a terminal, either by field type or by
    /// a known terminal emulator in the app name.
    /// </summary>
    public static bool IsTerminalApp(InputContext? ctx)
    {
        if (ctx == null) return false;
        // A field type of "terminal" counts regardless of the app name.
        if (string.Equals(ctx.FieldType, "terminal", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrEmpty(ctx.AppName)) return false;
        var app = ctx.AppName.ToLowerInvariant();
        // Matching is a substring test on the lowercased app name, so any process name containing
        // one of the fragments counts.
        return TerminalAppIndicators.Any(t => app.Contains(t));
    }

    private void StartRecording()
    {
        // ── Expired blocker ──
        if (_license?.CurrentTier == LicenseTier.Expired)
        {
            Log.Information("[PIPE] License expired — blocking recording");
            OnFreeTierExhausted?.Invoke();
            OnError?.Invoke("License expired — renew to continue");
            return;
        }

        // ── Server-authoritative quota notice ──
        // When the known weekly usage already reached the Free limit in cloud mode, the cloud
        // call will be refused and the pipeline falls back to the local model. Recording is
        // still allowed; the user only gets a notice.
        if (_license?.CurrentTier == LicenseTier.Free && _license.WordsLimit > 0
            && _license.WordsUsedThisWeek >= _license.WordsLimit
            && _settings.TranscriptionMode == "cloud")
        {
            Log.Information("[PIPE] Free tier quota reached (server) — cloud will 403, fallback to local");
            // Non-blocking toast; recording continues
            FloatingIndicator.Show("Free limit reached — using local model", IndicatorState.CloudFallback);
        }

        // The target window and input context are captured before recording begins, because focus
        // can move while the user speaks and the text must go back to where dictation started.
        _targetWindow = TextInserter.GetActiveWindowHandle();
        _targetWindowTitle = TextInserter.GetActiveWindowTitle();
        _inputContext = InputContextHelper.Capture();
        Log.Debug("[PIPE] Input context: app={App} type={Type} placeholder={Ph}",
            _inputContext.AppName, _inputContext.FieldType, _inputContext.Placeholder);
        try
        {
            // If StartRecording throws, the state stays Idle and no watchdog is armed, because
            // everything after it in the try is skipped.
            _recorder.StartRecording(_settings.AudioInputDeviceId);
            // The start time is taken after the mic opens, and the recording duration used later
            // for language resolution is measured from here.
            _recordingStartUtc = DateTime.UtcNow;
            SetState(RecordingState.Recording);
            OnRecordingStarted?.Invoke();
            if (_settings.VisualFeedbackEnabled)
                RecordingPill.Show(ResolveMicName(_settings.AudioInputDeviceId), _settings, _recorder);
            if (_settings.ChirpSoundEnabled)
                SystemSounds.Beep.Play();
            Log.Information("[PIPE] Recording started, target={App}", _targetWindowTitle);
            // The watchdog is armed last, after the state is Recording, since its callback exits
            // early in any other state.
            StartMicWatchdog();

            // Pre-load local Whisper model in parallel with recording
            // so it's warm by the time we need it in case of fallback
            if ((_settings.TranscriptionMode == "local" ||
                 (_settings.TranscriptionMode == "cloud" && _settings.LocalFallbackEnabled) ||
                 (!IsTestMode && _license?.CurrentTier == LicenseTier.Local))
                && _localFallback != null)
            {
                // Use explicit user-facing language setting for inference-time language detection.
                // "auto" means trust the OS UI language for the preload.
                var preloadLanguage = _settings.Language == "auto"
                    ? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                    : _settings.Language;
                _localFallback.PreloadAsync(preloadLanguage);
            }

            // Pre-warm local LLM formatter in parallel so the first format call is instant.
            // Gated by the LocalEnhanced toggle so users who disabled local formatting
            // don't pay for a model load.
            if (_settings.LocalEnhancedEnabled)
                OllamaService.Shared.WarmUpModelAsync();

            // Warm FormatChain in the background so the first fast-format call doesn't pay
            // static-ctor + Regex JIT cost. Task.Run keeps the hotkey → Recording transition fast.
            if (_settings.FastFormatterEnabled)
                _ = Task.Run(() => FormatChain.Shared.WarmUp());

            // Start Scribe realtime session for cloud mode
            if (_settings.TranscriptionMode == "cloud" &&
                (IsTestMode || _license?.CurrentTier != LicenseTier.Local) &&
                _scribeFactory != null)
            {
                var scribe = _activeScribe = _scribeFactory();
                if (scribe != null)
                {
                    var osLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    var scribeLang = ResolveScribeLanguage(_settings.Language, osLang);
                    // Translation is requested only when the license allows it; otherwise "auto"
                    // means no translation.
                    var scribeOutputLanguage = IsTestMode || _license?.CanTranslate != true
                        ? "auto"
                        : _settings.OutputLanguage;
                    // Connecting runs in the background so the recording starts immediately; if it
                    // fails the field is cleared and the batch path is used at stop time.
                    _ = Task.Run(async () =>
                    {
                        // The connect task works on the session made above, even when a cancel or
                        // the next recording has replaced the field by the time it runs.
                        var connected = await scribe.ConnectAsync(
                            scribeLang,
                            _inputContext?.AppName ?? _targetWindowTitle,
                            _inputContext?.Placeholder,
                            _inputContext?.FieldType,
                            IsTestMode,
                            scribeOutputLanguage,
                            _settings.LlmFormattingEnabled);
                        if (!connected)
                        {
                            Log.Information("[PIPE] Scribe connect failed, will use batch");
                            scribe.Dispose();
                            Interlocked.CompareExchange(ref _activeScribe, null, scribe);
                        }
                    });
                }
            }
        }
        catch (COMException ex) when (IsAccessDeniedHResult(ex.HResult))
        {
            Log.Warning(ex, "[PIPE] Microphone access denied by Windows privacy settings");
            OnError?.Invoke("Microphone access denied — open Windows Settings → Privacy & security → Microphone and allow Tordedex");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PIPE] Failed to start recording");
            OnError?.Invoke("Microphone not available — check Settings");
        }
    }

    private void StopAndTranscribe()
    {
        // A second stop, such as an auto-stop racing the hotkey, is ignored once processing has
        // begun.
        if (_state != RecordingState.Recording) return;

        // The watchdog is stopped before the state changes so it cannot fire against the recording
        // being stopped.
        StopMicWatchdog();
        SetState(RecordingState.Processing);
        RecordingPill.ShowProcessing();

        if (_settings.ChirpSoundEnabled)
            SystemSounds.Beep.Play();

        var pcmData = _recorder.StopRecording();
        // With no PCM at all there is nothing to save or send, so the session is discarded and the
        // state returns to Idle immediately.
        if (pcmData.Length == 0)
        {
            _activeScribe?.Dispose();
            _activeScribe = null;
            RecordingPill.Hide();
            SetState(RecordingState.Idle);
            OnError?.Invoke("No audio recorded");
            return;
        }

        // The WAV header is written for 16 kHz mono 16-bit, which is 32,000 bytes of audio per
        // second.
        var wav = AudioRecorder.EncodePcmToWav(pcmData, 16000, 1, 16);
        // The pipeline is not awaited so the hotkey handler returns at once; the method's own
        // finally returns the state to Idle.
        _ = TranscribeAndInsertAsync(wav);
    }

    private async Task TranscribeAndInsertAsync(byte[] wav)
    {
        // Audio is saved to history before any transcription so a failed run can be retried from
        // the saved file.
        string? audioFile = IsTestMode ? null : _history.SaveAudio(wav, _settings.AudioRetentionDays);
        // Duration is wall-clock time from the mic opening to now, so it includes the stop
        // handling and the save, not only captured audio.
        var recordingDuration = (DateTime.UtcNow - _recordingStartUtc).TotalSeconds;

        var pipelineSw = Stopwatch.StartNew();
        int t_transcribeMs = 0, t_formatMs = 0;
        TranscriptionResult? result = null;
        bool pillShown = false;

        try
        {
            // ── Scribe WebSocket path ──
            // Disposed when this run ends as well, so a session that had not connected by the stop,
            // or whose commit threw, is not left open.
            using var scribe = _activeScribe;
            Log.Debug("[PIPE] Scribe state at commit: instance={HasInstance} connected={IsConnected}",
                scribe != null, scribe?.IsConnected);
            // A realtime result, when present, is used instead of the local-first and batch paths
            // below.
            if (scribe?.IsConnected == true)
            {
                Log.Information("[PIPE] Committing to Scribe");
                result = await scribe.CommitAndWaitAsync();
                Log.Information("[PIPE] Scribe returned: hasText={HasText} provider={Provider} wasFormatted={WasFormatted}",
                    !string.IsNullOrEmpty(result?.Text), result?.Provider, result?.WasFormatted);
                // The session is disposed after one commit; each recording creates its own.
                scribe.Dispose();
                _activeScribe = null;
            }

            // Resolve effective language for transcription (see ResolveLanguage).
            // Short clips (< 3s) on Auto defer to the OS system locale because Whisper's LID
            // is physically unreliable on that little audio. Explicit user pick always wins.
            var osIsoLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var effectiveLanguage = ResolveLanguage(_settings.Language, recordingDuration, osIsoLang);

            // Resolve target output language for post-format translation (Pro-only, auto = no translation)
            var effectiveOutputLanguage = IsTestMode || _settings.TranscriptionMode != "cloud" || _license?.CanTranslate != true
                ? "auto"
                : _settings.OutputLanguage;

            // ── Local-first path: local Whisper only, no cloud fallback ──
            // E2E shouldn't force-download the local model (~488 MB) on Free-tier machines.
            // Skipped entirely when Scribe already produced a result.
            if (result == null
                && (_settings.TranscriptionMode == "local" || (!IsTestMode && _license?.CurrentTier == LicenseTier.Local))
                && _localFallback != null)
            {
                if (!_localFallback.IsModelDownloaded)
                {
                    Log.Warning("[PIPE] Local model missing — {Model}", WhisperModelManager.Shared.ModelDisplayName);
                    OnError?.Invoke($"{WhisperModelManager.Shared.ModelDisplayName} still downloading — try again shortly");
                    // Returning here still runs the finally block, which hides the pill and
                    // returns to Idle, but nothing is written to history for this attempt.
                    return; // finally block restores state
                }
                // Only a LocalTranscriptionRouter reports an engine name; any other local service
                // logs as "local".
                var engineName = (_localFallback as LocalTranscriptionRouter)?.GetEngineName(effectiveLanguage) ?? "local";
                Log.Information("[PIPE] Local mode — transcribing via {Engine} ({Size} bytes)", engineName, wav.Length);
                result = await _localFallback.TranscribeAsync(wav, effectiveLanguage);
            }
            else if (result == null)
            {
                Log.Information("[PIPE] Batch transcribing {Size} bytes", wav.Length);
                // The cloud service is called through its own overload so the test-mode flag
                // reaches it.
                if (_transcription is CloudTranscriptionService cloudService)
                    result = await cloudService.TranscribeAsync(wav, effectiveLanguage, CancellationToken.None, isOnboarding: IsTestMode);
                else
                    result = await _transcription.TranscribeAsync(wav, effectiveLanguage);
            }

            // The transcribe time is measured from the start of the pipeline, so it includes the
            // realtime commit, the audio save and any local transcription.
            t_transcribeMs = (int)pipelineSw.ElapsedMilliseconds;

            // Free-tier quota detection (v0.8.19):
            // 1. Proactive check: local word tracking says we've hit the limit BEFORE hitting server.
            //    This is the tightest-latency signal — no wasted round-trip on a request we know will 403.
            // 2. Reactive check: cloud service saw a real 403 (QUOTA_EXCEEDED) and synced counters
            //    from the response body. Covers cross-device drift (counter grew elsewhere).
            var freeQuotaExhausted =
                _license?.CurrentTier == LicenseTier.Free
                && _license.WordsLimit > 0
                && _license.WordsUsedThisWeek >= _license.WordsLimit;
            var cloudService2 = _transcription as CloudTranscriptionService;
            var reactiveQuotaExceeded = _license?.CurrentTier == LicenseTier.Free
                && cloudService2?.LastQuotaExceeded == true;
            freeQuotaExhausted = freeQuotaExhausted || reactiveQuotaExceeded;

            // If the cloud service synced the counter from the 403 response body, apply it.
            // This keeps LicenseManager in sync without a separate /api/usage roundtrip.
            if (reactiveQuotaExceeded && _license != null)
            {
                var used = cloudService2?.LastQuotaWordsUsed;
                var limit = cloudService2?.LastQuotaWordsLimit;
                // The counters are overwritten only when the 403 body supplied both numbers.
                if (used is int u && limit is int l)
                {
                    _license.WordsUsedThisWeek = u;
                    _license.WordsLimit = l;
                }
            }

            // An exhausted Free quota forces the local fallback even when the user has turned
            // fallback off.
            var shouldFallback = _settings.LocalFallbackEnabled || freeQuotaExhausted;
            // Fallback applies only in cloud mode; a null or whitespace-only result both count as
            // failure.
            if ((result == null || string.IsNullOrWhiteSpace(result.Text)) && shouldFallback
                && _localFallback != null && _settings.TranscriptionMode == "cloud")
            {
                Log.Information("[PIPE] Cloud failed, falling back to local (freeQuota={FreeQuota})", freeQuotaExhausted);
                OnFallbackNotice?.Invoke("Falling back to local model...");
                result = await _localFallback.TranscribeAsync(wav, effectiveLanguage);

                // When free quota is exhausted and we're on local-only generation, attach
                // the upgrade nudge alongside the fallback notice — overwrites the earlier
                // "Falling back..." toast so the user sees the upgrade CTA (v0.8.20 #4).
                if (freeQuotaExhausted && result != null && !string.IsNullOrWhiteSpace(result.Text))
                {
                    FloatingIndicator.Show("Transcribed locally · Upgrade for cloud speed", IndicatorState.CloudFallback);
                }
            }

            // An empty result is recorded in history as NoSpeech with the saved audio, so it can
            // still be retried.
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                if (!IsTestMode)
                    _history.Add("", recordingDuration, "none", audioFile, HistoryStatus.NoSpeech);

                // Cloud returned a specific rate-limit error — use the typed message
                if (_transcription is CloudTranscriptionService rlService && rlService.LastRateLimitType != null)
                {
                    Log.Warning("[PIPE] Cloud rate-limited: {Type}", rlService.LastRateLimitType);
                    OnError?.Invoke(MapRateLimitMessage(rlService.LastRateLimitType));
                }
                else
                {
                    // The thresholds are checked from lowest up: below 0.003 is no signal, 0.003
                    // to 0.05 is too quiet, anything higher is reported as no speech.
                    var peak = _recorder.LastPeakLevel;
                    // Two different problems can both look like an empty transcription:
                    //   peak < SilenceFloor → mic isn't delivering anything, offer to switch
                    //   peak < QuietThreshold (but present) → user was too quiet to be heard
                    // Only the first one earns a "try another mic" prompt — probing so
                    // the suggestion is a mic that actually produces signal, not just a non-built-in.
                    if (peak < SilenceFloor)
                    {
                        // The mic-error flag is saved before probing, so it persists even if the
                        // probe or message fails; only a later successful transcription clears it.
                        _settings.MicrophoneError = true;
                        _settings.Save();
                        var devices = AudioRecorder.GetAvailableDevices();
                        var currentUID = _settings.AudioInputDeviceId;
                        // Probing captures from each candidate, so it runs on the thread pool to
                        // keep the UI thread free.
                        var alternative = await Task.Run(() => SuggestAlternativeMicWithProbe(devices, currentUID));
                        OnError?.Invoke(alternative != null
                            ? $"No audio received — try {alternative}"
                            : "No audio received");
                    }
                    else if (peak < QuietThreshold)
                    {
                        OnError?.Invoke("Too quiet — speak louder");
                    }
                    else
                    {
                        OnError?.Invoke("No speech detected");
                    }
                }
                return;
            }

            // Filter known Whisper hallucinations fired on near-silence audio. A 0.76s clip at
            // peak=0, transcribed as "Thank you." is Whisper's default fallback, not real speech —
            // pasting it creates user distrust that the tool is broken.
            if (IsLikelyHallucination(result.Text, _recorder.LastPeakLevel))
            {
                Log.Information("[PIPE] Dropping hallucination (peak={Peak:F3}): {Text}",
                    _recorder.LastPeakLevel, result.Text);
                if (!IsTestMode)
                    _history.Add("", recordingDuration, "none", audioFile, HistoryStatus.NoSpeech);
                OnError?.Invoke("Too quiet — speak louder");
                return;
            }

            // Start from the transcription as returned; the formatter chain below may replace it.
            var rawText = result.Text;
            // Subscribers get the unformatted transcription even when formatting later replaces
            // it.
            OnRawTextReady?.Invoke(result.Text);

            // LLM formatter chain — only when the toggle is on, the text is long enough to
            // benefit, and the transcription wasn't already formatted.
            //
            // Format chain:
            //   LOCAL + English       → FormatChain.Shared fast formatter, then Ollama if it produced nothing
            //   LOCAL + non-English   → skip fast-format, Ollama only (heuristics are English-only)
            //   CLOUD + any language  → Groq LLM (native for any Whisper-supported language)
            //   CLOUD fails           → fast heuristic fallback (English), then Ollama
            //   ALL FAIL              → raw Whisper output
            if (_settings.LlmFormattingEnabled && rawText.Length >= 20 && !result.WasFormatted)
            {
                var t0 = pipelineSw.ElapsedMilliseconds;
                string? formatted = null;

                // (1) Local synchronous formatter — English-only heuristics.
                //     Gated by BOTH FastFormatterEnabled AND the local effective language so a
                //     French transcript on a fast-formatter-on install still routes to Ollama
                //     (which handles multilingual) instead of producing English-only mangling.
                var isLocalMode = _settings.TranscriptionMode == "local";
                // An empty effective language counts as English for the heuristic formatter.
                var isEnglish = string.IsNullOrEmpty(effectiveLanguage)
                    || effectiveLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase);
                // The fast formatter runs here only in local mode; in cloud mode it is tried only
                // after the cloud formatter returns nothing.
                if (isLocalMode && _settings.FastFormatterEnabled && isEnglish)
                {
                    try
                    {
                        formatted = FormatChain.Shared.Format(rawText);
                        Log.Information("[PIPE] Fast format applied ({Ms} ms)", pipelineSw.ElapsedMilliseconds - t0);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[PIPE] Fast format failed — falling through to Ollama");
                        formatted = null;
                    }
                }

                // (2) Cloud LLM attempt — outside local mode only. Language + OutputLanguage
                //     thread through so Groq can translate and replace filler in the target
                //     language (Pro).
                if (formatted == null && !isLocalMode && _transcription is CloudTranscriptionService cloudSvc)
                {
                    formatted = await cloudSvc.FormatAsync(
                        rawText,
                        effectiveLanguage,
                        _inputContext?.AppName ?? _targetWindowTitle,
                        _inputContext?.FieldType,
                        _inputContext?.Placeholder,
                        default,
                        IsTestMode,
                        effectiveOutputLanguage);
                }

                // (3) Cloud formatting produced nothing — try the English heuristic formatter.
                if (formatted == null && !isLocalMode && _settings.FastFormatterEnabled && isEnglish)
                {
                    try
                    {
                        formatted = FormatChain.Shared.Format(rawText);
                        Log.Information("[PIPE] Cloud unavailable, fast format applied ({Ms} ms)",
                            pipelineSw.ElapsedMilliseconds - t0);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[PIPE] Fast format failed — falling through to Ollama");
                        formatted = null;
                    }
                }

                // (4) Local Ollama — always attempted when Local Enhanced is on and nothing else
                //     has produced a result. Ollama is the LAST resort for English
                //     (fast ladder already ran) but the PRIMARY formatter for non-English.
                if (formatted == null && _settings.LocalEnhancedEnabled)
                {
                    var ollama = OllamaService.Shared;
                    if (ollama.IsAvailable && ollama.IsModelReady)
                    {
                        Log.Information("[PIPE] Falling back to local Ollama");
                        formatted = await ollama.FormatAsync(
                            rawText,
                            _inputContext?.AppName ?? _targetWindowTitle,
                            _inputContext?.FieldType,
                            _inputContext?.Placeholder);
                    }
                }

                t_formatMs = (int)(pipelineSw.ElapsedMilliseconds - t0);
                // A null from every step leaves the raw transcription unchanged.
                if (formatted != null) rawText = formatted;
            }

            // Track translation success for the fallback toast + KPI row.
            // Two distinct paths produced `rawText` at this point:
            //   • already-formatted result (WasFormatted) — translation happened during
            //     formatting, not as a separate round-trip. `TranslationFailed` on the result
            //     tells us whether the LLM skipped the translation.
            //   • otherwise — cloudService.LastTranslated reports whether the cloud formatter
            //     translated; it reads false when no cloud service is in use.
            var translationAttempted = effectiveOutputLanguage != "auto";
            var detectedLanguage = result.DetectedLanguage;
            bool translationSucceeded;
            bool translationFailed;
            // For a result that was formatted during transcription, the result's own
            // TranslationFailed flag decides; otherwise the cloud service's last-translated flag
            // does.
            if (result.WasFormatted)
            {
                translationFailed = result.TranslationFailed;
                translationSucceeded = translationAttempted && !translationFailed;
            }
            else
            {
                var lastTranslated = cloudService2?.LastTranslated ?? false;
                translationSucceeded = translationAttempted && lastTranslated;
                // Without a cloud service lastTranslated is false, so any attempted translation is
                // counted as failed.
                translationFailed = translationAttempted && !lastTranslated;
            }

            // ── Paste ──
            Log.Information("[PIPE] Inserting text: {Chars} chars", rawText.Length);
            // Test mode skips paste, history, usage and metrics, but still clears the mic-error
            // flag and raises OnTextReady.
            if (!IsTestMode)
            {
                var isTerminal = IsTerminalApp(_inputContext);
                // The saved target window, not the current foreground window, receives the text.
                await TextInserter.InsertTextAsync(rawText, _targetWindow, isTerminal);
                RecordingPill.ShowInserted(rawText.Length);
                // Marking the pill as shown stops the finally block from hiding the inserted-text
                // display.
                pillShown = true;
                if (translationFailed)
                    FloatingIndicator.Show("Translation failed — inserted original", IndicatorState.Warning);

                _history.Add(rawText, recordingDuration, result.Provider, audioFile, HistoryStatus.Success);

                // Track free usage (local best-effort, server is source of truth)
                _usage?.RecordWords(UsageTracker.CountWords(rawText));
                // The usage refresh is fire-and-forget so insertion is not delayed by the network.
                _ = Task.Run(() => _license?.RefreshUsageAsync() ?? Task.CompletedTask);

                // Metrics ring buffer: one sample per completed recording. Only the
                // success-all-the-way path reaches here — early-exit branches (no text, low
                // audio, hallucination filter) skip metric capture by design.
                _metrics?.Record(new MetricEntry(
                    DateTime.UtcNow, recordingDuration,
                    t_transcribeMs, t_formatMs, (int)pipelineSw.ElapsedMilliseconds,
                    result.Provider, Success: true,
                    Translated: translationAttempted,
                    SourceLanguage: detectedLanguage,
                    TargetLanguage: translationAttempted ? effectiveOutputLanguage : null,
                    TranslateEngine: translationSucceeded ? result.Provider : null));
            }
            // Successful insert clears the persistent mic-error flag.
            if (_settings.MicrophoneError)
            {
                _settings.MicrophoneError = false;
                _settings.Save();
            }
            OnTextReady?.Invoke(rawText);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PIPE] Transcription pipeline error");
            // In test mode failures are not written to history or metrics.
            if (!IsTestMode)
            {
                _history.Add("", recordingDuration, "none", audioFile, HistoryStatus.Failed);
                _metrics?.Record(new MetricEntry(
                    DateTime.UtcNow, recordingDuration,
                    t_transcribeMs, t_formatMs, (int)pipelineSw.ElapsedMilliseconds,
                    result?.Provider ?? "none", Success: false));
            }
            // Transcription/network failure — audio was saved, user can hit Retry from the
            // history UI once the provider is reachable. Use OnRetryableError when the host
            // window is subscribed (MainWindow shows an inline Retry button); fall back to the
            // generic OnError path for non-MainWindow callers (tests, CLI, future surfaces).
            var retryableMsg = "Transcription failed — recording saved";
            // OnRetryableError is preferred when anyone subscribes; otherwise the same message
            // goes through OnError, so it is raised on exactly one of the two.
            if (OnRetryableError != null) OnRetryableError(retryableMsg);
            else OnError?.Invoke(retryableMsg);
        }
        finally
        {
            // Hide pill unless transcription succeeded — ShowInserted owns the display until it auto-hides
            if (!pillShown) RecordingPill.Hide();
            SetState(RecordingState.Idle);
        }
    }

    /// <summary>
    /// Re-runs the full transcription pipeline against an existing history entry's saved
    /// audio file. Keeps state management explicit so the UI's click can await completion
    /// without racing the live recording path.
    /// </summary>
    public async Task RetryFromHistoryAsync(HistoryEntry entry)
    {
        // Retry is refused unless Idle, so it cannot overlap a live recording or another retry.
        if (_state != RecordingState.Idle)
        {
            Log.Information("[PIPE] Retry ignored — state={State}", _state);
            return;
        }
        // A missing or deleted file is reported before the state changes, so the UI stays Idle.
        if (string.IsNullOrEmpty(entry.AudioFile) || !File.Exists(entry.AudioFile))
        {
            Log.Warning("[PIPE] Retry: audio file missing for entry {Id}", entry.Id);
            OnError?.Invoke("Recording no longer available");
            return;
        }

        byte[] wav;
        try
        {
            wav = await File.ReadAllBytesAsync(entry.AudioFile);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PIPE] Retry: failed to read audio");
            OnError?.Invoke("Couldn't read saved recording");
            return;
        }

        // Processing is set only after the file is read, so a read failure leaves the state
        // untouched.
        SetState(RecordingState.Processing);
        // The target is the window active when Retry is clicked, not the one from the original
        // recording.
        _targetWindow = TextInserter.GetActiveWindowHandle();
        _targetWindowTitle = TextInserter.GetActiveWindowTitle();
        _inputContext = InputContextHelper.Capture();
        var sw = Stopwatch.StartNew();
        TranscriptionResult? result = null;

        try
        {
            var osIsoLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The saved entry duration drives the short-clip language rule, just as the live
            // recording duration does.
            var language = ResolveLanguage(_settings.Language, entry.Duration, osIsoLang);
            // Retry uses no realtime session and no Free-quota forced fallback; only the user's
            // fallback toggle triggers local.
            if (_settings.TranscriptionMode == "local" && _localFallback != null)
                result = await _localFallback.TranscribeAsync(wav, language);
            else
                result = await _transcription.TranscribeAsync(wav, language);

            if ((result == null || string.IsNullOrWhiteSpace(result.Text)) &&
                _settings.LocalFallbackEnabled && _localFallback != null && _settings.TranscriptionMode == "cloud")
            {
                OnFallbackNotice?.Invoke("Falling back to local model...");
                result = await _localFallback.TranscribeAsync(wav, language);
            }

            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                // The existing history entry is updated in place rather than adding a new one.
                _history.UpdateEntry(entry.Id, "", HistoryStatus.NoSpeech);
                OnError?.Invoke("No speech detected");
                return;
            }

            var finalText = result.Text;
            if (_settings.LlmFormattingEnabled && finalText.Length >= 20 && !result.WasFormatted)
            {
                // Retry path never passes outputLanguage — users retry to re-attempt the
                // transcription AS-IS, not a second translation.
                string? formatted = null;
                if (_settings.TranscriptionMode != "local" &&
                    _transcription is CloudTranscriptionService cloudSvc)
                {
                    formatted = await cloudSvc.FormatAsync(
                        finalText,
                        language,
                        _inputContext?.AppName ?? _targetWindowTitle,
                        _inputContext?.FieldType,
                        _inputContext?.Placeholder);
                }
                if (formatted == null && _settings.LocalEnhancedEnabled)
                {
                    var ollama = OllamaService.Shared;
                    if (ollama.IsAvailable && ollama.IsModelReady)
                    {
                        formatted = await ollama.FormatAsync(
                            finalText,
                            _inputContext?.AppName ?? _targetWindowTitle,
                            _inputContext?.FieldType,
                            _inputContext?.Placeholder);
                    }
                }
                if (formatted != null) finalText = formatted;
            }

            // Retry does not run the hallucination filter, since no live peak level belongs to the
            // saved audio.
            await TextInserter.InsertTextAsync(finalText, _targetWindow, IsTerminalApp(_inputContext));
            _history.UpdateEntry(entry.Id, finalText, HistoryStatus.Success);
            _usage?.RecordWords(UsageTracker.CountWords(finalText));
            OnTextReady?.Invoke(finalText);
            Log.Information("[PIPE] Retry complete: {Chars} chars in {Ms}ms", finalText.Length, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PIPE] Retry pipeline error");
            _history.UpdateEntry(entry.Id, "", HistoryStatus.Failed);
            OnError?.Invoke("Retry failed");
        }
        finally
        {
            // State returns to Idle on every path once Processing was set.
            SetState(RecordingState.Idle);
        }
    }

    private void SetState(RecordingState state)
    {
        _state = state;
        OnStateChanged?.Invoke(state);
    }

    /// <summary>
    /// File-mode entry point for the test API.
    /// Bypasses mic + WebSocket — runs transcription plus the post-processing chain (cloud LLM → Ollama)
    /// with per-step telemetry. Used by `/api/transcribe-file` to grade the pipeline on captured audio.
    /// </summary>
    public async Task<TranscribeFileResult> TranscribeFileAsync(byte[] wav, string? language = null)
    {
        var tier = _license?.CurrentTier.ToString() ?? "Unknown";
        var mode = _settings.TranscriptionMode;

        // Match the runtime gate at StartRecording — expired licenses never
        // use the app, so subscription grading should not be able to either.
        if (_license?.CurrentTier == LicenseTier.Expired)
        {
            return new TranscribeFileResult(tier, mode, true,
                "License expired — renew to continue",
                PathTaken: "blocked", Provider: null, Text: null, TranscribeMs: 0, FormatMs: 0,
                FormatProvider: null, Error: null, RateLimitType: null);
        }

        // Free-tier quota gate based on the local usage counter. High-volume subscription
        // grading will naturally exhaust the Free allowance; blocking lets the UI show
        // quota_exceeded and prompt upgrade instead of silently falling back to local and
        // looking like "slow cloud".
        if (_license?.CurrentTier == LicenseTier.Free && _usage?.IsOverFreeTierLimit() == true)
        {
            return new TranscribeFileResult(tier, mode, true,
                "Free tier limit reached — upgrade to continue",
                PathTaken: "blocked", Provider: null, Text: null, TranscribeMs: 0, FormatMs: 0,
                FormatProvider: null, Error: null, RateLimitType: null);
        }

        var sw = Stopwatch.StartNew();
        int t_transcribeMs = 0, t_formatMs = 0;
        string pathTaken = "";
        string? formatProvider = null;
        TranscriptionResult? result = null;

        try
        {
            // Mirror the runtime logic from StartRecording + TranscribeAndInsertAsync:
            //   1. If user has chosen Local mode OR Local tier, skip cloud entirely.
            //   2. Otherwise batch-cloud first, fall back to local.
            var osIsoLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var effectiveLanguage = ResolveLanguage(
                language ?? _settings.Language,
                wav.Length / 32000.0, // ~1s per 32 KB of 16kHz mono 16-bit PCM WAV
                osIsoLang);

            // Unlike the live path, the Local tier forces local here even in test mode.
            var localOnly = mode == "local" || _license?.CurrentTier == LicenseTier.Local;
            // If local is required but no local service exists, the cloud service is used instead.
            if (localOnly && _localFallback != null)
            {
                result = await _localFallback.TranscribeAsync(wav, effectiveLanguage);
                pathTaken = "local-whisper";
            }
            else
            {
                result = await _transcription.TranscribeAsync(wav, effectiveLanguage);
                pathTaken = "cloud-batch";
            }
            t_transcribeMs = (int)sw.ElapsedMilliseconds;

            // Local fallback only when cloud isn't local-only AND fallback is enabled (matches runtime).
            // The free-tier-quota-exhaustion path is intentionally omitted here: subscription
            // grading is supposed to surface quota_exceeded, not silently swap to local.
            if ((result == null || string.IsNullOrWhiteSpace(result.Text))
                && _settings.LocalFallbackEnabled
                && _localFallback != null
                && mode == "cloud")
            {
                result = await _localFallback.TranscribeAsync(wav, effectiveLanguage);
                pathTaken = "cloud-then-local";
            }

            // STT failures must surface with a reason — never default to text="" silently.
            if (result == null)
            {
                var cs = _transcription as CloudTranscriptionService;
                if (cs?.LastRateLimitType is not null)
                {
                    return new TranscribeFileResult(tier, mode, true,
                        MapRateLimitMessage(cs.LastRateLimitType),
                        PathTaken: pathTaken, Provider: null, Text: null, TranscribeMs: t_transcribeMs,
                        FormatMs: 0, FormatProvider: null, Error: null, RateLimitType: cs.LastRateLimitType);
                }
            }
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                return new TranscribeFileResult(tier, mode, false, null,
                    PathTaken: pathTaken, Provider: null, Text: null, TranscribeMs: t_transcribeMs,
                    FormatMs: 0, FormatProvider: null, Error: "no speech detected", RateLimitType: null);
            }

            // Format chain — like TranscribeAndInsertAsync but without insertion (no clipboard/paste).
            string finalText = result.Text;
            if (_settings.LlmFormattingEnabled && finalText.Length >= 20 && !result.WasFormatted)
            {
                var fmtT0 = sw.ElapsedMilliseconds;
                // No outputLanguage here — the file path formats without translation.
                string? formatted = null;
                // The file path passes no app, field or placeholder context to either formatter.
                if (mode != "local" && _transcription is CloudTranscriptionService cloudSvc)
                {
                    formatted = await cloudSvc.FormatAsync(finalText, effectiveLanguage, null, null, null);
                    if (formatted != null) formatProvider = "cloud";
                }
                if (formatted == null && _settings.LocalEnhancedEnabled)
                {
                    var ollama = OllamaService.Shared;
                    if (ollama.IsAvailable && ollama.IsModelReady)
                    {
                        formatted = await ollama.FormatAsync(finalText, null, null, null);
                        if (formatted != null) formatProvider = "ollama";
                    }
                }
                t_formatMs = (int)(sw.ElapsedMilliseconds - fmtT0);
                if (formatted != null) finalText = formatted;
            }

            return new TranscribeFileResult(tier, mode, false, null,
                PathTaken: pathTaken, Provider: result.Provider, Text: finalText,
                TranscribeMs: t_transcribeMs, FormatMs: t_formatMs, FormatProvider: formatProvider,
                Error: null, RateLimitType: null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PIPE-TEST] TranscribeFileAsync failed");
            // Exceptions are returned as the Error field rather than thrown, keeping the path and
            // the timings reached so far.
            return new TranscribeFileResult(tier, mode, false, null,
                PathTaken: pathTaken, Provider: null, Text: null, TranscribeMs: t_transcribeMs, FormatMs: t_formatMs,
                FormatProvider: null, Error: ex.Message, RateLimitType: null);
        }
    }

    public record TranscribeFileResult(
        string Tier,
        string Mode,
        bool Blocked,
        string? BlockReason,
        string PathTaken,
        string? Provider,
        string? Text,
        int TranscribeMs,
        int FormatMs,
        string? FormatProvider,
        string? Error,
        string? RateLimitType);
}
