/*
 * Registers handlers for process-wide, task-scheduler and WPF dispatcher exceptions. Each handler
 * logs the exception through Serilog and starts an upload it does not wait for. The upload bundles
 * the exception details with the last 100 lines of the newest log file, passed through Redact, and
 * posts them as JSON to the /report path of the configured URL. Install must be called after
 * construction. When the reporter is built with disabled set, Install only logs a line and
 * attaches nothing. Errors inside the handlers and the upload are caught and dropped.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace Tordedex.Services;

/// Catches unhandled exceptions on every thread and POSTs sanitized crash payloads to Tordedex Pro's /report endpoint.
public class CrashReporter
{
    private readonly string _proxyUrl;
    private readonly string? _deviceId;
    private readonly string? _deviceToken;
    private readonly string _appVersion;
    private readonly string _logDir;
    /// <summary>
    /// When true, Install returns before attaching any handler, so no report is ever sent.
    /// </summary>
    private readonly bool _disabled;

    public CrashReporter(string proxyUrl, string? deviceId, string? deviceToken, string appVersion, string logDir, bool disabled)
    {
        _proxyUrl = proxyUrl;
        _deviceId = deviceId;
        _deviceToken = deviceToken;
        _appVersion = appVersion;
        _logDir = logDir;
        _disabled = disabled;
    }

    /// Hooks up exception handlers.
    public void Install()
    {
        if (_disabled)
        {
            Serilog.Log.Information("[CRASH] Reporting disabled (Local tier)");
            return;
        }

        try
        {
            // Each += adds another subscription, so calling Install twice would report every crash
            // twice.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
            TaskScheduler.UnobservedTaskException += OnUnobserved;
            // Application.Current is null when no WPF application object exists yet. In that case
            // only the two non-UI handlers are attached.
            if (Application.Current != null)
                Application.Current.DispatcherUnhandledException += OnDispatcher;
        }
        catch { }
    }

    private void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject is typed as object, so a thrown non-Exception value becomes null
            // here, and ReportAsync then returns without sending.
            var ex = e.ExceptionObject as Exception;
            Serilog.Log.Error(ex, "[CRASH] UnhandledException (terminating={Terminating})", e.IsTerminating);
            // The returned task is discarded because event handlers are synchronous. When
            // terminating is true, the process can end before the POST completes.
            _ = ReportAsync(ex, "UnhandledException", e.IsTerminating);
        }
        catch { }
    }

    private void OnUnobserved(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            Serilog.Log.Error(e.Exception, "[CRASH] UnobservedTaskException");
            _ = ReportAsync(e.Exception, "UnobservedTaskException", false);
        }
        catch { }
    }

    private void OnDispatcher(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Serilog.Log.Error(e.Exception, "[CRASH] DispatcherUnhandledException");
            // e.Handled is left unset, so the dispatcher's normal unhandled-exception behavior
            // still follows once the upload has started.
            _ = ReportAsync(e.Exception, "DispatcherUnhandledException", false);
        }
        catch { }
    }

    private async Task ReportAsync(Exception? ex, string source, bool terminating)
    {
        if (ex == null) return;

        try
        {
            // The anonymous type's member names become the JSON property names. The timestamp uses
            // the round-trip "o" format in UTC.
            var payload = new
            {
                source,
                terminating,
                message = ex.Message,
                exceptionType = ex.GetType().FullName,
                stack = ex.StackTrace ?? "",
                recentLogLines = Redact(TailLog(100)),
                appVersion = _appVersion,
                platform = "windows",
                osVersion = Environment.OSVersion.ToString(),
                timestamp = DateTime.UtcNow.ToString("o"),
            };

            var json = JsonSerializer.Serialize(payload);
            using var http = new HttpClient();
            // The 5-second cap limits how long a stalled endpoint can hold the upload. A timeout
            // raises an exception that the catch below drops.
            http.Timeout = TimeSpan.FromSeconds(5);
            // Credentials are attached only when present, so a device without a token or ID still
            // sends a report, just without those headers.
            if (_deviceToken != null)
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _deviceToken);
            if (_deviceId != null)
                http.DefaultRequestHeaders.Add("X-Device-ID", _deviceId);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            await http.PostAsync($"{_proxyUrl}/report", content);
        }
        catch { }
    }

    /// Returns the last N lines from the most recent log file.
    public string TailLog(int lines)
    {
        try
        {
            // An empty string comes back when the directory or a matching file is missing, or on
            // any I/O error. Redact then passes the empty string through unchanged.
            if (!Directory.Exists(_logDir)) return "";
            var dir = new DirectoryInfo(_logDir);
            // The newest file is chosen by last write time, not by its name.
            var newest = dir.GetFiles("tordedex-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (newest == null) return "";

            // Opened to share writing, since the logger keeps the current file open.
            using var stream = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var all = new List<string>();
            while (reader.ReadLine() is { } line) all.Add(line);
            return string.Join("\n", all.TakeLast(lines));
        }
        catch { return ""; }
    }

    /// Strips Bearer tokens, device tokens, X-Device-ID, and long quoted strings (potential transcript text).
    public static string Redact(string input)
    {
        // Null or empty input is returned as is.
        if (string.IsNullOrEmpty(input)) return input;

        // Bearer runs first, so a header value such as "Bearer dtk_x" is already masked as "Bearer
        // [REDACTED]" before TokenRegex sees it.
        var s = BearerRegex.Replace(input, "Bearer [REDACTED]");
        s = TokenRegex.Replace(s, "dtk_[REDACTED]");
        s = DeviceIdRegex.Replace(s, "X-Device-ID: [REDACTED]");
        // A double-quoted run of 40 or more characters with no quote or newline inside is replaced
        // whole. A 39-character quoted string stays.
        s = LongQuotedText.Replace(s, "\"[REDACTED]\"");
        return s;
    }

    /// <summary>
    /// The token character class stops at whitespace, so only the token itself is masked and the
    /// text after it remains.
    /// </summary>
    private static readonly Regex BearerRegex = new(@"Bearer\s+[A-Za-z0-9_\-\.]+", RegexOptions.Compiled);
    private static readonly Regex TokenRegex = new(@"dtk_[A-Za-z0-9_\-]+", RegexOptions.Compiled);
    private static readonly Regex DeviceIdRegex = new(@"X-Device-ID:\s*[A-Za-z0-9\-]+", RegexOptions.Compiled);
    private static readonly Regex LongQuotedText = new(@"""[^""\n]{40,}""", RegexOptions.Compiled);
}
