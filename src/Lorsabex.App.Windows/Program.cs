/*
 * Entry point with two modes. Arguments that mark a validation-host run execute only the backend
 * validation and exit with its code, with no UI. Otherwise Velopack lifecycle hooks are registered
 * first, user data is restored from the latest snapshot, and the WPF app starts.
 */
using Lorsabex.Platform.Windows.Acceleration;
using Velopack;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The validation host returns before Velopack or any UI is touched, and its result becomes
        // the process exit code.
        if (WhisperBackendValidationHost.IsHostInvocation(args))
        {
            Environment.ExitCode = WhisperBackendValidationHost
                .RunAsync(args)
                .GetAwaiter()
                .GetResult();
            return;
        }

        VelopackApp.Build()
            .OnAfterInstallFastCallback(version => TrackLifecycleFast("app_installed", version.ToString()))
            .OnAfterUpdateFastCallback(version => TrackLifecycleFast("app_updated", version.ToString()))
            .OnBeforeUninstallFastCallback(version => TrackLifecycleFast("app_uninstalled", version.ToString()))
            .Run();
        // The snapshot is restored before App is created, so the app reads the restored user data.
        UserDataLifecycleGuard.TryRestoreLatestSnapshot();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static void TrackLifecycleFast(string eventName, string appVersion)
    {
        // The snapshot is taken before telemetry and outside the try, so a telemetry failure
        // cannot prevent it.
        UserDataLifecycleGuard.TryCreateSnapshot(eventName, appVersion);
        try
        {
            // The call blocks so the event is sent before the hook callback returns.
            TelemetryService.TrackAppLifecycleFastCallbackAsync(eventName, appVersion).GetAwaiter().GetResult();
        }
        catch
        {
            // Never break Velopack install/update hook on telemetry failure.
        }
    }
}
