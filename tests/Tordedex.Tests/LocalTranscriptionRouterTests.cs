using Serilog;
using Serilog.Core;
using Serilog.Events;
using Tordedex.Services;
using Tordedex.Transcription;
using Xunit;

namespace Tordedex.Tests;

public class LocalTranscriptionRouterTests : IDisposable
{
    private const string WhisperFile = "ggml-test.bin";
    private static readonly byte[] Wav = new byte[44 + 3200];

    private readonly string _dir = Directory.CreateTempSubdirectory("tdx-router-").FullName;
    private readonly string? _oldModel = Environment.GetEnvironmentVariable("TORDEDEX_WHISPER_MODEL");
    private readonly ILogger _oldLog = Log.Logger;
    private readonly List<string> _log = new();

    public LocalTranscriptionRouterTests()
    {
        // Pins Whisper's file name so neither the shared model manager nor the real HOME plays a part.
        Environment.SetEnvironmentVariable("TORDEDEX_WHISPER_MODEL", WhisperFile);
        // The log is the only trace of which engine a failed (null) transcription went through.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(new ListSink(_log)).CreateLogger();
    }

    public void Dispose()
    {
        Log.Logger = _oldLog;
        Environment.SetEnvironmentVariable("TORDEDEX_WHISPER_MODEL", _oldModel);
        Directory.Delete(_dir, true);
    }

    private sealed class ListSink(List<string> lines) : ILogEventSink
    {
        public void Emit(LogEvent e) { lock (lines) lines.Add(e.MessageTemplate.Text); }
    }

    private bool Logged(string fragment) { lock (_log) return _log.Any(l => l.Contains(fragment)); }

    /// <summary>Parakeet gets its four files (the SherpaOnnx stand-in only checks they exist);
    /// Whisper gets a file that is not a model, which Whisper.net refuses to load.</summary>
    private LocalTranscriptionRouter Router(bool parakeet, bool whisper, string? osLocale = "de")
    {
        var pDir = Directory.CreateDirectory(Path.Combine(_dir, "parakeet")).FullName;
        if (parakeet)
            foreach (var f in ParakeetModelManager.RequiredFiles) File.WriteAllText(Path.Combine(pDir, f), "x");
        var wDir = Path.Combine(_dir, "whisper");
        if (whisper)
        {
            Directory.CreateDirectory(wDir);
            File.WriteAllText(Path.Combine(wDir, WhisperFile), "not a ggml model");
        }
        return new LocalTranscriptionRouter(
            new ParakeetTranscriptionService(new ParakeetModelManager(pDir)),
            new LocalTranscriptionService(wDir),
            () => "auto",
            () => osLocale!);
    }

    [Fact]
    public async Task Transcribe_SupportedLanguageRunsOnParakeet()
    {
        using var router = Router(parakeet: true, whisper: true);

        var result = await router.TranscribeAsync(Wav, "de");

        Assert.NotNull(result);
        Assert.Equal("parakeet-local", result!.Provider);
        Assert.Equal("", result.Text); // silence: pocketsphinx finds no words
        Assert.False(Logged("[LOCAL]"));
    }

    [Theory]
    [InlineData("auto", "de", "Parakeet")]   // auto follows the OS locale
    [InlineData("auto", "ja", "Whisper")]
    [InlineData("auto", null, "Whisper")]    // no OS locale at all
    [InlineData("EN", "ja", "Parakeet")]     // explicit code, case ignored
    [InlineData("en-US", "de", "Whisper")]   // region tags are not in the set
    public void GetEngineName_ResolvesLanguage(string language, string? osLocale, string engine)
    {
        using var router = Router(parakeet: false, whisper: false, osLocale);
        Assert.Equal(engine, router.GetEngineName(language));
    }

    [Fact]
    public async Task Transcribe_UnsupportedLanguageGoesToWhisperEvenWithParakeetPresent()
    {
        using var router = Router(parakeet: true, whisper: true);

        // Whisper is preferred and its (bad) model fails; Parakeet would have returned a result.
        Assert.Null(await router.TranscribeAsync(Wav, "ja"));
        Assert.True(Logged("[LOCAL] Failed to load model"));
        Assert.False(Logged("[ROUTER]"));
    }

    [Theory]
    [InlineData(true, false, "ja", "parakeet-local", "Preferred engine not downloaded")]
    [InlineData(false, true, "de", null, "[LOCAL] Failed to load model")]
    [InlineData(false, false, "de", null, "No local model available")]
    public async Task Transcribe_FallsBackWhenPreferredModelMissing(
        bool parakeet, bool whisper, string language, string? provider, string logFragment)
    {
        using var router = Router(parakeet, whisper);

        var result = await router.TranscribeAsync(Wav, language);

        Assert.Equal(provider, result?.Provider);
        Assert.True(Logged(logFragment));
    }

    [Fact]
    public async Task Preload_WarmsOnlyThePreferredEngine()
    {
        using var router = Router(parakeet: true, whisper: false);

        // Whisper is preferred for "ja" and has no model, so nothing loads, not even Parakeet.
        await router.PreloadAsync("ja");
        Assert.False(router.IsModelLoaded);

        await router.PreloadAsync("de");
        Assert.True(router.IsModelLoaded);
    }

    [Fact]
    public async Task Whisper_NoModelReturnsNull()
    {
        using var whisper = new LocalTranscriptionService(Path.Combine(_dir, "empty"));

        Assert.False(whisper.IsModelDownloaded);
        Assert.Null(await whisper.TranscribeAsync(Wav, "en"));
        Assert.True(Logged("[LOCAL] Model not downloaded"));
    }

    [Fact]
    public async Task Whisper_FileThatIsNotAModelFailsToLoadAndReturnsNull()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_dir, "bad")).FullName;
        File.WriteAllText(Path.Combine(dir, WhisperFile), "not a ggml model");
        using var whisper = new LocalTranscriptionService(dir);

        Assert.True(whisper.IsModelDownloaded);
        Assert.Null(await whisper.TranscribeAsync(Wav, "en"));
        Assert.False(whisper.IsModelLoaded);
        Assert.True(Logged("[LOCAL] Failed to load model"));
    }
}
