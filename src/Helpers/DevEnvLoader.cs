using System;
using System.Collections.Generic;
using System.IO;
using Serilog;

namespace Tordedex.Helpers;

/// <summary>
/// Resolves optional build-time secrets from a <c>.env</c> file found next to
/// the executable or in one of its parent directories. This removes the
/// requirement to set Windows environment variables by hand.
///
/// Blank values, <c>#</c> comments, and surrounding quotes are handled by
/// <see cref="Parse"/>.
/// </summary>
public static class DevEnvLoader
{
    /// <summary>
    /// Lazy, so the file is searched and read once per process on the first Get; later edits to
    /// .env are not seen.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> _values = new(Load);

    /// <summary>Value for <paramref name="key"/> from the .env file;
    /// null/whitespace-only values count as absent.</summary>
    public static string? Get(string key)
    {
        if (_values.Value.TryGetValue(key, out var value)
            && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Parse dotenv-style text: <c>KEY=value</c> per line, <c>#</c> comments,
    /// blank lines skipped, one matching pair of surrounding quotes stripped.
    /// A BOM or trailing <c>\r</c> is trimmed off with the surrounding whitespace.
    /// </summary>
    public static Dictionary<string, string> Parse(IEnumerable<string> lines)
    {
        // Ordinal comparison makes keys case-sensitive; a repeated key keeps the last value.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in lines)
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith("#")) continue;

            var eq = line.IndexOf('=');
            // A line without '=' or starting with '=' (an empty key) is skipped.
            if (eq <= 0) continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();

            // Stripping needs at least two characters, so a lone quote stays as it is; example:
            // "'abc'" becomes abc, "'abc\"" is kept whole.
            if (value.Length >= 2)
            {
                if ((value.StartsWith("\"") && value.EndsWith("\""))
                    || (value.StartsWith("'") && value.EndsWith("'")))
                {
                    value = value[1..^1];
                }
            }

            if (key.Length > 0)
            {
                dict[key] = value;
            }
        }

        return dict;
    }

    private static Dictionary<string, string> Load()
    {
        var path = FindEnvFile();
        if (path is null)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            var values = Parse(File.ReadAllLines(path));
            Log.Debug("[ENV] Loaded {Count} entries from {Path}", values.Count, path);
            return values;
        }
        catch (Exception e)
        {
            Log.Debug(e, "[ENV] Failed to load {Path}", path);
            // A read or parse error gives an empty map, so every Get returns null rather than
            // throwing.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Walk upward from the executable directory, bounded to eight
    /// levels so a deep run dir cannot stall the walk.</summary>
    private static string? FindEnvFile()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the executable directory plus up to seven parents; the nearest .env wins.
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, ".env");
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

}
