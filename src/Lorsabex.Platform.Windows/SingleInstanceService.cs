using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows;

public sealed class SingleInstanceService : ISingleInstanceService
{
    private Mutex? _mutex;
    private EventWaitHandle? _event;
    private bool _disposed;

    public bool TryAcquire(string identifier)
    {
        if (_mutex is not null)
            return true;

        // Creating the named mutex with initial ownership claims it for this process. If
        // createdNew is false, another process already holds the name, so this one is not the
        // first instance.
        _mutex = new Mutex(initiallyOwned: true, identifier, out var createdNew);
        if (!createdNew)
        {
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        return true;
    }

    public void SignalOtherInstance(string identifier)
    {
        using var existingEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            identifier + "-Event");
        existingEvent.Set();
    }

    public void WaitForSignal(string identifier, Action onSignal)
    {
        _event = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            identifier + "-Event");

        _ = Task.Run(() =>
        {
            try
            {
                while (!_disposed && _event is not null)
                {
                    // The 100 ms timeout lets the loop notice _disposed even when no signal ever
                    // arrives.
                    if (_event.WaitOne(100))
                        onSignal?.Invoke();
                }
            }
            catch (ObjectDisposedException) { }
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // ReleaseMutex throws if the calling thread doesn't own the mutex, for example when
        // Dispose runs on another thread. The handle is disposed either way.
        try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { /* not owned */ }
        _mutex?.Dispose();
        _mutex = null;

        var event_ = _event;
        _event = null;
        event_?.Dispose();
    }
}
