using Lorsabex.Core.Platform;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Opens capture merely to wake hardware whose startup is dominated by driver
/// wake-up, then discards any warm-up audio.
/// </summary>
internal sealed class AudioCaptureStartupPrimer(Func<IAudioCaptureService> captureFactory)
{
    private readonly Func<IAudioCaptureService> _captureFactory =
        captureFactory ?? throw new ArgumentNullException(nameof(captureFactory));

    public async Task<bool> PrimeAsync(string? deviceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var capture = _captureFactory();

        try
        {
            // Start may block while the driver wakes, so it runs off the caller's thread; the
            // token only prevents a start that has not yet begun.
            await Task.Run(
                () => capture.Start(new AudioCaptureStartOptions(
                    false,
                    string.IsNullOrWhiteSpace(deviceId) ? null : deviceId)),
                cancellationToken).ConfigureAwait(false);
            return capture.IsCapturing;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                // Capture is always stopped, whatever the outcome; a failing stop must not replace
                // the result already chosen.
                await capture.StopAsync().ConfigureAwait(false);
            }
            catch
            {
                // Safely disposed by the enclosing using block.
            }
        }
    }
}
