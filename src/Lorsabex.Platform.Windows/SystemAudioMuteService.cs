using NAudio.CoreAudioApi;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows;

/// <summary>
/// Mutes every active render endpoint while a mute is active, then returns each endpoint to its own
/// prior state. A refresh loop re-applies the mute every interval, so endpoints that appear or get
/// unmuted in the meantime are muted too.
/// </summary>
public sealed class SystemAudioMuteService : ISystemAudioMuteService
{
    public SystemAudioMuteService()
        : this(new WasapiRenderEndpointProvider(), DefaultRefreshInterval)
    {
    }

    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromMilliseconds(75);

    private readonly object _sync = new();
    private readonly IRenderEndpointProvider _endpointProvider;
    private readonly TimeSpan _refreshInterval;
    private Dictionary<string, bool>? _originalEndpointMuteStates;
    private CancellationTokenSource? _refreshCancellation;
    private Task? _refreshTask;
    private bool _isMuteActive;
    private bool _disposed;

    internal SystemAudioMuteService(
        IRenderEndpointProvider endpointProvider,
        TimeSpan? refreshInterval = null)
    {
        _endpointProvider = endpointProvider ?? throw new ArgumentNullException(nameof(endpointProvider));
        _refreshInterval = refreshInterval ?? DefaultRefreshInterval;
    }

    public void BeginMute()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_isMuteActive)
                return;

            // A fresh map for each mute session. It holds the first state seen for each endpoint
            // Id.
            _originalEndpointMuteStates = new Dictionary<string, bool>(StringComparer.Ordinal);
            _refreshCancellation = new CancellationTokenSource();
            _isMuteActive = true;
            // Mute right away, because the loop's first pass only runs one interval later.
            MuteRenderEndpoints();
            StartRefreshLoop(_refreshCancellation.Token);
        }
    }

    public void Restore()
    {
        CancellationTokenSource? cancellation;
        Task? refreshTask;
        Dictionary<string, bool>? originalEndpointMuteStates;
        lock (_sync)
        {
            if (!_isMuteActive)
                return;

            cancellation = _refreshCancellation;
            refreshTask = _refreshTask;
            originalEndpointMuteStates = _originalEndpointMuteStates;
            _refreshCancellation = null;
            _refreshTask = null;
            _originalEndpointMuteStates = null;
            _isMuteActive = false;
            cancellation?.Cancel();
        }

        // Wait outside the lock, since each refresh takes _sync. Holding it here would stall for
        // the full 1 s timeout.
        try
        {
            refreshTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(inner => inner is OperationCanceledException))
        {
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            cancellation?.Dispose();
        }

        if (originalEndpointMuteStates is { Count: > 0 })
            RestoreOriginalEndpointMuteStates(originalEndpointMuteStates);
    }

    private void RestoreOriginalEndpointMuteStates(
        IReadOnlyDictionary<string, bool> originalEndpointMuteStates)
    {
        IReadOnlyList<IRenderEndpoint> endpoints;
        try
        {
            endpoints = _endpointProvider.EnumerateActiveRenderEndpoints();
        }
        catch (Exception ex)
        {
            DebugLog.Log(
                $"[SystemAudioMuteService] Failed to enumerate audio endpoints for restore: {ex.Message}",
                severity: LogSeverity.Warning,
                category: LogCategory.Audio);
            return;
        }

        foreach (var endpoint in endpoints)
        {
            try
            {
                // Endpoints with no recorded state, such as ones attached after the last refresh,
                // are left as they are.
                if (originalEndpointMuteStates.TryGetValue(endpoint.Id, out var originalMuted))
                    endpoint.IsMuted = originalMuted;
            }
            catch (Exception ex)
            {
                DebugLog.Log(
                    $"[SystemAudioMuteService] Failed to restore audio endpoint '{endpoint.Id}' mute state: {ex.Message}",
                    severity: LogSeverity.Warning,
                    category: LogCategory.Audio);
            }
            finally
            {
                // Every enumeration yields new wrappers owned by the caller. Each one is disposed
                // even if setting its state fails.
                endpoint.Dispose();
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            // Set before Restore so BeginMute throws from here on. Restore itself doesn't check
            // _disposed.
            _disposed = true;
        }

        Restore();
        // The provider is disposed last, because Restore still enumerates through it.
        _endpointProvider.Dispose();
    }

    internal void RefreshMuteForActiveSessions()
    {
        lock (_sync)
        {
            if (!_isMuteActive)
                return;

            MuteRenderEndpoints();
        }
    }

    private void StartRefreshLoop(CancellationToken cancellationToken)
    {
        _refreshTask = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // On cancel, Task.Delay throws OperationCanceledException and the task ends as
                // cancelled. Restore accepts that as a normal stop.
                await Task.Delay(_refreshInterval, cancellationToken).ConfigureAwait(false);
                RefreshMuteForActiveSessions();
            }
        }, cancellationToken);
    }

    private void MuteRenderEndpoints()
    {
        // Null when no mute session is active.
        if (_originalEndpointMuteStates is null)
            return;

        IReadOnlyList<IRenderEndpoint> endpoints;
        try
        {
            endpoints = _endpointProvider.EnumerateActiveRenderEndpoints();
        }
        catch (Exception ex)
        {
            DebugLog.Log(
                $"[SystemAudioMuteService] Failed to enumerate audio endpoints: {ex.Message}",
                severity: LogSeverity.Warning,
                category: LogCategory.Audio);
            return;
        }

        foreach (var endpoint in endpoints)
        {
            try
            {
                // Record only on first sight. Later refresh passes see endpoints this service
                // already muted and must not store true as their original state.
                if (!_originalEndpointMuteStates.ContainsKey(endpoint.Id))
                    _originalEndpointMuteStates.Add(endpoint.Id, endpoint.IsMuted);
                endpoint.IsMuted = true;
            }
            catch (Exception ex)
            {
                DebugLog.Log(
                    $"[SystemAudioMuteService] Failed to mute audio endpoint '{endpoint.Id}': {ex.Message}",
                    severity: LogSeverity.Warning,
                    category: LogCategory.Audio);
            }
            finally
            {
                endpoint.Dispose();
            }
        }
    }
}

internal sealed class WasapiRenderEndpointProvider : IRenderEndpointProvider
{
    private readonly MMDeviceEnumerator _enumerator = new();

    public IReadOnlyList<IRenderEndpoint> EnumerateActiveRenderEndpoints()
    {
        // Only active output devices. Each MMDevice is wrapped, and the caller disposes the
        // wrapper.
        var endpoints = _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        var result = new List<IRenderEndpoint>();
        for (var index = 0; index < endpoints.Count; index++)
        {
            var endpoint = endpoints[index];
            result.Add(new WasapiRenderEndpoint(endpoint.ID, endpoint));
        }

        return result;
    }

    public void Dispose() => _enumerator.Dispose();
}

internal sealed class WasapiRenderEndpoint : IRenderEndpoint
{
    private readonly MMDevice _device;

    public WasapiRenderEndpoint(string id, MMDevice device)
    {
        Id = id;
        _device = device;
    }

    public string Id { get; }

    public bool IsMuted
    {
        get => _device.AudioEndpointVolume.Mute;
        set => _device.AudioEndpointVolume.Mute = value;
    }

    public void Dispose() => _device.Dispose();
}
