using Lorsabex.Core.Updates;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Serializes the inner update operations so that one operation completes or
/// fails before the next begins, including disposal of that operation's
/// payload that fires synchronously on its last progress report (a repeated
/// update signal must not overlap the prior package's disposal — the
/// duplicate-disposal race).
/// </summary>
public sealed class SerializedUpdateService : IUpdateService
{
    private readonly IUpdateService _inner;
    /// <summary>
    /// One permit, so at most one inner operation, checks included, runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    public SerializedUpdateService(IUpdateService inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>
    /// Property reads bypass the gate and may run during an operation.
    /// </summary>
    public Version CurrentVersion => _inner.CurrentVersion;

    public bool IsUpdateSupported => _inner.IsUpdateSupported;

    public Task<UpdateInfo?> CheckForUpdatesAsync()
        => RunExclusiveAsync(() => _inner.CheckForUpdatesAsync());

    public Task ApplyUpdateAsync(UpdateInfo update, IProgress<int>? progress = null)
        => RunExclusiveAsync(() => _inner.ApplyUpdateAsync(update, progress));

    public Task PrepareUpdateAsync(UpdateInfo update, IProgress<int>? progress = null)
        => RunExclusiveAsync(() => _inner.PrepareUpdateAsync(update, progress));

    public Task ApplyPreparedUpdateAsync(UpdateInfo update)
        => RunExclusiveAsync(() => _inner.ApplyPreparedUpdateAsync(update));

    // The inner operation runs under the gate, so concurrent update requests
    // cannot overlap one another.
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // The wait takes no token, so a queued request cannot be cancelled and waits for every
        // earlier one.
        await _operationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The gate is held until the returned task completes, not merely until it starts.
            await operation().ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private async Task<T> RunExclusiveAsync<T>(Func<Task<T>> operation)
    {
        await _operationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }
}
