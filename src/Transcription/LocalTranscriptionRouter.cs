using System.Globalization;
using Serilog;

namespace Tordedex.Transcription;

/// <summary>
/// Picks Parakeet (NeMo TDT v3, 25 EU languages) for languages it supports
/// and falls back to Whisper otherwise.
/// </summary>
public class LocalTranscriptionRouter : ITranscriptionService, IDisposable
{
    // NeMo TDT v3 supported languages:
    // Bulgarian, Czech, Danish, German, Greek, English, Spanish, Estonian, Finnish,
    // French, Croatian, Hungarian, Italian, Lithuanian, Latvian, Maltese, Dutch,
    // Polish, Portuguese, Romanian, Russian, Slovak, Slovenian, Swedish, Ukrainian.
    // https://huggingface.co/nvidia/parakeet-tdt-0.6b-v3
    public static readonly HashSet<string> ParakeetSupported = new(StringComparer.OrdinalIgnoreCase)
    {
        "bg", "cs", "da", "de", "el", "en", "es", "et", "fi", "fr",
        "hr", "hu", "it", "lt", "lv", "mt", "nl", "pl", "pt", "ro",
        "ru", "sk", "sl", "sv", "uk",
    };

    private readonly ITranscriptionService _parakeet;
    private readonly ITranscriptionService _whisper;
    private readonly Func<string> _languageProvider;
    private readonly Func<string> _osLocaleProvider;

    public LocalTranscriptionRouter(
        ITranscriptionService parakeet,
        ITranscriptionService whisper,
        Func<string> languageProvider,
        Func<string>? osLocaleProvider = null)
    {
        _parakeet = parakeet ?? throw new ArgumentNullException(nameof(parakeet));
        _whisper = whisper ?? throw new ArgumentNullException(nameof(whisper));
        _languageProvider = languageProvider ?? throw new ArgumentNullException(nameof(languageProvider));
        // Without an explicit provider, "auto" resolves to the current culture's two-letter ISO
        // code, so a German OS locale routes "auto" to Parakeet.
        _osLocaleProvider = osLocaleProvider ?? (() => CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
    }

    /// <summary>
    /// True if either engine has a model, since the router can fall back to whichever one is
    /// present.
    /// </summary>
    public bool IsModelDownloaded => _parakeet.IsModelDownloaded || _whisper.IsModelDownloaded;

    public bool IsModelLoaded => _parakeet.IsModelLoaded || _whisper.IsModelLoaded;

    /// <summary>Which engine would handle the given language setting ("auto" resolves via OS locale).</summary>
    public string GetEngineName(string language)
    {
        // A null language or null OS locale resolves to an empty string, which is not in the set
        // and therefore selects Whisper.
        var iso = ResolveIso(language);
        return ParakeetSupported.Contains(iso) ? "Parakeet" : "Whisper";
    }

    public Task<TranscriptionResult?> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
    {
        // Only routing uses the resolved code; each engine still receives the raw setting, so
        // "auto" stays "auto" downstream.
        var iso = ResolveIso(language);
        var (preferred, fallback) = PickEngines(iso);

        // Try preferred; if its model isn't downloaded, fall back to the other.
        if (preferred.IsModelDownloaded)
            return preferred.TranscribeAsync(wavData, language, ct);

        // Returning null rather than throwing lets callers treat "no model at all" the same as a
        // failed transcription.
        if (fallback.IsModelDownloaded)
        {
            Log.Information("[ROUTER] Preferred engine not downloaded, falling back");
            return fallback.TranscribeAsync(wavData, language, ct);
        }

        Log.Warning("[ROUTER] No local model available");
        return Task.FromResult<TranscriptionResult?>(null);
    }

    public Task PreloadAsync(string language)
    {
        var iso = ResolveIso(language);
        var (preferred, _) = PickEngines(iso);
        // Only the preferred engine is warmed, even when its model is missing; that engine's own
        // check turns the call into a no-op.
        return preferred.PreloadAsync(language);
    }

    private string ResolveIso(string language)
    {
        if (string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase))
            return _osLocaleProvider() ?? string.Empty;
        return language ?? string.Empty;
    }

    private (ITranscriptionService preferred, ITranscriptionService fallback) PickEngines(string iso)
    {
        // The lookup ignores case, so "EN" and "en" both choose Parakeet; region tags such as
        // "en-US" do not match and go to Whisper.
        return ParakeetSupported.Contains(iso)
            ? (_parakeet, _whisper)
            : (_whisper, _parakeet);
    }

    /// <summary>
    /// Both engines are owned by the router, so disposing it disposes them too.
    /// </summary>
    public void Dispose()
    {
        (_parakeet as IDisposable)?.Dispose();
        (_whisper as IDisposable)?.Dispose();
        GC.SuppressFinalize(this);
    }
}
