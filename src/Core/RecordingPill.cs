using Tordedex.Services;

namespace Tordedex.Core;

public static class RecordingPill
{
    public static void Show(string micName, SettingsService settings, IAudioRecorder recorder) => throw new NotImplementedException();
    public static void ShowProcessing() => throw new NotImplementedException();
    public static void ShowInserted(int chars) => throw new NotImplementedException();
    public static void Hide() => throw new NotImplementedException();
}
