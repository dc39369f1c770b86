/*
 * Keeps up to 50 transcription records in a list that is rewritten in full to history.json after
 * every change, using source-generated JSON metadata. Optional WAV recordings are stored as
 * separate files under a recordings folder, and the records hold their paths. The constructor
 * loads the list once, and a missing or unreadable file yields an empty list. Callers pass a
 * retention day count: zero or less means no audio is saved and cleanup removes every recording.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tordedex.Services;

public enum HistoryStatus { Success, NoSpeech, Failed }

/// A single transcription history entry with metadata.
public record HistoryEntry(
    string Id,
    string Text,
    DateTime Timestamp,
    double Duration,
    string Provider,
    string? AudioFile = null,
    HistoryStatus Status = HistoryStatus.Success
);

/// Manages transcription history: in-memory list, disk persistence, audio recordings.
public class HistoryService
{
    private const int MaxEntries = 50;
    private readonly string _baseDir;
    private readonly string _filePath;

    public string RecordingsDir => Path.Combine(_baseDir, "recordings");
    /// <summary>
    /// Callers get the live list. Changes made directly to it are not persisted until Save is
    /// called.
    /// </summary>
    public List<HistoryEntry> Entries { get; private set; } = new();

    public HistoryService(string baseDir)
    {
        _baseDir = baseDir;
        _filePath = Path.Combine(baseDir, "history.json");
        Load();
    }

    public HistoryService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tordedex"))
    {
    }

    public void Add(string text, double duration, string provider, string? audioFile, HistoryStatus status = HistoryStatus.Success)
    {
        var entry = new HistoryEntry(Guid.NewGuid().ToString("N"), text, DateTime.UtcNow, duration, provider, audioFile, status);
        Entries.Add(entry);
        // Entries are appended, so index 0 is the oldest. With 50 stored, adding one removes the
        // first and leaves 50.
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(0);
        Save();
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(_filePath)!;
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(Entries, HistoryJsonContext.Default.ListHistoryEntry);
        File.WriteAllText(_filePath, json);
    }

    private void Load()
    {
        if (!File.Exists(_filePath)) return;
        try
        {
            var json = File.ReadAllText(_filePath);
            Entries = JsonSerializer.Deserialize(json, HistoryJsonContext.Default.ListHistoryEntry) ?? new();
        }
        catch
        {
            // A read or parse error leaves an empty list. The next Save then overwrites the file
            // with whatever this list holds at that point.
            Entries = new();
        }
    }

    /// Update text and status of an entry by ID. Saves immediately.
    public bool UpdateEntry(string id, string text, HistoryStatus status)
    {
        var idx = Entries.FindIndex(e => e.Id == id);
        if (idx < 0) return false;
        var old = Entries[idx];
        // Records are immutable, so the entry is replaced with a copy. Id, Timestamp, Duration,
        // Provider and AudioFile carry over unchanged.
        Entries[idx] = old with { Text = text, Status = status };
        Save();
        return true;
    }

    /// Remove an entry and its associated audio file.
    public void Remove(HistoryEntry entry)
    {
        // Matching is by Id, so a different instance with the same Id removes the stored entry.
        // The list is saved before the audio is deleted, and a failed delete is only logged.
        Entries.RemoveAll(e => e.Id == entry.Id);
        Save();
        if (!string.IsNullOrEmpty(entry.AudioFile))
        {
            try { if (File.Exists(entry.AudioFile)) File.Delete(entry.AudioFile); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "[HISTORY] Failed to delete audio file"); }
        }
    }

    /// Read the audio file of an entry. Returns null if missing or unreadable.
    public byte[]? TryReadAudio(HistoryEntry entry)
    {
        if (string.IsNullOrEmpty(entry.AudioFile) || !File.Exists(entry.AudioFile)) return null;
        try
        {
            return File.ReadAllBytes(entry.AudioFile);
        }
        catch
        {
            return null;
        }
    }

    /// Save WAV audio to the recordings directory. Returns the full path, or null on failure.
    public string? SaveAudio(byte[] wav, int retentionDays)
    {
        // A retentionDays of zero or less means recordings are off, so nothing is written and null
        // is returned.
        if (retentionDays <= 0) return null;
        try
        {
            Directory.CreateDirectory(RecordingsDir);
            // The UTC timestamp prefix sorts the names by time, and the GUID keeps two saves
            // within the same second distinct.
            var filename = $"{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}.wav";
            var path = Path.Combine(RecordingsDir, filename);
            File.WriteAllBytes(path, wav);
            return path;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[HISTORY] Failed to save audio");
            return null;
        }
    }

    /// Delete recordings older than retentionDays. If 0, delete all.
    public void CleanupExpiredRecordings(int retentionDays)
    {
        try
        {
            if (!Directory.Exists(RecordingsDir)) return;

            if (retentionDays <= 0)
            {
                foreach (var file in Directory.GetFiles(RecordingsDir))
                    File.Delete(file);
                return;
            }

            // Age is judged by last write time. With retentionDays = 7, a file last written 8 days
            // ago is deleted and one written 6 days ago is kept. A failing delete ends the loop,
            // and the remaining files wait for the next call.
            var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
            foreach (var file in Directory.GetFiles(RecordingsDir))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[HISTORY] Cleanup failed");
        }
    }
}
