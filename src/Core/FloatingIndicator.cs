using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Serilog;

namespace Tordedex.Core;

public enum IndicatorState { Info, CloudFallback, Warning, Error }

/// <summary>
/// A small topmost toast near the bottom of the screen that never takes focus (the user is
/// typing in another app) and hides by itself. Callable from any thread.
/// </summary>
public static class FloatingIndicator
{
    private static Window? _window;
    private static TextBlock? _text;
    private static Ellipse? _dot;
    private static DispatcherTimer? _hideTimer;

    public static void Show(string text, IndicatorState state)
    {
        Log.Information("[INDICATOR] {State}: {Text}", state, text);
        // WPF runs only on Windows.
        if (OperatingSystem.IsWindows()) ShowOnUi(text, state);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowOnUi(string text, IndicatorState state)
    {
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (_window == null)
            {
                _text = new TextBlock { Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, VerticalAlignment = VerticalAlignment.Center };
                _dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                _window = ToastWindow.Create(ToastWindow.Panel(_dot, _text));
                _hideTimer = new DispatcherTimer();
                _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); _window.Hide(); };
            }
            _text!.Text = text;
            _dot!.Fill = new SolidColorBrush(state switch
            {
                IndicatorState.CloudFallback => Color.FromRgb(0x8B, 0x5C, 0xF6),
                IndicatorState.Warning => Color.FromRgb(0xF5, 0x9E, 0x0B),
                IndicatorState.Error => Color.FromRgb(0xEF, 0x44, 0x44),
                _ => Color.FromRgb(0x3B, 0x82, 0xF6),
            });
            // Above the recording pill's default place, so both can be read at once.
            ToastWindow.ShowAt(_window, null, null, fromBottom: 110);
            // Errors tell the user what to fix, so they stay a little longer.
            _hideTimer!.Interval = TimeSpan.FromSeconds(state == IndicatorState.Error ? 6 : 3);
            _hideTimer.Stop();
            _hideTimer.Start();
        });
    }
}

/// <summary>Window plumbing shared by the indicator and the recording pill.</summary>
internal static class ToastWindow
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    public static Border Panel(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x1F, 0x1F, 0x23)),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 8, 14, 8),
            Child = row,
        };
    }

    public static Window Create(UIElement content)
    {
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            Content = content,
        };
        // ShowActivated only covers Show(); WS_EX_NOACTIVATE also keeps a click (e.g. dragging the
        // pill) from stealing focus from the window that will receive the text. WS_EX_TOOLWINDOW
        // keeps it out of Alt+Tab.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
        return window;
    }

    /// <summary>
    /// Shows the window at (left, top) when that point lies on the desktop, else centred
    /// horizontally, <paramref name="fromBottom"/> above the bottom of the work area.
    /// </summary>
    public static void ShowAt(Window window, double? left, double? top, double fromBottom)
    {
        var content = (FrameworkElement)window.Content;
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = content.DesiredSize;
        var onDesktop = left.HasValue && top.HasValue
            && left >= SystemParameters.VirtualScreenLeft
            && top >= SystemParameters.VirtualScreenTop
            && left + size.Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && top + size.Height <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
        var area = SystemParameters.WorkArea;
        window.Left = onDesktop ? left!.Value : area.Left + (area.Width - size.Width) / 2;
        window.Top = onDesktop ? top!.Value : area.Bottom - fromBottom - size.Height;
        if (!window.IsVisible) window.Show();
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
}
