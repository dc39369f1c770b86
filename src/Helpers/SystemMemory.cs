namespace Tordedex.Helpers;

public static class SystemMemory
{
    public static double? GetTotalGiB() => throw new NotImplementedException();
}
