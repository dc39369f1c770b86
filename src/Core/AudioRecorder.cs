using System.Diagnostics;
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using Serilog;

namespace Tordedex.Core;

/// <summary>
/// WASAPI shared-mode capture from one endpoint, converted on the capture thread to the 16 kHz
/// mono 16-bit PCM that every transcription path takes. No device is opened before
/// <see cref="StartRecording"/>.
/// </summary>
public class AudioRecorder : IAudioRecorder
{
    private const int TargetSampleRate = 16000;

    /// <summary>
    /// A muted or privacy-blocked mic delivers digital silence (every byte zero), while a working
    /// mic always carries some noise. Two seconds covers the zero buffers some drivers deliver
    /// while the endpoint wakes up, and still fires before the 5 s peak watchdog.
    /// </summary>
    private static readonly TimeSpan ZeroBufferRunThreshold = TimeSpan.FromSeconds(2);

    private readonly object _lock = new();
    private WasapiCapture? _capture;
    private MMDevice? _device;
    private WaveFormat? _format;
    private WdlResampler? _resampler;
    private MemoryStream _pcm = new();
    private readonly Stopwatch _sinceStart = new();
    private volatile bool _sawSignal;
    private volatile bool _stopRequested;
    private volatile float _peak;
    private volatile float _lastPeak;

    public float PeakLevel => _peak;
    public float LastPeakLevel => _lastPeak;
    public bool InitialZeroBufferRunExceeded =>
        _capture != null && !_sawSignal && _sinceStart.Elapsed > ZeroBufferRunThreshold;

    public event Action<byte[]>? OnPcmChunk;
    public event Action? OnAutoStopped;

    public void StartRecording(string? deviceId)
    {
        // A recording left open would keep the endpoint busy; its audio is discarded.
        if (_capture != null) StopRecording();

        using var enumerator = new MMDeviceEnumerator();
        // "System Default" follows the Communications default, the same role that
        // RecordingController.RunStartupMicClassification inspects.
        var device = string.IsNullOrEmpty(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : enumerator.GetDevice(deviceId);
        WasapiCapture capture;
        try
        {
            capture = new WasapiCapture(device);
        }
        catch
        {
            device.Dispose();
            throw;
        }
        // Shared mode reports the extensible form; it is read as the plain PCM or float format it
        // describes.
        var format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
        var resampler = new WdlResampler();
        // Linear interpolation behind a 2-stage low-pass, the setting NAudio's own
        // WdlResamplingSampleProvider uses; input-driven so each buffer is converted as it comes.
        resampler.SetMode(true, 2, false);
        resampler.SetFilterParms();
        resampler.SetFeedMode(true);
        resampler.SetRates(format.SampleRate, TargetSampleRate);

        lock (_lock)
        {
            _device = device;
            _capture = capture;
            _format = format;
            _resampler = resampler;
            _pcm = new MemoryStream();
            _peak = 0f;
            _sawSignal = false;
            _stopRequested = false;
            _sinceStart.Restart();
        }
        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += OnRecordingStopped;
        try
        {
            capture.StartRecording();
        }
        catch
        {
            lock (_lock) { _capture = null; _device = null; }
            capture.Dispose();
            device.Dispose();
            throw;
        }
        Log.Information("[AUDIO] Capture started on {Device} ({Rate} Hz, {Channels} ch, {Encoding})",
            device.FriendlyName, format.SampleRate, format.Channels, format.Encoding);
    }

    public byte[] StopRecording()
    {
        _stopRequested = true;
        var capture = _capture;
        var device = _device;
        if (capture != null)
        {
            capture.StopRecording();
            // The capture thread leaves its loop within one poll (~50 ms). The wait is bounded and
            // the disposal (which joins the thread) runs on the pool, because this can run on the
            // UI thread while the capture thread itself waits there: the zero-buffer watchdog calls
            // Dispatcher.Invoke(Cancel) from OnPcmChunk, and Cancel comes here.
            var wait = Stopwatch.StartNew();
            while (capture.CaptureState != CaptureState.Stopped && wait.ElapsedMilliseconds < 300)
                Thread.Sleep(5);
            _ = Task.Run(() =>
            {
                capture.Dispose();
                device?.Dispose();
            });
        }

        lock (_lock)
        {
            // Detached only now, so the buffers delivered while the capture thread wound down
            // are part of the recording.
            _capture = null;
            _device = null;
            _sinceStart.Reset();
            _lastPeak = _peak;
            var pcm = _pcm.ToArray();
            _pcm = new MemoryStream();
            if (capture != null)
                Log.Information("[AUDIO] Capture stopped: {Bytes} bytes, peak={Peak:F4}", pcm.Length, _lastPeak);
            return pcm;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0) return;
        byte[] chunk;
        lock (_lock)
        {
            // Buffers that arrive after StopRecording detached this capture belong to no recording.
            if (!ReferenceEquals(sender, _capture) || _format == null || _resampler == null) return;

            var format = _format;
            var channels = format.Channels;
            var bytesPerSample = format.BitsPerSample / 8;
            var frames = e.BytesRecorded / (bytesPerSample * channels);
            if (!_sawSignal && e.Buffer.AsSpan(0, e.BytesRecorded).ContainsAnyExcept((byte)0))
                _sawSignal = true;

            // Down-mix to mono straight into the resampler's input buffer.
            var wanted = _resampler.ResamplePrepare(frames, 1, out var input, out var inputOffset);
            var peak = _peak;
            for (var f = 0; f < wanted; f++)
            {
                var sum = 0f;
                for (var c = 0; c < channels; c++)
                {
                    var s = ReadSample(e.Buffer, (f * channels + c) * bytesPerSample, format);
                    sum += s;
                    var abs = Math.Min(Math.Abs(s), 1f);
                    if (abs > peak) peak = abs;
                }
                input[inputOffset + f] = sum / channels;
            }
            _peak = peak;

            var output = new float[wanted * TargetSampleRate / format.SampleRate + 8];
            var produced = _resampler.ResampleOut(output, 0, wanted, output.Length, 1);
            chunk = new byte[produced * 2];
            for (var i = 0; i < produced; i++)
            {
                var v = (short)Math.Clamp(output[i] * 32767f, short.MinValue, short.MaxValue);
                chunk[i * 2] = (byte)v;
                chunk[i * 2 + 1] = (byte)(v >> 8);
            }
            _pcm.Write(chunk);
        }
        // Raised outside the lock: the controller's handler sends to the realtime socket and may
        // wait on the UI thread.
        if (chunk.Length > 0) OnPcmChunk?.Invoke(chunk);
    }

    private static float ReadSample(byte[] buffer, int offset, WaveFormat format)
    {
        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            return BitConverter.ToSingle(buffer, offset);
        return format.BitsPerSample switch
        {
            16 => BitConverter.ToInt16(buffer, offset) / 32768f,
            24 => (buffer[offset] | buffer[offset + 1] << 8 | (sbyte)buffer[offset + 2] << 16) / 8388608f,
            32 => BitConverter.ToInt32(buffer, offset) / 2147483648f,
            _ => 0f,
        };
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A stop that StopRecording did not ask for: the device went away or the driver failed.
        if (_stopRequested || !ReferenceEquals(sender, _capture)) return;
        Log.Warning(e.Exception, "[AUDIO] Capture ended by itself");
        OnAutoStopped?.Invoke();
    }

    /// <summary>Active capture endpoints; the "System Default" entry is the caller's to add.</summary>
    public static List<AudioDevice> GetAvailableDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (device)
                    devices.Add(new AudioDevice(device.ID, device.FriendlyName));
            }
        }
        catch (Exception ex)
        {
            // Callers treat an empty list as "no other mic"; a settings page or a no-audio hint
            // must not fail because the audio service is unavailable.
            Log.Warning(ex, "[AUDIO] Device enumeration failed");
        }
        return devices;
    }

    /// <summary>A 44-byte canonical RIFF/WAVE header followed by the PCM data.</summary>
    public static byte[] EncodePcmToWav(byte[] pcm, int sampleRate, int channels, int bitsPerSample)
    {
        var blockAlign = channels * bitsPerSample / 8;
        using var ms = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8);
        w.Write(36 + pcm.Length);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1); // PCM
        w.Write((short)channels);
        w.Write(sampleRate);
        w.Write(sampleRate * blockAlign);
        w.Write((short)blockAlign);
        w.Write((short)bitsPerSample);
        w.Write("data"u8);
        w.Write(pcm.Length);
        w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    private static readonly HashSet<string> GenericUsbWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "usb", "usb2.0", "pnp", "audio", "sound", "device", "codec", "card", "adapter",
    };

    /// <summary>
    /// True when the endpoint's product name is only a generic USB audio-class descriptor
    /// ("USB Audio Device", "USB PnP Sound Device", "USB Audio CODEC"): what docks, hubs, monitors
    /// and jack adapters report for an input that passes through whatever is plugged into them.
    /// Such an input often picks up hum above the silence floor with nothing attached, so the
    /// hot-plug probe would switch to it; a named mic ("Yeti USB Microphone") is not generic.
    /// </summary>
    public static bool IsGenericUSBPassthrough(string friendlyName)
    {
        if (string.IsNullOrWhiteSpace(friendlyName)) return false;
        // WASAPI names read "Microphone (Product)"; the parenthesized part names the hardware.
        var open = friendlyName.IndexOf('(');
        var close = friendlyName.LastIndexOf(')');
        var product = open >= 0 && close > open ? friendlyName[(open + 1)..close] : friendlyName;
        // Windows numbers repeated product names: "2- USB Audio Device".
        product = Regex.Replace(product, @"^\s*\d+-\s*", "");
        var words = product.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 0
            && words[0].StartsWith("usb", StringComparison.OrdinalIgnoreCase)
            && words.All(GenericUsbWords.Contains);
    }
}
