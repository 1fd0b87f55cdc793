/*
 * Microphone checking. TestAsync runs a single test on an optional device and can report levels,
 * while MonitorAsync sends both levels and results through two required progress callbacks. The
 * enums describe setup states and the quality of the signal.
 */
using NAudio.CoreAudioApi;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows.Services;

internal interface IMicrophoneTestService
{
    Task<MicrophoneTestResult> TestAsync(
        string? deviceId = null,
        IProgress<float>? levelProgress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The cancellation token comes before deviceId, so a positional call has to pass a token
    /// before it can name a device.
    /// </summary>
    Task MonitorAsync(
        IProgress<float> levelProgress,
        IProgress<MicrophoneTestResult> resultProgress,
        CancellationToken cancellationToken = default,
        string? deviceId = null);
}

internal enum MicrophoneSetupState
{
    PermissionBlocked,
    NoDevice,
    Listening,
    NoSignal,
    Working
}

internal enum MicrophoneSignalQuality
{
    Unknown,
    NoSignal,
    VeryQuiet,
    Ready,
    Clipping,
    HighBackgroundNoise
}
