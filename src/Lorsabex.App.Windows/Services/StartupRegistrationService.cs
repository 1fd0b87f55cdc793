/*
 * Toggles launch at sign-in by writing or deleting one Run-key value, and reports whether that
 * value is present.
 */
namespace Lorsabex.App.Windows.Services;

public interface IStartupRegistrationService
{
    bool IsEnabled();

    void SetEnabled(bool enabled);
}

/// <summary>
/// Starts Lorsabex when the user signs in, through the current user's Run registry key.
/// </summary>
public sealed class StartupRegistrationService : IStartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Lorsabex";

    public bool IsEnabled()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A missing key yields null and so false. The stored path is never compared with the
        // current executable.
        return key?.GetValue(ValueName) is string;
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            // Quotes keep a path with spaces intact when Windows runs the command.
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            // Disabling when nothing is registered is a no-op rather than an error.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
