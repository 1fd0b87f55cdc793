/*
 * Versioned profile names for the kinds of output destination host. The -v1 suffix is part of each
 * stored value.
 */
namespace Lorsabex.Core.Destinations;

public static class DestinationHostProfiles
{
    public const string NativeApplication = "native-application-v1";
    public const string FocusedField = "uia-structural-v1";
    public const string BrowserAddressBar = "browser-host-registry-v1";
}
