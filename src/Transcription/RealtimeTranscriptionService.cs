using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Serilog;

namespace Tordedex.Transcription;

/// <summary>
/// One realtime ("Scribe") session over the proxy's WebSocket at /scribe: audio is streamed while
/// the user speaks, so only the tail is left to recognise when the recording stops.
///
/// Protocol (all text frames are JSON; names camelCase):
///   client → {"type":"start", language, appName, placeholder, fieldType, isTest, outputLanguage, formatting}
///   server → {"type":"ready"}
///   client → binary frames of 16 kHz mono 16-bit PCM, any size
///   client → {"type":"commit"}
///   server → {"type":"final", text, provider, format, detectedLanguage, translationFailed}
///            (format is non-null only when the server formatted the text)
///   server → {"type":"error", text} at any point; the session is then over.
/// One session serves one recording; RecordingController disposes it after the commit.
/// </summary>
public class RealtimeTranscriptionService : IDisposable
{
    // Connect + ready is on the hotkey path's background task; past this the batch path is used.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    // The server recognises the tail and may format it; longer than that means it is wedged and
    // the caller falls back to the batch upload of the same audio.
    private static readonly TimeSpan FinalTimeout = TimeSpan.FromSeconds(20);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Uri _uri;
    private readonly string? _deviceToken;
    private readonly string? _deviceId;
    private readonly ClientWebSocket _ws = new();
    // Chunks arrive fire-and-forget from the capture thread; a WebSocket allows only one send at
    // a time, and the semaphore's FIFO queue keeps the chunks (and the commit after them) in order.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<ScribeMessage?> _final = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _isReady;
    private bool _disposed;

    public RealtimeTranscriptionService(string proxyBaseUrl, string? deviceToken, string? deviceId)
    {
        // http → ws, https → wss; the path is appended to whatever base path the proxy URL has.
        var b = new UriBuilder(proxyBaseUrl.TrimEnd('/') + "/scribe");
        b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        _uri = b.Uri;
        _deviceToken = deviceToken;
        _deviceId = deviceId;
    }

    public bool IsConnected => _isReady && !_disposed && _ws.State == WebSocketState.Open;

    public async Task<bool> ConnectAsync(string language, string? appName, string? placeholder, string? fieldType,
        bool isTest, string outputLanguage, bool formatting)
    {
        try
        {
            if (_deviceToken != null) _ws.Options.SetRequestHeader("Authorization", "Bearer " + _deviceToken);
            if (_deviceId != null) _ws.Options.SetRequestHeader("X-Device-ID", _deviceId);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(ConnectTimeout);
            await _ws.ConnectAsync(_uri, timeout.Token);
            _ = Task.Run(ReceiveLoopAsync);

            await SendJsonAsync(new
            {
                type = "start", language, appName, placeholder, fieldType, isTest, outputLanguage, formatting,
            }, timeout.Token);
            // Finishes when "ready" arrives; an "error" or a closed socket ends the wait early.
            await Task.WhenAny(_ready.Task, _final.Task).WaitAsync(timeout.Token);
            if (!_ready.Task.IsCompleted)
            {
                Log.Warning("[SCRIBE] Server refused the session: {Text}", _final.Task.Result?.Text);
                return false;
            }
            _isReady = true;
            Log.Information("[SCRIBE] Connected ({Language}, formatting={Formatting})", language, formatting);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning("[SCRIBE] Connect failed: {Message}", ex.Message);
            return false;
        }
    }

    public async Task SendAudioChunkAsync(byte[] pcmChunk)
    {
        if (!IsConnected) return;
        try
        {
            await _sendLock.WaitAsync(_cts.Token);
            try
            {
                await _ws.SendAsync(pcmChunk, WebSocketMessageType.Binary, true, _cts.Token);
            }
            finally { _sendLock.Release(); }
        }
        catch (Exception ex)
        {
            // A lost chunk makes the realtime text incomplete, but the caller never awaits this;
            // the commit then fails or times out and the batch path uses the full recording.
            Log.Debug("[SCRIBE] Chunk send failed: {Message}", ex.Message);
        }
    }

    public async Task<TranscriptionResult?> CommitAndWaitAsync()
    {
        if (!IsConnected) return null;
        var sw = Stopwatch.StartNew();
        try
        {
            await SendJsonAsync(new { type = "commit" }, _cts.Token);
            var msg = await _final.Task.WaitAsync(FinalTimeout, _cts.Token);
            if (msg is null || msg.Type != "final")
            {
                Log.Warning("[SCRIBE] Commit failed: {Text}", msg?.Text ?? "connection closed");
                return null;
            }
            Log.Information("[SCRIBE] Final in {Ms}ms (formatted={Formatted})", sw.ElapsedMilliseconds, msg.Format != null);
            return new TranscriptionResult(msg.Text ?? "", msg.Provider ?? "scribe", sw.Elapsed,
                WasFormatted: msg.Format != null, msg.DetectedLanguage, msg.TranslationFailed);
        }
        catch (Exception ex)
        {
            Log.Warning("[SCRIBE] Commit failed after {Ms}ms: {Message}", sw.ElapsedMilliseconds, ex.Message);
            return null;
        }
    }

    private async Task SendJsonAsync(object message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        await _sendLock.WaitAsync(ct);
        try
        {
            await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
        }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(buffer, _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;

                var msg = JsonSerializer.Deserialize<ScribeMessage>(message.ToArray(), JsonOptions);
                message.SetLength(0);
                if (msg?.Type == "ready") _ready.TrySetResult();
                else if (msg?.Type is "final" or "error") _final.TrySetResult(msg);
            }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            Log.Debug("[SCRIBE] Receive ended: {Message}", ex.Message);
        }
        catch (Exception) { }
        // A socket that closes without a final message ends any wait with null.
        _final.TrySetResult(null);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        // Dispose aborts the socket; the server sees the session end without a commit.
        _ws.Dispose();
    }
}
