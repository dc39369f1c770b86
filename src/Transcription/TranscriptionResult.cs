/*
 * Immutable transcription outcome; the last three values default to false, null and false.
 */
namespace Tordedex.Transcription;

public record TranscriptionResult(
    string Text,
    string Provider,
    TimeSpan Latency,
    bool WasFormatted = false,
    string? DetectedLanguage = null,
    bool TranslationFailed = false
);
