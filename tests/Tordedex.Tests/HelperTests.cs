/*
 * Unit tests for small helper routines: the dev env-file parser, crash-report redaction and log
 * tailing, reply parsing for Ollama and the cloud formatter, the cloud formatting request body,
 * and the persisted device id. Each instance gets its own temp directory, which Dispose deletes.
 * The device-id test swaps HOME and a private static cache, and restores both in finally.
 */
using System.Reflection;
using System.Text.Json;
using Tordedex.Helpers;
using Tordedex.Services;
using Tordedex.Transcription;
using Xunit;

namespace Tordedex.Tests;

public class HelperTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tdx-help-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void DevEnvLoader_Parse()
    {
        // Blank lines, comments, lines without '=' and lines with an empty key are expected to
        // vanish. A leading BOM, spaces and a trailing CR are trimmed. Quotes are stripped only
        // when they match at both ends. A value may hold '=', the later duplicate wins, and keys
        // are case-sensitive.
        var values = DevEnvLoader.Parse(new[]
        {
            "# comment", "", "NOEQUALS", "=orphan",
            "\uFEFFFIRST = one \r",
            "DQ=\"two words\"", "SQ='three'", "MIXED='four\"", "LONE=\"",
            "EMPTY=", "URL=http://x/?a=b",
            "DUP=old", "DUP=new", "dup=lower",
        });

        Assert.Equal(new Dictionary<string, string>
        {
            ["FIRST"] = "one", ["DQ"] = "two words", ["SQ"] = "three", ["MIXED"] = "'four\"",
            ["LONE"] = "\"", ["EMPTY"] = "", ["URL"] = "http://x/?a=b", ["DUP"] = "new", ["dup"] = "lower",
        }, values);
    }

    [Fact]
    public void CrashReporter_RedactsSecretsAndLongQuotes()
    {
        // Quoted runs of 39 and 40 characters sit on either side of the length at which a quote is
        // redacted.
        var quote39 = new string('a', 39);
        var quote40 = new string('b', 40);
        var input = $"Authorization: Bearer abc.DEF-1_2 token=dtk_XYZ-9 X-Device-ID: 1234-abcd \"{quote39}\" \"{quote40}\"";

        Assert.Equal(
            $"Authorization: Bearer [REDACTED] token=dtk_[REDACTED] X-Device-ID: [REDACTED] \"{quote39}\" \"[REDACTED]\"",
            CrashReporter.Redact(input));
        // A token with the dtk_ prefix after "Bearer" is redacted whole, and the prefix is not
        // kept.
        Assert.Equal("Bearer [REDACTED]", CrashReporter.Redact("Bearer dtk_abc"));
    }

    [Fact]
    public void CrashReporter_TailLogReadsTheNewestLogFile()
    {
        // Only TailLog is exercised, so the reporter is built disabled. A directory that does not
        // exist is expected to give an empty string.
        var reporter = new CrashReporter("http://127.0.0.1:9", null, null, "1.0", _dir, disabled: true);
        Assert.Equal("", new CrashReporter("http://127.0.0.1:9", null, null, "1.0",
            Path.Combine(_dir, "missing"), disabled: true).TailLog(5));

        // The file with the later name is backdated an hour so that write time and name disagree.
        // "other.log" lacks the tordedex- prefix and must be ignored. Its CRLF endings come back
        // as "\n".
        File.WriteAllText(Path.Combine(_dir, "tordedex-20250102.log"), "old\n");
        File.WriteAllText(Path.Combine(_dir, "tordedex-20250101.log"), "1\r\n2\r\n3\r\n4\r\n");
        File.WriteAllText(Path.Combine(_dir, "other.log"), "not ours\n");
        File.SetLastWriteTimeUtc(Path.Combine(_dir, "tordedex-20250102.log"), DateTime.UtcNow.AddHours(-1));

        // Newest by write time, not by name; the last lines joined with "\n".
        Assert.Equal("2\n3\n4", reporter.TailLog(3));
        // Asking for more lines than the file holds returns all of them.
        Assert.Equal("1\n2\n3\n4", reporter.TailLog(100));
    }

    /// <summary>
    /// For a 40-character original, the 10% floor is 4 characters, so 3 counts as truncated and 4
    /// does not. For a 4-character original, the 3× ceiling is 12, so 13 counts as truncated and 12
    /// does not.
    /// </summary>
    [Theory]
    [InlineData("hello world", "", true)]
    [InlineData("   ", "anything", false)]                                     // blank original: no ratio checks
    [InlineData("0123456789012345678901234567890123456789", "012", true)]      // under 10% (40 / 10 = 4)
    [InlineData("0123456789012345678901234567890123456789", "0123", false)]
    [InlineData("abcd", "0123456789012", true)]                                 // over 3x
    [InlineData("abcd", "012345678901", false)]
    public void Ollama_IsTruncated(string original, string formatted, bool expected) =>
        Assert.Equal(expected, OllamaService.IsTruncated(original, formatted));

    /// <summary>
    /// Surrounding whitespace, code fences and prose before a fence are expected to be skipped. An
    /// alias key whose value is empty or not a string is passed over for the next one.
    /// </summary>
    [Theory]
    [InlineData("""  {"text":"Plain"}  """, "Plain")]
    [InlineData("```json\n{\"message\":\"Fenced\"}\n```", "Fenced")]
    [InlineData("Here you go:\n```\n{\"cleaned\":\"After prose\"}\n```", "After prose")]
    [InlineData("""{"text":"","output":"Next alias"}""", "Next alias")]
    [InlineData("""{"text":5,"result":"String only"}""", "String only")]
    [InlineData("""{"other":"x"}""", """{"other":"x"}""")]                     // no usable key: raw reply
    [InlineData("[\"a\"]", "[\"a\"]")]
    [InlineData("Just prose.", "Just prose.")]
    public void Ollama_ExtractFormattedText(string raw, string expected) =>
        Assert.Equal(expected, OllamaService.ExtractFormattedTextForTest(raw));

    /// <summary>
    /// Language "auto", in any case, and null are both expected to leave the "language" property
    /// out of the body.
    /// </summary>
    [Theory]
    [InlineData("fr", "fr")]
    [InlineData("AUTO", null)]
    [InlineData(null, null)]
    public void Cloud_BuildFormatBody(string? language, string? sentLanguage)
    {
        var body = CloudTranscriptionService.BuildFormatBody("hi", language, "auto",
            new Dictionary<string, string> { ["app"] = "Mail" });

        var root = JsonDocument.Parse(body).RootElement;
        Assert.Equal("hi", root.GetProperty("text").GetString());
        Assert.Equal("auto", root.GetProperty("outputLanguage").GetString());
        Assert.Equal("Mail", root.GetProperty("context").GetProperty("app").GetString());
        Assert.Equal(sentLanguage, root.TryGetProperty("language", out var l) ? l.GetString() : null);
    }

    /// <summary>
    /// The reply text comes from choices[0].message.content. JSON in that text is unwrapped like
    /// the Ollama reply. Empty content, an empty choices array, a choice without a message, or
    /// input that is not JSON all give null.
    /// </summary>
    [Theory]
    [InlineData("""{"choices":[{"message":{"content":"{\"text\":\"Clean.\"}"}}]}""", "Clean.")]
    [InlineData("""{"choices":[{"message":{"content":"{\"body\":1}"}}]}""", """{"body":1}""")]
    [InlineData("""{"choices":[{"message":{"content":""}}]}""", null)]
    [InlineData("""{"choices":[]}""", null)]
    [InlineData("""{"choices":[{"delta":{}}]}""", null)]
    [InlineData("not json", null)]
    public void Cloud_ExtractFormattedText(string json, string? expected) =>
        Assert.Equal(expected, CloudTranscriptionService.ExtractFormattedText(json));

    [Fact]
    public void DeviceIdentifier_FallsBackToAPersistedIdWithoutWmi()
    {
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        // The id is cached per process; clearing the cache stands in for a restart.
        var cache = typeof(DeviceIdentifier).GetField("_cachedUuid", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Pointing HOME at the temp directory keeps the generated id file away from the real
        // profile.
        Environment.SetEnvironmentVariable("HOME", _dir);
        try
        {
            cache.SetValue(null, null);
            var id = DeviceIdentifier.GetHardwareUuid();

            Assert.True(Guid.TryParse(id, out _));
            Assert.Equal(id, File.ReadAllText(Path.Combine(_dir, ".tordedex", "device-id")));
            // With the cache cleared again, the id must come back from the file rather than be
            // generated anew.
            cache.SetValue(null, null);
            Assert.Equal(id, DeviceIdentifier.GetHardwareUuid());
        }
        finally
        {
            cache.SetValue(null, null);
            Environment.SetEnvironmentVariable("HOME", oldHome);
        }
    }
}
