// Plain stand-in for an Ollama LLM server (default http://127.0.0.1:11434, `--urls` to change),
// serving only what Tordedex's OllamaService calls. It cleans up, it does not think: a chat
// completion is the transcript from the user message with fillers dropped, sentences capitalized
// and punctuated, wrapped in the {"text": …, "format": "prose"} envelope the app reads. It has no
// registry and runs no model: a pull only registers the name over a nominal layer, and uploaded
// blobs are hashed (digest checked) and counted, not kept. Everything lives in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace OllamaStandIn;

public static class Program
{
    public const string DefaultUrl = "http://127.0.0.1:11434";

    private sealed record Model(string Name, string Digest, long Size, DateTime ModifiedAt);

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The configured app, not started: Main runs it, tests host it in-process.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        var app = builder.Build();

        var models = new ConcurrentDictionary<string, Model>();  // "name:tag" → registration
        var blobs = new ConcurrentDictionary<string, long>();    // "sha256:<hex>" → size

        app.MapGet("/", () => Results.Text("Ollama is running"));

        app.MapGet("/api/tags", () => Results.Json(new
        {
            models = models.Values.OrderBy(m => m.Name).Select(m => new
            {
                name = m.Name, model = m.Name, modified_at = m.ModifiedAt, size = m.Size, digest = m.Digest
            })
        }));

        app.MapPost("/api/pull", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx.Request);
            var name = NameOf(body);
            if (name == null) return Error(400, "model is required");
            // No registry here: the progress lines walk a nominal layer, then the name is registered.
            const long total = 4L << 20;
            var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name)));
            models[name] = new Model(name, digest, total, DateTime.UtcNow);
            var lines = new List<object> { new { status = "pulling manifest" } };
            lines.AddRange(Enumerable.Range(0, 5).Select(i =>
                (object)new { status = $"pulling {digest[7..19]}", digest, total, completed = total * i / 4 }));
            lines.AddRange(new object[] { new { status = "verifying sha256 digest" }, new { status = "writing manifest" }, new { status = "success" } });
            await WriteLines(ctx.Response, lines, Stream(body));
            return Results.Empty;
        });

        app.MapMethods("/api/blobs/{digest}", new[] { "HEAD" },
            (string digest) => blobs.ContainsKey(digest) ? Results.Ok() : Results.NotFound());

        app.MapPost("/api/blobs/{digest}", async (string digest, HttpContext ctx) =>
        {
            if (!Regex.IsMatch(digest, "^sha256:[0-9a-f]{64}$")) return Error(400, "invalid digest format");
            // A real GGUF is ~1.7 GB; it is hashed as it streams in, never held.
            ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[81920];
            long size = 0;
            int n;
            while ((n = await ctx.Request.Body.ReadAsync(buf)) > 0) { hash.AppendData(buf, 0, n); size += n; }
            var actual = "sha256:" + Convert.ToHexStringLower(hash.GetHashAndReset());
            if (actual != digest) return Error(400, $"digest mismatch, expected \"{digest}\", got \"{actual}\"");
            blobs[digest] = size;
            return Results.StatusCode(201);
        });

        app.MapPost("/api/create", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx.Request);
            var name = NameOf(body);
            if (name == null) return Error(400, "model is required");
            var files = (body?["files"] as JsonObject)?.Select(f => f.Value?.GetValue<string>() ?? "").ToList();
            if (files == null || files.Count == 0) return Error(400, "neither 'from' or 'files' was specified");
            var missing = files.FirstOrDefault(d => !blobs.ContainsKey(d));
            if (missing != null) return Error(400, $"blob {missing} not found, upload it first");
            models[name] = new Model(name, files[0], files.Sum(d => blobs[d]), DateTime.UtcNow);
            var lines = files.Select(d => (object)new { status = $"using existing layer {d}" })
                .Append(new { status = "writing manifest" }).Append(new { status = "success" });
            await WriteLines(ctx.Response, lines, Stream(body));
            return Results.Empty;
        });

        app.MapDelete("/api/delete", async (HttpContext ctx) =>
        {
            var name = NameOf(await ReadJson(ctx.Request));
            return name != null && models.TryRemove(name, out _) ? Results.Ok() : Error(404, $"model '{name}' not found");
        });

        app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx.Request);
            var name = NameOf(body);
            var user = (body?["messages"] as JsonArray)?.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>();
            if (name == null || user == null)
                return Results.Json(new { error = new { message = "model and a user message are required", type = "invalid_request_error" } }, statusCode: 400);
            if (!models.ContainsKey(name))
                return Results.Json(new { error = new { message = $"model \"{name}\" not found, try pulling it first", type = "api_error" } }, statusCode: 404);

            // OllamaService fences the transcript in """ … """; anything else is taken whole. The
            // reply ends in a newline, as a model's often does.
            var fenced = Regex.Match(user, "\"\"\"\\n([\\s\\S]*?)\\n\"\"\"");
            var content = JsonSerializer.Serialize(new { text = CleanUp(fenced.Success ? fenced.Groups[1].Value : user), format = "prose" }) + "\n";
            // As on a real server, generation ends after max_tokens (a token here is one streamed
            // word) or before the first stop sequence.
            content = string.Concat(Regex.Matches(content, @"\S+\s*").Select(m => m.Value).Take(body?["max_tokens"]?.GetValue<int>() ?? int.MaxValue));
            foreach (var stop in (body?["stop"] as JsonArray)?.Select(s => s?.GetValue<string>()) ?? [])
                if (!string.IsNullOrEmpty(stop) && content.IndexOf(stop, StringComparison.Ordinal) is var at and >= 0) content = content[..at];
            var id = "chatcmpl-" + Random.Shared.Next(1000);
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (body?["stream"]?.GetValue<bool>() != true)
                return Results.Json(new
                {
                    id, @object = "chat.completion", created, model = name,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } }
                });

            // Streamed: one SSE chunk a word, a finishing chunk, then [DONE], as OpenAI-style servers send.
            ctx.Response.ContentType = "text/event-stream";
            var pieces = Regex.Matches(content, @"\S+\s*").Select(m => m.Value).Append("");
            foreach (var piece in pieces)
            {
                var chunk = new
                {
                    id, @object = "chat.completion.chunk", created, model = name,
                    choices = new[] { new { index = 0, delta = new { role = "assistant", content = piece }, finish_reason = piece == "" ? "stop" : null } }
                };
                await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n");
                await ctx.Response.Body.FlushAsync();
            }
            await ctx.Response.WriteAsync("data: [DONE]\n\n");
            return Results.Empty;
        });

        return app;
    }

    private static readonly Regex Fillers = new(@",?\s*\b(?:u+h+m*|u+m+|erm?|a+h+|h+m+)\b,?", RegexOptions.IgnoreCase);

    /// <summary>The plain clean-up: fillers out, "i" → "I", sentences capitalized and ended.</summary>
    private static string CleanUp(string transcript)
    {
        var t = Regex.Replace(Fillers.Replace(transcript, " "), @"\s+", " ").Trim();
        t = Regex.Replace(t, @"\s+([,.!?])", "$1");
        t = Regex.Replace(t, @"\bi\b", "I");
        t = Regex.Replace(t, @"(?:^|[.!?]\s+)\p{Ll}", m => m.Value.ToUpperInvariant());
        return t.Length == 0 || ".!?".Contains(t[^1]) ? t : t.TrimEnd(',', ';', ':') + ".";
    }

    private static string? NameOf(JsonNode? body)
    {
        // Ollama takes "model" (current) or "name" (older clients); an untagged name means ":latest".
        var name = (body?["model"] ?? body?["name"])?.GetValue<string>();
        return string.IsNullOrWhiteSpace(name) ? null : name.Contains(':') ? name : name + ":latest";
    }

    private static bool Stream(JsonNode? body) => body?["stream"]?.GetValue<bool>() ?? true;

    private static async Task<JsonNode?> ReadJson(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); }
        catch (JsonException) { return null; }
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    /// <summary>NDJSON progress, one object a line; stream=false gets only the final line.</summary>
    private static async Task WriteLines(HttpResponse res, IEnumerable<object> lines, bool stream)
    {
        res.ContentType = "application/x-ndjson";
        foreach (var line in stream ? lines : lines.TakeLast(1))
        {
            await res.WriteAsync(JsonSerializer.Serialize(line) + "\n");
            await res.Body.FlushAsync();
        }
    }
}
