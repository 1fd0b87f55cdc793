using System.Threading.Channels;

namespace Lorsabex.Platform.Windows;

/// <summary>
/// Runs queued delegates one at a time, in order, on a single background STA thread.
/// </summary>
internal sealed class StaDispatcher : IDisposable
{
    private sealed class WorkItem
    {
        public required Action Execute { get; init; }
    }

    private readonly Channel<WorkItem> _channel = Channel.CreateUnbounded<WorkItem>(
        new UnboundedChannelOptions { SingleReader = true });

    private bool _disposed;

    public StaDispatcher()
    {
        var thread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = "Lorsabex-STA-Clipboard"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Continuations run asynchronously, so callers awaiting the task never resume inline on
        // the STA thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var reg = ct.Register(static state =>
        {
            var (tcs, ct) = ((TaskCompletionSource<T>, CancellationToken))state!;
            tcs.TrySetCanceled(ct);
        }, (tcs, ct));

        var workItem = new WorkItem
        {
            Execute = () =>
            {
                // Once dequeued, the item runs even if the token was already cancelled.
                // TrySetResult then has no effect, because the task is already cancelled.
                reg.Dispose();
                try
                {
                    tcs.TrySetResult(action());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }
        };

        _channel.Writer.TryWrite(workItem);
        return tcs.Task;
    }

    private void RunLoop()
    {
        while (true)
        {
            if (_channel.Reader.TryRead(out var item))
            {
                item.Execute();
            }
            else
            {
                // Blocks the STA thread until work arrives. False means the writer completed and
                // the queue is empty, which ends the loop.
                var moreWork = _channel.Reader.WaitToReadAsync().AsTask();
                moreWork.GetAwaiter().GetResult();
                if (!moreWork.Result)
                    break;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Items already queued are still drained by RunLoop before it exits.
        _channel.Writer.Complete();
    }
}
