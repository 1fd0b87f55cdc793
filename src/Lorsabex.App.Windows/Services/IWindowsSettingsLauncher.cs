namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Opens a Windows settings page, named by its URI string, asynchronously.
/// </summary>
internal interface IWindowsSettingsLauncher
{
    Task OpenAsync(string settingsUri);
}
