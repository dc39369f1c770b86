using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Tordedex.Services;

/// <summary>
/// Counts the words you've typed with Tordedex — this week, this (calendar)
/// month, and all time — and turns the count into an approximate "time saved"
/// figure.
///
/// <para>
/// Storage: <c>~/.tordedex/usage.json</c>. Only counters are stored, never the words.
/// </para>
///
/// <para>
/// The time-saved figure is an ESTIMATE: each dictated word is credited with
/// <see cref="SecondsSavedPerWord"/> seconds.
/// </para>
/// </summary>
public class UsageTracker
{
    /// <summary>
    /// Free-plan weekly word cap.
    /// </summary>
    public const int FreeTierWeeklyWordLimit = 2_000;

    /// <summary>
    /// Estimated seconds saved per word dictated instead of typed.
    /// Shown to users as "estimated time saved", not a guarantee.
    /// </summary>
    public const double SecondsSavedPerWord = 1.1;

    private readonly string _filePath;
    private UsageData _data;

    /// <summary>Words typed with Tordedex so far this calendar week (resets Monday 00:00 UTC).</summary>
    public int WordsThisWeek => _data.WordsThisWeek;

    /// <summary>UTC start-of-week timestamp for reporting; clients may show "week of {Monday}".</summary>
    public DateTime WeekStartUtc => _data.WeekStartUtc;

    /// <summary>Words typed this calendar month (1st of month 00:00 UTC). Monthly report source.</summary>
    public int WordsThisMonth => _data.WordsThisMonth;

    /// <summary>UTC start-of-month timestamp for the current month's counter.</summary>
    public DateTime MonthStartUtc => _data.MonthStartUtc;

    /// <summary>All-time words typed, ever. Seeded from the most recent monthly total on first launch after upgrade.</summary>
    public int WordsLifetime => _data.WordsLifetime;

    /// <summary>Estimated seconds saved this month by dictating instead of typing.</summary>
    public double SecondsSavedThisMonth => WordsThisMonth * SecondsSavedPerWord;

    /// <summary>Estimated seconds saved lifetime by dictating instead of typing.</summary>
    public double SecondsSavedLifetime => WordsLifetime * SecondsSavedPerWord;

    public UsageTracker(string filePath)
    {
        _filePath = filePath;
        _data = Load() ?? new UsageData
        {
            WeekStartUtc = CurrentWeekStartUtc(),
            MonthStartUtc = CurrentMonthStartUtc(),
        };
        // Rolling over at load keeps a stale file from reporting last week's or last month's
        // counts before any new words are recorded.
        RolloverIfNewWeek();
        RolloverIfNewMonth();

        // One-time lifetime seed on upgrade from a pre-lifetime build: seeding lifetime
        // from the current month gives a credible starting point instead of 0.
        // LifetimeSeeded flag ensures we only do this once.
        if (!_data.LifetimeSeeded)
        {
            // Max keeps an already larger lifetime total if the flag was lost, rather than
            // lowering it to the month's count.
            _data.WordsLifetime = Math.Max(_data.WordsLifetime, _data.WordsThisMonth);
            _data.LifetimeSeeded = true;
            Save();
        }
    }

    /// <summary>
    /// Production default — writes to <c>~/.tordedex/usage.json</c>.
    /// </summary>
    public UsageTracker() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".tordedex", "usage.json"))
    {
    }

    /// <summary>Adds <paramref name="words"/> to the week + month + lifetime counters and persists.</summary>
    public void RecordWords(int words)
    {
        // Zero and negative counts are ignored, so the counters only grow between rollovers.
        if (words <= 0) return;
        // Rollover must run before adding, or words spoken after a boundary would land in the old
        // period and then be wiped.
        RolloverIfNewWeek();
        RolloverIfNewMonth();
        _data.WordsThisWeek += words;
        _data.WordsThisMonth += words;
        // Int counters would overflow past about 2.1 billion words; nothing here guards that.
        _data.WordsLifetime += words;
        Save();
    }

    /// <summary>
    /// Human-readable time formatter: "&lt; 1 min", whole minutes below an hour,
    /// one decimal of hours below ten hours, whole hours above.
    /// </summary>
    public static string FormatSecondsSaved(double seconds)
    {
        // Boundaries: 59 s gives "< 1 min", 3599 s gives "59 min", 5400 s gives "1.5 hrs", 36000 s
        // gives "10 hrs".
        if (seconds < 60) return "< 1 min";
        // Truncates to whole minutes before converting, so hours come from whole minutes: 3659 s
        // is 60 min, which is 1.0 hrs.
        var minutes = (int)(seconds / 60);
        if (minutes < 60) return $"{minutes} min";
        var hours = minutes / 60.0;
        return hours < 10
            ? $"{hours.ToString("F1", CultureInfo.InvariantCulture)} hrs"
            : $"{(int)hours} hrs";
    }

    /// <summary>True once this week's word count has reached the free-plan weekly allotment.</summary>
    public bool IsOverFreeTierLimit() => WordsThisWeek >= FreeTierWeeklyWordLimit;

    /// <summary>
    /// Splits <paramref name="text"/> on ASCII whitespace and counts non-empty tokens.
    /// Slight overcount on clumped dashes/bullets but good enough for a "words saved"
    /// chip on the pill.
    /// </summary>
    public static int CountWords(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Only these four characters split; other Unicode spaces such as non-breaking space join
        // neighbouring words into one token.
        return text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>Test helper — pushes the stored week start back so the next read resets to 0.</summary>
    public void ForceWeekResetForTest()
    {
        // Eight days back always precedes the current Monday, so the next rollover check resets
        // the week.
        _data.WeekStartUtc = DateTime.UtcNow.AddDays(-8);
    }

    /// <summary>Test helper — pushes the stored month start back so the next read resets to 0.</summary>
    public void ForceMonthResetForTest()
    {
        // A month plus a day back always precedes the 1st of the current month, whatever the
        // month's length.
        _data.MonthStartUtc = DateTime.UtcNow.AddMonths(-1).AddDays(-1);
    }

    private void RolloverIfNewWeek()
    {
        var now = CurrentWeekStartUtc();
        // Compares start dates, not elapsed time, so a week skipped entirely still resets once and
        // lands on the current Monday.
        if (_data.WeekStartUtc < now)
        {
            Log.Information("[USAGE] New week — reset from {Old} words", _data.WordsThisWeek);
            _data.WordsThisWeek = 0;
            _data.WeekStartUtc = now;
            Save();
        }
    }

    private void RolloverIfNewMonth()
    {
        var now = CurrentMonthStartUtc();
        if (_data.MonthStartUtc < now)
        {
            Log.Information("[USAGE] New month — reset from {Old} words", _data.WordsThisMonth);
            _data.WordsThisMonth = 0;
            _data.MonthStartUtc = now;
            Save();
        }
    }

    private static DateTime CurrentWeekStartUtc()
    {
        var now = DateTime.UtcNow;
        // Monday is the start of the week in this app (DayOfWeek.Monday = 1, Sunday = 0 → remap).
        var daysFromMonday = ((int)now.DayOfWeek + 6) % 7;
        // Example: Wednesday gives (3 + 6) % 7 = 3, back to Monday; Sunday gives (0 + 6) % 7 = 6.
        // Date drops the time and keeps the Utc kind.
        return now.AddDays(-daysFromMonday).Date;
    }

    private static DateTime CurrentMonthStartUtc()
    {
        var now = DateTime.UtcNow;
        return new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    private UsageData? Load()
    {
        // A missing file makes the constructor start fresh counters for the current week and
        // month.
        if (!File.Exists(_filePath)) return null;
        try
        {
            var json = File.ReadAllText(_filePath);
            // A corrupt or unreadable file is treated like a missing one, so all counters,
            // lifetime included, restart from zero and the next Save overwrites the file.
            return JsonSerializer.Deserialize<UsageData>(
                json,
                UsageJsonContext.Default.UsageData);
        }
        catch
        {
            return null;
        }
    }

    private void Save()
    {
        try
        {
            // Creates ~/.tordedex on first save; a failing save only logs, so counts in memory may
            // outlive what is on disk.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_filePath)!);
            var json = JsonSerializer.Serialize(_data, UsageJsonContext.Default.UsageData);
            // Writes in place, so an interrupted write can leave a truncated file, which Load then
            // treats as no data.
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[USAGE] Save failed");
        }
    }
}

/// <summary>POCO backing the usage.json file.</summary>
public class UsageData
{
    /// <summary>Word counter for the current week (UTC week containing <see cref="WeekStartUtc"/>).</summary>
    public int WordsThisWeek { get; set; }
    /// <summary>UTC moment at the start of the current week. Rolls forward on Monday midnight UTC.</summary>
    public DateTime WeekStartUtc { get; set; }
    /// <summary>Monthly counter that resets on the 1st of each month UTC.</summary>
    public int WordsThisMonth { get; set; }
    /// <summary>UTC moment at the start of the current calendar month. Rolls forward on midnight UTC on the 1st.</summary>
    public DateTime MonthStartUtc { get; set; }
    /// <summary>"Ever since you've used Tordedex" total. Additive-only — never reset — persisted alongside the other counters.</summary>
    public int WordsLifetime { get; set; }
    /// <summary>Flag that's flipped to true after the one-time lifetime backfill on upgrade. Prevents re-runs.</summary>
    public bool LifetimeSeeded { get; set; }
}
