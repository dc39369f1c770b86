namespace Tordedex.Core;

public enum IndicatorState { Info, CloudFallback, Warning, Error }

public static class FloatingIndicator
{
    public static void Show(string text, IndicatorState state) => throw new NotImplementedException();
}
