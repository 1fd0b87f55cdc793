/*
 * Returns snapshots of the active microphone inputs asynchronously and exposes a DevicesChanged
 * event. It also defines whether a fallback uses the Windows default device or keeps the current
 * selection.
 */
using System.Threading;

namespace Lorsabex.App.Windows.Services;

internal interface IMicrophoneDeviceService
{
    event EventHandler? DevicesChanged;

    Task<IReadOnlyList<MicrophoneDeviceSnapshot>> GetActiveInputsAsync(CancellationToken cancellationToken = default);
}

public enum MicrophoneFallbackMode
{
    WindowsDefault,
    KeepSelection
}
