/*
 * Message record carrying text, format, provider, detected language and a translation-failure
 * flag.
 */
namespace Tordedex.Transcription;

public record ScribeMessage(
    string Type,
    string? Text = null,
    string? Format = null,
    string? Provider = null,
    string? DetectedLanguage = null,
    bool TranslationFailed = false
);
