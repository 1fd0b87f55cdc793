namespace Lorsabex.App.Windows;

/// <summary>
/// Coordinates one bounded cleanup operation and the handoff that terminates
/// the process. Only the first shutdown request starts cleanup; later requests
/// are ignored. The timeout remains a hard ceiling: when it fires, cleanup is
/// cancelled and the handoff runs, so process termination cannot be delayed by
/// an unresponsive cleanup path.
/// </summary>
internal sealed class ShutdownCoordinator
{
    private readonly TimeSpan _cleanupTimeout;
    private readonly Action<string>? _log;
    private int _shutdownRequested;
    /// <summary>
    /// Awaiters of Completion are resumed asynchronously, not inline on the thread that calls
    /// TrySetResult in the handoff's finally.
    /// </summary>
    private readonly TaskCompletionSource _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ShutdownCoordinator(TimeSpan cleanupTimeout, Action<string>? log = null)
    {
        // A non-positive ceiling is rejected because Task.Delay treats -1 ms as infinite and
        // throws for other negative values.
        if (cleanupTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(cleanupTimeout));
        _cleanupTimeout = cleanupTimeout;
        _log = log;
    }

    public bool IsShutdownRequested => Volatile.Read(ref _shutdownRequested) != 0;

    public Task Completion => _completion.Task;

    /// <summary>
    /// Starts cleanup once; later requests are ignored. When the cleanup
    /// finishes or the timeout fires first, the handoff runs exactly once and
    /// the shutdown is then marked complete.
    /// </summary>
    public bool Request(
        string source,
        Func<CancellationToken, Task> cleanupAsync,
        Action completeShutdown)
    {
        ArgumentNullException.ThrowIfNull(cleanupAsync);
        ArgumentNullException.ThrowIfNull(completeShutdown);
        var normalizedSource = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim();
        // The atomic 0→1 flip lets exactly one caller proceed under concurrent requests. The flag
        // is never reset, so the coordinator is single-use.
        if (Interlocked.CompareExchange(ref _shutdownRequested, 1, 0) != 0)
        {
            _log?.Invoke($"Shutdown request ignored because shutdown is already in progress. Source: {normalizedSource}.");
            return false;
        }

        _log?.Invoke($"Shutdown requested. Source: {normalizedSource}.");
        // Not awaited; callers observe the end through Completion.
        _ = RunAsync(normalizedSource, cleanupAsync, completeShutdown);
        return true;
    }

    private async Task RunAsync(
        string source,
        Func<CancellationToken, Task> cleanupAsync,
        Action completeShutdown)
    {
        using var timeoutCancellation = new CancellationTokenSource();
        try
        {
            Task cleanupTask;
            try
            {
                // A synchronous throw or a null task counts as cleanup that finished at once, so
                // the handoff still runs.
                cleanupTask = cleanupAsync(timeoutCancellation.Token) ?? Task.CompletedTask;
            }
            catch (Exception exception)
            {
                _log?.Invoke($"Shutdown cleanup failed to start for source {source}: {exception.GetType().Name}: {exception.Message}");
                cleanupTask = Task.CompletedTask;
            }

            // The ceiling counts from when cleanupAsync returns; synchronous work it does before
            // returning is not bounded.
            var timeoutTask = Task.Delay(_cleanupTimeout);
            var completedTask = await Task.WhenAny(cleanupTask, timeoutTask);
            if (completedTask == timeoutTask)
            {
                timeoutCancellation.Cancel();
                _log?.Invoke($"Shutdown cleanup timed out after {_cleanupTimeout.TotalMilliseconds:0} ms. Source: {source}.");
                // Returning passes through the finally, so the handoff runs without waiting for
                // the abandoned cleanup; a later fault is only logged.
                ObserveFailure(cleanupTask, source);
                return;
            }

            try
            {
                await cleanupTask;
            }
            catch (OperationCanceledException)
            when (timeoutCancellation.IsCancellationRequested)
            {
                // Timeout causality is already logged; cancellation completion
                // must never cause a second handoff or hang shutdown.
            }
            catch (Exception exception)
            {
                _log?.Invoke($"Shutdown cleanup failed for source {source}: {exception.GetType().Name}: {exception.Message}");
            }
        }
        finally
        {
            try
            {
                // Runs on every path, including timeout. A throw is only logged, so Completion
                // still completes.
                completeShutdown();
            }
            catch (Exception exception)
            {
                _log?.Invoke($"Final shutdown handoff failed for source {source}: {exception.GetType().Name}: {exception.Message}");
            }
            finally
            {
                _completion.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Logs only faults; a success or cancellation after the timeout is ignored.
    /// </summary>
    private void ObserveFailure(Task task, string source)
        => task.ContinueWith(
            completed =>
            {
                var exception = completed.Exception?.GetBaseException();
                if (exception is not null)
                {
                    _log?.Invoke($"Timed-out shutdown cleanup later failed for source {source}: {exception.GetType().Name}: {exception.Message}");
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
            | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
}
