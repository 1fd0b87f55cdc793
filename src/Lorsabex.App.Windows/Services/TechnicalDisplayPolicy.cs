namespace Lorsabex.App.Windows.Services;

/// <summary>How technical identifiers are shown in the app's status text.</summary>
internal static class TechnicalDisplayPolicy
{
    /// <summary>A model's display name, or its identifier when it has none.</summary>
    public static string ResolveModelDisplayName(string modelId, string? displayName) =>
        string.IsNullOrWhiteSpace(displayName) ? modelId : displayName;
}
