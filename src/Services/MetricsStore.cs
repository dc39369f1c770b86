/*
 * Keeps a bounded, file-backed list of timing entries and uploads it to a proxy endpoint. The
 * constructor loads the JSON file and then prunes it, and Record appends, prunes and rewrites the
 * whole file under the lock. FlushAsync posts a snapshot taken outside the lock and, only on a
 * success status, removes exactly those entries and saves, so entries recorded during the upload
 * are kept. Percentiles are read from the current in-memory list.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Tordedex.Models;

namespace Tordedex.Services;

public class MetricsStore
{
    private readonly string _filePath;
    private readonly object _lock = new();
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);
    private const int MaxEntries = 500;

    public List<MetricEntry> Entries { get; private set; } = new();

    public MetricsStore(string filePath)
    {
        _filePath = filePath;
        Load();
        // Pruning here only trims memory; the file is rewritten at the next Record or successful
        // flush.
        Prune();
    }

    public MetricsStore() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tordedex", "metrics.json"))
    { }

    public void Record(MetricEntry entry)
    {
        lock (_lock)
        {
            Entries.Add(entry);
            Prune();
            Save();
        }
    }

    /// <summary>Attempts to POST all unsent entries to the proxy. Returns true if all flushed.</summary>
    public async Task<bool> FlushAsync(HttpClient http, string proxyUrl, CancellationToken ct = default)
    {
        List<MetricEntry> snapshot;
        lock (_lock)
        {
            // An empty list counts as fully flushed, so no request is sent.
            if (Entries.Count == 0) return true;
            snapshot = new List<MetricEntry>(Entries);
        }

        try
        {
            var content = new StringContent(
                JsonSerializer.Serialize(snapshot, MetricsJsonContext.Default.ListMetricEntry),
                Encoding.UTF8, "application/json");
            var response = await http.PostAsync($"{proxyUrl}/api/metrics/ingest", content, ct);
            if (!response.IsSuccessStatusCode)
            {
                Serilog.Log.Debug("[METRICS] Flush returned {Status}", response.StatusCode);
                return false;
            }

            lock (_lock)
            {
                // Records compare by value, so Remove matches each sent entry by its fields rather
                // than by reference.
                foreach (var entry in snapshot)
                    Entries.Remove(entry);
                Save();
            }
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[METRICS] Flush failed");
            return false;
        }
    }

    private void Prune()
    {
        var cutoff = DateTime.UtcNow - MaxAge;
        Entries = Entries.Where(e => e.TimestampUtc >= cutoff).ToList();
        // After the 90-day filter, entries over the 500 cap are dropped from the front, the
        // earliest added.
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(0);
    }

    private void Load()
    {
        // A missing file leaves Entries empty; unreadable or invalid JSON also resets to empty
        // instead of throwing.
        if (!File.Exists(_filePath)) return;
        try
        {
            var json = File.ReadAllText(_filePath);
            Entries = JsonSerializer.Deserialize(json, MetricsJsonContext.Default.ListMetricEntry)
                      ?? new List<MetricEntry>();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[METRICS] Load failed, resetting");
            Entries = new List<MetricEntry>();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var json = JsonSerializer.Serialize(Entries, MetricsJsonContext.Default.ListMetricEntry);
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            // Save failures are only logged, so the in-memory list can differ from the file.
            Serilog.Log.Warning(ex, "[METRICS] Save failed");
        }
    }

    public (int p50, int p90, int p99) TotalMsPercentiles()
    {
        lock (_lock)
        {
            if (Entries.Count == 0) return (0, 0, 0);
            var sorted = Entries.OrderBy(e => e.TotalMs).Select(e => e.TotalMs).ToArray();
            int Percentile(double p)
            {
                // Nearest-rank: with 10 entries, p=0.9 gives ceil(9)-1=8, the ninth smallest, and
                // p=0.99 gives ceil(9.9)-1=9, the largest.
                var idx = Math.Min(sorted.Length - 1, (int)Math.Ceiling(p * sorted.Length) - 1);
                return sorted[idx];
            }
            return (Percentile(0.50), Percentile(0.90), Percentile(0.99));
        }
    }
}
