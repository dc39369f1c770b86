/*
 * Checks the onboarding and tray popover view models against real services in a temporary home.
 * The constructor switches to the invariant culture so numbers like 2,000 render the same on any
 * machine, and Dispose restores the culture, the force-tier variable and HOME. Onboarding tests
 * drive the step sequence through its commands and Complete/Skip methods and read Statuses,
 * CurrentStep and the sample state. Popover tests pick a tier with License, set the licence's word
 * counts, call Refresh and check the derived properties.
 */
using System.Globalization;
using Tordedex.Core;
using Tordedex.Services;
using Tordedex.Transcription;
using Tordedex.ViewModels;
using Xunit;

namespace Tordedex.Tests;

public class ViewModelTests : IDisposable
{
    private readonly TempHome _home = new();
    private readonly string? _oldTier = Environment.GetEnvironmentVariable(LicenseManager.ForceTierEnvVar);
    private readonly CultureInfo _oldCulture = CultureInfo.CurrentCulture;
    private string _dir => _home.Dir;

    public ViewModelTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _oldCulture;
        Environment.SetEnvironmentVariable(LicenseManager.ForceTierEnvVar, _oldTier);
        _home.Dispose();
    }

    /// <summary>
    /// Throws if called, so any onboarding path that tried to transcribe would fail the test.
    /// </summary>
    private sealed class NoStt : ITranscriptionService
    {
        public Task<TranscriptionResult> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default) =>
            throw new InvalidOperationException("not used");
    }

    private OnboardingViewModel Onboarding(SettingsService settings) =>
        new(settings, new RecordingController(new AudioRecorder(), new NoStt(), settings, new HistoryService(_dir)));

    /// <summary>An empty tier leaves the env var unset: no cache on disk, so the tier is Trial.</summary>
    private LicenseManager License(string tier)
    {
        // Setting null removes the variable, so the empty-tier case runs with no forced tier.
        Environment.SetEnvironmentVariable(LicenseManager.ForceTierEnvVar, tier == "" ? null : tier);
        return new LicenseManager(new SettingsService(_dir), new SecureStorage(_dir));
    }

    // ── Onboarding ──────────────────────────────────────────────────────────

    [Fact]
    public void Onboarding_StepsCompleteAndSkipInOrder()
    {
        var vm = Onboarding(new SettingsService(_dir));

        // Next completes Welcome, then the skip marks Microphone Skipped and makes Shortcut
        // current.
        vm.NextCommand.Execute(null);
        vm.SkipCurrentStep();

        Assert.Equal(StepStatus.Completed, vm.Statuses[OnboardingStep.Welcome]);
        Assert.Equal(StepStatus.Skipped, vm.Statuses[OnboardingStep.Microphone]);
        Assert.Equal(StepStatus.Current, vm.Statuses[OnboardingStep.Shortcut]);
        Assert.Equal(OnboardingStep.Shortcut, vm.CurrentStep);

        vm.CompleteCurrentStep();
        vm.CompleteCurrentStep();
        vm.CompleteCurrentStep();
        // Completing from Shortcut onward ends with AllDone; CurrentStep still reports Test, while
        // CurrentStepIndex moves to Steps.Count, one past the last step.
        Assert.True(vm.AllDone);
        Assert.Equal(OnboardingStep.Test, vm.CurrentStep);
        Assert.Equal(StepStatus.Completed, vm.Statuses[OnboardingStep.Test]);

        // Past the end every step action is a no-op.
        vm.SkipCurrentStep();
        Assert.Equal(StepStatus.Completed, vm.Statuses[OnboardingStep.Test]);
        Assert.Equal(OnboardingViewModel.Steps.Count, vm.CurrentStepIndex);
    }

    [Fact]
    public void Onboarding_SkipOfferedOnlyAfterTenSecondsOnAStep()
    {
        var vm = Onboarding(new SettingsService(_dir));
        Assert.False(vm.CanSkipCurrent());

        // Backdating the step's entry time: 9 s is too soon and 10 s is enough, so the wait is
        // inclusive at 10 s.
        vm.SkipEnteredAtOverride = DateTime.UtcNow.AddSeconds(-9);
        Assert.False(vm.CanSkipCurrent());
        vm.SkipEnteredAtOverride = DateTime.UtcNow.AddSeconds(-10);
        Assert.True(vm.CanSkipCurrent());

        // A new step restarts the wait and drops the override.
        vm.CompleteCurrentStep();
        Assert.Null(vm.SkipEnteredAtOverride);
        Assert.False(vm.CanSkipCurrent());

        while (!vm.AllDone) vm.CompleteCurrentStep();
        // Once everything is done, skipping is not offered however long ago the step began.
        vm.SkipEnteredAtOverride = DateTime.UtcNow.AddMinutes(-1);
        Assert.False(vm.CanSkipCurrent());
    }

    [Fact]
    public void Onboarding_TestStepRunsBothSamplesBeforeFinishing()
    {
        var vm = Onboarding(new SettingsService(_dir));
        while (vm.CurrentStep != OnboardingStep.Test) vm.CompleteCurrentStep();
        // The Test step opens on the email sample, and this text counts as an error result.
        Assert.Equal(OnboardingViewModel.EmailSampleText, vm.CurrentSampleText);
        vm.FormattedResult = "(Microphone not responding)";
        Assert.True(vm.IsErrorResult);

        // Next on the first sample moves to the second and clears the result.
        vm.TestNextCommand.Execute(null);
        Assert.Equal(SampleCard.Todo, vm.SelectedCard);
        Assert.Equal(OnboardingViewModel.TodoSampleText, vm.CurrentSampleText);
        Assert.Null(vm.FormattedResult);
        Assert.Equal(TestState.Ready, vm.TestState);
        Assert.False(vm.AllDone);

        // Next on the second sample completes Test and with it the whole onboarding.
        vm.TestNextCommand.Execute(null);
        Assert.True(vm.AllDone);
        Assert.Equal(StepStatus.Completed, vm.Statuses[OnboardingStep.Test]);
    }

    [Fact]
    public void Onboarding_SkipOnTestStepAlsoShowsTheSecondSampleFirst()
    {
        var vm = Onboarding(new SettingsService(_dir));
        while (vm.CurrentStep != OnboardingStep.Test) vm.CompleteCurrentStep();

        // The first skip on Test only moves to the to-do sample and the step stays current; the
        // second marks it Skipped.
        vm.SkipCommand.Execute(null);
        Assert.Equal(SampleCard.Todo, vm.SelectedCard);
        Assert.Equal(StepStatus.Current, vm.Statuses[OnboardingStep.Test]);

        vm.SkipCommand.Execute(null);
        Assert.Equal(StepStatus.Skipped, vm.Statuses[OnboardingStep.Test]);
    }

    [Fact]
    public void Onboarding_HotkeyDisplayFollowsSavedHotkey()
    {
        var settings = new SettingsService(_dir);
        var vm = Onboarding(settings);
        // Fresh settings give Space with Alt, shown modifier first.
        Assert.Equal("Alt + Space", vm.HotkeyDisplay);

        // The modifier string's spacing is tolerated, Control shows as Ctrl and Windows as Win,
        // and the key is written to disk at once.
        vm.SetHotkey("K", "Control+ Windows");
        Assert.Equal("Ctrl + Win + K", vm.HotkeyDisplay);
        Assert.Equal("K", new SettingsService(_dir).HotkeyKey); // saved at once

        vm.HotkeyRecorderModifiers = "";
        Assert.Equal("Ctrl + K", vm.HotkeyDisplay);
        vm.HotkeyRecorderKey = "";                               // a cleared key saves nothing
        Assert.Equal("Ctrl + K", vm.HotkeyDisplay);
        Assert.Equal("K", new SettingsService(_dir).HotkeyKey);

        // Turning on hold-to-talk changes the stop hint to mention releasing RightControl and is
        // saved at once.
        vm.HoldToTalkEnabled = true;
        Assert.Equal("Press Ctrl + K or release RightControl to stop", vm.StopHint);
        Assert.True(new SettingsService(_dir).HoldToTalkEnabled);
    }

    // ── Tray popover ────────────────────────────────────────────────────────

    [Theory]
    [InlineData("Free", 2000, 100, true, false, false, "100 of 2,000 this week")]
    [InlineData("Free", 2000, 1600, true, true, false, "1,600 of 2,000 this week")]
    [InlineData("Free", 2000, 2000, true, false, true, "Quota reached")]
    [InlineData("Free", 0, 5000, false, false, false, "")]         // no limit, no quota
    [InlineData("", 2000, 5000, false, false, false, "")]          // quota only applies to Free
    public void TrayPopover_QuotaRules(string tier, int limit, int used, bool badge, bool near, bool at, string text)
    {
        var license = License(tier);
        var vm = new TrayPopoverViewModel(license, new UsageTracker(Path.Combine(_dir, "usage.json")),
            new HistoryService(_dir), new SettingsService(_dir), () => { }, () => { }, () => { }, () => { },
            () => { }, () => { }, () => { });
        // The counts are set on the licence after the view model is built, and Refresh reads them.
        // With a 2,000 limit, 1,600 is near but 100 is not, and at 2,000 the quota is reached and
        // near turns off; a limit of 0 or a non-Free tier hides the badge.
        license.WordsLimit = limit;
        license.WordsUsedThisWeek = used;

        vm.Refresh();

        Assert.Equal((badge, near, at, text), (vm.ShowQuotaBadge, vm.IsNearQuota, vm.IsAtQuota, vm.QuotaProgressText));
    }

    [Fact]
    public void TrayPopover_ShowsTheThreeNewestEntriesNewestFirst()
    {
        var history = new HistoryService(_dir);
        var vm = new TrayPopoverViewModel(License("Free"), new UsageTracker(Path.Combine(_dir, "usage.json")),
            history, new SettingsService(_dir), () => { }, () => { }, () => { }, () => { },
            () => { }, () => { }, () => { });
        // Each Add makes a new entry, and the popover lists the newest first.
        history.Add("one", 1, "p", null);
        history.Add("two", 1, "p", null);
        vm.Refresh();
        Assert.Equal(new[] { "two", "one" }, vm.RecentEntries.Select(e => e.Text));

        foreach (var t in new[] { "three", "four", "five" }) history.Add(t, 1, "p", null);
        vm.Refresh();
        // A second Refresh leaves the list unchanged: only the three newest of five, with no
        // duplicates.
        vm.Refresh();
        Assert.Equal(new[] { "five", "four", "three" }, vm.RecentEntries.Select(e => e.Text));
        // With no microphone chosen in fresh settings the name shows as System Default.
        Assert.Equal("System Default", vm.MicName);
    }
}
