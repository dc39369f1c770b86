using System.Diagnostics;
using Serilog;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Tordedex.Transcription;

/// <summary>Local Whisper transcription using Whisper.net. Model stays warm for instant transcription.</summary>
public class LocalTranscriptionService : ITranscriptionService, IDisposable
{
    private static readonly TimeSpan UnloadAfter = TimeSpan.FromMinutes(30);

    static LocalTranscriptionService()
    {
        // Prefer Vulkan (GPU) → CPU.
        try
        {
            // Whisper.net tries these in order at native load time, so this must be set before the
            // first factory is created, hence the static constructor.
            RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary>
            {
                RuntimeLibrary.Vulkan,
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx, // Safety net if AVX+AVX2 runtimes missing
            };
            Log.Information("[LOCAL] Runtime priority: Vulkan -> CPU");
        }
        catch (Exception ex)
        {
            // A failure here only loses the preferred ordering; transcription still works on the
            // library's default runtime choice.
            Log.Warning(ex, "[LOCAL] Failed to set runtime load order");
        }
    }

    /// <summary>Dynamic timeout based on audio length (~32 KB per second at 16 kHz mono). Min 10s, max 45s.</summary>
    private static TimeSpan ComputeTranscriptionTimeout(int wavBytes)
    {
        // 16 kHz mono 16-bit is 32000 bytes per second; a 10 s clip (320000 bytes) gives 5 + 20 =
        // 25 s, and anything under 2.5 s hits the 10 s floor.
        var duration = wavBytes / 32000.0;
        var seconds = Math.Clamp(5.0 + duration * 2.0, 10.0, 45.0);
        return TimeSpan.FromSeconds(seconds);
    }

    // Use model from environment variable for testing (TORDEDEX_WHISPER_MODEL=ggml-large-v3-turbo-q5_0.bin)
    private static string ModelFileName =>
        Environment.GetEnvironmentVariable("TORDEDEX_WHISPER_MODEL")
        ?? Services.WhisperModelManager.Shared.ModelFileName;
    private readonly string _modelDir;
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    /// <summary>
    /// A model-file change, from the environment variable or manager, forces a full reload rather
    /// than just a new processor.
    /// </summary>
    private string? _loadedModelFile; // track which file was loaded, so we reload on change
    private string? _loadedLanguage;
    private DateTime _lastUsed;
    private readonly Timer _unloadTimer;

    public bool IsModelDownloaded => File.Exists(Path.Combine(_modelDir, ModelFileName));
    public bool IsModelLoaded => _processor is not null;

    public LocalTranscriptionService(string? modelDir = null)
    {
        _modelDir = modelDir ?? GetModelDirectory();
        if (!Directory.Exists(_modelDir))
            Directory.CreateDirectory(_modelDir);

        // Check every 5 min if model should be unloaded (30 min inactivity)
        _unloadTimer = new Timer(CheckUnload, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    public static string GetModelDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tordedex", "models");

    private readonly object _loadLock = new();

    /// <summary>Pre-load the model so first transcription is fast.</summary>
    public Task PreloadAsync(string language)
    {
        if (!IsModelDownloaded) return Task.CompletedTask;
        // A processor built for another language counts as not loaded, because language is fixed
        // at build time.
        if (_processor is not null && _loadedLanguage == language) return Task.CompletedTask;
        return Task.Run(() => EnsureModelLoaded(language));
    }

    public async Task<TranscriptionResult?> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
    {
        if (!IsModelDownloaded)
        {
            Log.Warning("[LOCAL] Model not downloaded");
            return null;
        }

        var wasWarmed = _processor is not null;
        EnsureModelLoaded(language);
        // Loading can fail and leave the processor null; that failure is already logged, so null
        // is returned here.
        if (_processor is null) return null;

        var sw = Stopwatch.StartNew();
        try
        {
            // Dynamic timeout: base 5s + 2s per second of audio, between 10s and 45s
            var timeout = ComputeTranscriptionTimeout(wavData.Length);
            // Linking the caller's token means a caller cancellation and the timeout both end up
            // as OperationCanceledException, logged as a timeout.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            using var stream = new MemoryStream(wavData);
            var segments = new List<string>();

            var inferStart = sw.ElapsedMilliseconds;
            await foreach (var segment in _processor.ProcessAsync(stream, timeoutCts.Token))
            {
                segments.Add(segment.Text);
            }
            // A completed decode refreshes the idle clock again, after the refresh taken with the
            // model at the start.
            _lastUsed = DateTime.UtcNow;

            var text = string.Join(" ", segments).Trim();
            sw.Stop();
            var inferMs = sw.ElapsedMilliseconds - inferStart;
            // The WAV header is counted as audio here, which is negligible at this scale.
            var audioMs = wavData.Length / 32; // 16 kHz * 2 bytes = 32 B/ms
            // Inference time is clamped to at least 1 ms so a very fast result cannot divide by
            // zero.
            var rtFactor = audioMs > 0 ? (double)audioMs / Math.Max(inferMs, 1) : 0;
            Log.Information(
                "[LOCAL] Transcribed in {Total}ms ({WarmCold} model, infer={Infer}ms @ {RT:F1}x real-time, audio={Audio}ms): {Words} words",
                sw.ElapsedMilliseconds, wasWarmed ? "warm" : "cold", inferMs, rtFactor, audioMs,
                text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

            return new TranscriptionResult(text, "whisper-local", sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            Log.Warning("[LOCAL] Transcription timed out after {Ms}ms", sw.ElapsedMilliseconds);
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LOCAL] Transcription failed");
            return null;
        }
    }

    private void EnsureModelLoaded(string language)
    {
        lock (_loadLock)
        {
        // Taken under the lock, so the idle check cannot unload the model this caller is about to
        // decode with.
        _lastUsed = DateTime.UtcNow;
        var currentFile = ModelFileName;

        // If already loaded with the right model and language, use it
        if (_processor is not null && _loadedModelFile == currentFile && _loadedLanguage == language)
            return;

        // Model was changed at runtime → full reload.
        if (_processor is not null && _loadedModelFile != currentFile)
        {
            Log.Information("[LOCAL] Model changed {Old} -> {New}, reloading", _loadedModelFile, currentFile);
            _processor.Dispose();
            _factory?.Dispose();
            _processor = null;
            _factory = null;
        }
        else if (_processor is not null)
        {
            _processor.Dispose();
            _processor = null;
        }

        try
        {
            var factorySw = Stopwatch.StartNew();
            if (_factory is null)
            {
                var modelPath = Path.Combine(_modelDir, currentFile);
                _factory = WhisperFactory.FromPath(modelPath);
            }
            factorySw.Stop();

            var buildSw = Stopwatch.StartNew();
            var builder = _factory.CreateBuilder()
                .WithLanguage(language)
                .WithNoContext() // dictation utterances are short/independent — no state carry-over
                .WithThreads(Environment.ProcessorCount);
            // Greedy sampling: fixed single decode path.
            builder.WithGreedySamplingStrategy();
            _processor = builder.Build();
            _loadedModelFile = currentFile;
            _loadedLanguage = language;
            buildSw.Stop();
            _lastUsed = DateTime.UtcNow;
            Log.Information("[LOCAL] Model loaded (factory={FactoryMs}ms build={BuildMs}ms, lang={Lang}, runtime={Runtime})",
                factorySw.ElapsedMilliseconds, buildSw.ElapsedMilliseconds, language,
                RuntimeOptions.LoadedLibrary?.ToString() ?? "unknown");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[LOCAL] Failed to load model");
            // The factory is discarded on any load error so the next call retries from the model
            // file instead of reusing a half-built state.
            _factory?.Dispose(); _factory = null;
            _processor = null;
        }
        }
    }

    /// <summary>
    /// Also called from the timer thread; the load lock keeps it from running during a load.
    /// </summary>
    public void UnloadModel()
    {
        lock (_loadLock)
        {
        _processor?.Dispose();
        _processor = null;
        _factory?.Dispose();
        _factory = null;
        Log.Information("[LOCAL] Model unloaded");
        }
    }

    private void CheckUnload(object? state)
    {
        // With 5-minute checks and a 30-minute limit, the model unloads between 30 and 35 minutes
        // after last use. The check and the unload hold the load lock together, so a
        // transcription that has just taken the model is seen as use.
        lock (_loadLock)
        {
            if (_processor is not null && DateTime.UtcNow - _lastUsed > UnloadAfter)
                UnloadModel();
        }
    }

    public void Dispose()
    {
        _unloadTimer.Dispose();
        UnloadModel();
    }
}
