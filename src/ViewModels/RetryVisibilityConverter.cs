/*
 * Maps a bound HistoryEntry to Visible only when its AudioFile path names an existing file, and to
 * Collapsed otherwise; binding back is unsupported.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using Tordedex.Services;

namespace Tordedex.ViewModels;

/// <summary>Shows the Retry button only when the entry has an audio file on disk.</summary>
public class RetryVisibilityConverter : IValueConverter
{
    public static readonly RetryVisibilityConverter Instance = new();
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is not HistoryEntry e) return Visibility.Collapsed;
        // A null or empty path collapses before File.Exists is reached.
        if (string.IsNullOrEmpty(e.AudioFile)) return Visibility.Collapsed;
        // The disk is checked only when the binding converts, so a file removed later stays
        // visible until re-evaluation.
        return File.Exists(e.AudioFile) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}
