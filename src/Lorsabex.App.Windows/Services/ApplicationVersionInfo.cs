/*
 * Derives the application's version from the executing assembly, preferring the informational
 * version attribute and falling back to the assembly version, either as display text or as a
 * three-part Version.
 */
using System.Reflection;

namespace Lorsabex.App.Windows.Services;

public static class ApplicationVersionInfo
{
    public static string GetDisplayVersion()
    {
        var informationalVersion = GetInformationalVersion();
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Keeps only the text before the first '+', so "2.3.1+abc" becomes "2.3.1".
            return informationalVersion.Split('+', 2)[0];
        }

        var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        if (assemblyVersion is null)
        {
            return "1.0.0";
        }

        // A two-part assembly version such as 1.2 has Build -1, so it is shown as "1.2" rather
        // than with a negative part.
        return assemblyVersion.Build < 0
            ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}"
            : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
    }

    public static Version GetVersion()
    {
        var informationalVersion = GetInformationalVersion();
        // If the informational text does not parse, as with "2.3.1-beta", the assembly version is
        // used instead, and a missing one becomes 1.0.0.
        if (!string.IsNullOrWhiteSpace(informationalVersion) &&
            Version.TryParse(informationalVersion.Split('+', 2)[0], out var parsedVersion))
        {
            return NormalizeVersion(parsedVersion);
        }

        return NormalizeVersion(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0));
    }

    private static string? GetInformationalVersion()
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
    }

    private static Version NormalizeVersion(Version version)
    {
        return new Version(
            version.Major,
            Math.Max(version.Minor, 0),
            version.Build >= 0 ? version.Build : 0);
    }
}
