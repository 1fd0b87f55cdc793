/*
 * Builds the changelog address, optionally narrowed to one release by a version query, and opens
 * it with the system's default handler, returning failure as a message.
 */
using System.Diagnostics;

namespace Lorsabex.App.Windows.Services;

internal static class ChangelogLinkService
{
    internal const string ChangelogBaseUrl = "https://product.example/changelog/";

    internal static Uri GetUri(Version? version = null)
    {
        if (version is null)
        {
            return new Uri(ChangelogBaseUrl);
        }

        var versionText = Uri.EscapeDataString(version.ToString(3));
        return new Uri($"{ChangelogBaseUrl}?version={versionText}");
    }

    internal static bool TryOpen(Version version, out string? errorMessage)
    {
        try
        {
            // Any exception, including one from GetUri, is caught and reported through
            // errorMessage.
            Process.Start(new ProcessStartInfo(GetUri(version).AbsoluteUri)
            {
                UseShellExecute = true,
            });
            errorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }
}
