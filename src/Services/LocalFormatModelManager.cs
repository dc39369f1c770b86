using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tordedex.Services;

public enum LocalFormatModelState { NotDownloaded, Downloading, Registering, Ready, Failed }

/// <summary>
/// Downloads and tracks the Gemma 2 2B Instruct Q4_K_M GGUF used for local formatting.
/// The file is stored on disk under a fixed name; registering it as a model happens elsewhere.
/// </summary>
public class LocalFormatModelManager
{
    private const string DownloadUrl =
        "https://huggingface.co/bartowski/gemma-2-2b-it-GGUF/resolve/main/gemma-2-2b-it-Q4_K_M.gguf";
    /// <summary>Ollama tag under which the GGUF gets registered.</summary>
    public const string OllamaTag = "gemma2:2b";
    /// <summary>Approximate size of a fully-downloaded GGUF, used to render a percentage if the
    /// server doesn't advertise Content-Length.</summary>
    public const long ModelSizeBytes = 1_710_000_000;

    private readonly string _modelDir;
    private readonly Func<HttpClient> _httpFactory;
    private CancellationTokenSource? _cts;

    public LocalFormatModelManager() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tordedex", "models"),
        null)
    { }

    public LocalFormatModelManager(string modelDir, Func<HttpClient>? httpFactory = null)
    {
        _modelDir = modelDir;
        // The default client has no timeout so a multi-gigabyte transfer is never cut off;
        // cancellation goes only through the token from CancelDownload.
        _httpFactory = httpFactory ?? (() => new HttpClient { Timeout = Timeout.InfiniteTimeSpan });
        RefreshState();
    }

    public static LocalFormatModelManager Shared => _instance.Value;
    private static readonly Lazy<LocalFormatModelManager> _instance = new(() => new LocalFormatModelManager());

    public string ModelDisplayName { get; } = "Gemma 2 2B";
    public string ModelFileName { get; } = "gemma-2-2b-it-Q4_K_M.gguf";
    public string ModelFilePath => Path.Combine(_modelDir, ModelFileName);
    public LocalFormatModelState State { get; private set; }
    public double DownloadProgress { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>Fired on state transitions and periodically during a download. Handlers must not
    /// touch UI directly — marshal with <c>Dispatcher.Invoke</c>.</summary>
    public event Action? StateChanged;

    /// <summary>Sets the state from whether the GGUF exists on disk under our own filename.</summary>
    public void RefreshState()
    {
        State = File.Exists(ModelFilePath) ? LocalFormatModelState.Ready : LocalFormatModelState.NotDownloaded;
        StateChanged?.Invoke();
    }

    /// <summary>Streams the GGUF to disk, reporting progress in [0,1]. Safe to call repeatedly:
    /// a second call while already downloading is a no-op.</summary>
    public async Task DownloadAsync(IProgress<double>? progress = null)
    {
        // Registering also blocks a new download, so the file is not replaced while it is being
        // registered.
        if (State == LocalFormatModelState.Downloading || State == LocalFormatModelState.Registering)
            return;

        Directory.CreateDirectory(_modelDir);
        // A fresh source per download; the finally block disposes it and clears the field, so
        // CancelDownload after completion does nothing.
        _cts = new CancellationTokenSource();
        State = LocalFormatModelState.Downloading;
        DownloadProgress = 0;
        LastError = null;
        StateChanged?.Invoke();

        // Bytes go to a ".part" sibling first, so RefreshState never sees a half-written file
        // under the final name and reports Ready.
        var tempPath = ModelFilePath + ".part";
        try
        {
            using var http = _httpFactory();
            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // buffered in memory.
            using var response = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            response.EnsureSuccessStatusCode();

            // Falls back to the approximate size when Content-Length is absent; progress is then
            // an estimate.
            long expectedSize = response.Content.Headers.ContentLength ?? ModelSizeBytes;
            await using (var src = await response.Content.ReadAsStreamAsync(_cts.Token))
            await using (var dst = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, _cts.Token)) > 0)
                {
                    await dst.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, read), _cts.Token);
                    total += read;
                    // Clamped to 1.0 because the fallback size may be smaller than the real body,
                    // e.g. 1.8 GB received against 1.71 GB expected would give 1.05.
                    DownloadProgress = Math.Min(1.0, expectedSize > 0 ? (double)total / expectedSize : 0);
                    progress?.Report(DownloadProgress);
                    // Fires once per buffer read, roughly every 80 KB, so handlers should be
                    // cheap.
                    StateChanged?.Invoke();
                }
            }
            // File.Move does not overwrite by default, so any existing model file is removed
            // first.
            if (File.Exists(ModelFilePath)) File.Delete(ModelFilePath);
            File.Move(tempPath, ModelFilePath);

            State = LocalFormatModelState.Ready;
            DownloadProgress = 1;
            Serilog.Log.Information("[LOCAL-FORMAT] Downloaded to {Path}", ModelFilePath);
        }
        catch (OperationCanceledException)
        {
            TryDelete(tempPath);
            State = LocalFormatModelState.NotDownloaded;
            DownloadProgress = 0;
            Serilog.Log.Information("[LOCAL-FORMAT] Download cancelled");
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            State = LocalFormatModelState.Failed;
            LastError = ex.Message;
            Serilog.Log.Warning(ex, "[LOCAL-FORMAT] Download failed");
        }
        finally
        {
            // Single notification for every outcome, including failure and cancellation.
            StateChanged?.Invoke();
            _cts?.Dispose();
            _cts = null;
        }
    }

    public void CancelDownload() => _cts?.Cancel();

    /// <summary>Marks the model as being registered.</summary>
    public void MarkRegistering()
    {
        State = LocalFormatModelState.Registering;
        StateChanged?.Invoke();
    }

    public void MarkReady()
    {
        State = LocalFormatModelState.Ready;
        StateChanged?.Invoke();
    }

    /// <summary>Removes the GGUF.</summary>
    public void Delete()
    {
        try
        {
            if (File.Exists(ModelFilePath)) File.Delete(ModelFilePath);
            State = LocalFormatModelState.NotDownloaded;
            DownloadProgress = 0;
            LastError = null;
            Serilog.Log.Information("[LOCAL-FORMAT] Deleted {Path}", ModelFilePath);
            StateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Serilog.Log.Warning(ex, "[LOCAL-FORMAT] Delete failed");
            StateChanged?.Invoke();
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
