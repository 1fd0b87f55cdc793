namespace Lorsabex.App.Windows;

/// <summary>The app's folder under the user's local application data.</summary>
public static class LocalAppDataPath
{
    public const string FolderName = "Lorsabex";

    /// <summary>%LOCALAPPDATA%\Lorsabex, or null when the profile has no local application data folder.</summary>
    public static string? ResolveLorsabexPaths()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrWhiteSpace(localAppData) ? null : Path.Combine(localAppData, FolderName);
    }
}
