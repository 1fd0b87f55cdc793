namespace Lorsabex.App.Windows;

/// <summary>The product name shown to the user.</summary>
public static class AppBrand
{
    public const string DisplayName = "Lorsabex";
}
