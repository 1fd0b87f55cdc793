using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorsabex.Core.Destinations;
using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows.Destinations;

/// <summary>
/// Observes the dictation destination through the out-of-process DestinationHost: starts it with a private pipe
/// and a nonce, checks the nonce of its hello, sends one inspection request at a time with its deadline, and
/// starts it again after it exits. Every failure, and observation switched off, yields an unknown context.
/// </summary>
public sealed class SupervisedDestinationContextService : IDestinationContextService, IDisposable
{
    private const int MaximumDeadlineMilliseconds = 400;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly IForegroundWindowService _foregroundWindowService;
    private readonly Func<bool> _observationEnabled;
    private readonly Func<bool> _browserObservationEnabled;
    private readonly string _hostExecutablePath;
    private readonly IDestinationHostProcessLauncher _launcher;
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private readonly object _sync = new();
    private Task<HostConnection?>? _connection;
    private long _generation;
    private bool _disposed;

    public SupervisedDestinationContextService(
        IForegroundWindowService foregroundWindowService,
        Func<bool> observationEnabled,
        string hostExecutablePath,
        Func<bool>? browserObservationEnabled = null)
        : this(foregroundWindowService, observationEnabled, hostExecutablePath, browserObservationEnabled, new ProcessDestinationHostLauncher())
    {
    }

    internal SupervisedDestinationContextService(
        IForegroundWindowService foregroundWindowService,
        Func<bool> observationEnabled,
        string hostExecutablePath,
        Func<bool>? browserObservationEnabled,
        IDestinationHostProcessLauncher launcher)
    {
        _foregroundWindowService = foregroundWindowService ?? throw new ArgumentNullException(nameof(foregroundWindowService));
        _observationEnabled = observationEnabled ?? throw new ArgumentNullException(nameof(observationEnabled));
        _hostExecutablePath = hostExecutablePath ?? throw new ArgumentNullException(nameof(hostExecutablePath));
        _browserObservationEnabled = browserObservationEnabled ?? (() => false);
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
    }

    public bool IsObservationEnabled => !_disposed && _observationEnabled();

    public DestinationContext CreateInitialContext(DestinationObservationId observation, DateTimeOffset observedAt) =>
        DestinationContext.Unknown(observation, observedAt);

    public async Task<DestinationContext> ObserveAsync(
        DestinationObservationId observation,
        DateTimeOffset observedAt,
        int timeoutMilliseconds,
        CancellationToken cancellationToken = default)
    {
        var unknown = DestinationContext.Unknown(observation, observedAt);
        if (!IsObservationEnabled || timeoutMilliseconds <= 0)
            return unknown;

        var target = _foregroundWindowService.GetForegroundTargetInfo();
        if (target.Handle == IntPtr.Zero || target.ProcessId <= 0)
            return unknown;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(timeoutMilliseconds);
        try
        {
            await _requestGate.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return unknown;
        }

        HostConnection? connection = null;
        try
        {
            connection = await GetConnection().WaitAsync(timeout.Token).ConfigureAwait(false);
            if (connection is null)
                return unknown;

            var flags = DestinationHostInspectionFlags.NativeApplication | DestinationHostInspectionFlags.FocusedField;
            if (_browserObservationEnabled())
                flags |= DestinationHostInspectionFlags.BrowserAddressBar;

            var request = new DestinationHostInspectionRequest
            {
                RequestId = Guid.NewGuid().ToString("D"),
                Observation = observation,
                TargetWindowHandle = target.Handle,
                ExpectedProcessId = target.ProcessId,
                ExpectedProcessStartTimeUtcTicks = target.ProcessStartTimeUtcTicks,
                DeadlineMilliseconds = Math.Min(timeoutMilliseconds, MaximumDeadlineMilliseconds),
                Flags = flags,
            };
            await DestinationHostProtocolChannel.WriteRequestAsync(connection.Pipe, request, timeout.Token).ConfigureAwait(false);
            var reply = await DestinationHostProtocolChannel.ReadReplyAsync(connection.Pipe, timeout.Token).ConfigureAwait(false);
            if (reply is null
                || reply.ProtocolVersion != DestinationHostProtocol.Version
                || reply.RequestId != request.RequestId
                || reply.Status == DestinationHostReplyStatus.TimedOut)
            {
                // The host ends after an expired deadline; a closed or foreign reply ends the connection too.
                Restart(connection);
                return unknown;
            }

            return reply.Status == DestinationHostReplyStatus.Completed
                && reply.Context is { } context
                && context.Observation == observation
                ? context
                : unknown;
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or IOException
            or InvalidDataException or JsonException or ObjectDisposedException)
        {
            if (connection is not null)
                Restart(connection);
            return unknown;
        }
        finally
        {
            _requestGate.Release();
        }
    }

    public void Dispose()
    {
        Task<HostConnection?>? connection;
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            connection = _connection;
            _connection = null;
        }

        if (connection is { IsCompletedSuccessfully: true, Result: { } current })
            current.Dispose();
        else
            _ = connection?.ContinueWith(static task => task.Result?.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    private Task<HostConnection?> GetConnection()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_connection is { IsCompleted: true } completed
                && (!completed.IsCompletedSuccessfully || completed.Result is not { IsAlive: true }))
            {
                if (completed.IsCompletedSuccessfully)
                    completed.Result?.Dispose();
                _connection = null;
            }

            return _connection ??= ConnectAsync(++_generation);
        }
    }

    private void Restart(HostConnection connection)
    {
        connection.Dispose();
        lock (_sync)
        {
            if (_disposed || _connection is not { IsCompletedSuccessfully: true } current || current.Result != connection)
                return;
            _connection = _observationEnabled() ? ConnectAsync(++_generation) : null;
        }
    }

    private async Task<HostConnection?> ConnectAsync(long generation)
    {
        var pipeName = $"Lorsabex.DestinationHost.{Environment.ProcessId}.{generation}.{Guid.NewGuid():N}";
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        IDestinationHostProcess? process = null;
        try
        {
            process = _launcher.Start(_hostExecutablePath, pipeName, nonce);
            using var connectTimeout = new CancellationTokenSource(ConnectTimeout);
            await pipe.WaitForConnectionAsync(connectTimeout.Token).ConfigureAwait(false);
            var hello = await DestinationHostProtocolChannel.ReadHelloAsync(pipe, connectTimeout.Token).ConfigureAwait(false);
            if (hello is not null
                && hello.ProtocolVersion == DestinationHostProtocol.Version
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hello.InstanceNonce), Encoding.UTF8.GetBytes(nonce)))
            {
                return new HostConnection(pipe, process);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidDataException
            or JsonException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }

        new HostConnection(pipe, process).Dispose();
        return null;
    }

    private sealed class HostConnection(NamedPipeServerStream pipe, IDestinationHostProcess? process) : IDisposable
    {
        public NamedPipeServerStream Pipe { get; } = pipe;

        public bool IsAlive => Pipe.IsConnected && process is { HasExited: false };

        public void Dispose()
        {
            try
            {
                if (process is { HasExited: false })
                    process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                process?.Dispose();
                Pipe.Dispose();
            }
        }
    }
}

/// <summary>Starts the real DestinationHost executable.</summary>
internal sealed class ProcessDestinationHostLauncher : IDestinationHostProcessLauncher
{
    public IDestinationHostProcess Start(string executablePath, string pipeName, string nonce)
    {
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
        };
        startInfo.ArgumentList.Add("--pipe");
        startInfo.ArgumentList.Add(pipeName);
        startInfo.ArgumentList.Add("--nonce");
        startInfo.ArgumentList.Add(nonce);
        return new HostProcess(Process.Start(startInfo)
            ?? throw new InvalidOperationException("The destination host did not start."));
    }

    private sealed class HostProcess(Process process) : IDestinationHostProcess
    {
        public bool HasExited => process.HasExited;

        public void Kill() => process.Kill();

        public void Dispose() => process.Dispose();
    }
}
