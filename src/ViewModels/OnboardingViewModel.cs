/*
 * Drives a five-step first-run wizard by tracking which step is current and the status of each,
 * with a ten-second wait before a step can be skipped. The user's hotkey and hold-to-talk choices
 * are written to the settings service as they change. The test step listens to the recording
 * controller's events between EnterTestMode and ExitTestMode, and each handler hands its work to
 * the UI dispatcher to move TestState through Ready, Recording and Result. Finish saves the
 * settings, raises a static completion event and closes the onboarding window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using Tordedex.Core;
using Tordedex.Models;
using Tordedex.Services;
using Tordedex.Views;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace Tordedex.ViewModels;

public enum OnboardingStep { Welcome, Microphone, Shortcut, HoldToTalk, Test }

public enum StepStatus { Pending, Current, Completed, Skipped }

public enum TestState { Ready, Recording, Result }

public enum SampleCard { Email, Todo }

public partial class OnboardingViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly RecordingController _recording;

    /// <summary>
    /// CurrentStepIndex indexes this list, so its order is the wizard order.
    /// </summary>
    public static readonly IReadOnlyList<OnboardingStep> Steps = new[]
    {
        OnboardingStep.Welcome,
        OnboardingStep.Microphone,
        OnboardingStep.Shortcut,
        OnboardingStep.HoldToTalk,
        OnboardingStep.Test,
    };

    /// <summary>
    /// Runs from 0 up to Steps.Count; a value of 5, one past Test, means AllDone.
    /// </summary>
    [ObservableProperty]
    private int _currentStepIndex;

    public bool AllDone => CurrentStepIndex >= Steps.Count;

    /// <summary>
    /// Once AllDone, this stays on the last step instead of indexing past the end, so index 5 still
    /// returns Steps[4], Test.
    /// </summary>
    public OnboardingStep CurrentStep => AllDone ? Steps[^1] : Steps[CurrentStepIndex];

    /// <summary>
    /// The constructor gives every step an entry, so lookups by any step find a value.
    /// </summary>
    public ObservableDictionary<OnboardingStep, StepStatus> Statuses { get; } = new();

    [ObservableProperty]
    private string _hotkeyDisplay = "Ctrl + Space"; // default; overwritten by loaded settings

    [ObservableProperty]
    private bool _holdToTalkEnabled;

    [ObservableProperty]
    private string _holdToTalkKey; // initialized in constructor from settings

    [ObservableProperty]
    private string _hotkeyRecorderKey; // initialized in constructor

    [ObservableProperty]
    private string _hotkeyRecorderModifiers; // initialized in constructor

    [ObservableProperty]
    private string _micAccessStatus = "";

    [ObservableProperty]
    private bool _micAccessGranted;

    [ObservableProperty]
    private TestState _testState = TestState.Ready;

    [ObservableProperty]
    private SampleCard _selectedCard = SampleCard.Email;

    [ObservableProperty]
    private string? _rawTranscription;

    [ObservableProperty]
    private string? _formattedResult;

    [ObservableProperty]
    private int _recordingSeconds;

    public const string EmailSampleText = "Email to Sarah about the meeting, hey Sarah, just wanted to say I can't make it tomorrow, let's find another time, thanks";

    public const string TodoSampleText = "Remind me to pick up groceries, call the dentist back, finish the report and send it to the team";

    /// <summary>
    /// Created for each recording and disposed on raw text, on error, on a new recording start or
    /// on ExitTestMode.
    /// </summary>
    private Timer? _recordingTimer;

    public static event Action? OnboardingCompleted;
    public static event Action? HoldToTalkSettingsChanged;

    /// <summary>
    /// When set, CanSkipCurrent uses this instead of the current step's entry time; Advance clears
    /// it, so it only ever applies to the step it was set for.
    /// </summary>
    public DateTime? SkipEnteredAtOverride { get; set; }

    /// <summary>
    /// Holds the UTC time each step became current. Welcome is filled in the constructor and later
    /// steps in Advance, so the current step always has an entry until AllDone.
    /// </summary>
    private readonly Dictionary<OnboardingStep, DateTime> _skipEnteredAt = new();

    public OnboardingViewModel(SettingsService settings, RecordingController recording)
    {
        _settings = settings;
        _recording = recording;
        // Seed bound fields from settings so toggle switches and the hotkey
        // label start in sync with whatever the user had saved. HoldToTalkKey
        // and the recorder pair are initialized here (not inline) because their
        // values depend on the settings instance.
        _holdToTalkEnabled = settings.HoldToTalkEnabled;
        // Assigning backing fields rather than properties skips the generated change hooks, so
        // building the view model neither saves settings nor raises HoldToTalkSettingsChanged.
        _holdToTalkKey = settings.HoldToTalkKey;
        _hotkeyDisplay = FormatHotkey(settings.HotkeyModifiers, settings.HotkeyKey);
        _hotkeyRecorderKey = settings.HotkeyKey;
        _hotkeyRecorderModifiers = settings.HotkeyModifiers;
        foreach (var step in Steps)
            Statuses[step] = StepStatus.Pending;
        // Welcome becomes Current here and its skip countdown starts at construction.
        Statuses[Steps[0]] = StepStatus.Current;
        _skipEnteredAt[Steps[0]] = DateTime.UtcNow;
    }

    public bool CanSkipCurrent()
    {
        if (AllDone) return false;
        // A step entered 9.5 seconds ago gives false; once 10 seconds have passed it gives true.
        var entered = SkipEnteredAtOverride ?? _skipEnteredAt[CurrentStep];
        return (DateTime.UtcNow - entered).TotalSeconds >= 10;
    }

    public void CompleteCurrentStep()
    {
        // Past the end, CurrentStep still resolves to Test, so without this guard a later call
        // would overwrite Test's final status.
        if (AllDone) return;
        Statuses[CurrentStep] = StepStatus.Completed;
        Advance();
    }

    public void SkipCurrentStep()
    {
        if (AllDone) return;
        Statuses[CurrentStep] = StepStatus.Skipped;
        Advance();
    }

    private void Advance()
    {
        // The generated setter runs OnCurrentStepIndexChanged, which refreshes AllDone and
        // CurrentStep; stepping past Test leaves no step marked Current.
        CurrentStepIndex++;
        if (!AllDone)
        {
            Statuses[CurrentStep] = StepStatus.Current;
            _skipEnteredAt[CurrentStep] = DateTime.UtcNow;
            SkipEnteredAtOverride = null;
        }
    }

    [RelayCommand]
    private void Next() => CompleteCurrentStep();

    [RelayCommand]
    private void Skip()
    {
        // On Test step, Skip first cycles SampleCard to the other sample. Only
        // when already at the second sample does it skip the step entirely.
        if (CurrentStep == OnboardingStep.Test && SelectedCard == SampleCard.Email)
        {
            SelectedCard = SampleCard.Todo;
            TestState = TestState.Ready;
            RawTranscription = null;
            FormattedResult = null;
            RecordingSeconds = 0;
            return;
        }
        SkipCurrentStep();
    }

    [RelayCommand]
    private void Finish()
    {
        // Hold-to-talk values are stored again at finish, falling back to "RightControl" when the
        // key is null.
        _settings.OnboardingComplete = true;
        _settings.HoldToTalkEnabled = HoldToTalkEnabled;
        _settings.HoldToTalkKey = HoldToTalkKey ?? "RightControl";
        _settings.Save();
        OnboardingCompleted?.Invoke();
        // Find the onboarding window in the app's window collection and close it.
        foreach (Window window in Application.Current.Windows)
        {
            // Only the first OnboardingWindow found is closed; if none is open, settings are still
            // saved and the event has still fired.
            if (window is OnboardingWindow onboarding)
            {
                onboarding.Close();
                return;
            }
        }
    }

    // Update the bound hotkey display after the user picks a new hotkey in the hotkey step.
    public void SetHotkey(string key, string modifiers)
    {
        // Save immediately so the hotkey is stored before the user clicks Next.
        _settings.HotkeyKey = key;
        _settings.HotkeyModifiers = modifiers;
        _settings.Save();

        // Setting HotkeyDisplay also refreshes StopHint through its change hook.
        HotkeyDisplay = FormatHotkey(modifiers, key);
    }

    [RelayCommand]
    private void GrantMicAccess()
    {
        try
        {
            // The check starts and stops a capture on the default communications input; only if
            // the whole sequence succeeds is access treated as granted.
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            using var capture = new WasapiCapture(device);
            capture.StartRecording();
            // Blocks the calling thread for 100 ms while capture runs.
            Thread.Sleep(100);
            capture.StopRecording();

            MicAccessStatus = "Microphone access granted";
            MicAccessGranted = true;
        }
        catch (COMException ex) when (ex.HResult is unchecked((int)0x80070005) or unchecked((int)0x88890010))
        {
            MicAccessStatus = "Access denied. Open Windows Settings → Privacy & security → Microphone and allow Tordedex.";
            MicAccessGranted = false;
        }
        catch (Exception ex)
        {
            MicAccessStatus = $"Could not open microphone: {ex.Message}";
            MicAccessGranted = false;
        }
    }

    /// <summary>
    /// True only when the whole result is wrapped in parentheses, which is how HandleError formats
    /// errors: "(timeout)" gives true, "Hi (there)" gives false.
    /// </summary>
    public bool IsErrorResult => !string.IsNullOrEmpty(FormattedResult) && FormattedResult.StartsWith('(') && FormattedResult.EndsWith(')');

    private static string FormatHotkey(string modifiers, string key)
    {
        // With an empty key the default label is shown. Empty modifiers with key "K" give "Ctrl +
        // K".
        if (string.IsNullOrEmpty(key)) return "Ctrl + Space";
        var normalized = string.IsNullOrEmpty(modifiers)
            ? "Ctrl"
            : NormalizeModifiers(modifiers);
        return $"{normalized} + {key}";
    }

    // Normalizes modifier display strings ("Control" → "Ctrl", "Windows" → "Win")
    private static string NormalizeModifiers(string modifiers)
    {
        // "Control + Windows+ Alt" splits into trimmed, non-empty parts Control, Windows, Alt,
        // giving "Ctrl + Win + Alt".
        var parts = modifiers.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Equals("Control", StringComparison.OrdinalIgnoreCase)) parts[i] = "Ctrl";
            else if (parts[i].Equals("Windows", StringComparison.OrdinalIgnoreCase)) parts[i] = "Win";
        }
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Any card other than Email falls to the to-do sample.
    /// </summary>
    public string CurrentSampleText => SelectedCard switch
    {
        SampleCard.Email => EmailSampleText,
        _ => TodoSampleText,
    };

    public string CurrentSampleTitle => SelectedCard switch
    {
        SampleCard.Email => "Email sample",
        _ => "To-do sample",
    };

    /// <summary>
    /// With hold-to-talk on, display "Ctrl + Space" and key "RightControl", this reads "Press Ctrl
    /// + Space or release RightControl to stop". The hooks for all three inputs raise its change.
    /// </summary>
    public string StopHint => !HoldToTalkEnabled
        ? $"Press {HotkeyDisplay} to stop"
        : $"Press {HotkeyDisplay} or release {HoldToTalkKey} to stop";

    /// <summary>
    /// Computed properties have no backing field, so their change notices are raised by hand here.
    /// </summary>
    partial void OnCurrentStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(AllDone));
        OnPropertyChanged(nameof(CurrentStep));
    }

    partial void OnHotkeyDisplayChanged(string value) => OnPropertyChanged(nameof(StopHint));

    /// <summary>
    /// Toggling saves at once and raises the static event so listeners can react.
    /// </summary>
    partial void OnHoldToTalkEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(StopHint));
        _settings.HoldToTalkEnabled = value;
        _settings.Save();
        HoldToTalkSettingsChanged?.Invoke();
    }

    partial void OnHoldToTalkKeyChanged(string value)
    {
        OnPropertyChanged(nameof(StopHint));
        // StopHint is refreshed before the empty check, so the hint updates even when the key is
        // cleared, but an empty key is never saved.
        if (string.IsNullOrEmpty(value)) return;
        _settings.HoldToTalkKey = value;
        _settings.Save();
        HoldToTalkSettingsChanged?.Invoke();
    }

    // User picked a key — save it with the current modifiers.
    partial void OnHotkeyRecorderKeyChanged(string value)
    {
        // An empty key is ignored, keeping the saved one; the display is rebuilt from the stored
        // values so it shows the saved modifiers.
        if (string.IsNullOrEmpty(value)) return;
        _settings.HotkeyKey = value;
        _settings.Save();
        HotkeyDisplay = FormatHotkey(_settings.HotkeyModifiers, _settings.HotkeyKey);
    }

    // Modifiers changed — re-save with the new modifiers.
    partial void OnHotkeyRecorderModifiersChanged(string value)
    {
        // Null modifiers are stored as empty, which FormatHotkey shows as Ctrl.
        _settings.HotkeyModifiers = value ?? "";
        _settings.Save();
        HotkeyDisplay = FormatHotkey(_settings.HotkeyModifiers, _settings.HotkeyKey);
    }

    partial void OnSelectedCardChanged(SampleCard value)
    {
        OnPropertyChanged(nameof(CurrentSampleText));
        OnPropertyChanged(nameof(CurrentSampleTitle));
    }

    partial void OnFormattedResultChanged(string? value) => OnPropertyChanged(nameof(IsErrorResult));

    /// <summary>
    /// Subscriptions must be paired with ExitTestMode; entering twice would attach each handler
    /// twice, so every event would run it twice.
    /// </summary>
    public void EnterTestMode()
    {
        _recording.IsTestMode = true;
        _recording.OnRecordingStarted += HandleRecordingStarted;
        _recording.OnRawTextReady += HandleRawText;
        _recording.OnTextReady += HandleFormatted;
        _recording.OnError += HandleError;
        TestState = TestState.Ready;
        RawTranscription = null;
        FormattedResult = null;
        RecordingSeconds = 0;
    }

    public void ExitTestMode()
    {
        _recording.IsTestMode = false;
        _recording.OnRecordingStarted -= HandleRecordingStarted;
        _recording.OnRawTextReady -= HandleRawText;
        _recording.OnTextReady -= HandleFormatted;
        _recording.OnError -= HandleError;
        // Disposing the timer here stops further second counts after leaving the test step.
        _recordingTimer?.Dispose();
        _recordingTimer = null;
    }

    private void HandleRecordingStarted()
    {
        // Controller events may arrive on another thread, so the state change is queued onto the
        // UI dispatcher; if there is no current application, nothing runs.
        Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            TestState = TestState.Recording;
            RecordingSeconds = 0;
            RawTranscription = null;
            FormattedResult = null;
            _recordingTimer?.Dispose();
            // The timer first fires after one second and then every second, and each tick queues
            // an increment on the dispatcher. The old timer is disposed first so two timers never
            // count together.
            _recordingTimer = new Timer(_ =>
                Application.Current?.Dispatcher?.BeginInvoke(() => RecordingSeconds++),
                null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        });
    }

    private void HandleRawText(string text)
    {
        Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            // Raw text ends the recording, so the timer stops here; formatted text may come later
            // and only fills in the result.
            RawTranscription = text;
            TestState = TestState.Result;
            _recordingTimer?.Dispose();
            _recordingTimer = null;
        });
    }

    private void HandleFormatted(string text)
    {
        Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            FormattedResult = text;
            TestState = TestState.Result;
        });
    }

    private void HandleError(string msg)
    {
        Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            // The parentheses are what make IsErrorResult report this as an error.
            FormattedResult = $"({msg})";
            TestState = TestState.Result;
            _recordingTimer?.Dispose();
            _recordingTimer = null;
        });
    }

    [RelayCommand]
    private void TestNext()
    {
        // On first Next, transition to the second sample instead of completing the test step. Only when already on the second sample does Next complete the step.
        if (SelectedCard == SampleCard.Email)
        {
            SelectedCard = SampleCard.Todo;
            TestState = TestState.Ready;
            RawTranscription = null;
            FormattedResult = null;
            RecordingSeconds = 0;
            return;
        }
        // Completing Test moves the index to 5, so AllDone becomes true.
        CompleteCurrentStep();
    }

    [RelayCommand]
    private void TestRetry()
    {
        // The card is kept; the next recording-started event moves the state back to Recording.
        TestState = TestState.Ready;
        RawTranscription = null;
        FormattedResult = null;
        RecordingSeconds = 0;
    }
}
