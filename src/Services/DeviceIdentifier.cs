/*
 * Supplies two identifiers. The first is a hardware UUID read from WMI, falling back to a random
 * GUID persisted in a file, and it is memoized in a static field for the process lifetime. The
 * second is a separate random analytics ID kept in SecureStorage.
 */
using System.IO;
using System.Management;

namespace Tordedex.Services;

public static class DeviceIdentifier
{
    private static string? _cachedUuid;

    /// Get hardware UUID via WMI. Falls back to persisted UUID if WMI fails.
    public static string GetHardwareUuid()
    {
        // Once a value is cached, calls return it without touching WMI or the fallback file.
        if (_cachedUuid != null) return _cachedUuid;

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var result in searcher.Get())
            {
                var uuid = result["UUID"]?.ToString();
                // Empty values and a UUID made entirely of F digits are skipped. If no row
                // qualifies, the loop ends and the fallback is used.
                if (!string.IsNullOrEmpty(uuid) && uuid != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                {
                    _cachedUuid = uuid;
                    return uuid;
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[DEVICE] WMI UUID query failed, using fallback");
        }

        _cachedUuid = GetOrCreateFallbackId();
        return _cachedUuid;
    }

    /// Get or create analytics UUID.
    public static string GetAnalyticsId(SecureStorage storage)
    {
        var existing = storage.Get("analytics_id");
        if (existing != null) return existing;

        var newId = Guid.NewGuid().ToString();
        storage.Set("analytics_id", newId);
        return newId;
    }

    private static string GetOrCreateFallbackId()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tordedex", "device-id");
        // An existing file wins, so the fallback ID stays the same across runs. Its contents are
        // trimmed but not validated.
        if (File.Exists(path))
            return File.ReadAllText(path).Trim();

        var newId = Guid.NewGuid().ToString();
        var dir = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, newId);
        return newId;
    }
}
