/*
 * Runs the automatic update flow in the background: it checks for an update, downloads it, waits
 * until the app reports idle, shows a restart countdown and then applies the update. Public entry
 * points queue the flow on the thread pool under a token linked to a lifetime source that Dispose
 * cancels. A single-slot semaphore lets one flow run at a time, and triggers that overlap it are
 * logged and dropped rather than queued. After a failure the flow waits a delay that grows with
 * the failure count, still holding the gate, and the attempted version is written to settings when
 * settings are supplied.
 */
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Updates;

namespace Lorsabex.App.Windows.Services;

public sealed class AutomaticUpdateCoordinator : IDisposable
{
    private readonly IUpdateService _updateService;
    private readonly AppSettings? _settings;
    private readonly AppSettingsStore? _settingsStore;
    /// <summary>
    /// Polled before the restart; while it reports not idle, the flow keeps waiting.
    /// </summary>
    private readonly Func<AutomaticUpdateIdleState> _getIdleState;
    /// <summary>
    /// Receives the update and the countdown length in whole seconds just before the countdown
    /// delay starts.
    /// </summary>
    private readonly Action<UpdateInfo, int>? _notifyRestartCountdown;
    private readonly AutomaticUpdateOptions _options;
    /// <summary>
    /// Initial and maximum count of 1. It is taken without waiting and released in the finally
    /// block, so a second flow is rejected instead of blocked.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Dispose sets this to null, and the entry point treats null as disposed.
    /// </summary>
    private CancellationTokenSource? _lifetime = new();
    /// <summary>
    /// Version of the flow now in progress. It is cleared on failure and in the finally block.
    /// </summary>
    private Version? _activeVersion;
    /// <summary>
    /// Feeds GetRetryDelay, so each further failure lengthens the post-failure wait up to a cap of
    /// four times RetryDelay.
    /// </summary>
    private int _failureCount;

    /// <summary>
    /// Only updateService and getIdleState are required; missing options fall back to
    /// AutomaticUpdateOptions.Default.
    /// </summary>
    public AutomaticUpdateCoordinator(
        IUpdateService updateService,
        Func<AutomaticUpdateIdleState> getIdleState,
        AppSettings? settings = null,
        AppSettingsStore? settingsStore = null,
        Action<UpdateInfo, int>? notifyRestartCountdown = null,
        AutomaticUpdateOptions? options = null)
    {
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _getIdleState = getIdleState ?? throw new ArgumentNullException(nameof(getIdleState));
        _settings = settings;
        _settingsStore = settingsStore;
        _notifyRestartCountdown = notifyRestartCountdown;
        _options = options ?? AutomaticUpdateOptions.Default;
    }

    public Task CheckAndInstallIfAvailableAsync(string trigger, CancellationToken cancellationToken = default)
    {
        // The field is read once into a local, so a concurrent Dispose cannot null it between the
        // check and CreateLinkedTokenSource.
        var lifetime = _lifetime;
        if (lifetime is null)
        {
            return Task.CompletedTask;
        }

        // Cancels when either the caller's token or Dispose fires.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        // CancellationToken.None lets the delegate always start, so the linked source is always
        // disposed by the using block.
        return Task.Run(
            async () =>
            {
                using (linked)
                {
                    await CheckAndInstallCoreAsync(trigger, linked.Token).ConfigureAwait(false);
                }
            },
            CancellationToken.None);
    }

    public Task CheckAndInstallForPolicyAsync(
        AppControlResult result,
        string trigger,
        CancellationToken cancellationToken = default)
    {
        // Policy results that neither ask for an update nor name a latest version start no flow.
        if (!ShouldCheckForPolicy(result))
        {
            return Task.CompletedTask;
        }

        return CheckAndInstallIfAvailableAsync(trigger, cancellationToken);
    }

    private async Task CheckAndInstallCoreAsync(string trigger, CancellationToken cancellationToken)
    {
        // Checked before the gate is taken, so no release is needed on this path.
        if (!_updateService.IsUpdateSupported)
        {
            DebugLog.LogDiagnostic(
                "automatic_update_check_skipped",
                "Automatic update check skipped because updates are not supported.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                properties: new Dictionary<string, object?>
                {
                    ["trigger"] = trigger,
                });
            return;
        }

        // A zero timeout returns false at once if another flow holds the gate. An
        // already-cancelled token throws here, before the try, so the returned task ends cancelled
        // without reaching the catch blocks.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            DebugLog.LogDiagnostic(
                "automatic_update_check_skipped",
                "Automatic update check skipped because another automatic update flow is active.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                properties: new Dictionary<string, object?>
                {
                    ["trigger"] = trigger,
                });
            return;
        }

        try
        {
            DebugLog.LogDiagnostic(
                "automatic_update_check_started",
                "Automatic update check started.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                properties: new Dictionary<string, object?>
                {
                    ["trigger"] = trigger,
                });

            // The check and download take no token, so cancellation only takes effect at the later
            // waits.
            var update = await _updateService.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
            {
                DebugLog.LogDiagnostic(
                    "automatic_update_check_completed",
                    "No automatic update is available.",
                    category: LogCategory.System,
                    component: nameof(AutomaticUpdateCoordinator),
                    result: "no_update",
                    properties: new Dictionary<string, object?>
                    {
                        ["trigger"] = trigger,
                    });
                return;
            }

            if (_activeVersion == update.NewVersion)
            {
                DebugLog.LogDiagnostic(
                    "automatic_update_check_skipped",
                    $"Automatic update v{update.NewVersion} is already being handled.",
                    category: LogCategory.System,
                    component: nameof(AutomaticUpdateCoordinator),
                    properties: new Dictionary<string, object?>
                    {
                        ["trigger"] = trigger,
                        ["version"] = update.NewVersion.ToString(),
                    });
                return;
            }

            // Set before the download so a repeat trigger for the same version is recognised.
            _activeVersion = update.NewVersion;
            PersistAttempt(update);
            DebugLog.LogDiagnostic(
                "automatic_update_available",
                $"Automatic update available: v{update.NewVersion}.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                properties: new Dictionary<string, object?>
                {
                    ["trigger"] = trigger,
                    ["version"] = update.NewVersion.ToString(),
                    ["downloadSizeBytes"] = update.DownloadSizeBytes,
                    ["isDelta"] = update.IsDelta,
                });

            // Created inside Task.Run, where no synchronization context is normally present, so
            // progress callbacks run on the thread pool.
            var progress = new Progress<int>(percent => DebugLog.LogDiagnostic(
                "automatic_update_download_progress",
                $"Automatic update download progress: {percent}%.",
                severity: LogSeverity.Verbose,
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                properties: new Dictionary<string, object?>
                {
                    ["version"] = update.NewVersion.ToString(),
                    ["percent"] = percent,
                }));
            DebugLog.LogDiagnostic(
                "automatic_update_download_started",
                $"Automatic update download started for v{update.NewVersion}.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator));
            await _updateService.PrepareUpdateAsync(update, progress).ConfigureAwait(false);

            // The order is: wait for idle, run the countdown, then check idle again, because the
            // app may have become busy during the countdown. The second wait is not followed by
            // another countdown.
            await WaitForIdleAsync(update, cancellationToken).ConfigureAwait(false);
            await NotifyCountdownAsync(update, cancellationToken).ConfigureAwait(false);

            var idleState = _getIdleState();
            if (!idleState.IsIdle)
            {
                DebugLog.LogDiagnostic(
                    "automatic_update_waiting_for_idle",
                    $"Automatic update restart deferred because Lorsabex became busy: {idleState.Reason}.",
                    category: LogCategory.System,
                    component: nameof(AutomaticUpdateCoordinator),
                    properties: new Dictionary<string, object?>
                    {
                        ["version"] = update.NewVersion.ToString(),
                        ["reason"] = idleState.Reason,
                    });
                await WaitForIdleAsync(update, cancellationToken).ConfigureAwait(false);
            }

            DebugLog.LogDiagnostic(
                "automatic_update_restart_requested",
                $"Automatic update v{update.NewVersion} is restarting Lorsabex.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator));
            await _updateService.ApplyPreparedUpdateAsync(update).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from Dispose or the caller is logged only and does not count as a
            // failure.
            DebugLog.LogDiagnostic(
                "automatic_update_cancelled",
                "Automatic update flow was cancelled.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                properties: new Dictionary<string, object?>
                {
                    ["trigger"] = trigger,
                });
        }
        catch (Exception ex)
        {
            // Counts failures from the check, download or apply steps.
            _failureCount++;
            _activeVersion = null;
            DebugLog.LogDiagnostic(
                "automatic_update_failed",
                $"Automatic update failed: {ex.GetType().Name}: {ex.Message}",
                severity: LogSeverity.Error,
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                result: "failure",
                errorCode: "SERVICE-UPDATE-001",
                properties: new Dictionary<string, object?>
                {
                    ["trigger"] = trigger,
                    ["failureCount"] = _failureCount,
                });
            // The gate is still held, so triggers during this wait are skipped. With the defaults,
            // a third failure waits 45 minutes. If cancellation interrupts the wait, the exception
            // leaves the catch block, but finally still runs.
            await Task.Delay(_options.GetRetryDelay(_failureCount), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every path after the gate was taken, so the next trigger can start a fresh
            // flow.
            _activeVersion = null;
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns at once if already idle; otherwise it logs the reason and polls again every
    /// IdlePollInterval until idle or cancelled.
    /// </summary>
    private async Task WaitForIdleAsync(UpdateInfo update, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var idleState = _getIdleState();
            if (idleState.IsIdle)
            {
                return;
            }

            DebugLog.LogDiagnostic(
                "automatic_update_waiting_for_idle",
                $"Automatic update restart waiting for idle app state: {idleState.Reason}.",
                category: LogCategory.System,
                component: nameof(AutomaticUpdateCoordinator),
                properties: new Dictionary<string, object?>
                {
                    ["version"] = update.NewVersion.ToString(),
                    ["reason"] = idleState.Reason,
                });
            // Five seconds under the defaults.
            await Task.Delay(_options.IdlePollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task NotifyCountdownAsync(UpdateInfo update, CancellationToken cancellationToken)
    {
        // Rounds up so the callback never shows fewer seconds than the delay lasts, for example
        // 7.2 seconds gives 8. Zero or negative durations skip both the callback and the delay.
        var seconds = (int)Math.Ceiling(_options.RestartCountdown.TotalSeconds);
        if (seconds <= 0)
        {
            return;
        }

        _notifyRestartCountdown?.Invoke(update, seconds);
        await Task.Delay(_options.RestartCountdown, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing without settings. It changes the in-memory settings even when no store was
    /// given, and saves only when one was.
    /// </summary>
    private void PersistAttempt(UpdateInfo update)
    {
        if (_settings is null)
        {
            return;
        }

        _settings.LastAutomaticUpdateAttemptedVersion = update.NewVersion.ToString();
        _settings.LastAutomaticUpdateAttemptedAtUtc = DateTimeOffset.UtcNow;
        _settingsStore?.Save(_settings);
    }

    /// <summary>
    /// The `is ... or ...` pattern binds tighter than `||`, so this is true when the status is one
    /// of the three update statuses, or when LatestVersion is present whatever the status.
    /// </summary>
    private static bool ShouldCheckForPolicy(AppControlResult result)
    {
        return result.Status is AppControlStatus.UpdateRecommended
            or AppControlStatus.MandatoryUpdateRequired
            or AppControlStatus.UpdateRequiredOnRestart
            || result.LatestVersion is not null;
    }

    /// <summary>
    /// Cancelling the lifetime source cancels every linked token of running flows. Setting the
    /// field to null makes later entry calls return a completed task.
    /// </summary>
    public void Dispose()
    {
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
        _gate.Dispose();
    }
}

/// <summary>
/// Reason is logged while the flow waits; the static Idle instance gives callers a ready idle
/// value.
/// </summary>
public sealed record AutomaticUpdateIdleState(bool IsIdle, string Reason)
{
    public static AutomaticUpdateIdleState Idle { get; } = new(true, "idle");
}

/// <summary>
/// IdlePollInterval sets the idle polling gap, RestartCountdown the pause before the restart, and
/// RetryDelay the base of the post-failure wait.
/// </summary>
public sealed record AutomaticUpdateOptions(
    TimeSpan IdlePollInterval,
    TimeSpan RestartCountdown,
    TimeSpan RetryDelay)
{
    /// <summary>
    /// Five-second polling, eight-second countdown and a 15-minute base retry delay.
    /// </summary>
    public static AutomaticUpdateOptions Default { get; } = new(
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromMinutes(15));

    /// <summary>
    /// Clamps the count to the range 1 to 4 and multiplies the base delay by it. With the default
    /// 15 minutes, counts of 0 or 1 give 15 minutes, 2 gives 30, and 4 or more give 60.
    /// </summary>
    public TimeSpan GetRetryDelay(int failureCount)
    {
        var boundedFailureCount = Math.Clamp(failureCount, 1, 4);
        return TimeSpan.FromTicks(RetryDelay.Ticks * boundedFailureCount);
    }
}
