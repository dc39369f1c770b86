/*
 * Tests HistoryViewModel against a real HistoryService in a temp directory and a real
 * RecordingController, whose recorder and transcription stubs do nothing. It covers the status
 * colour per status, newest-first ordering, deletion that reaches disk and audio, and the retry
 * path when the recording file is gone.
 */
using Tordedex.Core;
using Tordedex.Services;
using Tordedex.Transcription;
using Tordedex.ViewModels;
using Xunit;

namespace Tordedex.Tests;

// Copy (WPF clipboard) and a retry that reaches TextInserter (Win32) do not run on Linux; the
// tests below stop short of both.
public class HistoryViewModelTests : IDisposable
{
    /// <summary>
    /// The directory is unique per test instance; the constructor creates it and Dispose removes it
    /// recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tordedex-hvm-" + Guid.NewGuid().ToString("N"));
    private readonly HistoryService _history;
    private readonly RecordingController _controller;

    public HistoryViewModelTests()
    {
        Directory.CreateDirectory(_dir);
        _history = new HistoryService(_dir);
        // Settings and history share the one directory. The controller is what the view model's
        // retry goes through.
        _controller = new RecordingController(new SilentRecorder(), new NoTranscription(), new SettingsService(_dir), _history);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(HistoryStatus.Success, "#4CAF50")]
    [InlineData(HistoryStatus.NoSpeech, "#E0A030")]
    [InlineData(HistoryStatus.Failed, "#E5484D")]
    [InlineData((HistoryStatus)99, "#808080")]
    public void StatusColor_GivesAHexColourPerStatus(HistoryStatus status, string hex)
    {
        Assert.Equal(hex, HistoryViewModel.StatusColor(status));
    }

    [Fact]
    public void Entries_AreNewestFirst()
    {
        var now = DateTime.UtcNow;
        // Stored out of order, as a retried or migrated history can be.
        _history.Entries.Add(new HistoryEntry("old", "a", now.AddHours(-2), 1, "cloud"));
        _history.Entries.Add(new HistoryEntry("new", "b", now, 1, "cloud"));
        _history.Entries.Add(new HistoryEntry("mid", "c", now.AddHours(-1), 1, "cloud"));

        var vm = new HistoryViewModel(_history, _controller);

        Assert.Equal(new[] { "new", "mid", "old" }, vm.Entries.Select(e => e.Id));
    }

    [Fact]
    public void Delete_RemovesEntryAndItsAudio()
    {
        var audio = _history.SaveAudio(new byte[] { 1, 2, 3 }, retentionDays: 7)!;
        _history.Add("keep", 1, "cloud", null);
        // Only "drop" owns an audio file, so deleting it must remove that file and leave "keep"
        // untouched.
        _history.Add("drop", 1, "cloud", audio);
        var vm = new HistoryViewModel(_history, _controller);
        var drop = vm.Entries.Single(e => e.Text == "drop");

        vm.DeleteCommand.Execute(drop);

        Assert.Equal(new[] { "keep" }, vm.Entries.Select(e => e.Text));
        Assert.False(File.Exists(audio));
        // Gone from disk too, not only from the open window.
        Assert.Equal(new[] { "keep" }, new HistoryService(_dir).Entries.Select(e => e.Text));
    }

    [Fact]
    public async Task Retry_GoesThroughController_MissingAudioIsReported()
    {
        // The audio path names a file that is never written, so the controller should report it
        // before transcription is tried.
        _history.Add("text", 1, "cloud", Path.Combine(_dir, "gone.wav"));
        var vm = new HistoryViewModel(_history, _controller);
        string? error = null;
        // The message reaches the test only through the controller's OnError event.
        _controller.OnError += m => error = m;

        await vm.RetryCommand.ExecuteAsync(vm.Entries[0]);

        Assert.Equal("Recording no longer available", error);
        // A failed retry leaves the entry as it was.
        Assert.Equal("text", Assert.Single(vm.Entries).Text);
    }

    /// <summary>
    /// A recorder that yields no audio. Its events have empty accessors, so subscriptions are
    /// ignored.
    /// </summary>
    private sealed class SilentRecorder : IAudioRecorder
    {
        public float PeakLevel => 0;
        public float LastPeakLevel => 0;
        public bool InitialZeroBufferRunExceeded => false;
        public event Action<byte[]>? OnPcmChunk { add { } remove { } }
        public event Action? OnAutoStopped { add { } remove { } }
        public void StartRecording(string? deviceId) { }
        public byte[] StopRecording() => Array.Empty<byte>();
    }

    private sealed class NoTranscription : ITranscriptionService
    {
        /// <summary>
        /// Throwing here makes the test fail if the missing-audio check is skipped.
        /// </summary>
        public Task<TranscriptionResult> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
            => throw new InvalidOperationException("not reached: the audio is missing");
    }
}
