using System.Net;
using System.Text.Json;
using Serilog;

namespace Tordedex.Core;

/// <summary>
/// Loopback HTTP API that grades the pipeline on captured audio: <c>POST /api/transcribe-file</c>
/// with a 16 kHz mono 16-bit WAV as the body (and an optional <c>language</c> query value) runs
/// <see cref="RecordingController.TranscribeFileAsync"/> and answers its result as JSON. Any other
/// request gets 404. The App starts it only when <c>TEST_API_PORT</c> is set in the .env.
/// </summary>
public sealed class TestApiServer : IDisposable
{
    private readonly RecordingController _controller;
    private readonly HttpListener _listener = new();

    public TestApiServer(RecordingController controller, int port)
    {
        _controller = controller;
        // "localhost" and not 127.0.0.1: http.sys matches it to local traffic only, and lets a
        // user without admin rights listen on it.
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _controller.IsTestMode = true;
        _ = Task.Run(ServeAsync);
        Log.Information("[TEST-API] Listening on {Prefix}", _listener.Prefixes.First());
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            // One request at a time, as the controller runs one transcription at a time.
            await HandleAsync(ctx);
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url?.AbsolutePath != "/api/transcribe-file")
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            using var body = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(body);
            var result = await _controller.TranscribeFileAsync(body.ToArray(), ctx.Request.QueryString["language"]);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(result));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TEST-API] Request failed");
        }
        finally
        {
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
