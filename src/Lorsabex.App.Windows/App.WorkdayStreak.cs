/*
 * Advances the user's workday streak and then, if the reminder policy allows, shows a tray balloon
 * and records the local date it was shown. A flag stops a new run from starting while one is in
 * progress. Shutdown state and the tray icon are checked again after each await, because either
 * can change while the query service works. Any failure is logged as a warning and not rethrown.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using H.NotifyIcon;
using BalloonIcon = H.NotifyIcon.Core.NotificationIcon;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Updates;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Usage;
using Lorsabex.App.Windows.Startup;

namespace Lorsabex.App.Windows
{
    public partial class App : System.Windows.Application
    {
        private async Task CheckWorkdayStreakMaintenanceAsync(IPersonalUsageQueryService queryService)
        {
            // The settings object is read once so that every later step uses the same instance,
            // even if _settings is replaced during an await.
            var settingsSnapshot = _settings;
            var now = DateTime.Now;
            if (_workdayStreakCheckInProgress || _shutdownCoordinator.IsShutdownRequested || settingsSnapshot == null)
            {
                return;
            }

            // The flag is set before the first await and cleared in finally, so a run that fails
            // does not block later checks.
            _workdayStreakCheckInProgress = true;
            try
            {
                // The boolean argument is true only when personal usage collection is on and
                // private mode is off.
                await queryService.AdvanceWorkdayStreakAsync(
                    DateTimeOffset.UtcNow,
                    settingsSnapshot.CollectPersonalUsage && !settingsSnapshot.PrivateMode,
                    default);

                // The time is read again after each await so the policy judges the moment it
                // actually runs.
                now = DateTime.Now;
                if (_shutdownCoordinator.IsShutdownRequested
                    || _trayIcon is null
                    || !StreakReminderPolicy.CanCheck(settingsSnapshot, now))
                {
                    return;
                }

                var snapshot = await queryService.GetWorkdayStreakAsync(
                    DateTimeOffset.UtcNow,
                    settingsSnapshot.CollectPersonalUsage && !settingsSnapshot.PrivateMode,
                    default);

                now = DateTime.Now;
                if (_shutdownCoordinator.IsShutdownRequested
                    || _trayIcon is null
                    || !StreakReminderPolicy.ShouldNotify(settingsSnapshot, now, snapshot))
                {
                    return;
                }

                _trayIcon.ShowNotification(
                    "Lorsabex workday streak",
                    "Record 50 completed words before the workday ends to continue your streak.",
                    BalloonIcon.Info);
                // The date is stored as a yyyy-MM-dd string, and SaveSettings then persists it.
                settingsSnapshot.StreakReminderLastShownLocalDate = DateOnly.FromDateTime(now).ToString("yyyy-MM-dd");
                _viewModel?.SaveSettings();
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message.
                DebugLog.LogDiagnostic(
                    "workday_streak_maintenance_failed",
                    "Could not advance the workday streak or check its reminder: " + ex.GetType().Name + ".",
                    LogSeverity.Warning,
                    component: "WorkdayStreak");
            }
            finally
            {
                _workdayStreakCheckInProgress = false;
            }
        }
    }
}
