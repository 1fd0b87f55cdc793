/*
 * Event arguments that hold one reason string, set at construction and read-only afterwards.
 */
namespace Lorsabex.App.Windows.Services;

internal sealed class RecordingUiRecoveryRequestedEventArgs : EventArgs
{
    public RecordingUiRecoveryRequestedEventArgs(string reason) => Reason = reason;

    public string Reason { get; }
}
