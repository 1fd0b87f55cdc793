/*
 * Classifies a browser address as a known destination site by exact match on its normalized DNS
 * host. ClassifyAddress first runs TryParseSupportedAddress, which accepts only http or https
 * addresses without credentials or a non-default port, or a bare host name, to which it adds
 * https. The host then goes through NormalizeDnsHost before the ExactHosts lookup. An unparseable
 * address yields ValueUnreadable, and an unlisted host yields NotSupported.
 */
using System.Globalization;
using Lorsabex.Core.Destinations;

namespace Lorsabex.DestinationHost;

internal readonly record struct BrowserHostClassification(
    DestinationSite Site,
    DestinationDetectionReason Reason,
    DestinationDetectionConfidence Confidence)
{
    /// <summary>
    /// Builds a result with no site and no confidence, keeping only the reason it failed.
    /// </summary>
    public static BrowserHostClassification Unknown(DestinationDetectionReason reason) =>
        new(DestinationSite.Unknown, reason, DestinationDetectionConfidence.None);
}

internal static class BrowserHostRegistry
{
    /// <summary>
    /// Used as the default ProfileVersion of BrowserAddressInspection, tying each result to this
    /// host table.
    /// </summary>
    internal const string ProfileVersion = "browser-host-registry-v1";

    // Exact DNS host names only. Lookalikes and subdomains never match.
    private static readonly IReadOnlyDictionary<string, DestinationSite> ExactHosts =
        new Dictionary<string, DestinationSite>(StringComparer.Ordinal)
        {
            ["mail.google.com"] = DestinationSite.Gmail,
            ["outlook.office.com"] = DestinationSite.OutlookWeb,
            ["outlook.office365.com"] = DestinationSite.OutlookWeb,
            ["outlook.live.com"] = DestinationSite.OutlookWeb,
            ["mail.gmx.com"] = DestinationSite.GmxMail,
            ["mail.yahoo.com"] = DestinationSite.YahooMail,
            ["mail.proton.me"] = DestinationSite.ProtonMail,
            ["reddit.com"] = DestinationSite.Reddit,
            ["www.reddit.com"] = DestinationSite.Reddit,
            ["www.linkedin.com"] = DestinationSite.LinkedIn,
            ["x.com"] = DestinationSite.X,
            ["www.x.com"] = DestinationSite.X,
            ["www.instagram.com"] = DestinationSite.Instagram,
            ["www.tiktok.com"] = DestinationSite.TikTok,
            ["web.whatsapp.com"] = DestinationSite.WhatsAppWeb,
            ["discord.com"] = DestinationSite.DiscordWeb,
            ["app.slack.com"] = DestinationSite.SlackWeb,
            ["teams.microsoft.com"] = DestinationSite.TeamsWeb,
            ["docs.google.com"] = DestinationSite.GoogleWorkspace,
            ["www.notion.so"] = DestinationSite.Notion,
            ["notion.so"] = DestinationSite.Notion,
            ["github.com"] = DestinationSite.GitHub,
            ["www.github.com"] = DestinationSite.GitHub,
            ["gitlab.com"] = DestinationSite.GitLab,
        };

    public static BrowserHostClassification ClassifyAddress(string address)
    {
        if (!TryParseSupportedAddress(address, out Uri? uri))
        {
            return BrowserHostClassification.Unknown(DestinationDetectionReason.ValueUnreadable);
        }

        // TryParseSupportedAddress sets uri whenever it returns true, so uri is not null here.
        string? host = NormalizeDnsHost(uri!.IdnHost);
        if (host is null || !ExactHosts.TryGetValue(host, out DestinationSite site))
        {
            return BrowserHostClassification.Unknown(DestinationDetectionReason.NotSupported);
        }

        return new BrowserHostClassification(
            site,
            DestinationDetectionReason.None,
            DestinationDetectionConfidence.High);
    }

    private static bool TryParseSupportedAddress(string? address, out Uri? uri)
    {
        uri = null;
        // Surrounding whitespace makes the address fail instead of being trimmed, so " github.com"
        // is unreadable.
        if (string.IsNullOrWhiteSpace(address) ||
            !string.Equals(address, address.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        string candidate = address;
        if (!candidate.Contains("://", StringComparison.Ordinal))
        {
            // Portable address bars commonly omit their default scheme. Accept only a bare
            // DNS host, never path, query, fragment, credentials, or a caller-controlled
            // explicit port.
            if (candidate.IndexOfAny(['/', '\\', '?', '#', '@', ':']) >= 0 ||
                Uri.CheckHostName(candidate.TrimEnd('.')) != UriHostNameType.Dns)
            {
                return false;
            }

            candidate = "https://" + candidate;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? parsed) ||
            parsed is null)
        {
            return false;
        }

        uri = parsed;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.HostNameType != UriHostNameType.Dns ||
            !uri.IsDefaultPort)
        {
            return false;
        }

        // Ensures the host that ClassifyAddress will later normalize again is still a valid DNS
        // name.
        return NormalizeDnsHost(uri.IdnHost) is not null;
    }

    private static string? NormalizeDnsHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        try
        {
            // Converts Unicode labels to their ASCII form and drops trailing dots, then
            // lowercases. For example, "Mail.Google.com" becomes "mail.google.com", which matches
            // the ordinal table keys.
            string ascii = new IdnMapping()
                .GetAscii(host)
                .TrimEnd('.')
                .ToLowerInvariant();
            return Uri.CheckHostName(ascii) == UriHostNameType.Dns
                ? ascii
                : null;
        }
        catch (ArgumentException)
        {
            // IdnMapping throws ArgumentException for names it cannot convert. These are treated
            // as having no usable host.
            return null;
        }
    }
}
