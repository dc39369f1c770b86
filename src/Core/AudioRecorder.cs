namespace Tordedex.Core;

public class AudioRecorder : IAudioRecorder
{
    public float PeakLevel => throw new NotImplementedException();
    public float LastPeakLevel => throw new NotImplementedException();
    public bool InitialZeroBufferRunExceeded => throw new NotImplementedException();
    public event Action<byte[]>? OnPcmChunk;
    public event Action? OnAutoStopped;
    public void StartRecording(string? deviceId) => throw new NotImplementedException();
    public byte[] StopRecording() => throw new NotImplementedException();
    public static List<AudioDevice> GetAvailableDevices() => throw new NotImplementedException();
    public static byte[] EncodePcmToWav(byte[] pcm, int sampleRate, int channels, int bitsPerSample) => throw new NotImplementedException();
    public static bool IsGenericUSBPassthrough(string friendlyName) => throw new NotImplementedException();
}
