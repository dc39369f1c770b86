// Stand-in for the sherpa-onnx C# binding (namespace SherpaOnnx), which no package registry here
// serves. It holds only what ParakeetTranscriptionService calls. It checks that the model files the
// config names exist and accepts audio, but it recognizes nothing: Result.Text stays empty.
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
    private readonly List<float> _samples = new();

    public OfflineRecognizerResult Result { get; } = new();

    public int SampleRate { get; private set; }

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        _samples.AddRange(samples);
    }

    public void Dispose() => _samples.Clear();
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

    /// <summary>No recognizer engine is behind this stand-in: the stream's text stays empty.</summary>
    public void Decode(OfflineStream stream) => stream.Result.Text = "";

    public void Dispose() { }
}
