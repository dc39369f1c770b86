/*
 * Checks two static helpers of AudioRecorder: the WAV encoder, by reading each header field back
 * from its fixed offset in the canonical 44-byte layout, and the device-name test that singles out
 * anonymous USB audio adapters.
 */
using System.Text;
using Tordedex.Core;
using Xunit;

namespace Tordedex.Tests;

public class AudioRecorderTests
{
    [Fact]
    public void EncodePcmToWav_WritesCanonicalHeaderThenData()
    {
        // Six bytes are three 16-bit mono frames, so the file should be 44 + 6 = 50 bytes and the
        // RIFF size field 36 + 6 = 42.
        var pcm = new byte[] { 1, 2, 3, 4, 5, 6 };
        var wav = AudioRecorder.EncodePcmToWav(pcm, 16000, 1, 16);

        Assert.Equal(44 + pcm.Length, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(36 + pcm.Length, BitConverter.ToInt32(wav, 4));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(16, BitConverter.ToInt32(wav, 16));      // fmt chunk size
        Assert.Equal(1, BitConverter.ToInt16(wav, 20));       // PCM
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));       // channels
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));   // sample rate
        // Byte rate is 16000 samples × 1 channel × 2 bytes = 32000, and block align is 1 × 16 / 8
        // = 2.
        Assert.Equal(32000, BitConverter.ToInt32(wav, 28));   // byte rate
        Assert.Equal(2, BitConverter.ToInt16(wav, 32));       // block align
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));      // bits per sample
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(pcm.Length, BitConverter.ToInt32(wav, 40));
        Assert.Equal(pcm, wav[44..]);
    }

    /// <summary>
    /// Only generic adapter names are expected to match. Names carrying a product name, a named
    /// microphone or "USB Microphone" are expected false, and so is the empty string.
    /// </summary>
    [Theory]
    [InlineData("Microphone (USB Audio Device)", true)]
    [InlineData("Microphone (2- USB PnP Sound Device)", true)]
    [InlineData("Line (USB Audio CODEC)", true)]
    [InlineData("USB Audio Device", true)]
    [InlineData("Microphone (Yeti USB Microphone)", false)]
    [InlineData("Microphone (USB Microphone)", false)]
    [InlineData("Headset Microphone (Arctis Nova 4X)", false)]
    [InlineData("Microphone (Realtek(R) Audio)", false)]
    [InlineData("", false)]
    public void IsGenericUSBPassthrough_OnlyAnonymousUsbAudioNames(string name, bool expected)
    {
        Assert.Equal(expected, AudioRecorder.IsGenericUSBPassthrough(name));
    }
}
