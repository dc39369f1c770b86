/*
 * Tests MetricsStore: a record survives a reload, pruning by age and then by count, nearest-rank
 * percentiles of total time, and replacement of a corrupt file. Each check reloads through a
 * second instance on the same path, so it sees what was written.
 */
using System.Text.Json;
using Tordedex.Models;
using Tordedex.Services;
using Xunit;

namespace Tordedex.Tests;

public class MetricsStoreTests
{
    /// <summary>
    /// Builds an entry dated daysAgo days back, with totalMs split evenly across the two stage
    /// times.
    /// </summary>
    private static MetricEntry Entry(int totalMs, double daysAgo = 0) =>
        new(DateTime.UtcNow.AddDays(-daysAgo), 2.0, totalMs / 2, totalMs / 2, totalMs, "cloud", true);

    [Fact]
    public void Record_Persists()
    {
        using var home = new TempHome();
        var file = Path.Combine(home.Dir, ".tordedex", "metrics.json");
        var e = Entry(800) with { Translated = true, TargetLanguage = "en" };
        new MetricsStore(file).Record(e);

        Assert.Equal(e, Assert.Single(new MetricsStore(file).Entries));
    }

    [Fact]
    public void Prune_DropsOver90Days_ThenOldestBeyond500()
    {
        using var home = new TempHome();
        var file = Path.Combine(home.Dir, "metrics.json");
        // The 91-day entry should be pruned by age. The 501 entries at 89 days exceed the 500 cap,
        // so the oldest, 1000, goes too, leaving 1001…1500.
        var stored = new List<MetricEntry> { Entry(1, daysAgo: 91) };
        stored.AddRange(Enumerable.Range(0, 501).Select(i => Entry(1000 + i, daysAgo: 89)));
        File.WriteAllText(file, JsonSerializer.Serialize(stored));

        var m = new MetricsStore(file);
        Assert.Equal((500, 1001), (m.Entries.Count, m.Entries[0].TotalMs));

        // The 91-day record is pruned at once, and adding 7 pushes out 1001, so the file runs from
        // 1002 to 7.
        m.Record(Entry(5, daysAgo: 91));
        m.Record(Entry(7));
        var r = new MetricsStore(file).Entries;
        Assert.Equal((500, 1002, 7), (r.Count, r[0].TotalMs, r[^1].TotalMs));
    }

    [Theory]
    [InlineData(new int[0], 0, 0, 0)]
    [InlineData(new[] { 42 }, 42, 42, 42)]
    [InlineData(new[] { 100, 30, 10, 90, 20, 60, 40, 80, 50, 70 }, 50, 90, 100)]
    public void TotalMsPercentiles_NearestRank(int[] totals, int p50, int p90, int p99)
    {
        using var home = new TempHome();
        var m = new MetricsStore(Path.Combine(home.Dir, "metrics.json"));
        foreach (var t in totals) m.Record(Entry(t));
        Assert.Equal((p50, p90, p99), m.TotalMsPercentiles());
    }

    [Fact]
    public void CorruptFile_LoadsEmpty_AndIsOverwritten()
    {
        using var home = new TempHome();
        var file = Path.Combine(home.Dir, "metrics.json");
        // Unparseable JSON must load as empty, and the next Record overwrites it.
        File.WriteAllText(file, "{garbage");
        var m = new MetricsStore(file);
        Assert.Empty(m.Entries);

        m.Record(Entry(10));
        Assert.Single(new MetricsStore(file).Entries);
    }
}
