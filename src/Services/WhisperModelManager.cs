using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Tordedex.Services;

public enum WhisperModelState { NotDownloaded, Downloading, Ready, Failed }

/// <summary>
/// One Whisper ggml model the user can pick. <c>Id</c> is the bare name
/// (e.g. "base") used to build the <c>ggml-{name}.bin</c> filename.
/// </summary>
public record WhisperModelOption(
    string Id,
    string DisplayName,
    long SizeBytes);

/// <summary>
/// Manages ~/.tordedex/models/ggml-{name}.bin for local Whisper: download state,
/// model list, and download URL. The model follows the user's pick in
/// Settings (base / tiny) once bound.
/// </summary>
public class WhisperModelManager
{
    // Selectable models. Ids are the bare ggml model names, so picking one here
    // produces the matching ggml-{name}.bin file in ~/.tordedex/models/.
    public static readonly WhisperModelOption[] AvailableModels =
    {
        new("tiny", "Whisper Tiny (fastest)", 77_000_000),
        new("base", "Whisper Base (balanced)", 142_000_000),
    };

    // The fallback used everywhere before the user has chosen a model.
    private string _modelName = "base";
    /// <summary>
    /// When set and non-empty, this source overrides _modelName on every read, so a Settings change
    /// takes effect without rebinding.
    /// </summary>
    private Func<string>? _selectedModelSource;

    private readonly string _modelDir;
    private readonly Func<HttpClient> _httpClientFactory;
    private CancellationTokenSource? _downloadCts;

    private const string DownloadUrlBase =
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    private static readonly Lazy<WhisperModelManager> _instance =
        new(() => new WhisperModelManager());
    public static WhisperModelManager Shared => _instance.Value;

    // ── State ───────────────────────────────────────────────────────────────

    /// <summary>
    /// The model to show/download/use: the user's Settings pick when bound
    /// (<see cref="BindToSettings"/>), otherwise base.
    /// </summary>
    public string ModelName
    {
        get
        {
            // Read on each access, so every path and URL below follows the current pick; an empty
            // or null pick falls back to base.
            var selected = _selectedModelSource?.Invoke();
            return string.IsNullOrEmpty(selected) ? _modelName : selected;
        }
    }

    /// <summary>The selectable option matching <see cref="ModelName"/>, or the
    /// first option when the stored value is unknown so the picker and the
    /// download size stay truthful.</summary>
    public WhisperModelOption CurrentOption =>
        Array.Find(AvailableModels, m => m.Id == ModelName) ?? AvailableModels[0];

    public string ModelDisplayName => CurrentOption.DisplayName;
    public long ModelSizeBytes => CurrentOption.SizeBytes;

    public WhisperModelState State { get; private set; }
    public double DownloadProgress { get; private set; }
    public string? LastError { get; private set; }

    public event Action? StateChanged;

    /// <summary>
    /// Example: picking "tiny" gives ggml-tiny.bin, downloaded from DownloadUrlBase plus that same
    /// filename.
    /// </summary>
    public string ModelFileName => $"ggml-{ModelName}.bin";
    public string ModelFilePath => Path.Combine(_modelDir, ModelFileName);
    public string ModelDownloadUrl => DownloadUrlBase + ModelFileName;

    public WhisperModelManager()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            ".tordedex", "models"))
    { }

    public WhisperModelManager(
        string modelDir,
        Func<HttpClient>? httpClientFactory = null,
        Func<string>? selectedModelSource = null)
    {
        _modelDir = modelDir;
        // The default client has no timeout, so a long model download is bounded only by the
        // cancellation token.
        _httpClientFactory = httpClientFactory
            ?? (() => new HttpClient { Timeout = Timeout.InfiniteTimeSpan });
        _selectedModelSource = selectedModelSource;
        // State reflects only whether the file exists at construction time; a .part file left on
        // disk counts as not downloaded.
        RefreshState();
    }

    /// <summary>
    /// Point the shared manager at the persisted Settings pick so reads/writes
    /// follow the user's chosen model. Call once at app startup.
    /// </summary>
    public static void BindToSettings(SettingsService settings)
    {
        // Replaces any earlier binding; RefreshState then recomputes State for the newly selected
        // model's file.
        Shared._selectedModelSource = () => settings.LocalWhisperModel;
        Shared.RefreshState();
    }

    // ── Public API ──────────────────────────────────────────────────────────

    public void RefreshState()
    {
        State = File.Exists(ModelFilePath)
            ? WhisperModelState.Ready
            : WhisperModelState.NotDownloaded;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Downloads <see cref="ModelFilePath"/> from Hugging Face:
    ///   - guards against concurrent downloads,
    ///   - reports progress as bytes stream in,
    ///   - writes via a temp file and renames at the end so a partial download
    ///     never leaves a corrupt <c>ggml-{name}.bin</c> on disk.
    /// </summary>
    public async Task DownloadAsync(IProgress<double>? progress = null)
    {
        // Only the Downloading state is checked, so a call from another thread between this check
        // and the state change can still start a second download.
        if (State == WhisperModelState.Downloading) return;

        Directory.CreateDirectory(_modelDir);

        // Created before any await so CancelDownload can reach it as soon as the state reads
        // Downloading. The run keeps its own, since a Settings pick made meanwhile starts another.
        var cts = _downloadCts = new CancellationTokenSource();
        State = WhisperModelState.Downloading;
        DownloadProgress = 0;
        LastError = null;
        StateChanged?.Invoke();

        // The path is fixed for the run, so a pick changed mid-download does not rename these bytes.
        var modelPath = ModelFilePath;
        var tempPath = modelPath + ".part";

        try
        {
            using var http = _httpClientFactory();
            // ResponseHeadersRead returns once headers arrive, so the body streams through the
            // loop instead of being buffered in memory.
            using var response = await http.GetAsync(
                ModelDownloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cts.Token);
            response.EnsureSuccessStatusCode();

            // Falls back to the catalog size when the server sends no Content-Length; progress is
            // then an estimate.
            var expectedSize = response.Content.Headers.ContentLength ?? ModelSizeBytes;

            await using (var src = await response.Content.ReadAsStreamAsync(cts.Token))
            await using (var dst = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, cts.Token)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    total += read;
                    // Clamped because the real body can exceed the catalog fallback size; a zero
                    // expected size reports 0.
                    DownloadProgress = Math.Min(1.0,
                        expectedSize > 0 ? (double)total / expectedSize : 0);
                    progress?.Report(DownloadProgress);
                    StateChanged?.Invoke();
                }
            }

            // Rename at the end so a partial download never survives at the canonical path.
            if (File.Exists(modelPath))
                File.Delete(modelPath);
            File.Move(tempPath, modelPath);

            // After a pick changed mid-download, the state is the new pick's, which Settings
            // refreshed.
            if (modelPath == ModelFilePath)
            {
                State = WhisperModelState.Ready;
                DownloadProgress = 1.0;
            }
            Log.Information("[MODEL] Downloaded {Path}", modelPath);
        }
        catch (OperationCanceledException)
        {
            TryDelete(tempPath);
            // Cancellation counts as a return to NotDownloaded rather than a failure, and
            // LastError stays null.
            State = WhisperModelState.NotDownloaded;
            DownloadProgress = 0;
            Log.Information("[MODEL] Download cancelled");
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            State = WhisperModelState.Failed;
            LastError = ex.Message;
            Log.Warning(ex, "[MODEL] Download failed");
        }
        finally
        {
            StateChanged?.Invoke();
            // The token source is disposed here, so a late CancelDownload call finds null and does
            // nothing; one that a later run made is left to that run.
            cts.Dispose();
            if (_downloadCts == cts) _downloadCts = null;
        }
    }

    public void CancelDownload() => _downloadCts?.Cancel();

    public void Delete()
    {
        try
        {
            if (File.Exists(ModelFilePath))
                File.Delete(ModelFilePath);
            State = WhisperModelState.NotDownloaded;
            DownloadProgress = 0;
            LastError = null;
            Log.Information("[MODEL] Deleted {Path}", ModelFilePath);
            StateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // On failure State is left unchanged, so the UI can still show Ready alongside the
            // error.
            LastError = ex.Message;
            Log.Warning(ex, "[MODEL] Delete failed");
            StateChanged?.Invoke();
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort cleanup */ }
    }
}
