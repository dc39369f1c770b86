using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Serilog;

namespace Tordedex.Core;

/// <summary>
/// Reports microphones that are plugged in (or enabled) while the app runs to
/// <see cref="RecordingController.HandleNewAudioDevice"/>, which decides whether to switch to them.
/// </summary>
public sealed class HotDeviceWatcher : IMMNotificationClient, IDisposable
{
    private readonly RecordingController _controller;
    private readonly MMDeviceEnumerator _enumerator;
    private bool _disposed;

    public HotDeviceWatcher(RecordingController controller)
    {
        _controller = controller;
        _enumerator = new MMDeviceEnumerator();
        _enumerator.RegisterEndpointNotificationCallback(this);
        Log.Information("[HOTPLUG] Watching audio endpoints");
    }

    // A device seen for the first time is Added; one plugged in again (or enabled in Sound
    // settings) only changes state to Active. Both can arrive for the same plug; the controller's
    // own checks make the second call do nothing.
    public void OnDeviceAdded(string pwstrDeviceId) => Report(pwstrDeviceId);

    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
    {
        if (newState == DeviceState.Active) Report(deviceId);
    }

    public void OnDeviceRemoved(string deviceId) { }
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) { }
    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    private void Report(string deviceId)
    {
        // The callback must return quickly and must not release MMDevice objects, so the lookup
        // runs on the pool with its own enumerator.
        Task.Run(() =>
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDevice(deviceId);
                // Render endpoints (speakers, headphones) come through the same callback.
                if (device.DataFlow != DataFlow.Capture || device.State != DeviceState.Active) return;
                var name = device.FriendlyName;
                Log.Information("[HOTPLUG] Capture device active: {Name}", name);
                _controller.HandleNewAudioDevice(deviceId, name);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[HOTPLUG] Could not read new device {Id}", deviceId);
            }
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _enumerator.UnregisterEndpointNotificationCallback(this);
        _enumerator.Dispose();
    }
}
