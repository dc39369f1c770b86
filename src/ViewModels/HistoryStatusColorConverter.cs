/*
 * Turns a bound HistoryStatus into a WPF Brush by parsing the hex string from
 * HistoryViewModel.StatusColor, with gray for any other value and binding back unsupported.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Tordedex.Services;

namespace Tordedex.ViewModels;

/// <summary>WPF bridge for HistoryViewModel.StatusColor (pure strings).</summary>
public class HistoryStatusColorConverter : IValueConverter
{
    public static readonly HistoryStatusColorConverter Instance = new();
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is not HistoryStatus s) return Brushes.Gray;
        var hex = HistoryViewModel.StatusColor(s);
        // Each call builds a fresh BrushConverter, and the null-forgiving cast relies on
        // StatusColor returning a string it can parse.
        return (Brush)new BrushConverter().ConvertFromString(hex)!;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}
