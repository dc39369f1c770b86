using Serilog;

namespace Tordedex.Helpers;

/// <summary>
/// Lightweight diagnostic tracing. Each method writes one line with a fixed
/// <c>[PIPE]</c> / <c>[METRICS]</c> / <c>[HOTKEY]</c> / <c>[LICENSE]</c> / <c>[AUDIO]</c>
/// prefix through Serilog. Every emit uses a literal message template (never a
/// runtime-built prefix), so Serilog treats the line as structured text.
///
/// Keep every line self-describing — tag, outcome, and the value that
/// drives a decision — so a remote log can be read without touching the code.
/// </summary>
public static class DebugLog
{
    /// <summary>Emit a fully-formatted <c>[PIPE] ...</c> line.</summary>
    public static void Pipe(string message)
    {
        // The message goes in as a property, so braces inside it are not parsed as template holes.
        Log.Information("[PIPE] {Message}", message);
    }

    /// <summary>Emit a fully-formatted <c>[METRICS] ...</c> line.</summary>
    public static void Metrics(string message)
    {
        Log.Information("[METRICS] {Message}", message);
    }

    /// <summary>Emit a fully-formatted <c>[HOTKEY] ...</c> line.</summary>
    public static void Hotkey(string message)
    {
        Log.Information("[HOTKEY] {Message}", message);
    }

    /// <summary>Emit a fully-formatted <c>[LICENSE] ...</c> line.</summary>
    public static void License(string message)
    {
        Log.Information("[LICENSE] {Message}", message);
    }

    /// <summary>Emit a fully-formatted <c>[AUDIO] ...</c> line.</summary>
    public static void Audio(string message)
    {
        Log.Information("[AUDIO] {Message}", message);
    }
}
