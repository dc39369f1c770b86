/*
 * Checks RecordingController's licence gate on file transcription and its static decision helpers:
 * spoken-language choice, the hallucination filter, microphone suggestion and probing, mic-name
 * shortening, terminal detection and rate-limit messages. Gate tests build a real controller
 * through Controller, which sets the force-tier environment variable before LicenseManager is
 * created. Helper tests call static methods with in-memory data and touch no audio device. Dispose
 * restores the earlier tier variable and HOME.
 */
using Tordedex.Core;
using Tordedex.Helpers;
using Tordedex.Services;
using Tordedex.Transcription;
using Xunit;

namespace Tordedex.Tests;

public class RecordingControllerTests : IDisposable
{
    private readonly TempHome _home = new();
    /// <summary>
    /// Read before any test changes the variable, so Dispose can put back the earlier value; a null
    /// here unsets it again.
    /// </summary>
    private readonly string? _oldTier = Environment.GetEnvironmentVariable(LicenseManager.ForceTierEnvVar);
    private string _dir => _home.Dir;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(LicenseManager.ForceTierEnvVar, _oldTier);
        _home.Dispose();
    }

    /// <summary>
    /// Returns fixed text and counts calls, so a gate test can prove a blocked request never
    /// reached transcription.
    /// </summary>
    private sealed class FakeStt : ITranscriptionService
    {
        public int Calls;
        public Task<TranscriptionResult> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(new TranscriptionResult("hi there", "fake", TimeSpan.Zero));
        }
    }

    /// <summary>The tier comes from TORDEDEX_FORCE_TIER, which LicenseManager reads once when built.</summary>
    private RecordingController Controller(string tier, FakeStt stt, out UsageTracker usage)
    {
        Environment.SetEnvironmentVariable(LicenseManager.ForceTierEnvVar, tier);
        var settings = new SettingsService(_dir);
        var license = new LicenseManager(settings, new SecureStorage(_dir));
        Assert.Equal(tier, license.CurrentTier.ToString());
        // The same tracker goes to the controller and out to the test, so words recorded by the
        // test are the ones the gate checks.
        usage = new UsageTracker(Path.Combine(_dir, "usage.json"));
        return new RecordingController(new AudioRecorder(), stt, settings, new HistoryService(_dir),
            usage: usage, license: license);
    }

    // Toggle's Expired gate is not tested here: StartRecording also uses System.Media.SystemSounds,
    // whose assembly (System.Windows.Extensions) cannot load on Linux, so Toggle fails to compile.
    [Theory]
    [InlineData("Expired", false, true, "License expired — renew to continue")]
    [InlineData("Free", true, true, "Free tier limit reached — upgrade to continue")]
    [InlineData("Free", false, false, null)]
    public async Task TranscribeFile_LicenceGates(string tier, bool overFreeLimit, bool blocked, string? reason)
    {
        var stt = new FakeStt();
        var rc = Controller(tier, stt, out var usage);
        // Recording exactly the weekly limit is enough to block; UsageTrackerTests shows the limit
        // counts as reached at equality.
        if (overFreeLimit) usage.RecordWords(UsageTracker.FreeTierWeeklyWordLimit);

        var r = await rc.TranscribeFileAsync(new byte[44 + 32000], "en");

        Assert.Equal(blocked, r.Blocked);
        Assert.Equal(reason, r.BlockReason);
        // An allowed request takes the cloud-batch path and makes one call; a blocked one reports
        // no text and zero calls.
        Assert.Equal(blocked ? "blocked" : "cloud-batch", r.PathTaken);
        Assert.Equal(blocked ? null : "hi there", r.Text);
        Assert.Equal(blocked ? 0 : 1, stt.Calls);
    }

    /// <summary>
    /// With an auto-style setting ("auto", "" or "Auto-detect") the 3-second mark is the cut: 2.9 s
    /// yields the OS language, while 3.0 s yields "auto".
    /// </summary>
    [Theory]
    [InlineData("auto", 0.76, "fr", "fr")]        // short clip on auto: the OS language
    [InlineData("", 1.0, "de", "de")]
    [InlineData("Auto-detect", 2.9, "es", "es")]
    [InlineData("auto", 3.0, "fr", "auto")]       // 3 s and longer keep Whisper's detection
    [InlineData("en", 0.5, "fr", "en")]           // an explicit pick always passes through
    public void ResolveLanguage(string setting, double seconds, string os, string expected) =>
        Assert.Equal(expected, RecordingController.ResolveLanguage(setting, seconds, os));

    /// <summary>
    /// Unlike ResolveLanguage there is no duration: auto maps straight to the OS language, with
    /// "en" when that is empty.
    /// </summary>
    [Theory]
    [InlineData("auto", "fr", "fr")]
    [InlineData("Auto-detect", "", "en")]         // no OS language: English
    [InlineData("pl", "fr", "pl")]
    public void ResolveScribeLanguage(string setting, string os, string expected) =>
        Assert.Equal(expected, RecordingController.ResolveScribeLanguage(setting, os));

    /// <summary>
    /// For a known filler phrase the peak decides: 0.1 is still flagged and 0.15 is not, so the cut
    /// lies between; ordinary text at 0.01 is not flagged.
    /// </summary>
    [Theory]
    [InlineData("Thank you!", 0.1f, true)]        // punctuation stripped before lookup
    [InlineData(" ... ", 0.01f, true)]            // matched in its trimmed form
    [InlineData("Thank you.", 0.15f, false)]      // loud enough to be real speech
    [InlineData("Send the report", 0.01f, false)]
    public void IsLikelyHallucination(string text, float peak, bool expected) =>
        Assert.Equal(expected, RecordingController.IsLikelyHallucination(text, peak));

    /// <summary>
    /// Shared fixture for the mic tests: a built-in array, an empty-id entry, then two external
    /// devices.
    /// </summary>
    private static readonly AudioDevice[] Mics =
    {
        new("a", "Microphone Array (Realtek(R) Audio)"),
        new("", "USB Default"),
        new("b", "USB Mic"),
        new("c", "Yeti Stereo"),
    };

    [Fact]
    public void SuggestAlternativeMic_FirstNonBuiltInThatIsNotCurrent()
    {
        // The current device is excluded: with "a" current the empty-id entry comes first, with ""
        // current the next one does; a built-in-only list yields null.
        Assert.Equal("USB Default", RecordingController.SuggestAlternativeMic(Mics, "a"));
        Assert.Equal("USB Mic", RecordingController.SuggestAlternativeMic(Mics, ""));
        Assert.Null(RecordingController.SuggestAlternativeMic(Mics.Take(1), null));
    }

    [Fact]
    public void SuggestAlternativeMicWithProbe_ProbesOnlyRealCandidatesAndPicksTheLoudest()
    {
        var probed = new List<string?>();
        var peaks = new Dictionary<string, float> { ["b"] = 0.2f, ["c"] = 0.5f };

        var pick = RecordingController.SuggestAlternativeMicWithProbe(Mics, "x", id => { probed.Add(id); return peaks[id!]; });

        Assert.Equal("Yeti Stereo", pick);
        // b reads 0.2 and c 0.5, so the loudest, Yeti Stereo, wins; only these two ids are probed.
        Assert.Equal(new[] { "b", "c" }, probed); // no built-in, no empty id
        Assert.Null(RecordingController.SuggestAlternativeMicWithProbe(Mics, "x", _ => 0.001f)); // all silent
        // Take(2) leaves only the built-in and the empty-id entry, so nothing is probed and the
        // throwing callback never runs.
        Assert.Null(RecordingController.SuggestAlternativeMicWithProbe(Mics.Take(2), "x", _ => throw new InvalidOperationException()));
    }

    [Fact]
    public void PickBestActiveMic_SkipsSilentAndKeepsEarlierOnTie()
    {
        AudioDevice d1 = new("1", "One"), d2 = new("2", "Two"), d3 = new("3", "Three");

        // 0.002 counts as silent; d2 and d3 tie at 0.3 and the earlier d2 is returned, checked by
        // reference.
        Assert.Same(d2, RecordingController.PickBestActiveMic(new[] { (d1, 0.002f), (d2, 0.3f), (d3, 0.3f) }));
        Assert.Null(RecordingController.PickBestActiveMic(new[] { (d1, 0.002f) }));
        Assert.Null(RecordingController.PickBestActiveMic(Array.Empty<(AudioDevice, float)>()));
    }

    /// <summary>
    /// A trailing parenthesised part is dropped, whitespace runs including tabs become one space
    /// and ends are trimmed, and a long name is cut to 29 characters plus "…".
    /// </summary>
    [Theory]
    [InlineData("Headset Microphone (Arctis Nova 4X)", "Headset Microphone")]
    [InlineData("(Generic) Mic", "(Generic) Mic")]                      // leading "(" is kept whole
    [InlineData("  USB   Audio \t Device ", "USB Audio Device")]
    [InlineData("Extremely Long Microphone Device Name Here", "Extremely Long Microphone Dev…")]
    [InlineData("   ", "   ")]
    [InlineData(null, null)]
    public void ShortenMicName(string? name, string? expected) =>
        Assert.Equal(expected, RecordingController.ShortenMicName(name));

    [Theory]
    [InlineData("notepad", "Terminal", true)]
    [InlineData("WindowsTerminal.exe", "edit", true)]
    [InlineData(null, "edit", false)]
    [InlineData("Code", "edit", false)]
    public void IsTerminalApp(string? app, string fieldType, bool expected)
    {
        // A "Terminal" field type makes even notepad count, and WindowsTerminal.exe counts with a
        // plain edit field; a null context is not a terminal.
        Assert.Equal(expected, RecordingController.IsTerminalApp(new InputContext(app, null, fieldType)));
        Assert.False(RecordingController.IsTerminalApp(null));
    }

    /// <summary>
    /// "week" gets the generic retry-later text, not a period-specific one.
    /// </summary>
    [Theory]
    [InlineData("minute", "Too many recordings — retry in a minute")]
    [InlineData("hour", "Hourly limit reached — retry in an hour")]
    [InlineData("day", "Daily limit reached — retry tomorrow")]
    [InlineData("week", "Rate limit reached — retry later")]
    public void MapRateLimitMessage(string type, string expected) =>
        Assert.Equal(expected, RecordingController.MapRateLimitMessage(type));
}
