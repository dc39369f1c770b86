using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Tordedex.Services;

namespace Tordedex.Core;

/// <summary>
/// The small topmost pill shown while recording: mic name and live input level, then
/// "Transcribing…", then the inserted result. It never takes focus; the user can drag it and
/// its place is saved. Callable from any thread; calls run on the UI thread in call order.
/// </summary>
public static class RecordingPill
{
    private const double MeterWidth = 48;

    private static Window? _window;
    private static Ellipse? _dot;
    private static TextBlock? _text;
    private static Border? _meter;
    private static Rectangle? _level;
    private static DispatcherTimer? _levelTimer;
    private static DispatcherTimer? _hideTimer;
    private static SettingsService? _settings;
    private static IAudioRecorder? _recorder;
    // Peak of the latest PCM chunk, written on the capture thread. PeakLevel is the running peak
    // of the whole recording (the watchdog needs that), so it cannot show the level going down.
    private static float _chunkLevel;

    public static void Show(string micName, SettingsService settings, IAudioRecorder recorder)
    {
        // WPF runs only on Windows.
        if (OperatingSystem.IsWindows()) OnUi(() => ShowCore(micName, settings, recorder));
    }

    public static void ShowProcessing()
    {
        if (OperatingSystem.IsWindows()) OnUi(ShowProcessingCore);
    }

    public static void ShowInserted(int chars)
    {
        if (OperatingSystem.IsWindows()) OnUi(() => ShowInsertedCore(chars));
    }

    public static void Hide()
    {
        if (OperatingSystem.IsWindows()) OnUi(HideCore);
    }

    // Always queued, never run inline, so a call from a pool thread cannot overtake an earlier one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnUi(Action action) => Application.Current?.Dispatcher.InvokeAsync(action);

    private static void ShowCore(string micName, SettingsService settings, IAudioRecorder recorder)
    {
        EnsureWindow();
        _settings = settings;
        Detach();
        _recorder = recorder;
        _chunkLevel = 0;
        recorder.OnPcmChunk += OnChunk;
        _hideTimer!.Stop();
        _dot!.Fill = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
        _text!.Text = micName;
        _meter!.Visibility = Visibility.Visible;
        _level!.Width = 0;
        _levelTimer!.Start();
        ToastWindow.ShowAt(_window!, settings.PillPositionX, settings.PillPositionY, fromBottom: 48);
    }

    private static void ShowProcessingCore()
    {
        // The controller calls this even when visual feedback is off; only a shown pill changes.
        if (_window?.IsVisible != true) return;
        StopLevel();
        _dot!.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
        _text!.Text = "Transcribing…";
    }

    private static void ShowInsertedCore(int chars)
    {
        if (_window?.IsVisible != true) return;
        StopLevel();
        _dot!.Fill = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
        _text!.Text = chars == 1 ? "Inserted 1 character" : $"Inserted {chars} characters";
        _hideTimer!.Stop();
        _hideTimer.Start();
    }

    private static void HideCore()
    {
        StopLevel();
        _hideTimer?.Stop();
        _window?.Hide();
    }

    private static void StopLevel()
    {
        _levelTimer?.Stop();
        Detach();
        if (_meter != null) _meter.Visibility = Visibility.Collapsed;
    }

    private static void Detach()
    {
        if (_recorder != null) _recorder.OnPcmChunk -= OnChunk;
        _recorder = null;
    }

    private static void OnChunk(byte[] pcm)
    {
        var peak = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
        _chunkLevel = peak / 32768f;
    }

    private static void EnsureWindow()
    {
        if (_window != null) return;
        _dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _text = new TextBlock { Foreground = Brushes.White, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        _level = new Rectangle { Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left };
        _meter = new Border
        {
            Width = MeterWidth, Height = 4, Margin = new Thickness(10, 0, 0, 0), CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)), VerticalAlignment = VerticalAlignment.Center,
            Child = _level,
        };
        _window = ToastWindow.Create(ToastWindow.Panel(_dot, _text, _meter));
        _window.Cursor = Cursors.SizeAll;
        _window.MouseLeftButtonDown += (_, _) =>
        {
            // DragMove returns when the button is released, so the new place is saved once.
            _window.DragMove();
            if (_settings == null) return;
            _settings.PillPositionX = _window.Left;
            _settings.PillPositionY = _window.Top;
            _settings.Save();
        };
        // Speech peaks sit well below full scale; the square root makes normal speech fill most
        // of the bar.
        _levelTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _levelTimer.Tick += (_, _) => _level.Width = MeterWidth * Math.Min(1, Math.Sqrt(_chunkLevel));
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _hideTimer.Tick += (_, _) => HideCore();
    }
}
