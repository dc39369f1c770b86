/*
 * Checks UsageTracker, which keeps weekly, monthly and lifetime word counts in a JSON file and
 * resets a count when its period ends. Tests either drive one tracker through RecordWords and the
 * force-reset hooks, or write a UsageData file with WriteUsage and see how a new tracker loads it.
 * The static helpers FormatSecondsSaved and CountWords and the free-tier weekly limit are covered
 * too.
 */
using System.Text.Json;
using Tordedex.Services;
using Xunit;

namespace Tordedex.Tests;

public class UsageTrackerTests
{
    private static string UsageFile(TempHome home) => Path.Combine(home.Dir, ".tordedex", "usage.json");

    private static void WriteUsage(TempHome home, UsageData data)
    {
        // The .tordedex folder may not exist yet, so it is created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(UsageFile(home))!);
        File.WriteAllText(UsageFile(home), JsonSerializer.Serialize(data));
    }

    [Fact]
    public void RecordWords_AddsToAllCounters_AndPersists()
    {
        using var home = new TempHome();
        var t = new UsageTracker(UsageFile(home));
        t.RecordWords(5);
        // Zero and negative counts leave the totals unchanged, so a reload shows 5 in each.
        t.RecordWords(0);
        t.RecordWords(-3);

        var r = new UsageTracker(UsageFile(home));
        Assert.Equal((5, 5, 5), (r.WordsThisWeek, r.WordsThisMonth, r.WordsLifetime));
    }

    [Theory]
    [InlineData(true, 3, 8)]
    [InlineData(false, 8, 3)]
    public void Rollover_ResetsOnlyThePeriodThatEnded(bool week, int expectWeek, int expectMonth)
    {
        using var home = new TempHome();
        var t = new UsageTracker(UsageFile(home));
        t.RecordWords(5);
        if (week) t.ForceWeekResetForTest(); else t.ForceMonthResetForTest();
        t.RecordWords(3);

        // The ended period shows only the 3 words since the reset, the other holds 5 + 3 = 8, and
        // lifetime is 8 either way.
        Assert.Equal((expectWeek, expectMonth, 8), (t.WordsThisWeek, t.WordsThisMonth, t.WordsLifetime));
        // Period starts fall on Monday and on the first of the month, both at midnight.
        Assert.Equal((DayOfWeek.Monday, TimeSpan.Zero), (t.WeekStartUtc.DayOfWeek, t.WeekStartUtc.TimeOfDay));
        Assert.Equal((1, TimeSpan.Zero), (t.MonthStartUtc.Day, t.MonthStartUtc.TimeOfDay));
    }

    [Fact]
    public void StaleFile_RollsOverAtLoad_KeepsLifetime()
    {
        using var home = new TempHome();
        WriteUsage(home, new UsageData
        {
            WordsThisWeek = 100, WeekStartUtc = new DateTime(2020, 1, 6, 0, 0, 0, DateTimeKind.Utc),
            WordsThisMonth = 100, MonthStartUtc = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            WordsLifetime = 500, LifetimeSeeded = true,
        });

        // The 2020 period starts are long past, so loading zeroes week and month but keeps
        // lifetime 500.
        var t = new UsageTracker(UsageFile(home));
        Assert.Equal((0, 0, 500), (t.WordsThisWeek, t.WordsThisMonth, t.WordsLifetime));
    }

    [Theory]
    [InlineData(0, false, 300)]   // upgrade from a pre-lifetime build: seeded from the month
    [InlineData(900, false, 900)] // flag lost: a larger lifetime is kept
    [InlineData(0, true, 0)]      // already seeded: no second seed
    public void LifetimeSeed_RunsOnce_FromMonthTotal(int lifetime, bool seeded, int expected)
    {
        using var home = new TempHome();
        // Built only to get the current period starts, so the file written next is not stale and
        // seeding is tested without a rollover.
        var fresh = new UsageTracker(UsageFile(home)); // current week/month starts
        WriteUsage(home, new UsageData
        {
            WordsThisWeek = 300, WeekStartUtc = fresh.WeekStartUtc,
            WordsThisMonth = 300, MonthStartUtc = fresh.MonthStartUtc,
            WordsLifetime = lifetime, LifetimeSeeded = seeded,
        });

        Assert.Equal(expected, new UsageTracker(UsageFile(home)).WordsLifetime);
    }

    /// <summary>
    /// Below 60 s the text is "&lt; 1 min"; minutes are whole and truncated, so 3599 s is 59 min;
    /// from 3600 s hours show one decimal, 3659 s being 1.016 h shown as 1.0; by 36000 s the
    /// decimal is gone.
    /// </summary>
    [Theory]
    [InlineData(0, "< 1 min")]
    [InlineData(59.9, "< 1 min")]
    [InlineData(60, "1 min")]
    [InlineData(3599, "59 min")]
    [InlineData(3600, "1.0 hrs")]
    [InlineData(3659, "1.0 hrs")]
    [InlineData(5400, "1.5 hrs")]
    [InlineData(36000, "10 hrs")]
    [InlineData(90000, "25 hrs")]
    public void FormatSecondsSaved_Boundaries(double seconds, string expected) =>
        Assert.Equal(expected, UsageTracker.FormatSecondsSaved(seconds));

    /// <summary>
    /// Only space, tab, CR and LF split words: U+00A0 does not, so the third row counts two words.
    /// </summary>
    [Theory]
    [InlineData(null, 0)]
    [InlineData(" \t\r\n ", 0)]
    [InlineData("  one two\tthree\r\nfour  ", 4)]
    [InlineData("non\u00A0breaking space", 2)]
    public void CountWords_SplitsOnAsciiWhitespaceOnly(string? text, int expected) =>
        Assert.Equal(expected, UsageTracker.CountWords(text));

    [Fact]
    public void FreeTierLimit_ReachedAtExactly2000WordsThisWeek()
    {
        using var home = new TempHome();
        var t = new UsageTracker(UsageFile(home));
        t.RecordWords(UsageTracker.FreeTierWeeklyWordLimit - 1);
        // One word short of the limit is not over; the word that reaches it is, and a week reset
        // clears the state.
        Assert.False(t.IsOverFreeTierLimit());
        t.RecordWords(1);
        Assert.True(t.IsOverFreeTierLimit());
        t.ForceWeekResetForTest();
        t.RecordWords(1);
        Assert.False(t.IsOverFreeTierLimit());
    }
}
