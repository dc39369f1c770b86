namespace Tordedex.Helpers;

public static class SystemMemory
{
    /// <summary>Total physical memory in GiB, or null when it cannot be read.</summary>
    public static double? GetTotalGiB()
    {
        try
        {
            // The GC reads the machine's physical memory size at start-up (GlobalMemoryStatusEx on
            // Windows), before any collection has run; 0 means it could not.
            var bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            return bytes > 0 ? bytes / (1024.0 * 1024 * 1024) : null;
        }
        catch
        {
            return null;
        }
    }
}
