/*
 * Wraps a sherpa-onnx offline transducer recognizer that is built lazily from four files in the
 * model manager's directory and kept warm between calls. TranscribeAsync and PreloadAsync both go
 * through EnsureLoaded, which builds the recognizer under _loadLock and stamps _lastUsed. A timer
 * fires every five minutes and calls CheckUnload, which disposes the recognizer once it has been
 * idle longer than UnloadAfter. WAV bytes are turned into 16 kHz float samples and decoded in one
 * pass, and a load or decode failure yields null rather than an exception.
 */
using System.Diagnostics;
using Serilog;
using SherpaOnnx;
using Tordedex.Services;

namespace Tordedex.Transcription;

/// <summary>
/// Local transcription using NVIDIA Parakeet TDT 0.6B v3 (int8) via sherpa-onnx.
/// 25 European languages with auto-detect.
/// </summary>
public class ParakeetTranscriptionService : ITranscriptionService, IDisposable
{
    private static readonly TimeSpan UnloadAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Its State decides IsModelDownloaded, and its ModelDir is where the encoder, decoder, joiner
    /// and tokens files are read from.
    /// </summary>
    private readonly ParakeetModelManager _mgr;
    private OfflineRecognizer? _recognizer;
    /// <summary>
    /// With checks every five minutes and a 30-minute limit, an idle recognizer is disposed between
    /// 30 and 35 minutes after its last use.
    /// </summary>
    private DateTime _lastUsed;
    private readonly Timer _unloadTimer;

    public bool IsModelDownloaded => _mgr.State == ParakeetModelState.Ready;
    public bool IsModelLoaded => _recognizer is not null;

    public ParakeetTranscriptionService(ParakeetModelManager mgr)
    {
        _mgr = mgr;
        _unloadTimer = new Timer(CheckUnload, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    private readonly object _loadLock = new();

    /// <summary>Pre-load so the first transcription is fast.</summary>
    public Task PreloadAsync(string language)
    {
        if (!IsModelDownloaded) return Task.CompletedTask;
        // No per-language state is kept, so an existing recognizer is reused whatever language is
        // passed.
        if (_recognizer is not null) return Task.CompletedTask;
        return Task.Run(EnsureLoaded);
    }

    public async Task<TranscriptionResult?> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
    {
        if (!IsModelDownloaded)
        {
            Log.Warning("[PARAKEET] Model not downloaded");
            return null;
        }

        var sw = Stopwatch.StartNew();
        var wasWarm = _recognizer is not null;
        EnsureLoaded();
        // EnsureLoaded logs load errors and leaves the recognizer null, so null here means loading
        // failed.
        if (_recognizer is null) return null;

        try
        {
            var samples = WavToFloat16k(wavData);
            using var stream = _recognizer.CreateStream();
            // The rate is fixed at 16000 because WavToFloat16k never reads the header and assumes
            // 16 kHz input.
            stream.AcceptWaveform(16000, samples);
            _recognizer.Decode(stream);
            var text = stream.Result.Text?.Trim() ?? string.Empty;
            _lastUsed = DateTime.UtcNow;

            sw.Stop();
            // For example, 32000 samples give 2000 ms of audio, and decoding that in 500 ms gives
            // a 4.0x real-time factor.
            var audioMs = samples.Length * 1000 / 16000;
            var rtFactor = sw.ElapsedMilliseconds > 0 ? (double)audioMs / sw.ElapsedMilliseconds : 0;
            Log.Information("[PARAKEET] Transcribed in {Ms}ms ({WarmCold}, audio={Audio}ms @ {RT:F1}x RT): {Words} words",
                sw.ElapsedMilliseconds, wasWarm ? "warm" : "cold", audioMs, rtFactor,
                text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
            return new TranscriptionResult(text, "parakeet-local", sw.Elapsed);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PARAKEET] Transcription failed");
            return null;
        }
    }

    private void EnsureLoaded()
    {
        lock (_loadLock)
        {
            // Taken under the lock, so the idle check cannot unload the recognizer this caller is
            // about to decode with.
            _lastUsed = DateTime.UtcNow;
            // _lastUsed is refreshed even when the recognizer already exists, so each call keeps a
            // warm model alive.
            if (_recognizer is not null) return;

            var dir = _mgr.ModelDir;
            var config = new OfflineRecognizerConfig();
            config.ModelConfig.Transducer.Encoder = Path.Combine(dir, "encoder.int8.onnx");
            config.ModelConfig.Transducer.Decoder = Path.Combine(dir, "decoder.int8.onnx");
            config.ModelConfig.Transducer.Joiner = Path.Combine(dir, "joiner.int8.onnx");
            config.ModelConfig.Tokens = Path.Combine(dir, "tokens.txt");
            config.ModelConfig.NumThreads = Environment.ProcessorCount;
            config.ModelConfig.Provider = "cpu";
            config.ModelConfig.ModelType = "nemo_transducer";

            var sw = Stopwatch.StartNew();
            try
            {
                _recognizer = new OfflineRecognizer(config);
                _lastUsed = DateTime.UtcNow;
                sw.Stop();
                Log.Information("[PARAKEET] Model loaded in {Ms}ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PARAKEET] Failed to load OfflineRecognizer");
                _recognizer = null;
            }
        }
    }

    /// <summary>
    /// sherpa-onnx expects float32 16 kHz mono normalized to [-1, 1].
    /// Strip the 44-byte WAV header and convert.
    /// </summary>
    private static float[] WavToFloat16k(byte[] wavData)
    {
        // Input of 44 bytes or fewer has no samples, and an odd trailing byte is dropped by the
        // integer division below.
        if (wavData.Length <= 44) return Array.Empty<float>();
        var sampleCount = (wavData.Length - 44) / 2;
        var floats = new float[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            var lo = wavData[44 + i * 2];
            var hi = wavData[44 + i * 2 + 1];
            // Little-endian 16-bit PCM: bytes 0xFF, 0x7F give 32767, about 0.99997, and 0x00, 0x80
            // give -32768, exactly -1.0.
            var s = (short)((hi << 8) | lo);
            floats[i] = s / 32768f;
        }
        return floats;
    }

    private void CheckUnload(object? state)
    {
        // The check and the unload hold the lock together, so a transcription that has just taken
        // the recognizer is seen as use.
        lock (_loadLock)
        {
            // UnloadModel takes _loadLock again, which is allowed because a C# lock is reentrant
            // on the same thread.
            if (_recognizer is not null && DateTime.UtcNow - _lastUsed > UnloadAfter)
                UnloadModel();
        }
    }

    public void UnloadModel()
    {
        lock (_loadLock)
        {
            _recognizer?.Dispose();
            _recognizer = null;
            Log.Information("[PARAKEET] Model unloaded");
        }
    }

    public void Dispose()
    {
        // Stopping the timer first ends further scheduled idle checks before the final unload.
        _unloadTimer.Dispose();
        UnloadModel();
    }
}
