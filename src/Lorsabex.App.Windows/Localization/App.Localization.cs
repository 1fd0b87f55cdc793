using Lorsabex.App.Windows.Localization;

namespace Lorsabex.App.Windows;

public partial class App
{
    /// <summary>Localised text for <paramref name="key"/>, or <paramref name="fallback"/>.</summary>
    private static string L(string key, string fallback) => AppText.GetOrDefault(key, fallback);

    /// <summary>Localised format for <paramref name="key"/> (or <paramref name="fallbackFormat"/>) filled with <paramref name="args"/>.</summary>
    private static string LF(string key, string fallbackFormat, params object?[] args) => AppText.GetOrDefault(key, fallbackFormat, args);

    /// <summary>Localised status line for <paramref name="key"/>, or <paramref name="fallback"/>.</summary>
    private static string LS(string key, string fallback) => AppText.GetOrDefault(key, fallback);
}
