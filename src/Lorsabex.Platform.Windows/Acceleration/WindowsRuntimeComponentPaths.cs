/*
 * Builds the fixed directory paths where native acceleration runtimes are looked for: a bundled
 * tree under the application base directory and an installed tree under local application data,
 * each with directml and cuda subfolders. The enumerators yield them in a fixed order: base
 * directory first, then the installed folders, then the bundled ones.
 */
namespace Lorsabex.Platform.Windows.Acceleration;

internal static class WindowsRuntimeComponentPaths
{
    public static string BundledComponentRoot =>
        Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "AccelerationComponents",
            "win-x64");

    public static string DefaultInstallRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lorsabex",
            "AccelerationComponents",
            "win-x64");

    public static IEnumerable<string> EnumerateAppPrivateRuntimeDirectories()
    {
        yield return Path.Combine(DefaultInstallRoot, "directml");
        yield return Path.Combine(DefaultInstallRoot, "cuda");
    }

    public static IEnumerable<string> EnumerateBundledRuntimeDirectories()
    {
        // The bundled root itself is yielded as well as its two subfolders, unlike the installed
        // root.
        yield return BundledComponentRoot;
        yield return Path.Combine(BundledComponentRoot, "directml");
        yield return Path.Combine(BundledComponentRoot, "cuda");
    }

    public static IEnumerable<string> EnumerateRuntimeDirectories()
    {
        yield return AppDomain.CurrentDomain.BaseDirectory;
        foreach (string directory in EnumerateAppPrivateRuntimeDirectories())
            yield return directory;
        foreach (string directory in EnumerateBundledRuntimeDirectories())
            yield return directory;
    }
}
