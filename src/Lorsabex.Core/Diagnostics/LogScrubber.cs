using System.Text.RegularExpressions;

namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// The approved redactor for persisted diagnostics: replaces local paths, user folders, file URIs and e-mail addresses.
/// </summary>
public static partial class LogScrubber
{
    public static string Scrub(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var result = FileUriRegex().Replace(value, "file://[local-path]");
        result = WindowsPathRegex().Replace(result, "[local-path]");
        result = UserFolderRegex().Replace(result, "[user-folder]");
        result = EmailRegex().Replace(result, "[email]");
        return result;
    }

    [GeneratedRegex(@"[A-Za-z]:\\[^\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPathRegex();

    [GeneratedRegex(@"[\\/](Users|home)[\\/][^\\/\s""']+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UserFolderRegex();

    [GeneratedRegex(@"file:///[^\s""']+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FileUriRegex();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();
}
