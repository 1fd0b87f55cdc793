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
using Microsoft.Web.WebView2.Core;
using Lorsabex.App.Windows.Data;
using Lorsabex.App.Windows.Licensing;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Mock;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Audio;
using Lorsabex.Core.Clipboard;
using Lorsabex.Core.Database;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Services;
using Lorsabex.Core.Text;
using Lorsabex.Core.Transcription;
using Lorsabex.Core.Updates;
using Lorsabex.Core.Configuration;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Usage;
using Lorsabex.Platform.Windows.Hotkeys;
using Lorsabex.Platform.Windows.Injection;
using Lorsabex.App.Windows.Dictionary;
using Lorsabex.App.Windows.Recorder;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.Translation;
using Lorsabex.App.Windows.UI;
using Lorsabex.App.Windows.UI.Views;
using Lorsabex.App.Windows.UI.ViewModels;
using TextPostProcessorEngine = Lorsabex.Core.Services.TextPostProcessor;
using Lorsabex.App.Windows.Stats.Tabs;

namespace Lorsabex.App.Windows
{
    public partial class App : System.Windows.Application
    {
        private async Task CheckWorkdayStreakMaintenanceAsync(IPersonalUsageQueryService queryService)
        {
            var settingsSnapshot = _settings;
            var now = DateTime.Now;
            if (_workdayStreakCheckInProgress || _shutdownCoordinator.IsShutdownRequested || settingsSnapshot == null)
            {
                return;
            }

            _workdayStreakCheckInProgress = true;
            try
            {
                await queryService.AdvanceWorkdayStreakAsync(
                    DateTimeOffset.UtcNow,
                    settingsSnapshot.CollectPersonalUsage && !settingsSnapshot.PrivateMode,
                    default);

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
                settingsSnapshot.StreakReminderLastShownLocalDate = DateOnly.FromDateTime(now).ToString("yyyy-MM-dd");
                _viewModel?.SaveSettings();
            }
            catch (Exception ex)
            {
                DebugLog.LogDiagnostic(
                    "workday_streak_maintenance_failed",
                    "Could not advance the workday streak or check its reminder: " + ex.GetType().Name + ".",
                    LogSeverity.Warning,
                    category: "WorkdayStreak");
            }
            finally
            {
                _workdayStreakCheckInProgress = false;
            }
        }
    }
}
