using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Tordedex.Services;
using Xunit;

namespace Tordedex.Tests;

/// <summary>Hosts the Ollama stand-in in-process on the fixed address OllamaService uses.</summary>
public sealed class OllamaStandInFixture : IAsyncLifetime
{
    private readonly WebApplication _app = OllamaStandIn.Program.Build(["--urls", "http://127.0.0.1:11434"]);
    public Task InitializeAsync() => _app.StartAsync();
    public async Task DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}

/// <summary>The Ollama jobs through OllamaService.Shared, as the app calls them. Each test sets
/// up the model state it needs, since the stand-in's store lives for the whole class.</summary>
public class OllamaJobTests : IClassFixture<OllamaStandInFixture>
{
    private static readonly OllamaService Ollama = OllamaService.Shared;

    [Fact]
    public async Task HealthAndModelCheck_SeeTheServerAndAMissingModel()
    {
        Assert.True(await Ollama.CheckHealthAsync());
        await Ollama.DeleteModelAsync();
        Assert.False(await Ollama.CheckModelAsync());
        Assert.False(Ollama.IsModelReady);
    }

    [Fact]
    public async Task Pull_StreamsProgressAndLeavesTheModelListed()
    {
        await Ollama.DeleteModelAsync();
        var statuses = new List<string>();
        Ollama.StateChanged += Record;
        try { Assert.True(await Ollama.PullModelAsync()); }
        finally { Ollama.StateChanged -= Record; }

        Assert.Contains("pulling manifest", statuses);
        Assert.Contains("success", statuses);
        Assert.Equal(("Ready", 1.0, (string?)null), (Ollama.PullStatus, Ollama.PullProgress, Ollama.PullError));
        Assert.True(await Ollama.CheckModelAsync());
        void Record() { lock (statuses) statuses.Add(Ollama.PullStatus); }
    }

    [Fact]
    public async Task RegisterLocalFile_UploadsTheBlobAndCreatesTheModelFromIt()
    {
        await Ollama.DeleteModelAsync();
        var dir = Directory.CreateTempSubdirectory("tordedex-ollama-").FullName;
        try
        {
            // Named and placed as the app's downloaded GGUF is; the stand-in only hashes it.
            var manager = new LocalFormatModelManager(dir);
            var bytes = "GGUF"u8.ToArray().Concat(Enumerable.Range(0, 4096).Select(i => (byte)i)).ToArray();
            File.WriteAllBytes(manager.ModelFilePath, bytes);

            Assert.True(await Ollama.RegisterLocalFileAsync(manager.ModelFilePath));
            Assert.True(Ollama.IsModelReady);

            using var http = new HttpClient();
            using var tags = JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:11434/api/tags"));
            var model = tags.RootElement.GetProperty("models").EnumerateArray().Single(m => m.GetProperty("name").GetString() == Ollama.ModelName);
            Assert.Equal("sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes)), model.GetProperty("digest").GetString());
            Assert.Equal(bytes.Length, model.GetProperty("size").GetInt64());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Format_ReturnsTheCleanedTranscriptFromTheStream()
    {
        Assert.True(await Ollama.PullModelAsync());
        var text = await Ollama.FormatAsync("um so i think we should ship the beta on friday", "Slack");
        Assert.Equal("So I think we should ship the beta on friday.", text);
    }

    [Fact]
    public async Task Format_LongDictationComesBackWhole()
    {
        Assert.True(await Ollama.PullModelAsync());
        // 315 words: a reply of more than 256 tokens.
        var transcript = string.Join(" ", Enumerable.Repeat("we should ship the beta on friday", 45));
        Assert.Equal("W" + transcript[1..] + ".", await Ollama.FormatAsync(transcript, "Slack"));
    }

    [Fact]
    public async Task Delete_RemovesTheModelAndASecondDeleteFails()
    {
        Assert.True(await Ollama.PullModelAsync());
        Assert.True(await Ollama.DeleteModelAsync());
        Assert.False(Ollama.IsModelReady);
        Assert.False(await Ollama.CheckModelAsync());

        Assert.False(await Ollama.DeleteModelAsync());
        Assert.Equal("Delete failed: 404", Ollama.PullError);
    }
}

/// <summary>Error paths, with nothing or a one-answer server on 127.0.0.1:11434.</summary>
public class OllamaErrorPathTests
{
    private static readonly OllamaService Ollama = OllamaService.Shared;

    [Fact]
    public async Task ServerDown_NothingIsAvailableAndNothingThrows()
    {
        Assert.False(await Ollama.CheckHealthAsync());
        Assert.False(Ollama.IsAvailable);
        Assert.False(await Ollama.PullModelAsync());
        Assert.StartsWith("Ollama not running", Ollama.PullError);
        var file = Path.GetTempFileName();
        try { Assert.False(await Ollama.RegisterLocalFileAsync(file)); }
        finally { File.Delete(file); }
        Assert.Null(await Ollama.FormatAsync("we should ship the beta on friday"));
    }

    [Theory]
    // A failing server: no formatting, the caller keeps the raw text.
    [InlineData(500, "model crashed", null)]
    // The model drifted: fenced JSON under an alias key still yields its text.
    [InlineData(200, "data: {\"choices\":[{\"delta\":{\"content\":\"```json\\n{\\\"message\\\": \\\"We should ship the beta on Friday.\\\"}\\n```\"}}]}\n\ndata: [DONE]\n\n",
        "We should ship the beta on Friday.")]
    // An empty completion is judged truncated: the user's own words come back, trimmed.
    [InlineData(200, "data: {\"choices\":[{\"delta\":{\"role\":\"assistant\"}}]}\n\ndata: [DONE]\n\n", "we should ship the beta on friday")]
    public async Task Format_HandlesFailingAndMalformedCompletions(int status, string body, string? expected)
    {
        await using var app = await Answer("/v1/chat/completions", status, body);
        Assert.Equal(expected, await Ollama.FormatAsync("  we should ship the beta on friday  "));
    }

    [Fact]
    public async Task Pull_ErrorLineInASuccessfulStreamFailsThePull()
    {
        await using var app = await Answer("/api/pull", 200, "{\"status\":\"pulling manifest\"}\n{\"error\":\"pull model manifest: file does not exist\"}\n");
        Assert.False(await Ollama.PullModelAsync());
        Assert.Equal("pull model manifest: file does not exist", Ollama.PullError);
    }

    /// <summary>A server on Ollama's address answering one canned response at one path (and 200 at /).</summary>
    private static async Task<WebApplication> Answer(string path, int status, string body)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:11434");
        var app = builder.Build();
        app.MapGet("/", () => "Ollama is running");
        app.MapPost(path, () => Results.Text(body, "text/event-stream", statusCode: status));
        await app.StartAsync();
        return app;
    }
}
