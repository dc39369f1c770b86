namespace Tordedex.Transcription;

public class RealtimeTranscriptionService : IDisposable
{
    public bool IsConnected => throw new NotImplementedException();
    public Task<bool> ConnectAsync(string language, string? appName, string? placeholder, string? fieldType, bool isTest, string outputLanguage, bool formatting) => throw new NotImplementedException();
    public Task SendAudioChunkAsync(byte[] pcmChunk) => throw new NotImplementedException();
    public Task<TranscriptionResult?> CommitAndWaitAsync() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
