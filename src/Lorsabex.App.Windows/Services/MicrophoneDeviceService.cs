/*
 * Lists the active Windows audio capture endpoints through NAudio's Core Audio API, picks one by
 * preference, and turns endpoint notifications into one DevicesChanged event. The constructor
 * registers the instance with a long-lived enumerator that receives notifications. Each listing
 * call instead creates its own short-lived enumerator on a thread-pool task. Dispose unregisters
 * the callback, and the event is not raised once the disposed flag is set.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Lorsabex.App.Windows.Services;

internal sealed class MicrophoneDeviceService : IMicrophoneDeviceService, IMMNotificationClient, IDisposable
{
    private bool _disposed;
    private readonly MMDeviceEnumerator _notificationEnumerator = new();

    public event EventHandler? DevicesChanged;

    public MicrophoneDeviceService()
    {
        _notificationEnumerator.RegisterEndpointNotificationCallback(this);
    }

    /// <summary>
    /// Falls back in order: an exact ordinal match on preferredDeviceId, then the entry marked
    /// default, then the first entry. It returns null only for an empty list.
    /// </summary>
    internal static MicrophoneDeviceSnapshot? SelectInput(
        IReadOnlyList<MicrophoneDeviceSnapshot> devices,
        string? preferredDeviceId)
    {
        return devices.FirstOrDefault(device => string.Equals(device.Id, preferredDeviceId, StringComparison.Ordinal))
               ?? devices.FirstOrDefault(device => device.IsDefault)
               ?? devices.FirstOrDefault();
    }

    public Task<IReadOnlyList<MicrophoneDeviceSnapshot>> GetActiveInputsAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<MicrophoneDeviceSnapshot>>(() =>
        {
            // Task.Run's token only prevents a task that has not started yet, so this check
            // catches a cancellation that arrives after scheduling; nothing checks the token once
            // enumeration begins.
            cancellationToken.ThrowIfCancellationRequested();
            using var enumerator = new MMDeviceEnumerator();
            // Stays null when the default lookup throws, so the list is still returned without a
            // default marked.
            string? defaultId = null;
            try
            {
                // The default is read for the Communications role, not Console or Multimedia.
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                defaultId = defaultDevice.ID;
            }
            catch
            {
                // Enumeration can still be presented without a default marker.
            }

            try
            {
                // ToList runs the enumeration inside the try, so its errors are logged and produce
                // an empty list instead of a faulted task.
                return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .Select(device => new MicrophoneDeviceSnapshot(
                        IsAvailable: true,
                        Id: device.ID,
                        Name: device.FriendlyName,
                        IsDefault: string.Equals(device.ID, defaultId, StringComparison.Ordinal)))
                    .ToList();
            }
            catch (Exception exception)
            {
                Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
                    "microphone_device_enumeration_failed",
                    "[MicrophoneRecovery] Active input enumeration failed: " +
                        exception.GetType().Name + ": " + exception.Message,
                    Lorsabex.Core.Diagnostics.LogSeverity.Warning,
                    Lorsabex.Core.Diagnostics.LogCategory.System,
                    component: nameof(MicrophoneDeviceService),
                    result: "failure");
                return Array.Empty<MicrophoneDeviceSnapshot>();
            }
        }, cancellationToken);
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Render-side default changes are ignored here, but the added, removed and state-change
        // callbacks below forward events for any data flow.
        if (flow == DataFlow.Capture)
        {
            RaiseDevicesChanged();
        }
    }

    public void OnDeviceAdded(string pwstrDeviceId) => RaiseDevicesChanged();

    public void OnDeviceRemoved(string deviceId) => RaiseDevicesChanged();

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => RaiseDevicesChanged();

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before unregistering, so RaiseDevicesChanged drops any callbacks that
        // arrive during teardown.
        _disposed = true;
        _notificationEnumerator.UnregisterEndpointNotificationCallback(this);
        _notificationEnumerator.Dispose();
    }

    private void RaiseDevicesChanged()
    {
        if (!_disposed)
        {
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
