// Stand-in for the sherpa-onnx C# binding (namespace SherpaOnnx), which no package registry here
// serves. It holds only what ParakeetTranscriptionService calls. It checks that the model files the
// config names exist, but does not read them: Decode hands the audio to Debian's pocketsphinx
// (packages pocketsphinx and pocketsphinx-en-us), so it recognises English only.
using System.Diagnostics;

namespace SherpaOnnx;

public class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public string ModelType { get; set; } = "";
}

public class OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig { get; set; } = new();
}

public class OfflineRecognizerResult
{
    public string Text { get; internal set; } = "";
}

public class OfflineStream : IDisposable
{
    internal List<float> Samples { get; } = new();

    public OfflineRecognizerResult Result { get; } = new();

    public int SampleRate { get; private set; }

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples.AddRange(samples);
    }

    public void Dispose() => Samples.Clear();
}

public class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var m = config.ModelConfig;
        foreach (var file in new[] { m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Tokens })
        {
            if (!File.Exists(file)) throw new FileNotFoundException($"Model file not found: {file}", file);
        }
    }

    public OfflineStream CreateStream() => new();

    /// <summary>
    /// Writes the samples as a 16-bit mono WAV, runs pocketsphinx_continuous on it and sets the
    /// recognised lines, joined by spaces, as the text. No samples give empty text; a recogniser
    /// that cannot be run throws.
    /// </summary>
    public void Decode(OfflineStream stream)
    {
        stream.Result.Text = "";
        if (stream.Samples.Count == 0) return;
        var path = Path.Combine(Path.GetTempPath(), $"sherpa-standin-{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(path, Wav(stream.SampleRate, stream.Samples));
        try
        {
            var psi = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true };
            foreach (var a in new[] { "-infile", path, "-logfn", "/dev/null" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException($"pocketsphinx_continuous exited with {p.ExitCode}");
            // One line per utterance it found.
            stream.Result.Text = string.Join(' ', output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally { File.Delete(path); }
    }

    /// <summary>44-byte RIFF header around the samples as 16-bit mono PCM.</summary>
    private static byte[] Wav(int sampleRate, List<float> samples)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(sampleRate); w.Write(sampleRate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (var s in samples) w.Write((short)(Math.Clamp(s, -1f, 1f) * short.MaxValue));
        w.Flush();
        return ms.ToArray();
    }

    public void Dispose() { }
}
