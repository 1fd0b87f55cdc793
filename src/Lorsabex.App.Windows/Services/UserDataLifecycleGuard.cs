using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Keeps a copy of the user's data (settings, dictionary, history and usage databases under
/// %APPDATA%\Lorsabex) before install, update and uninstall hooks run, and puts the latest copy back
/// when the app starts and that data is gone.
/// </summary>
public static class UserDataLifecycleGuard
{
    internal const int SnapshotsToKeep = 3;
    private static readonly string[] UserDataPatterns = ["*.json", "*.db", "*.bak"];

    private static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorsabex");

    private static string DefaultSnapshotRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorsabex-UserDataSnapshots");

    public static bool TryCreateSnapshot(string eventName, string appVersion) =>
        TryCreateSnapshot(eventName, appVersion, DefaultDataDirectory, DefaultSnapshotRoot);

    public static bool TryRestoreLatestSnapshot() =>
        TryRestoreLatestSnapshot(DefaultDataDirectory, DefaultSnapshotRoot);

    internal static bool TryCreateSnapshot(string eventName, string appVersion, string dataDirectory, string snapshotRoot)
    {
        try
        {
            var files = EnumerateUserDataFiles(dataDirectory).ToList();
            if (files.Count == 0)
                return false;

            string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Sanitize(eventName)}_{Sanitize(appVersion)}";
            string snapshotDirectory = Path.Combine(snapshotRoot, name);
            Directory.CreateDirectory(snapshotDirectory);
            foreach (string file in files)
                File.Copy(file, Path.Combine(snapshotDirectory, Path.GetFileName(file)), overwrite: true);

            foreach (var old in ListSnapshots(snapshotRoot).Skip(SnapshotsToKeep))
                old.Delete(recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DebugLog.Log($"[UserDataLifecycleGuard] Snapshot before '{eventName}' failed: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning);
            return false;
        }
    }

    /// <summary>Restores the newest snapshot only when the data directory holds no user data at all.</summary>
    internal static bool TryRestoreLatestSnapshot(string dataDirectory, string snapshotRoot)
    {
        try
        {
            if (EnumerateUserDataFiles(dataDirectory).Any())
                return false;

            var latest = ListSnapshots(snapshotRoot).FirstOrDefault();
            if (latest == null)
                return false;

            Directory.CreateDirectory(dataDirectory);
            foreach (var file in latest.EnumerateFiles())
                file.CopyTo(Path.Combine(dataDirectory, file.Name), overwrite: false);

            DebugLog.Log($"[UserDataLifecycleGuard] Restored user data from snapshot '{latest.Name}'.", LogSeverity.Warning);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DebugLog.Log($"[UserDataLifecycleGuard] Restore failed: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning);
            return false;
        }
    }

    private static IEnumerable<string> EnumerateUserDataFiles(string dataDirectory) =>
        Directory.Exists(dataDirectory)
            ? UserDataPatterns.SelectMany(pattern => Directory.EnumerateFiles(dataDirectory, pattern))
            : [];

    private static IEnumerable<DirectoryInfo> ListSnapshots(string snapshotRoot) =>
        Directory.Exists(snapshotRoot)
            ? new DirectoryInfo(snapshotRoot).EnumerateDirectories().OrderByDescending(d => d.Name, StringComparer.Ordinal)
            : [];

    private static string Sanitize(string value) =>
        string.Concat((value ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' ? c : '-'));
}
