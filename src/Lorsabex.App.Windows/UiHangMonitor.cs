/*
 * Flags a stalled UI thread: a DispatcherTimer on that thread stamps the time every 2 seconds,
 * while a thread-pool Timer checks every 5 seconds whether the stamp has stopped and aged past 15
 * seconds. The callback fires once per stall and re-arms only after the stamp moves; Dispose stops
 * both timers and makes late checks return early.
 */
using System.Windows.Threading;

namespace Lorsabex.App.Windows;

internal sealed class UiHangMonitor : IDisposable
{
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan HangThreshold = TimeSpan.FromSeconds(15);

    private readonly DispatcherTimer _heartbeatTimer;
    private readonly Timer _checkTimer;
    private readonly Action _onHangDetected;
    private long _lastHeartbeat = Environment.TickCount64;
    private long _lastObservedHeartbeat;
    private int _consecutiveMisses;
    private int _reported;
    private int _disposed;

    public UiHangMonitor(Dispatcher dispatcher, Action onHangDetected)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _onHangDetected = onHangDetected ?? throw new ArgumentNullException(nameof(onHangDetected));

        _heartbeatTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = HeartbeatInterval,
        };
        _heartbeatTimer.Tick += OnHeartbeat;
        _heartbeatTimer.Start();

        _checkTimer = new Timer(CheckHeartbeat, null, CheckInterval, CheckInterval);
    }

    /// <summary>
    /// Needs a stamp at least 15000 ms old, unchanged since the last check, plus a miss from that
    /// check: with the stamp frozen at 1000, the check at 16000 only records a miss and the one at
    /// 21000 qualifies.
    /// </summary>
    internal static bool IsHangCandidate(
        long now,
        long heartbeat,
        long previousHeartbeat,
        int consecutiveMisses)
        => now - heartbeat >= HangThreshold.TotalMilliseconds &&
            heartbeat == previousHeartbeat &&
            consecutiveMisses >= 1;

    private void OnHeartbeat(object? sender, EventArgs e)
        => Interlocked.Exchange(ref _lastHeartbeat, Environment.TickCount64);

    private void CheckHeartbeat(object? state)
    {
        if (Volatile.Read(in _disposed) != 0)
        {
            return;
        }

        var now = Environment.TickCount64;
        var heartbeat = Interlocked.Read(in _lastHeartbeat);
        var previousHeartbeat = Interlocked.Exchange(ref _lastObservedHeartbeat, heartbeat);

        if (!IsHangCandidate(now, heartbeat, previousHeartbeat, _consecutiveMisses))
        {
            // The first over-threshold check records one miss so the next can qualify, and a fresh
            // stamp clears it.
            _consecutiveMisses = now - heartbeat >= HangThreshold.TotalMilliseconds ? 1 : 0;
            if (heartbeat != previousHeartbeat)
            {
                // Reporting re-arms only after the stamp moves, so one stall calls back once.
                Interlocked.Exchange(ref _reported, 0);
            }
            return;
        }

        _consecutiveMisses++;
        if (Interlocked.Exchange(ref _reported, 1) == 0)
        {
            _onHangDetected();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _heartbeatTimer.Stop();
        _heartbeatTimer.Tick -= OnHeartbeat;
        _checkTimer.Dispose();
    }
}
