/*
 * Declares an asynchronous contract that runs a validation request under a timeout and
 * cancellation token.
 */
namespace Lorsabex.Platform.Windows.Acceleration;

public interface IWhisperBackendValidationProcessRunner
{
    Task<WhisperBackendValidationProcessResult> RunAsync(
        WhisperBackendValidationProcessRequest request,
        TimeSpan timeout,
        CancellationToken ct);
}
