/*
 * Turns WAV bytes into a TranscriptionResult; default members report no model downloaded or
 * loaded, and preloading does nothing.
 */
namespace Tordedex.Transcription;

public interface ITranscriptionService
{
    Task<TranscriptionResult> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default);
    bool IsModelDownloaded => false;
    bool IsModelLoaded => false;
    Task PreloadAsync(string language) => Task.CompletedTask;
}
