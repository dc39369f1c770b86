/*
 * Tests HistoryService by writing through one instance and reading back through a fresh one on the
 * same directory, so each assertion checks what reached disk. TempHome supplies a throwaway
 * directory for each test.
 */
using Tordedex.Services;
using Xunit;

namespace Tordedex.Tests;

public class HistoryServiceTests
{
    [Fact]
    public void Add_PersistsAndTrimsOldestTo50()
    {
        using var home = new TempHome();
        var h = new HistoryService(home.Dir);
        // 52 adds against a cap of 50 should drop t0 and t1, leaving t2…t51 in insertion order.
        for (var i = 0; i < 52; i++) h.Add($"t{i}", 1.5, "cloud", null);

        var texts = new HistoryService(home.Dir).Entries.Select(e => e.Text).ToList();
        Assert.Equal(50, texts.Count);
        Assert.Equal(("t2", "t51"), (texts[0], texts[^1]));
    }

    [Fact]
    public void UpdateEntry_ReplacesTextAndStatus_KeepsIdentity()
    {
        using var home = new TempHome();
        var h = new HistoryService(home.Dir);
        h.Add("", 2, "local", "/x.wav", HistoryStatus.Failed);
        var old = h.Entries[0];

        // UpdateEntry returns true for a known id and false for an unknown one, which changes
        // nothing.
        Assert.True(h.UpdateEntry(old.Id, "retried", HistoryStatus.Success));
        Assert.False(h.UpdateEntry("nope", "x", HistoryStatus.Success));

        var e = Assert.Single(new HistoryService(home.Dir).Entries);
        // Record equality via `with` proves that only Text and Status changed, while Id, timestamp
        // and audio path were kept.
        Assert.Equal(old with { Text = "retried", Status = HistoryStatus.Success }, e);
    }

    [Fact]
    public void Remove_DropsEntryAndDeletesAudio()
    {
        using var home = new TempHome();
        var h = new HistoryService(home.Dir);
        var wav = h.SaveAudio(new byte[] { 1, 2, 3 }, 7)!;
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(wav));
        h.Add("hello", 1, "cloud", wav);

        h.Remove(h.Entries[0]);

        Assert.False(File.Exists(wav));
        Assert.Empty(new HistoryService(home.Dir).Entries);
    }

    [Fact]
    public void SaveAudio_ZeroRetention_WritesNothing()
    {
        using var home = new TempHome();
        var h = new HistoryService(home.Dir);
        // A retention of zero returns null without even creating the recordings directory.
        Assert.Null(h.SaveAudio(new byte[] { 1 }, 0));
        Assert.False(Directory.Exists(h.RecordingsDir));
    }

    [Theory]
    [InlineData(7, false)]
    [InlineData(0, true)]
    public void CleanupExpiredRecordings_DeletesByAge_OrAllAtZero(int retentionDays, bool recentGone)
    {
        using var home = new TempHome();
        var h = new HistoryService(home.Dir);
        var old = h.SaveAudio(new byte[] { 1 }, 7)!;
        var recent = h.SaveAudio(new byte[] { 2 }, 7)!;
        // Backdating by 8 days puts this file past a 7-day retention. At zero days, even the fresh
        // file goes.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));

        h.CleanupExpiredRecordings(retentionDays);

        Assert.False(File.Exists(old));
        Assert.Equal(recentGone, !File.Exists(recent));
    }

    [Fact]
    public void CorruptFile_LoadsEmpty_AndIsOverwritten()
    {
        using var home = new TempHome();
        // Truncated JSON must load as empty, and the next Add replaces the file.
        File.WriteAllText(Path.Combine(home.Dir, "history.json"), "[{\"Id\":");
        var h = new HistoryService(home.Dir);
        Assert.Empty(h.Entries);

        h.Add("ok", 1, "cloud", null);
        Assert.Equal("ok", Assert.Single(new HistoryService(home.Dir).Entries).Text);
    }
}
