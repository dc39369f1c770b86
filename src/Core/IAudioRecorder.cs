namespace Tordedex.Core;

/// <summary>Microphone capture as RecordingController and the recording pill use it.</summary>
public interface IAudioRecorder
{
    /// <summary>Peak of the recording in progress, 0..1.</summary>
    float PeakLevel { get; }

    /// <summary>Peak of the last finished recording, 0..1.</summary>
    float LastPeakLevel { get; }

    /// <summary>True when capture has delivered only all-zero buffers since start for longer than a short threshold.</summary>
    bool InitialZeroBufferRunExceeded { get; }

    /// <summary>Each captured chunk, already 16 kHz mono 16-bit PCM.</summary>
    event Action<byte[]>? OnPcmChunk;

    /// <summary>Capture ended by itself, e.g. the device was lost.</summary>
    event Action? OnAutoStopped;

    /// <summary>Null or empty opens the default capture device.</summary>
    void StartRecording(string? deviceId);

    /// <summary>The recording as 16 kHz mono 16-bit PCM, no header.</summary>
    byte[] StopRecording();
}
