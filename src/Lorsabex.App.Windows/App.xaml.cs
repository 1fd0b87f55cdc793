/*
 * Runs the app-control and telemetry lifecycle of the WPF application, plus a few dashboard and
 * tray helpers. At startup a thread-pool task asks the app-control service for status, starts
 * monitoring, then returns to the dispatcher to store the refreshed acceleration policy and either
 * notify about an update or enforce a blocking status. Shutdown goes through RequestShutdown,
 * which moves to the UI thread and hands the shutdown coordinator an async cleanup step and a
 * final step that closes windows and calls Shutdown. A one-shot watchdog timer forces the process
 * to exit if that path stalls. OnExit repeats the cancellation and disposal steps, and Interlocked
 * exchanges on the owned fields keep each resource from being disposed twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.App.Windows.Views;
using Lorsabex.Core;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Acceleration.FieldEvidence;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Platform;
using Lorsabex.Platform.Windows;
using H.NotifyIcon;
using BalloonIcon = H.NotifyIcon.Core.NotificationIcon;
using MessageBox = System.Windows.MessageBox;

namespace Lorsabex.App.Windows;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Returns at once: the refresh runs on the thread pool and its task is discarded. Every
    /// exception is caught inside the lambda, so the discarded task never faults unobserved. With
    /// no app-control service there is nothing to refresh.
    /// </summary>
    private void StartStartupAppControlRemoteRefresh()
    {
        if (_appControlService == null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                DebugLog.LogDiagnostic(
                    "startup_remote_policy_refresh_started",
                    "[App] Startup remote app-control refresh started.",
                    properties: new Dictionary<string, object?>
                    {
                        ["process_start_to_remote_policy_refresh_started_ms"] = ElapsedStartupMilliseconds()
                    });
                // This stopwatch times only the CheckStatusAsync round trip, while
                // ElapsedStartupMilliseconds measures from process start. Both values are logged
                // so network latency can be told apart from startup position.
                var remoteRefreshStopwatch = Stopwatch.StartNew();
                var result = await _appControlService.CheckStatusAsync(AppControlCheckContext.Startup);
                remoteRefreshStopwatch.Stop();
                DebugLog.LogDiagnostic(
                    "startup_remote_policy_refresh_completed",
                    $"[App] Startup remote app-control refresh completed with status {result.Status}.",
                    properties: new Dictionary<string, object?>
                    {
                        ["duration_ms"] = ElapsedMilliseconds(remoteRefreshStopwatch),
                        ["process_start_to_remote_policy_refresh_completed_ms"] = ElapsedStartupMilliseconds(),
                        ["status"] = result.Status.ToString()
                    });
                // Called on the thread-pool thread before the dispatcher hop, with the refresh
                // interval carried in the result.
                StartAppControlMonitoring(result.PolicyRefreshInterval);
                // The policy fields, tray balloons, dialogs and enforcement all touch UI-owned
                // state, so they run on the WPF dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    // Runs before the status switch, so blocking statuses still store the new
                    // policy. ApplyRefreshedAccelerationPolicy itself then skips backend
                    // reconciliation for those statuses.
                    ApplyRefreshedAccelerationPolicy(result);
                    switch (result.Status)
                    {
                        // Non-blocking statuses: isStartup is false, so the user gets a tray
                        // balloon but never the modal "update required soon" dialog. An automatic
                        // update is then scheduled with a trigger name that identifies this path.
                        case AppControlStatus.UpdateRecommended:
                        case AppControlStatus.UpdateRequiredOnRestart:
                            NotifyForNonBlockingAppControlResult(result, isStartup: false);
                            ScheduleAutomaticUpdateForPolicy(result, "startup-remote-app-control");
                            break;

                        // Blocking statuses are enforced immediately. Any other status, such as a
                        // plain allowed result, matches no case and needs no UI action.
                        case AppControlStatus.MandatoryUpdateRequired:
                        case AppControlStatus.Expired:
                        case AppControlStatus.AccessDenied:
                            DebugLog.Log($"[App] Immediate app-control enforcement triggered by startup remote refresh: {result.Status}");
                            EnforceBlockingAppControlResult(result);
                            break;
                    }
                });
            }
            catch (OperationCanceledException)
            {
                DebugLog.Log("[App] Startup remote app-control refresh cancelled.");
            }
            catch (Exception ex)
            {
                // A failure is logged twice: once as a plain line and once as a structured Warning
                // diagnostic carrying the SERVICE-APPCONTROL-001 code. Startup continues either
                // way.
                DebugLog.Log("[App] Startup remote app-control refresh failed: " + ex.Message);
                DebugLog.LogDiagnostic(
                    "startup_remote_policy_refresh_failed",
                    "[App] Startup remote app-control refresh failed: " + ex.GetType().Name + ": " + ex.Message,
                    severity: LogSeverity.Warning,
                    category: LogCategory.Engine,
                    component: "App",
                    result: "failure",
                    errorCode: "SERVICE-APPCONTROL-001");
            }
        });
    }

    private long ElapsedStartupMilliseconds()
    {
        return ElapsedMilliseconds(_startupStopwatch);
    }

    private static long ElapsedMilliseconds(Stopwatch stopwatch)
    {
        // The cast truncates rather than rounds, so 12.9 ms is logged as 12.
        return (long)stopwatch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Stores the refreshed acceleration policy and its provenance. It re-runs backend
    /// initialization for the active model only when AppStartupPolicy reports that reevaluation is
    /// needed.
    /// </summary>
    private void ApplyRefreshedAccelerationPolicy(AppControlResult result)
    {
        // Must be computed before the fields are overwritten below, because it compares the old
        // policy and provenance against the new ones.
        var provenanceChanged = AppStartupPolicy.ShouldReevaluateAccelerationAfterPolicyRefresh(
            _accelerationPolicy,
            _accelerationPolicyProvenance,
            result.AccelerationPolicy,
            result.AccelerationPolicyProvenance);
        _accelerationPolicy = result.AccelerationPolicy;
        _accelerationPolicyProvenance = result.AccelerationPolicyProvenance;
        // Stops here when nothing relevant changed, or when the status is blocking and enforcement
        // will take over instead of reconciliation.
        if (!provenanceChanged
            || result.Status is
                AppControlStatus.MandatoryUpdateRequired
                    or AppControlStatus.Expired
                    or AppControlStatus.AccessDenied)
        {
            return;
        }

        var activeModel = _modelManager?.ActiveModel;
        // Reconciles only a running session whose loaded artifact is still the active model; any
        // other state has no loaded backend that matches this model.
        if (activeModel == null
            || _dictationSession == null
            || !ModelArtifactIdentity.IsSame(_loadedModelArtifact, activeModel))
        {
            return;
        }

        var runtimeResolution = _modelManager.GetModelRuntimeResolution(activeModel.Id);
        var activePath = runtimeResolution?.Path;
        // The runtime path may be either a single file or a directory. A blank or vanished path
        // aborts without logging.
        if (string.IsNullOrWhiteSpace(activePath)
            || (!File.Exists(activePath) && !Directory.Exists(activePath)))
        {
            return;
        }

        DebugLog.LogDiagnostic(
            "acceleration_policy_refresh_reconciliation_queued",
            "[App] Signed acceleration policy changed; queuing active-model backend reconciliation.");
        // policyRefresh: true marks this initialization as caused by a policy change rather than
        // by a user preference change.
        StartAccelerationInitializationInBackground(
            activeModel,
            activePath,
            runtimeResolution?.Context,
            policyRefresh: true);
    }

    /// <summary>
    /// A null, zero or negative interval falls back to DefaultAppControlMonitorInterval, and
    /// anything below one minute is raised to one minute. For example, 30 seconds becomes 1 minute
    /// and 5 minutes stays 5 minutes.
    /// </summary>
    private static TimeSpan NormalizeAppControlInterval(TimeSpan? interval)
    {
        if (interval is null || interval <= TimeSpan.Zero)
        {
            return DefaultAppControlMonitorInterval;
        }

        return interval.Value < TimeSpan.FromMinutes(1)
            ? TimeSpan.FromMinutes(1)
            : interval.Value;
    }

    private void NotifyForNonBlockingAppControlResult(AppControlResult result, bool isStartup)
    {
        // The deduplication key combines status, latest version, minimum supported version and
        // message. A refresh that returns exactly the same result again produces no second balloon
        // or dialog.
        var notificationKey = $"{result.Status}|{result.LatestVersion}|{result.MinimumSupportedVersion}|{result.Message}";
        if (notificationKey == _lastAppControlNotificationKey)
        {
            return;
        }

        // The key is stored before the switch, so any status, including ones that show nothing,
        // replaces it. A later repeat of an earlier result that was shown will therefore notify
        // again.
        _lastAppControlNotificationKey = notificationKey;

        switch (result.Status)
        {
            case AppControlStatus.UpdateRecommended:
                // Falls back to generic text when the policy supplies no message.
                var recommendedMessage = result.Message ?? "A newer Lorsabex version is available.";
                DebugLog.Log($"[App] Update recommended. Cached policy: {result.WasCachedPolicyUsed}");
                ShowTrayBalloon("Lorsabex update available", recommendedMessage, BalloonIcon.Info);
                break;

            case AppControlStatus.UpdateRequiredOnRestart:
                var requiredMessage = result.Message ?? "An update is required before the next launch.";
                DebugLog.Log($"[App] Update required on restart. Cached policy: {result.WasCachedPolicyUsed}");
                ShowTrayBalloon("Lorsabex update required", requiredMessage, BalloonIcon.Warning);

                // The modal dialog appears only on the startup path. The remote refresh always
                // passes false and relies on the balloon alone.
                if (isStartup)
                {
                    LorsabexMessageBox.Show(
                        requiredMessage + "\n\nYou can continue for now. Please update before restarting Lorsabex to keep access uninterrupted.",
                        "Lorsabex - Update Required Soon",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                break;
        }
    }

    /// <summary>
    /// Does nothing when the tray icon is absent or already disposed during shutdown. Display
    /// failures are logged and swallowed so a notification can never break its caller.
    /// </summary>
    private void ShowTrayBalloon(string title, string message, BalloonIcon icon)
    {
        try
        {
            _trayIcon?.ShowNotification(title, message, icon);
        }
        catch (Exception ex)
        {
            DebugLog.Log("[App] Failed to show tray balloon: " + ex.Message);
        }
    }

    private void HandleCriticalError(Exception ex)
    {
        // Exceptions raised while an intentional shutdown is tearing things down are logged and
        // dropped rather than treated as crashes.
        if (_shutdownCoordinator.IsShutdownRequested)
        {
            DebugLog.Log("[App] Exception ignored during intentional shutdown: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }

        // Reentrancy guard: while the flag is set, an exception raised inside this handler (for
        // example from the dialog) returns here instead of recursing.
        if (_isHandlingCriticalError)
        {
            return;
        }

        _isHandlingCriticalError = true;

        try
        {
            // The artifact write has its own try so that its failure still lets the log lines and
            // user dialog run. Its failure log records only the exception type name.
            try
            {
                var artifact = new CrashArtifactService().Write(ex, "unhandled-exception");
                DebugLog.LogDiagnostic(
                    "crash_artifact_written",
                    "[App] Privacy-safe crash artifact " + artifact.ArtifactId + " was written.",
                    LogSeverity.Error,
                    LogCategory.System,
                    "App",
                    "written",
                    properties: new Dictionary<string, object?>
                    {
                        ["artifactId"] = artifact.ArtifactId
                    });
            }
            catch (Exception artifactException)
            {
                DebugLog.LogDiagnostic(
                    "crash_artifact_write_failed",
                    "[App] Crash artifact write failed: " + artifactException.GetType().Name + ".",
                    LogSeverity.Error,
                    LogCategory.System,
                    "App",
                    "failed",
                    errorCode: "DIAG-CRASH-001");
            }

            DebugLog.Log("[App] CRITICAL ERROR: " + ex.GetType().Name + ": " + ex.Message);
            DebugLog.Log("[App] STACK TRACE: " + ex.StackTrace);
            DebugLog.Log($"[App] EXCEPTION DETAILS: {ex}");

            LorsabexMessageBox.Show($"Lorsabex couldn't continue and needs to close. Please restart the app, or contact support if this keeps happening.", "Lorsabex needs to close", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The finally block guarantees shutdown with exit code 1 even if logging or the dialog
            // throws.
            RequestShutdown("critical-error", 1);
        }
    }

    internal void RequestShutdown(string source, int exitCode = 0)
    {
        // Callers on other threads re-post the whole call to the dispatcher asynchronously and
        // return at once. The coordinator is therefore only touched from the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RequestShutdown(source, exitCode));
            return;
        }

        _shutdownCoordinator.Request(
            source,
            cancellationToken => BeginIntentionalShutdownAsync(source, exitCode, cancellationToken),
            () => CompleteIntentionalShutdown(exitCode));
    }

    /// <summary>
    /// The order matters. The dashboard flag is set first, then the watchdog is armed so a hang in
    /// any later step still ends the process. The tray menu is closed and the icon disposed before
    /// background work is cancelled, and only then is usage data drained and the session-end event
    /// sent.
    /// </summary>
    private async Task BeginIntentionalShutdownAsync(string source, int exitCode, CancellationToken cancellationToken)
    {
        // Mark the dashboard as an intentional shutdown before window teardown.
        if (_dashboardWindow != null)
        {
            _dashboardWindow.IsIntentionalShutdown = true;
        }

        StartShutdownWatchdog(source, exitCode);
        await DismissTrayContextMenuAsync();
        DisposeTrayIcon();
        CancelBackgroundWork();

        // No recorder means no drain. Otherwise WaitAsync bounds the wait by the coordinator's
        // token, and on cancellation the drain is simply no longer awaited.
        var drain = _usageSessionRecorder?.DrainAsync();
        if (drain != null)
        {
            try
            {
                await drain.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        // Receives the same token, so session-end telemetry also gives up when the cleanup window
        // runs out.
        await TrackSessionEndTelemetryAsync(cancellationToken);
    }

    private async Task DismissTrayContextMenuAsync()
    {
        var contextMenu = _trayIcon?.ContextMenu;
        if (contextMenu?.IsOpen == true)
        {
            // Clear WPF popup, keyboard, and capture state before the native
            // NotifyIcon window is destroyed.
            contextMenu.IsOpen = false;
        }

        // Give the dispatcher a cycle to finish routing the context-menu
        // dismissal before the tray icon is disposed.
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
    }

    private void CompleteIntentionalShutdown(int exitCode)
    {
        // The collection is snapshotted with ToArray because closing a window removes it from
        // Application.Windows during enumeration.
        var windows = Windows.Cast<Window>().ToArray();
        foreach (var window in windows)
        {
            try
            {
                // Each close is isolated so one window that throws does not keep the others open
                // or skip Shutdown.
                window.Close();
            }
            catch (Exception ex)
            {
                DebugLog.Log($"[App] Window close failed during shutdown for {window.GetType().Name}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        Shutdown(exitCode);
    }

    private void StartShutdownWatchdog(string source, int exitCode)
    {
        // The ??= assignment means only the first shutdown request creates the timer, so later
        // requests keep the original source and exit code. The infinite period makes the timer
        // fire once, after ShutdownWatchdogTimeout.
        _shutdownWatchdog ??= new Timer(_ =>
        {
            try
            {
                DebugLog.Log($"[App] Shutdown watchdog expired. Source: {source}. Forcing process exit with code {exitCode}.");
            }
            finally
            {
                // The exit sits in finally so a logging failure cannot prevent the forced exit.
                Environment.Exit(exitCode);
            }
        }, null, ShutdownWatchdogTimeout, Timeout.InfiniteTimeSpan);
    }

    private void DisposeTrayIcon()
    {
        // Interlocked.Exchange takes ownership of the icon, so it is disposed once even though
        // both BeginIntentionalShutdownAsync and OnExit call this method.
        var trayIcon = Interlocked.Exchange(ref _trayIcon, null);
        if (trayIcon == null)
        {
            return;
        }

        try
        {
            // Hide before disposal so later shell work cannot target a disposing icon.
            trayIcon.Visibility = Visibility.Collapsed;
            trayIcon.Dispose();
        }
        catch (Exception ex)
        {
            DebugLog.Log("[App] Tray icon disposal failed during shutdown: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Each field is nulled after it is stopped or disposed, so the second call made from OnExit
    /// finds nothing left to release.
    /// </summary>
    private void CancelBackgroundWork()
    {
        _workdayStreakTimer?.Stop();
        _workdayStreakTimer = null;

        _sessionHeartbeatTimer?.Dispose();
        _sessionHeartbeatTimer = null;

        _telemetryFlushTimer?.Dispose();
        _telemetryFlushTimer = null;

        CancelAndDispose(ref _appControlMonitorCancellation);
        CancelAndDispose(ref _accelerationInitializationCancellation);
        CancelAndDispose(ref _modelSwitchDebounceCancellation);

        _automaticUpdateCoordinator?.Dispose();
        _automaticUpdateCoordinator = null;

        _viewModel?.CancelForShutdown();
    }

    private static void CancelAndDispose(ref CancellationTokenSource? cancellation)
    {
        // The exchange gives a single caller the source. Cancel runs before Dispose so token
        // listeners observe cancellation before the source goes away.
        var owned = Interlocked.Exchange(ref cancellation, null);
        owned?.Cancel();
        owned?.Dispose();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _uiHangMonitor?.Dispose();
        _uiHangMonitor = null;
        CancelBackgroundWork();
        _automaticFieldEvidenceCoordinator?.Dispose();
        _automaticFieldEvidenceCoordinator = null;
        DisposeTrayIcon();

        // A 0-to-1 exchange on an int flag: the first OnExit runs this block and any later call
        // skips it.
        if (Interlocked.Exchange(ref _shutdownResourcesDisposed, 1) == 0)
        {
            if (_hotkeyController != null)
            {
                // Unsubscribes before disposing the controller so no recovery event can reach the
                // app during teardown.
                _hotkeyController.UiRecoveryRequested -= OnRecordingUiRecoveryRequested;
            }
            _hotkeyController?.Dispose();
            _dictationSession?.Dispose();
            (_overlayController as IDisposable)?.Dispose();

            _singleInstanceService?.Dispose();
            _singleInstanceService = null;
            DisposeServices();
        }
        base.OnExit(e);
    }

    private void DisposeServices()
    {
        // Exchange to null makes disposal happen once; a second call finds null and returns.
        var services = Interlocked.Exchange(ref _services, null);
        if (services == null)
        {
            return;
        }

        try
        {
            // Async disposal is preferred when the provider supports it, and is waited on
            // synchronously because OnExit is synchronous. A provider implementing neither
            // interface is left as is.
            switch (services)
            {
                case IAsyncDisposable asyncDisposable:
                    asyncDisposable.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    break;
                case IDisposable disposable:
                    disposable.Dispose();
                    break;
            }
        }
        catch (Exception ex)
        {
            DebugLog.LogDiagnostic(
                "service_provider_disposal_failed",
                "[App] Service-provider disposal failed during shutdown: " + ex.GetType().Name + ".",
                LogSeverity.Warning,
                LogCategory.System,
                "App",
                "failure");
        }
    }

    private bool IsTelemetryConsentEnabled()
    {
        // True only when settings are loaded and PrivateMode is false; when _settings is null, the
        // nullable comparison yields false.
        return _settings?.PrivateMode == false;
    }

    private void QueueMinimalStartupTelemetry()
    {
        // Runs on the thread pool; the method catches its own exceptions, so the discarded task
        // cannot fault unobserved.
        _ = Task.Run(TrackSuccessfulLaunchTelemetryAsync);
    }

    private async Task TrackSuccessfulLaunchTelemetryAsync()
    {
        if (_telemetryService == null)
        {
            return;
        }

        try
        {
            var appVersion = ApplicationVersionInfo.GetDisplayVersion();
            // Events are queued in order (first run, the app_installed lifecycle event, then
            // session start) with fixed platform and channel strings, and the queue is flushed
            // after all three.
            await _telemetryService.TrackInstallFirstRunAsync(appVersion, "win-x64", "alpha");
            await _telemetryService.TrackAppLifecycleAsync("app_installed", appVersion, "win-x64", "alpha");
            await _telemetryService.TrackAppSessionStartAsync(_appSessionId, appVersion, "win-x64", "alpha");
            await _telemetryService.ProcessQueueAsync();
        }
        catch (Exception telemetryEx)
        {
            DebugLog.LogDiagnostic(
                "minimal_startup_telemetry_failed",
                "[App] Minimal startup telemetry failed: " + telemetryEx.GetType().Name + ": " + telemetryEx.Message,
                LogSeverity.Warning,
                LogCategory.System,
                "App",
                "failure",
                "PERSIST-TELEMETRY-002");
        }
    }

    private void ScheduleAutomaticUpdateForPolicy(AppControlResult result, string trigger)
    {
        EnsureAutomaticUpdateCoordinator();
        // The call is started and not awaited, so the dispatcher continues at once.
        _automaticUpdateCoordinator?.CheckAndInstallForPolicyAsync(result, trigger);
    }

    private void StartTelemetryHeartbeat()
    {
        // Any earlier timer is disposed first so a restart does not leave two heartbeats running.
        // The first tick comes after one full interval, then it repeats at the same interval.
        _sessionHeartbeatTimer?.Dispose();
        _sessionHeartbeatTimer = new Timer(_ => _ = TrackSessionHeartbeatTelemetryAsync(), null, TelemetryHeartbeatInterval, TelemetryHeartbeatInterval);
    }

    private void StartTelemetryQueueFlush()
    {
        _telemetryFlushTimer?.Dispose();
        // Same restart pattern as the heartbeat. Each tick runs on a timer thread and its task is
        // discarded.
        _telemetryFlushTimer = new Timer(_ => _ = FlushTelemetryQueueAsync(), null, TelemetryQueueFlushInterval, TelemetryQueueFlushInterval);
    }

    private async Task TrackSessionHeartbeatTelemetryAsync()
    {
        if (_telemetryService == null)
        {
            return;
        }

        var appVersion = ApplicationVersionInfo.GetDisplayVersion();
        // Queues the heartbeat, then flushes the queue straight away.
        await _telemetryService.TrackAppSessionHeartbeatAsync(_appSessionId, appVersion, "win-x64", "alpha");
        await _telemetryService.ProcessQueueAsync();
    }

    private async Task FlushTelemetryQueueAsync()
    {
        if (_telemetryService == null)
        {
            return;
        }

        try
        {
            await _telemetryService.ProcessQueueAsync();
        }
        catch (Exception telemetryEx)
        {
            DebugLog.LogDiagnostic(
                "telemetry_queue_flush_failed",
                "[App] Telemetry queue flush failed: " + telemetryEx.GetType().Name + ": " + telemetryEx.Message,
                LogSeverity.Warning,
                LogCategory.System,
                "App",
                "failure",
                "PERSIST-TELEMETRY-002");
        }
    }

    private async Task TrackSessionEndTelemetryAsync(CancellationToken cancellationToken)
    {
        if (_telemetryService == null)
        {
            return;
        }

        try
        {
            var appVersion = ApplicationVersionInfo.GetDisplayVersion();
            // Both awaits are bounded by the shutdown token. When it fires, the event is only
            // logged as deferred; the underlying telemetry calls are not cancelled.
            await _telemetryService.TrackAppSessionEndAsync(_appSessionId, appVersion, "win-x64", "alpha")
                .WaitAsync(cancellationToken);
            await _telemetryService.ProcessQueueAsync().WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            DebugLog.Log("[App] Session-end telemetry exceeded the shutdown cleanup window and was deferred.");
        }
        catch (Exception telemetryEx)
        {
            DebugLog.Log("[App] Session-end telemetry deferred or skipped: " + telemetryEx.GetType().Name + ": " + telemetryEx.Message);
        }
    }

    private void OnRecordingUiRecoveryRequested(object? sender, RecordingUiRecoveryRequestedEventArgs e)
    {
        // A local copy keeps the null check and the Update call on the same instance.
        var overlayController = _overlayController;
        if (overlayController == null)
        {
            return;
        }

        DebugLog.LogDiagnostic(
            "overlay_forced_idle",
            "[App] Forcing overlay to idle after UI state validation. reason=" + e.Reason,
            LogSeverity.Warning,
            LogCategory.Engine,
            "App",
            "recovered");

        // Forces the overlay straight to Idle with no extra payload, whatever state it believed it
        // was in.
        overlayController.Update(new OverlayUpdate(OverlayState.Idle, null, null));
    }

    private Task ShowMicrophoneRecoveryAsync(DictationErrorEventArgs error)
    {
        // Marshals to the dispatcher and returns a task that completes when the UI work finishes.
        // Without a dashboard window nothing is shown.
        return Dispatcher.InvokeAsync(() =>
        {
            if (_dashboardWindow == null)
            {
                return;
            }

            // A missing capture error kind is treated as Unknown.
            var content = MicrophoneRecoveryContentFactory.Create(
                error.AudioCaptureErrorKind ?? AudioCaptureErrorKind.Unknown,
                error.ErrorCode);
            _dashboardWindow.ShowMicrophoneRecovery(
                content,
                _settings?.PreferredAudioInputDeviceId,
                SavePreferredMicrophone);
            WindowManagementService.ActivateWindow(_dashboardWindow);
        }).Task;
    }

    /// <summary>
    /// Touches the dashboard directly without marshaling, so it must run on the UI thread, as WPF
    /// requires.
    /// </summary>
    private void ShowMicrophoneSetup()
    {
        if (_dashboardWindow == null)
        {
            return;
        }

        var content = MicrophoneRecoveryContentFactory.Create(AudioCaptureErrorKind.Unknown);
        _dashboardWindow.ShowMicrophoneRecovery(
            content,
            _settings?.PreferredAudioInputDeviceId,
            SavePreferredMicrophone);
        WindowManagementService.ActivateWindow(_dashboardWindow);
    }

    private void SavePreferredMicrophone(string deviceId, string? deviceName)
    {
        // Does nothing until both settings and the view model exist. Otherwise the selection is
        // applied to settings and then saved through the view model.
        if (_settings == null || _viewModel == null)
        {
            return;
        }

        MicrophonePreference.ApplySelection(_settings, deviceId, deviceName);
        _viewModel.SaveSettings();
    }

    private void ShowDiagnostics()
    {
        // ShowDiagnostics can be called from a worker thread — always
        // marshal onto the WPF dispatcher before touching any WPF object.
        void ShowOnUi()
        {
            // Declared outside the try so the catch can dispose a view model that was built before
            // window creation failed.
            DiagnosticsViewModel? viewModel = null;
            try
            {
                // Only one Diagnostics window is kept open; a second request just brings it
                // forward.
                if (_diagnosticsWindow != null)
                {
                    _diagnosticsWindow.Activate();
                    return;
                }

                viewModel = new DiagnosticsViewModel(
                    _metricsRecorder ?? new MetricsRecorder("Lorsabex"),
                    _incidentStore,
                    () => _modelManager?.ActiveModel,
                    _telemetryService,
                    accelerationDiagnosticsProvider: BuildAccelerationDiagnosticsForSupportAsync,
                    fieldEvidenceExporter: CreateAccelerationFieldEvidenceAsync);
                _diagnosticsWindow = new DiagnosticsWindow();
                // Clearing the field on close lets the next request build a fresh window.
                _diagnosticsWindow.Closed += (s, e) => _diagnosticsWindow = null;
                _diagnosticsWindow.DataContext = viewModel;
                _diagnosticsWindow.Show();
                _diagnosticsWindow.Activate();
            }
            catch (Exception ex)
            {
                viewModel?.Dispose();
                DebugLog.Log("[App] Failed to open Diagnostics: " + ex.GetType().Name + ": " + ex.Message);
                LorsabexMessageBox.Show("Couldn't open Diagnostics.\n\n" + ex.Message, "Diagnostics Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Invoke is synchronous, so a worker-thread caller blocks until the window is shown or the
        // error dialog is dismissed.
        if (Dispatcher.CheckAccess())
            ShowOnUi();
        else
            Dispatcher.Invoke(ShowOnUi);
    }

    private void UpdateTrayStatus()
    {
        if (_viewModel == null || _trayIcon == null) return;

        // Private mode prefixes the tooltip, for example "Lorsabex - [PRIVATE] Ready" when Status
        // is "Ready".
        string statusPrefix = _viewModel.PrivateMode ? "[PRIVATE] " : "";
        _trayIcon.ToolTipText = $"Lorsabex - {statusPrefix}{_viewModel.Status}";
    }

    private void OnActivationHotkeyChangeRequested(object? sender, ActivationHotkeyChangeRequestedEventArgs e)
    {
        // Until the hotkey controller exists, the change is rejected with a retry message instead
        // of being queued.
        if (_hotkeyController == null)
        {
            e.Reject("Lorsabex is still initializing the current shortcut. Try again in a moment.");
            return;
        }

        // Registration runs on the UI thread. A worker-thread caller blocks in Invoke until the
        // result is known.
        var updated = Dispatcher.CheckAccess()
            ? _hotkeyController.TryUpdateActivationHotkey(e.Shortcut)
            : Dispatcher.Invoke(() => _hotkeyController.TryUpdateActivationHotkey(e.Shortcut));

        if (updated)
        {
            e.Accept();
        }
        else
        {
            e.Reject("That shortcut could not be registered. It may already be used by Windows or another app.");
        }
    }

    private void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only AccelerationPreference changes matter here; every other property change is ignored.
        if (e.PropertyName != nameof(MainViewModel.AccelerationPreference))
        {
            return;
        }

        DebugLog.LogDiagnostic(
            "acceleration_preference_changed",
            $"[App] Acceleration preference changed to {_settings?.AccelerationPreference}.");

        if (_settings?.AccelerationPreference == AccelerationPreference.CpuOnly)
        {
            // Switching to CPU-only cancels any pending acceleration initialization. It does not
            // return, so the reload check below still decides whether the loaded backend must
            // change.
            _accelerationInitializationCancellation?.Cancel();

            _dashboardViewModel?.AccelerationViewModel.SetStatusMessage("Acceleration test skipped. CPU-only transcription is active.");
        }

        var activeModel = _modelManager?.ActiveModel;
        if (activeModel == null)
        {
            return;
        }

        // PreferSpeed with an existing runtime path starts background acceleration initialization
        // and skips the reload check. A missing path falls through to the normal path decision.
        if (_settings?.AccelerationPreference == AccelerationPreference.PreferSpeed)
        {
            var runtimeResolution = _modelManager.GetModelRuntimeResolution(activeModel.Id);
            var activePath = runtimeResolution?.Path;

            if (!string.IsNullOrWhiteSpace(activePath) && (File.Exists(activePath) || Directory.Exists(activePath)))
            {
                StartAccelerationInitializationInBackground(activeModel, activePath, runtimeResolution?.Context);
                return;
            }
        }

        var pathDecision = DecidePathForCurrentAccelerationPolicy(activeModel);

        // The active model is reloaded only when AppStartupPolicy finds that the loaded model,
        // engine, backend, engine state or artifact no longer fit the path chosen for the current
        // policy.
        if (AppStartupPolicy.ShouldReloadForAccelerationPolicy(
                _loadedModelId,
                activeModel,
                _loadedEngineId,
                _activeBackendId,
                _dictationSession?.EngineState,
                pathDecision,
                ModelArtifactIdentity.IsSame(_loadedModelArtifact, activeModel)))
        {
            ScheduleActiveModelSwitch(activeModel);
        }
    }

    private static Version GetApplicationVersion()
    {
        return ApplicationVersionInfo.GetVersion();
    }

    private static Version NormalizeVersion(Version version)
    {
        var minor = Math.Max(version.Minor, 0);
        var build = version.Build >= 0 ? version.Build : 0;

        return new Version(version.Major, minor, build);
    }

}
