// Stand-in for the Tordedex proxy (BakedConfig.DefaultProxyUrl), which cannot be had here. It serves
// what the app calls, on http://127.0.0.1:8787 unless --urls says otherwise; point the app at it with
// PROXY_URL=http://127.0.0.1:8787 in the .env next to it.
// - Speech is recognised for real by Debian's pocketsphinx_continuous (packages pocketsphinx,
//   pocketsphinx-en-us; English only), never canned text. Formatting is a plain clean-up
//   (capitalised sentences, "I", end punctuation), not an LLM; nothing is translated.
// - Licence endpoints always refuse: /trial-status answers tier "expired"; /activate, /devices,
//   /deactivate and /migrate-device answer 403. Nothing here makes a key or a tier that passes.
// - Device tokens are not remembered: any "Bearer dtk_…" is accepted, so a token cached by the
//   app survives a restart of the stand-in.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ProxyStandIn;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The configured app, not started; tests host it with --urls http://127.0.0.1:0.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:8787");
        var app = builder.Build();
        app.UseWebSockets();

        // ProxyResolver's reachability probe.
        app.MapMethods("/", ["GET", "HEAD"], () => Results.Text("Tordedex proxy stand-in"));

        app.MapPost("/register-device", async (HttpRequest req) =>
        {
            var body = await ReadJsonAsync(req);
            if (body is not JsonElement b || !b.TryGetProperty("device_id", out var id) || string.IsNullOrEmpty(id.GetString()))
                return Results.BadRequest(new { error = "device_id required" });
            return Results.Json(new { token = "dtk_" + Convert.ToHexStringLower(Guid.NewGuid().ToByteArray()) });
        });

        app.MapPost("/transcribe", async (HttpRequest req, CancellationToken ct) =>
        {
            if (!HasDeviceToken(req)) return Results.Json(new { error = "device token required" }, statusCode: 401);
            if (!req.HasFormContentType) return Results.BadRequest(new { error = "multipart form expected" });
            var file = (await req.ReadFormAsync(ct)).Files["file"];
            if (file is null) return Results.BadRequest(new { error = "file required" });
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms, ct);
            if (CheckWav(ms.ToArray()) is string problem) return Results.BadRequest(new { error = problem });
            try
            {
                return Results.Json(new { text = await RecognizeAsync(ms.ToArray(), ct) });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Results.Json(new { error = "recognition failed: " + ex.Message }, statusCode: 502);
            }
        });

        // The envelope CloudTranscriptionService.ExtractFormattedText reads: choices[0].message.content
        // holding the JSON string {"text": …}.
        app.MapPost("/format-v3", async (HttpRequest req) =>
        {
            if (!HasDeviceToken(req)) return Results.Json(new { error = "device token required" }, statusCode: 401);
            var body = await ReadJsonAsync(req);
            if (body is not JsonElement b || !b.TryGetProperty("text", out var t) || t.ValueKind != JsonValueKind.String)
                return Results.BadRequest(new { error = "text required" });
            var content = JsonSerializer.Serialize(new { text = CleanUp(t.GetString()!) });
            return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content } } } });
        });

        app.Map("/scribe", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (!HasDeviceToken(ctx.Request)) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await ScribeSessionAsync(ws, ctx.RequestAborted);
        });

        app.MapPost("/report", async (HttpRequest req) =>
        {
            var body = await ReadJsonAsync(req);
            app.Logger.LogWarning("Crash report: {Report}", body?.GetRawText() ?? "(unreadable)");
            return Results.NoContent();
        });

        app.MapPost("/api/metrics/ingest", async (HttpRequest req) =>
        {
            if (!HasDeviceToken(req)) return Results.Json(new { error = "device token required" }, statusCode: 401);
            var body = await ReadJsonAsync(req);
            if (body is not JsonElement b || b.ValueKind != JsonValueKind.Array)
                return Results.BadRequest(new { error = "array of metric entries expected" });
            return Results.Json(new { accepted = b.GetArrayLength() });
        });

        // Licence: always refused.
        app.MapPost("/trial-status", () => Results.Json(new
        {
            tier = "expired", trialDaysRemaining = 0, trialProDaysRemaining = 0, wordsUsed = 0, wordsLimit = 0,
        }));
        foreach (var path in new[] { "/activate", "/devices", "/deactivate", "/migrate-device" })
            app.MapPost(path, () => Results.Json(new { error = "licence server stand-in: refused" }, statusCode: 403));

        return app;
    }

    /// <summary>One realtime session; the protocol is described on RealtimeTranscriptionService.</summary>
    private static async Task ScribeSessionAsync(WebSocket ws, CancellationToken ct)
    {
        using var pcm = new MemoryStream();
        using var message = new MemoryStream();
        var buffer = new byte[16384];
        bool started = false, formatting = false;
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) return;
                if (r.MessageType == WebSocketMessageType.Binary && started)
                {
                    pcm.Write(buffer, 0, r.Count);
                    continue;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;

                string? type = null;
                try
                {
                    using var doc = JsonDocument.Parse(message.ToArray());
                    type = doc.RootElement.GetProperty("type").GetString();
                    if (type == "start" && !started)
                    {
                        started = true;
                        formatting = doc.RootElement.TryGetProperty("formatting", out var f) && f.ValueKind == JsonValueKind.True;
                        await SendAsync(ws, new { type = "ready" }, ct);
                        message.SetLength(0);
                        continue;
                    }
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }

                object reply = new { type = "error", text = started ? "expected audio or commit" : "expected start" };
                if (type == "commit" && started)
                {
                    try
                    {
                        var text = await RecognizeAsync(Wav(pcm.ToArray()), ct);
                        var format = formatting && text.Length > 0;
                        reply = new { type = "final", text = format ? CleanUp(text) : text, provider = "pocketsphinx",
                            format = format ? "prose" : null };
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        reply = new { type = "error", text = "recognition failed: " + ex.Message };
                    }
                }
                await SendAsync(ws, reply, ct);
                // Output side only: the client disposes its socket after the final message
                // without answering the close handshake.
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return;
            }
        }
        // The client disposing its socket (a cancelled recording) ends the session here.
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }

    private static Task SendAsync(WebSocket ws, object message, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct);

    private static bool HasDeviceToken(HttpRequest req) =>
        req.Headers.Authorization.ToString().StartsWith("Bearer dtk_", StringComparison.Ordinal);

    private static async Task<JsonElement?> ReadJsonAsync(HttpRequest req)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>pocketsphinx-en-us is a 16 kHz model; it takes 16-bit mono PCM WAV.</summary>
    private static string? CheckWav(byte[] wav) =>
        wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE"
            ? "not a WAV file"
            : BitConverter.ToInt16(wav, 22) != 1 || BitConverter.ToInt32(wav, 24) != 16000 || BitConverter.ToInt16(wav, 34) != 16
                ? "16 kHz mono 16-bit PCM WAV expected"
                : null;

    /// <summary>44-byte RIFF header around 16 kHz mono 16-bit PCM.</summary>
    private static byte[] Wav(byte[] pcm)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        w.Flush();
        return ms.ToArray();
    }

    private static async Task<string> RecognizeAsync(byte[] wav, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"proxy-standin-{Guid.NewGuid():N}.wav");
        await File.WriteAllBytesAsync(path, wav, ct);
        try
        {
            var psi = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true };
            foreach (var a in new[] { "-infile", path, "-logfn", "/dev/null" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            using var kill = ct.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } });
            var output = await p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            if (p.ExitCode != 0) throw new InvalidOperationException($"pocketsphinx_continuous exited with {p.ExitCode}");
            // One line per utterance it found.
            return string.Join(' ', output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally { File.Delete(path); }
    }

    /// <summary>Plain clean-up: one space between words, standalone "i" → "I", sentences capitalised, end punctuation.</summary>
    private static string CleanUp(string raw)
    {
        var text = Regex.Replace(raw.Trim(), @"\s+", " ");
        if (text.Length == 0) return text;
        text = Regex.Replace(text, @"\bi\b", "I");
        text = Regex.Replace(text, @"(^|[.!?] )(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        return ".!?".Contains(text[^1]) ? text : text + ".";
    }
}
