/*
 * Keeps the device token that the proxy issues for this device ID, stored in SecureStorage
 * alongside the ID it was issued for. The constructor loads the token only if that stored ID
 * matches the current one. On a mismatch it drops the token and records the old ID as a marker, so
 * the next RegisterIfNeededAsync sends a migration request naming it. After a successful
 * registration, the token and ID are stored and the marker is removed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tordedex.Helpers;

namespace Tordedex.Services;

/// Register device with proxy, cache device token in SecureStorage.
public class DeviceTokenManager
{
    private readonly SecureStorage _storage;
    private readonly string _deviceId;
    /// <summary>
    /// Null means registration is still needed. It is set only by LoadCachedToken or by a
    /// successful registration.
    /// </summary>
    private string? _cachedToken;

    public DeviceTokenManager(SecureStorage storage, string deviceId)
    {
        _storage = storage;
        _deviceId = deviceId;
        LoadCachedToken();
    }

    public string? GetCachedToken() => _cachedToken;

    /// Register device if not already cached. Returns device token.
    public async Task<string?> RegisterIfNeededAsync(ProxyClient proxy, string appToken)
    {
        if (_cachedToken != null) return _cachedToken;

        Serilog.Log.Information("[DEVICE] Registering device with proxy");

        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", appToken);

            // Normalize device ID (remove dashes)
            var normalizedId = _deviceId.Replace("-", "");

            // Check if migration needed (device ID changed)
            var oldDeviceId = _storage.Get("migrated_from_device_id");
            object requestBody;
            if (oldDeviceId != null)
            {
                // Migration request
                var normalizedOldId = oldDeviceId.Replace("-", "");
                requestBody = new
                {
                    device_id = normalizedId,
                    platform = "windows",
                    migrated_from = normalizedOldId
                };
            }
            else
            {
                // Regular registration
                requestBody = new
                {
                    device_id = normalizedId,
                    platform = "windows"
                };
            }

            var content = new StringContent(
                JsonSerializer.Serialize(requestBody),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            // Only BaseUrl is taken from proxy. The request goes out on this local client with the
            // app token as the Bearer credential.
            var response = await http.PostAsync($"{proxy.BaseUrl}/register-device", content);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                Serilog.Log.Error("[DEVICE] Registration failed: {Status} {Body}", response.StatusCode, body);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws when "token" is absent. The catch below turns that into a null
            // result, and nothing is stored.
            var token = doc.RootElement.GetProperty("token").GetString();
            if (token == null) return null;

            // Storing the ID with the token lets the next constructor detect a changed ID.
            _storage.Set("device_token", token);
            _storage.Set("device_token_device_id", _deviceId);
            _cachedToken = token;

            // Clean up migration marker after successful registration
            _storage.Delete("migrated_from_device_id");

            Serilog.Log.Information("[DEVICE] Registration successful");
            return token;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[DEVICE] Registration failed");
            return null;
        }
    }

    private void LoadCachedToken()
    {
        var cachedDeviceId = _storage.Get("device_token_device_id");

        // If device ID changed, mark for migration and invalidate token
        if (cachedDeviceId != _deviceId)
        {
            if (cachedDeviceId != null)
            {
                Serilog.Log.Warning("[DEVICE] Device ID mismatch ({Old} != {New}), marking for migration",
                    cachedDeviceId, _deviceId);
                // The marker lasts until a registration succeeds. Because device_token_device_id
                // is deleted below, later runs see null here and leave the marker as it is.
                _storage.Set("migrated_from_device_id", cachedDeviceId);
            }
            _storage.Delete("device_token");
            _storage.Delete("device_token_device_id");
            _cachedToken = null;
            return;
        }

        _cachedToken = _storage.Get("device_token");
    }
}
