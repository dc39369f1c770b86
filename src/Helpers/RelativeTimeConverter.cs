using System;
using System.Globalization;
using System.Windows.Data;

namespace Tordedex.Helpers;

/// <summary>
/// Converts a <see cref="DateTime"/> to a coarse human-readable "X ago" string
/// for the dashboard History tab:
///   - less than 45 s → "just now"
///   - minutes        → "X min ago"
///   - hours/yesterday→ "X hr ago" / "yesterday"
///   - under a week   → "N days ago"
///   - older          → month and day ("Mar 4")
///
/// Unspecified-kind values are treated as UTC, so we compare against UTC now
/// and let .ToLocalTime() resolve the wall-clock for the fallback string.
/// </summary>
public class RelativeTimeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DateTime dt) return "";

        return Format(dt, DateTime.UtcNow);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Pure logic split out so tests can pass a fixed now instead of
    /// fighting with DateTime.UtcNow being moving target.
    /// </summary>
    public static string Format(DateTime value, DateTime nowUtc)
    {
        // Unspecified kind is relabelled as UTC without shifting the clock value.
        var v = value.Kind == DateTimeKind.Utc
            ? value
            : value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);

        var diff = nowUtc - v;
        // Future timestamps, for example from clock skew, also read as "just now".
        if (diff.TotalSeconds < 0) return "just now";
        if (diff.TotalSeconds < 45) return "just now";
        if (diff.TotalMinutes < 1.5) return "1 min ago";
        // Rounded, so 1.5 to 59.99 minutes show 2 to 60; example: 59.6 min gives "60 min ago".
        if (diff.TotalMinutes < 60) return $"{(int)Math.Round(diff.TotalMinutes)} min ago";
        if (diff.TotalHours < 1.5) return "1 hr ago";
        if (diff.TotalHours < 24) return $"{(int)Math.Round(diff.TotalHours)} hr ago";
        // Any age from 24 h to under 48 h reads "yesterday", whatever the calendar day.
        if (diff.TotalDays < 2) return "yesterday";
        // Example: 2.6 days rounds to "3 days ago"; 6.6 days shows "7 days ago".
        if (diff.TotalDays < 7) return $"{(int)Math.Round(diff.TotalDays)} days ago";

        // Fallback: month and day in local time, invariant culture.
        var local = v.ToLocalTime();
        // Invariant culture keeps English month names, such as "Mar 4", whatever the UI culture.
        return local.ToString("MMM d", CultureInfo.InvariantCulture);
    }
}
