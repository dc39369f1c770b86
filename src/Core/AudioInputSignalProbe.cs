using System;
using System.Threading;
using Serilog;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Tordedex.Core;

/// <summary>
/// Passive input-signal check: opens WASAPI capture on a specific device for a
/// short window (~300ms by default) and reports the peak level observed.
/// </summary>
public static class AudioInputSignalProbe
{
    /// <summary>
    /// Opens capture on the <b>requested</b> device for <paramref name="durationMs"/>
    /// and returns the peak level observed. Returns 0f when the device can't be
    /// found or capture fails — callers treat that the same as "no signal".
    /// </summary>
    public static float Probe(string deviceId, int durationMs = 300)
    {
        if (string.IsNullOrEmpty(deviceId)) return 0f;

        MMDevice? device = null;
        WasapiCapture? capture = null;
        // Set by RecordingStopped so the method can wait for capture to actually end before
        // disposing.
        ManualResetEventSlim stoppedEvent = new(false);

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            try
            {
                // An unknown or removed device id throws here; that is reported as 0 with no
                // warning logged.
                device = enumerator.GetDevice(deviceId);
            }
            catch
            {
                return 0f;
            }

            capture = new WasapiCapture(device);
            // Read once and captured by the handler, so every buffer is decoded with the device's
            // shared-mode format; the extensible form that format usually takes is read as the
            // plain PCM or float format it describes.
            var format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
            float peak = 0f;
            var peakLock = new object();

            // Runs on the capture thread, so peak updates are locked against the read below.
            capture.DataAvailable += (_, e) =>
            {
                if (e.BytesRecorded == 0) return;
                float batchPeak = ComputePeak(e.Buffer, e.BytesRecorded, format);
                lock (peakLock)
                {
                    if (batchPeak > peak) peak = batchPeak;
                }
            };

            capture.RecordingStopped += (_, _) => stoppedEvent.Set();

            capture.StartRecording();
            // Blocks the calling thread for the whole window, so this must not run on the UI
            // thread.
            Thread.Sleep(durationMs);
            capture.StopRecording();

            // Bounded at 1 s so a missing stop event cannot hang the probe; the peak seen so far
            // is returned either way.
            stoppedEvent.Wait(TimeSpan.FromSeconds(1));

            lock (peakLock) return peak;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PROBE] Failed to probe device {Id}", deviceId);
            return 0f;
        }
        finally
        {
            capture?.Dispose();
            device?.Dispose();
            stoppedEvent.Dispose();
        }
    }

    /// <summary>
    /// Peak absolute amplitude of one capture buffer, normalized to <c>0.0..1.0</c>.
    /// Handles IEEE float32 and 16-bit PCM. Returns <c>0f</c> for any other
    /// format, so an unrecognized format simply shows "no signal".
    /// </summary>
    private static float ComputePeak(byte[] buffer, int byteCount, WaveFormat format)
    {
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // Trailing bytes that do not fill a whole sample are ignored.
            int sampleCount = byteCount / 4;
            float peak = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                // Float samples can exceed 1.0, and the result is not clamped.
                float amplitude = Math.Abs(BitConverter.ToSingle(buffer, i * 4));
                if (amplitude > peak) peak = amplitude;
            }
            return peak;
        }

        if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            int sampleCount = byteCount / 2;
            float peak = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                short sample = BitConverter.ToInt16(buffer, i * 2);
                // Divided by 32768 so that -32768 maps to exactly 1.0; the int cast keeps Math.Abs
                // from overflowing on short.MinValue.
                float amplitude = Math.Abs((int)sample) / 32768f;
                if (amplitude > peak) peak = amplitude;
            }
            return peak;
        }

        return 0f;
    }
}
