/*
 * Carries out the primary action for an app-control result. For an expired, mandatory-update or
 * access-denied status it first tries an in-app update; if none is found or the attempt throws, it
 * falls back to opening the result's action URL, or else reports no action.
 */
using System.Diagnostics;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Updates;

namespace Lorsabex.App.Windows.Services;

public sealed class AppControlActionHandler
{
    private readonly Action<string> _openExternalUrl;

    public AppControlActionHandler(Action<string>? openExternalUrl = null)
    {
        // A caller may supply its own URL opener; without one, the URL is handed to the system
        // shell.
        _openExternalUrl = openExternalUrl ?? OpenExternalUrl;
    }

    public async Task<AppControlActionOutcome> ExecutePrimaryActionAsync(
        AppControlResult result,
        IUpdateService updateService,
        IProgress<int>? progress = null)
    {
        // A null or unsupported update service skips straight to the URL path; the
        // null-conditional check keeps a null service from throwing.
        if (ShouldUseInAppUpdate(result) && updateService?.IsUpdateSupported == true)
        {
            try
            {
                DebugLog.Log($"[AppControl] Attempting in-app update for status {result.Status}.");
                var update = await updateService.CheckForUpdatesAsync();
                if (update is not null)
                {
                    await updateService.ApplyUpdateAsync(update, progress);
                    return AppControlActionOutcome.AppliedInPlaceUpdate;
                }

                DebugLog.Log("[AppControl] No Velopack update available during forced update flow. Falling back to external action.");
            }
            catch (Exception ex)
            {
                DebugLog.Log("[AppControl] In-app update failed: " + ex.Message + ". Falling back to external action.");
            }
        }

        // Whitespace-only URLs count as absent, giving NoAction instead of launching an empty
        // target.
        if (!string.IsNullOrWhiteSpace(result.ActionUrl))
        {
            _openExternalUrl(result.ActionUrl);
            return AppControlActionOutcome.OpenedExternalAction;
        }

        return AppControlActionOutcome.NoAction;
    }

    internal static bool ShouldUseInAppUpdate(AppControlResult result)
    {
        return result.Status is AppControlStatus.Expired
            or AppControlStatus.MandatoryUpdateRequired
            or AppControlStatus.AccessDenied;
    }

    private static void OpenExternalUrl(string url)
    {
        // Shell execution opens the URL with its default handler rather than running it as a
        // program.
        Process.Start(new ProcessStartInfo(url)
        {
            UseShellExecute = true
        });
    }
}
