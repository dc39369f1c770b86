using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Serilog;

namespace Tordedex.Transcription;

/// <summary>
/// Lightweight one-shot watchdog: if it is not stopped within the stall
/// threshold, triggers the callback (which is expected to cancel the
/// in-flight request). Used to give up early on connection wedges where the
/// request has stopped making progress.
/// </summary>
internal sealed class UploadWatchdog : IDisposable
{
    private readonly int _stallTimeoutMs;
    private readonly Action _trigger;
    private System.Threading.Timer? _timer;
    private bool _disposed;

    public UploadWatchdog(int stallTimeoutMs, Action trigger)
    {
        _stallTimeoutMs = stallTimeoutMs;
        _trigger = trigger;
    }

    public void Start()
    {
        _timer = new System.Threading.Timer(_ =>
        {
            // The flag stops a callback that was already queued when Dispose ran from cancelling a
            // request that has finished.
            if (_disposed) return;
            _trigger();
        }, null, _stallTimeoutMs, System.Threading.Timeout.Infinite);
    }

    /// <summary>
    /// This only disarms the timer; Dispose still has to release it.
    /// </summary>
    public void Stop() => _timer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }
}

/// <summary>
/// Calls the Tordedex Cloud API proxy for transcription and formatting.
/// </summary>
public class CloudTranscriptionService : ITranscriptionService
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    private const string EnglishGuidancePrompt = "Hello, I'd like to share some thoughts. This is a properly punctuated sentence. Let me continue with another well-formed thought.";

    public string? LastRateLimitType { get; private set; }
    public bool LastQuotaExceeded { get; private set; }
    public int? LastQuotaWordsUsed { get; private set; }
    public int? LastQuotaWordsLimit { get; private set; }

    /// <summary>
    /// True when the most recent format call returned a translation result.
    /// Caller should bypass local StyleProcessor since the output is already
    /// in the user's typing language.
    /// </summary>
    public bool LastTranslated { get; private set; }

    public CloudTranscriptionService(HttpClient http, string baseUrl)
    {
        _http = http;
        // Trailing slashes are trimmed so that appending "/transcribe" or "/format-v3" never
        // produces a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public Task<TranscriptionResult?> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
        => TranscribeAsync(wavData, language, ct, false);

    public async Task<TranscriptionResult?> TranscribeAsync(byte[] wavData, string language, CancellationToken ct, bool isOnboarding)
    {
        // Retry budget: try once normally; on transient failure (proxy stall,
        // 502, network blip) try once more with ConnectionClose forced so
        // the retry goes out on a fresh TCP connection.
        const int maxAttempts = 2;
        int attempt = 1;
        while (attempt <= maxAttempts)
        {
            var result = await TryTranscribeOnceAsync(wavData, language, attempt, ct, isOnboarding);
            // Every failure returns null, including a 429 or 403, so a null result leads to the
            // second attempt unless ct was cancelled or the proxy refused for a rate limit or quota.
            if (result is not null) return result;

            // Exhausted? Or the failure was user-cancel, or a refusal a retry would only repeat?
            // Don't retry.
            if (ct.IsCancellationRequested || LastRateLimitType != null || LastQuotaExceeded) return null;
            if (attempt == 1) Log.Information("[CLOUD] Retrying transcribe after transient failure");
            attempt++;
        }
        return null;
    }

    private async Task<TranscriptionResult?> TryTranscribeOnceAsync(
        byte[] wavData, string language, int attempt,
        CancellationToken ct, bool isOnboarding = false)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            using var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(wavData), "file", "recording.wav");
            content.Add(new StringContent("whisper-large-v3-turbo"), "model");
            content.Add(new StringContent("json"), "response_format");
            content.Add(new StringContent("0.0"), "temperature");

            // An empty value, "auto" or "Auto-detect" omits the language field so the service
            // detects the language itself.
            if (!string.IsNullOrEmpty(language) &&
                !language.Equals("auto", StringComparison.OrdinalIgnoreCase) &&
                !language.Equals("Auto-detect", StringComparison.OrdinalIgnoreCase))
            {
                content.Add(new StringContent(language), "language");
                // Format-style guidance for English transcriptions. With
                // `temperature=0.0` short fragmented speech tends to produce
                // short fragmented text with no sentence boundaries. Priming
                // the decoder with a well-punctuated example encourages
                // capitalization + comma + period placement from the first tokens.
                if (language.Equals("en", StringComparison.OrdinalIgnoreCase))
                {
                    content.Add(new StringContent(EnglishGuidancePrompt), "prompt");
                }
            }

            // Timeout policy: first attempt uses size-scaled base (4s for ~3s
            // clips). Retry gets a wider 8s window with ConnectionClose forced
            // so we're playing a different card than the one that just wedged.
            var timeoutMs = 4000 + (wavData.Length / 100000) * 1000;
            // On the second attempt the timeout is raised to at least 8000 ms but never lowered,
            // so a large clip keeps its size-scaled value.
            if (attempt == 2) timeoutMs = Math.Max(timeoutMs, 8000);   // wider on retry
            timeoutMs = Math.Min(timeoutMs, 30000);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);

            // Upload watchdog: if the response headers haven't arrived within
            // 5s (8s for large uploads), the HTTP request is treated as wedged
            // — cancel aggressively so the retry can land on a fresh connection.
            // The watchdog is stopped as soon as the response headers arrive.
            using var watchdog = new UploadWatchdog(
                stallTimeoutMs: wavData.Length > 1_000_000 ? 8000 : 5000,
                trigger: () =>
                {
                    Log.Information("[CLOUD] Upload stalled, cancelling for retry");
                    cts.Cancel();
                });
            watchdog.Start();

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/transcribe");
            request.Content = content;

            if (attempt == 2)
            {
                // Force a fresh TCP connection for the retry so we don't
                // reuse the same broken socket.
                request.Headers.ConnectionClose = true;
            }
            if (isOnboarding)
                request.Headers.Add("X-Tordedex-Onboarding", "1");

            // These fields are cleared before each attempt, so after a timeout or network
            // exception they do not keep what an earlier call set.
            LastRateLimitType = null;
            LastQuotaExceeded = false;
            LastQuotaWordsUsed = null;
            LastQuotaWordsLimit = null;

            // ResponseHeadersRead makes SendAsync return as soon as the headers arrive, which is
            // the moment the watchdog is stopped. The body is read afterwards, and the response is
            // disposed on every path so the connection goes back to the pool.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            watchdog.Stop();
            var uploadMs = sw.ElapsedMilliseconds;

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    LastRateLimitType = response.Headers.TryGetValues("x-ratelimit-type", out var rlVals)
                        ? rlVals.FirstOrDefault() ?? "unknown" : "unknown";
                    Log.Warning("[CLOUD] Rate-limited: type={Type}", LastRateLimitType);
                    return null;
                }

                // The error body is read before the 403 check so that it can be logged for every
                // non-success status, not only for quota errors.
                var errorBody = await response.Content.ReadAsStringAsync(cts.Token);
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    try
                    {
                        // A 403 body that is not JSON leaves LastQuotaExceeded false and falls
                        // through to the generic failure log.
                        using var errDoc = JsonDocument.Parse(errorBody);
                        if (errDoc.RootElement.TryGetProperty("errorType", out var errType)
                            && errType.GetString() == "quota_exceeded")
                        {
                            LastQuotaExceeded = true;
                            if (errDoc.RootElement.TryGetProperty("wordsUsed", out var wu) && wu.ValueKind == JsonValueKind.Number)
                                LastQuotaWordsUsed = wu.GetInt32();
                            if (errDoc.RootElement.TryGetProperty("wordsLimit", out var wl) && wl.ValueKind == JsonValueKind.Number)
                                LastQuotaWordsLimit = wl.GetInt32();
                        }
                    }
                    catch (JsonException) { }
                }
                Log.Warning("[CLOUD] Transcription failed: {Status} {Body}", response.StatusCode, errorBody);
                return null;
            }

            // The size-scaled timeout bounds the body read too, so a body that stalls after the
            // headers is given up on like a stalled upload.
            var json = await response.Content.ReadAsStringAsync(cts.Token);
            var downloadMs = sw.ElapsedMilliseconds - uploadMs;
            using var doc = JsonDocument.Parse(json);
            var text = doc.RootElement.GetProperty("text").GetString() ?? "";

            sw.Stop();
            // Timing is logged only for successful responses, so failed calls leave no proxy
            // timing line.
            LogProxyTiming(response, "transcribe");
            Log.Information("[CLOUD] Transcribed in {Ms}ms (upload+wait={Up}ms download={Dn}ms): {Words} words",
                sw.ElapsedMilliseconds, uploadMs, downloadMs,
                text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

            // The provider label is fixed, whatever model or route the proxy actually used.
            return new TranscriptionResult(text, "groq", sw.Elapsed);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Log.Warning("[CLOUD] Transcription timed out (attempt {N})", attempt);
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[CLOUD] Transcription error (attempt {N})", attempt);
            return null;
        }
    }

    public async Task<string?> FormatAsync(string text, string? language,
        string appName, string? fieldType, string? placeholder,
        CancellationToken ct = default, bool isOnboarding = false,
        string outputLanguage = "auto")
    {
        // This is reset before the request so that every failure path, and the short-text path
        // below, leaves it false.
        LastTranslated = false;

        // Text shorter than 20 characters is never sent. The null return tells the caller to keep
        // the raw text, the same as a failure.
        if (text.Length < 20) return null;

        try
        {
            // Build context for the v3 voice prompt. We only send the app
            // name plus the placeholder and field type when present.
            var context = new Dictionary<string, string> { ["appName"] = appName ?? "" };
            if (!string.IsNullOrEmpty(placeholder)) context["placeholder"] = placeholder;
            if (!string.IsNullOrEmpty(fieldType)) context["fieldType"] = fieldType;

            var requestBody = BuildFormatBody(text, language, outputLanguage, context);
            var bodyContent = new StringContent(requestBody, Encoding.UTF8, "application/json");

            // 3s is generous for a ~300ms-target request. After an upload-wedge
            // retry the caller expects a fast answer, so keep this tight.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This fixed 3000 ms applies regardless of text length. Because the default completion
            // option is used, it covers both the headers and the buffered body.
            cts.CancelAfter(3000);

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/format-v3");
            request.Content = bodyContent;
            if (isOnboarding)
                request.Headers.Add("X-Tordedex-Onboarding", "1");

            var sw = Stopwatch.StartNew();
            // Without ResponseHeadersRead, SendAsync buffers the whole response before returning,
            // so uploadMs here includes the body transfer and the later read is mostly local.
            var response = await _http.SendAsync(request, cts.Token);
            var uploadMs = sw.ElapsedMilliseconds;

            if (!response.IsSuccessStatusCode)
                return null;

            // Update LastTranslated flag from the proxy — caller bypasses local
            // StyleProcessor when the proxy returned a translation result.
            LastTranslated = response.Headers.TryGetValues("X-Translated", out var transVals)
                && string.Equals(transVals.FirstOrDefault(), "true", StringComparison.OrdinalIgnoreCase);

            var json = await response.Content.ReadAsStringAsync(ct);
            sw.Stop();
            LogProxyTiming(response, "format");
            Log.Debug("[CLOUD] Format {Ms}ms (upload+wait={Up}ms body={Dn}ms)",
                sw.ElapsedMilliseconds, uploadMs, sw.ElapsedMilliseconds - uploadMs);

            return ExtractFormattedText(json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CLOUD] Formatting failed, using raw text");
            return null;
        }
    }

    /// <summary>
    /// Emit one Debug log line per request with proxy-side timing
    /// breakdown. X-Timing-* headers are variable name by phase.
    /// </summary>
    private static void LogProxyTiming(HttpResponseMessage response, string label)
    {
        string? provider = null;
        string? formatMs = null;
        var phases = new List<string>();

        foreach (var h in response.Headers)
        {
            if (h.Key.StartsWith("X-Timing-", StringComparison.OrdinalIgnoreCase))
            {
                // The header suffix becomes the phase name, so a header "X-Timing-Auth: 12" is
                // logged as "Auth=12ms". Repeated values are joined with commas.
                var name = h.Key["X-Timing-".Length..];
                phases.Add($"{name}={string.Join(",", h.Value)}ms");
            }
            else if (h.Key.Equals("X-Format-Provider", StringComparison.OrdinalIgnoreCase))
            {
                provider = string.Join(",", h.Value);
            }
            else if (h.Key.Equals("X-Format-Latency", StringComparison.OrdinalIgnoreCase))
            {
                formatMs = string.Join(",", h.Value);
            }
        }

        // Responses without any timing or provider headers produce no log line at all.
        if (provider is null && formatMs is null && phases.Count == 0) return;

        Log.Debug(
            "[CLOUD] Proxy timing ({Label}): provider={Provider} format={FormatMs}ms phases=[{Phases}]",
            label,
            provider ?? "-",
            formatMs ?? "-",
            string.Join(" ", phases));
    }

    /// <summary>
    /// Assemble the /format request body: text, context and output language,
    /// plus the source language when it is not "auto".
    ///
    /// `outputLanguage` set to anything but "auto" tells the proxy to translate
    /// the cleaned text into that language (same /format call, no second
    /// round-trip).
    /// </summary>
    public static string BuildFormatBody(
        string text,
        string? language,
        string outputLanguage,
        Dictionary<string, string> context)
    {
        // outputLanguage is always included, even when it is "auto".
        var payload = new Dictionary<string, object?>
        {
            ["text"] = text,
            ["context"] = context,
            ["outputLanguage"] = outputLanguage,
        };

        // Unlike TranscribeAsync, only "auto" is filtered out here; "Auto-detect" would be sent as
        // the language.
        if (!string.IsNullOrEmpty(language) && !language.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            payload["language"] = language;
        }

        return JsonSerializer.Serialize(payload);
    }

    public static string? ExtractFormattedText(string responseJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            // The response is expected as choices[0].message.content, and any missing level yields
            // null.
            if (!doc.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0) return null;

            if (!choices[0].TryGetProperty("message", out var message)) return null;
            if (!message.TryGetProperty("content", out var contentProp)) return null;

            var content = contentProp.GetString();

            if (string.IsNullOrEmpty(content)) return null;

            // Response should be JSON with "text" field
            using var contentDoc = JsonDocument.Parse(content);
            if (contentDoc.RootElement.TryGetProperty("text", out var textProp))
                return textProp.GetString();

            // Fallback: return raw content if it has no "text" field
            return content;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CLOUD] Failed to parse format response");
            return null;
        }
    }
}
