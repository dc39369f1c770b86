/*
 * Downloads, verifies and unpacks a speech model bundle into a per-user folder, and reports
 * progress through State, DownloadProgress, LastError and the StateChanged event. DownloadAsync
 * fetches a JSON manifest, streams the bundle to a .part file, checks its SHA-256, extracts it
 * with ExtractBundle, then checks each manifest file against its own hash. RefreshState derives
 * Ready only from whether the four RequiredFiles exist, so the failure paths after extraction
 * delete those files to keep that check in step with the outcome. One cancellation source exists
 * only while a download runs, which lets CancelDownload stop it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Tordedex.Services;

/// <summary>
/// Downloading and Verifying last only while DownloadAsync runs; RefreshState only ever yields
/// NotDownloaded or Ready.
/// </summary>
public enum ParakeetModelState { NotDownloaded, Downloading, Verifying, Ready, Failed }

/// Manages the on-device Parakeet TDT v3 INT8 model bundle.
///
/// The bundle is a single .tar.gz containing all four required files at its
/// root; we extract it into ~/.tordedex/models/parakeet-tdt-v3-int8/ after
/// verifying integrity against the manifest's bundle_sha256.
public class ParakeetModelManager
{
    /// Files expected at the bundle root.
    public static readonly string[] RequiredFiles =
    {
        "encoder.int8.onnx",
        "decoder.int8.onnx",
        "joiner.int8.onnx",
        "tokens.txt",
    };

    private const string ManifestUrl = "https://api.speech-models.example/models/parakeet-tdt-v3-int8-latest.json";
    private const string BundleUrlBase = "https://api.speech-models.example/models/";
    private const string BundleExtension = ".tar.gz";

    /// <summary>
    /// Built on first access of Shared with the default folder; the constructor then creates the
    /// folder and sets the initial state from disk.
    /// </summary>
    private static readonly Lazy<ParakeetModelManager> _instance = new(() =>
        new ParakeetModelManager(DefaultModelDir()));

    public static ParakeetModelManager Shared => _instance.Value;

    private readonly string _modelDir;
    private readonly Func<HttpClient> _httpClientFactory;
    /// <summary>
    /// Non-null only during DownloadAsync; the finally block disposes and clears it, so
    /// CancelDownload outside a download does nothing.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Raised after every state or progress change, including once per buffer read during a
    /// download, so handlers can run thousands of times per download.
    /// </summary>
    public event Action? StateChanged;

    public ParakeetModelState State { get; private set; } = ParakeetModelState.NotDownloaded;
    public double DownloadProgress { get; private set; }
    public string? LastError { get; private set; }

    public string ModelDir => _modelDir;

    /// Pre-stage size hint shown to the user (compressed bundle size).
    public long ApproxBundleSizeBytes => 650_000_000;

    public ParakeetModelManager(string modelDir, Func<HttpClient>? httpClientFactory = null)
    {
        _modelDir = modelDir;
        // An infinite timeout keeps HttpClient's default 100-second limit from aborting a bundle
        // of hundreds of megabytes; cancellation comes only through CancelDownload.
        _httpClientFactory = httpClientFactory ?? (() => new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
        });
        Directory.CreateDirectory(_modelDir);
        RefreshState();
    }

    private static string DefaultModelDir()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".tordedex", "models", "parakeet-tdt-v3-int8");
    }

    public void RefreshState()
    {
        // Checks presence only: sizes and hashes are not checked here, so any four files with
        // these names count as Ready.
        var allPresent = RequiredFiles.All(f => File.Exists(Path.Combine(_modelDir, f)));
        // A Failed state left by an earlier download is replaced here by NotDownloaded or Ready.
        State = allPresent ? ParakeetModelState.Ready : ParakeetModelState.NotDownloaded;
        StateChanged?.Invoke();
    }

    /// Download → verify bundle_sha256 → extract → state becomes Ready.
    /// The tmp file stays in the model dir until extraction succeeds so an
    /// app quit mid-extract doesn't poison the next launch's RefreshState
    /// (which only checks for required files).
    public async Task DownloadAsync(IProgress<double>? progress = null)
    {
        // A second call while bytes are streaming returns at once; it does not wait for the first
        // call to finish.
        if (State == ParakeetModelState.Downloading) return;
        Directory.CreateDirectory(_modelDir);

        _downloadCts = new CancellationTokenSource();
        State = ParakeetModelState.Downloading;
        DownloadProgress = 0;
        LastError = null;
        StateChanged?.Invoke();

        var tarPath = Path.Combine(_modelDir, "parakeet.tar.gz.part");
        try
        {
            using var http = _httpClientFactory();
            var manifestJson = await http.GetStringAsync(ManifestUrl, _downloadCts.Token);
            // Fields absent from the JSON keep their initializers, so a missing version gives an
            // empty string in the bundle name and a missing files list skips the per-file checks.
            var manifest = JsonSerializer.Deserialize<ParakeetManifest>(manifestJson)
                ?? throw new InvalidOperationException("Manifest was null");

            if (string.IsNullOrEmpty(manifest.BundleSha256))
                throw new InvalidOperationException("Manifest missing bundle_sha256");

            // The bundle name is built from the manifest version; for example version "1.2" gives
            // "parakeet-tdt-v3-int8-1.2.tar.gz", which is appended to the base URL.
            var bundleName = "parakeet-tdt-v3-int8-" + manifest.Version + BundleExtension;
            var url = BundleUrlBase + bundleName;
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
            // streamed in chunks instead of being buffered whole in memory.
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _downloadCts.Token))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, the 650,000,000-byte size hint is used as the
                // denominator for progress.
                var expectedSize = response.Content.Headers.ContentLength ?? ApproxBundleSizeBytes;
                using var src = await response.Content.ReadAsStreamAsync(_downloadCts.Token);
                using var dst = File.Create(tarPath);
                var buffer = new byte[80 * 1024];
                long total = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, _downloadCts.Token)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), _downloadCts.Token);
                    total += read;
                    // Example: 325,000,000 of 650,000,000 bytes gives 0.5; if the real bundle is
                    // larger than the hint, Math.Min holds the value at 1.0 until the loop ends.
                    DownloadProgress = Math.Min(1.0, expectedSize > 0 ? (double)total / expectedSize : 0);
                    progress?.Report(DownloadProgress);
                    StateChanged?.Invoke();
                }
            }

            // Extraction and the per-file checks also run under Verifying, which the catch block
            // relies on to know that model files may already have been written.
            State = ParakeetModelState.Verifying;
            StateChanged?.Invoke();

            // The bundle hash is checked before anything is extracted, so an archive that does not
            // match never touches the model files; the hex returned is lowercase and the
            // comparison ignores case.
            var shaHex = await ComputeSha256Async(tarPath, _downloadCts.Token);
            if (!shaHex.Equals(manifest.BundleSha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tarPath);
                State = ParakeetModelState.Failed;
                LastError = $"Bundle sha256 mismatch: expected {manifest.BundleSha256}, got {shaHex}";
                Log.Warning("[PARAKEET-MODEL] {Err}", LastError);
                StateChanged?.Invoke();
                return;
            }

            ExtractBundle(tarPath, _modelDir);

            // Each manifest entry must exist after extraction and match its own hash; the first
            // miss or mismatch removes all four required files and the archive. Only manifest
            // entries are checked here, while RefreshState looks at RequiredFiles.
            foreach (var entry in manifest.Files)
            {
                var dest = Path.Combine(_modelDir, entry.Name);
                if (!File.Exists(dest))
                {
                    State = ParakeetModelState.Failed;
                    LastError = $"Missing file after extract: {entry.Name}";
                    Log.Warning("[PARAKEET-MODEL] {Err}", LastError);
                    DeleteExtractedFiles();
                    TryDelete(tarPath);
                    StateChanged?.Invoke();
                    return;
                }
                var fileSha = await ComputeSha256Async(dest, _downloadCts.Token);
                if (!fileSha.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    State = ParakeetModelState.Failed;
                    LastError = $"File sha256 mismatch: {entry.Name}";
                    Log.Warning("[PARAKEET-MODEL] {Err}", LastError);
                    DeleteExtractedFiles();
                    TryDelete(tarPath);
                    StateChanged?.Invoke();
                    return;
                }
            }

            // The archive is deleted only after every check passes; the finally block raises
            // StateChanged for this move to Ready.
            TryDelete(tarPath);
            State = ParakeetModelState.Ready;
            DownloadProgress = 1.0;
            Log.Information("[PARAKEET-MODEL] Downloaded and verified v{Version}", manifest.Version);
        }
        catch (OperationCanceledException)
        {
            TryDelete(tarPath);
            // Cancelling at any stage, even while the manifest is still loading, removes the
            // required files from the folder, so an earlier Ready bundle is removed as well and
            // the state returns to NotDownloaded.
            DeleteExtractedFiles();
            State = ParakeetModelState.NotDownloaded;
            DownloadProgress = 0;
            Log.Information("[PARAKEET-MODEL] Download cancelled");
        }
        catch (Exception ex)
        {
            // Other failures remove the temp file and, from the verifying step on, the model files,
            // so a partial extraction cannot make RefreshState report Ready.
            TryDelete(tarPath);
            if (State == ParakeetModelState.Verifying) DeleteExtractedFiles();
            State = ParakeetModelState.Failed;
            LastError = ex.Message;
            Log.Warning(ex, "[PARAKEET-MODEL] Download failed");
        }
        finally
        {
            StateChanged?.Invoke();
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Only signals the token; DownloadAsync does the cleanup when its pending await throws
    /// OperationCanceledException.
    /// </summary>
    public void CancelDownload() => _downloadCts?.Cancel();

    public void Delete()
    {
        try
        {
            // DeleteExtractedFiles ignores per-file errors, so the state becomes NotDownloaded
            // even if a file could not be removed.
            DeleteExtractedFiles();
            State = ParakeetModelState.NotDownloaded;
            DownloadProgress = 0;
            LastError = null;
            Log.Information("[PARAKEET-MODEL] Deleted");
            StateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Log.Warning(ex, "[PARAKEET-MODEL] Delete failed");
            StateChanged?.Invoke();
        }
    }

    private void DeleteExtractedFiles()
    {
        foreach (var file in RequiredFiles)
        {
            var path = Path.Combine(_modelDir, file);
            if (File.Exists(path))
            {
                // Errors such as a locked file are ignored so the remaining files still get a
                // delete attempt.
                try { File.Delete(path); } catch { }
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        await using var stream = File.OpenRead(path);
        var hash = await sha.ComputeHashAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// Extract `tar.gz` into `destDir`. Pure managed code, no new NuGets.
    ///
    /// Bundle layout: files sit at the tar root. We extract every regular-file
    /// entry and write it to `destDir/<basename>`.
    private static void ExtractBundle(string tarPath, string destDir)
    {
        using var fs = File.OpenRead(tarPath);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var tar = new System.Formats.Tar.TarReader(gz, leaveOpen: false);

        // Only regular files are written; directories, links and other entry types are skipped.
        while (tar.GetNextEntry() is { } entry)
        {
            if (entry.EntryType != System.Formats.Tar.TarEntryType.RegularFile
                && entry.EntryType != System.Formats.Tar.TarEntryType.V7RegularFile)
            {
                continue;
            }
            // Only the file name is kept, so an entry at "sub/tokens.txt" is written as
            // destDir/tokens.txt, and a later entry with the same name overwrites an earlier one.
            var basename = Path.GetFileName(entry.Name);
            if (string.IsNullOrEmpty(basename)) continue;

            var destPath = Path.Combine(destDir, basename);
            // File.Create truncates any existing file of that name before the entry data is copied
            // in.
            using var dst = File.Create(destPath);
            if (entry.DataStream is not { } src) continue;
            src.CopyTo(dst);
        }
    }

    // MARK: - Manifest types

    private sealed class ParakeetManifest
    {
        /// <summary>
        /// Version is inserted into the bundle file name, BundleSha256 must be non-empty, and Files
        /// drives the per-file hash checks.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("bundle_sha256")] public string BundleSha256 { get; set; } = "";
        [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = new();
    }

    private sealed class ManifestFile
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }
}
