using System.Globalization;

namespace Lorsabex.App.Windows.Localization;

/// <summary>User-facing text by key; the English text is the only culture shipped.</summary>
public static class AppText
{
    private static readonly IReadOnlyDictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ModelMessage.Unavailable"] = "{0} is not available on this PC.",
        ["ModelMessage.FallbackLoaded"] = "{0} could not be loaded, so {1} is used instead.",
        ["ModelMessage.InstalledUnavailable"] = "{0} is installed but could not be loaded.",
    };

    public static string Get(string key, params object?[] args) => GetOrDefault(key, key, args);

    public static string GetOrDefault(string key, string fallback, params object?[] args)
    {
        string text = Texts.TryGetValue(key, out var value) ? value : fallback;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
