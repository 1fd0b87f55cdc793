namespace Lorsabex.Core.Platform;

/// <summary>
/// Service to prevent multiple instances of the WPF app from running simultaneously via a global Named Mutex.
/// </summary>
public interface ISingleInstanceService : IDisposable
{
    /// <summary>
    /// Attempts to acquire the global named mutex for the given identifier.
    /// </summary>
    bool TryAcquire(string identifier);

    /// <summary>
    /// Signals another running instance to bring itself to the foreground.
    /// </summary>
    void SignalOtherInstance(string identifier);

    /// <summary>
    /// Starts a background thread that listens for signals from other instances.
    /// When a signal is received, invokes the provided callback.
    /// </summary>
    void WaitForSignal(string identifier, Action onSignal);
}
