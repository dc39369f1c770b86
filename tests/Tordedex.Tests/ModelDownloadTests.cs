using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Tordedex.Services;
using Tordedex.Transcription;
using Xunit;

namespace Tordedex.Tests;

public class ModelDownloadTests
{
    private const string WhisperUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.bin";
    private const string FormatUrl = "https://huggingface.co/bartowski/gemma-2-2b-it-GGUF/resolve/main/gemma-2-2b-it-Q4_K_M.gguf";
    private const string ManifestUrl = "https://api.speech-models.example/models/parakeet-tdt-v3-int8-latest.json";
    private const string BundleUrl = "https://api.speech-models.example/models/parakeet-tdt-v3-int8-1.2.tar.gz";

    internal sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct) =>
            Task.FromResult(respond(req));
    }

    private sealed class Progress(Action<double> onReport) : IProgress<double>
    {
        public void Report(double value) => onReport(value);
    }

    /// One view over the three managers, so the shared download rules run against each.
    private sealed record Manager(string Dir, string? FinalFile,
        Func<IProgress<double>?, Task> Download, Action Cancel, Func<string> State, Func<string?> Error);

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static Manager Make(string kind, string root, Func<HttpRequestMessage, HttpResponseMessage> respond)
    {
        Func<HttpClient> http = () => new HttpClient(new Handler(respond));
        var dir = Path.Combine(root, "models");
        switch (kind)
        {
            case "whisper":
                // The Settings pick decides file name and URL.
                var w = new WhisperModelManager(dir, http, () => "tiny");
                return new(dir, w.ModelFilePath, w.DownloadAsync, w.CancelDownload, () => w.State.ToString(), () => w.LastError);
            case "format":
                var f = new LocalFormatModelManager(dir, http);
                return new(dir, f.ModelFilePath, f.DownloadAsync, f.CancelDownload, () => f.State.ToString(), () => f.LastError);
            default:
                dir = Path.Combine(dir, "parakeet-tdt-v3-int8");
                var p = new ParakeetModelManager(dir, http);
                return new(dir, null, p.DownloadAsync, p.CancelDownload, () => p.State.ToString(), () => p.LastError);
        }
    }

    /// The gzipped tar of the files; cutTail bytes cut off the end of the tar leave it truncated.
    private static byte[] Bundle((string Name, byte[] Data)[] files, int cutTail = 0)
    {
        var tarBytes = new MemoryStream();
        using (var tar = new TarWriter(tarBytes, leaveOpen: true))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "bundle/"));
            foreach (var (name, data) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
        }
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gz.Write(tarBytes.ToArray().AsSpan(..^cutTail));
        return ms.ToArray();
    }

    private static (string Name, byte[] Data)[] ModelFiles() =>
        ParakeetModelManager.RequiredFiles.Select(n => (n, Encoding.UTF8.GetBytes("data of " + n))).ToArray();

    private static string Manifest(string bundleSha, IEnumerable<(string Name, string Sha)> files) =>
        $$"""{"version":"1.2","bundle_sha256":"{{bundleSha}}","files":[{{string.Join(",",
            files.Select(f => $$"""{"name":"{{f.Name}}","size":1,"sha256":"{{f.Sha}}"}"""))}}]}""";

    /// Serves a good manifest for a good bundle; the model or bundle URL of `kind` answers with `model`.
    private static Func<HttpRequestMessage, HttpResponseMessage> Serve(string kind, Func<HttpResponseMessage> model)
    {
        var url = kind switch { "whisper" => WhisperUrl, "format" => FormatUrl, _ => BundleUrl };
        var files = ModelFiles();
        var bundle = Bundle(files);
        var manifest = Manifest(Sha(bundle), files.Select(f => (f.Name, Sha(f.Data))));
        return req => req.RequestUri!.ToString() == ManifestUrl ? Ok(Encoding.UTF8.GetBytes(manifest))
            : req.RequestUri!.ToString() == url ? model()
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    [Theory]
    [InlineData("whisper")]
    [InlineData("format")]
    public async Task Download_StreamsToPart_ThenRenames(string kind)
    {
        using var home = new TempHome();
        var body = RandomNumberGenerator.GetBytes(200_000);
        var m = Make(kind, home.Dir, Serve(kind, () => Ok(body)));
        var seen = new List<(double Value, bool Part, bool Final)>();

        await m.Download(new Progress(v => seen.Add((v, File.Exists(m.FinalFile + ".part"), File.Exists(m.FinalFile)))));

        Assert.Equal("Ready", m.State());
        Assert.Equal(body, File.ReadAllBytes(m.FinalFile!));
        Assert.Equal([m.FinalFile], Directory.GetFiles(m.Dir));
        Assert.Equal(3, seen.Count); // 80 KB reads of a 200 KB body
        Assert.All(seen, s => Assert.True(s.Part && !s.Final));
        Assert.Equal(seen.Select(s => s.Value).Order(), seen.Select(s => s.Value));
        Assert.Equal(1.0, seen[^1].Value);
    }

    [Fact]
    public async Task Parakeet_GoodBundle_VerifiesAndExtracts()
    {
        using var home = new TempHome();
        var files = ModelFiles();
        files[3].Name = "bundle/" + files[3].Name; // a directory part is dropped on extract
        var bundle = Bundle(files);
        var manifest = Manifest(Sha(bundle).ToUpperInvariant(), files.Select(f => (Path.GetFileName(f.Name), Sha(f.Data))));
        var m = Make("parakeet", home.Dir, r =>
            Ok(r.RequestUri!.ToString() == ManifestUrl ? Encoding.UTF8.GetBytes(manifest) : bundle));
        var progress = new List<double>();

        await m.Download(new Progress(progress.Add));

        Assert.Equal(("Ready", null), (m.State(), m.Error()));
        Assert.Equal(1.0, progress[^1]);
        Assert.Equal(ParakeetModelManager.RequiredFiles.Order(), Directory.GetFiles(m.Dir).Select(Path.GetFileName).Order());
        Assert.All(ModelFiles(), f => Assert.Equal(f.Data, File.ReadAllBytes(Path.Combine(m.Dir, f.Name))));

        // The extracted model serves English through the local router (the SherpaOnnx stand-in
        // recognises with pocketsphinx).
        var wav = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "hello-world.wav"));
        using var router = new LocalTranscriptionRouter(new ParakeetTranscriptionService(new ParakeetModelManager(m.Dir)),
            new LocalTranscriptionService(Path.Combine(home.Dir, "whisper")), () => "en");
        var result = await router.TranscribeAsync(wav, "en");
        Assert.Equal("parakeet-local", result?.Provider);
        Assert.Contains("tomorrow", result!.Text);
    }

    [Theory]
    [InlineData("no hash", "Manifest missing bundle_sha256")]
    [InlineData("bad bundle", "Bundle sha256 mismatch")]
    [InlineData("bad file", "File sha256 mismatch: decoder.int8.onnx")]
    [InlineData("missing file", "Missing file after extract: extra.bin")]
    // The tar ends inside the last file's data (the end blocks and that data cut off), after all
    // four names were created.
    [InlineData("cut tar", "Unable to read beyond the end of the stream")]
    public async Task Parakeet_RejectedBundle_FailsAndLeavesNoFiles(string fault, string error)
    {
        using var home = new TempHome();
        var files = ModelFiles();
        var bundle = Bundle(files, fault == "cut tar" ? 1536 : 0);
        var listed = files.Select(f => (f.Name, Sha: f.Name == "decoder.int8.onnx" && fault == "bad file" ? Sha([1]) : Sha(f.Data))).ToList();
        if (fault == "missing file") listed.Add(("extra.bin", Sha([1])));
        var bundleSha = fault switch { "no hash" => "", "bad bundle" => Sha([1]), _ => Sha(bundle) };
        var bundleRequests = 0;
        var m = Make("parakeet", home.Dir, r =>
        {
            if (r.RequestUri!.ToString() == ManifestUrl) return Ok(Encoding.UTF8.GetBytes(Manifest(bundleSha, listed)));
            bundleRequests++;
            return Ok(bundle);
        });

        await m.Download(null);

        Assert.Equal("Failed", m.State());
        Assert.StartsWith(error, m.Error());
        Assert.Equal(fault == "no hash" ? 0 : 1, bundleRequests);
        Assert.Empty(Directory.GetFiles(m.Dir));
    }

    [Fact]
    public async Task Whisper_PickChangedMidDownload_EachModelLandsUnderItsOwnName()
    {
        using var home = new TempHome();
        var pick = "tiny";
        var bodies = new Dictionary<string, byte[]>
        {
            [WhisperUrl] = RandomNumberGenerator.GetBytes(200_000),
            [WhisperUrl.Replace("tiny", "base")] = RandomNumberGenerator.GetBytes(100_000),
        };
        var dir = Path.Combine(home.Dir, "models");
        var w = new WhisperModelManager(dir, () => new HttpClient(new Handler(r => Ok(bodies[r.RequestUri!.ToString()]))), () => pick);
        Task? second = null;

        // At the first chunk the user picks base in Settings, whose handler refreshes the state
        // and downloads the new pick.
        await w.DownloadAsync(new Progress(_ =>
        {
            if (second != null) return;
            pick = "base";
            w.RefreshState();
            second = w.DownloadAsync();
        }));
        await second!;

        Assert.Equal((WhisperModelState.Ready, null), (w.State, w.LastError));
        Assert.Equal(["ggml-base.bin", "ggml-tiny.bin"], Directory.GetFiles(dir).Select(f => Path.GetFileName(f)).Order());
        Assert.All(bodies, b => Assert.Equal(b.Value, File.ReadAllBytes(Path.Combine(dir, b.Key[(b.Key.LastIndexOf('/') + 1)..]))));
    }

    [Theory]
    [InlineData("whisper")]
    [InlineData("format")]
    [InlineData("parakeet")]
    public async Task Cancel_MidStream_ReturnsToNotDownloaded_AndCleansUp(string kind)
    {
        using var home = new TempHome();
        Manager m = null!;
        m = Make(kind, home.Dir, Serve(kind, () => Ok(kind == "parakeet" ? Bundle(ModelFiles()) : new byte[200_000])));

        await m.Download(new Progress(_ => m.Cancel()));

        Assert.Equal(("NotDownloaded", null), (m.State(), m.Error()));
        Assert.Empty(Directory.GetFiles(m.Dir));
    }

    [Theory]
    [InlineData("whisper")]
    [InlineData("format")]
    [InlineData("parakeet")]
    public async Task HttpError_Fails_WithMessage_AndNoFiles(string kind)
    {
        using var home = new TempHome();
        var m = Make(kind, home.Dir, Serve(kind, () => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)));

        await m.Download(null);

        Assert.Equal("Failed", m.State());
        Assert.Contains("503", m.Error());
        Assert.Empty(Directory.GetFiles(m.Dir));
    }
}
