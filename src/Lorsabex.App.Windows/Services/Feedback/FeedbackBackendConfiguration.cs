namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>
/// Where the feedback, roadmap and updates portal API lives. The base address is a setting
/// (LORSABEX_FEEDBACK_API_URL); without it the portal reports itself unavailable.
/// </summary>
public sealed record FeedbackBackendConfiguration(
    Uri? BaseAddress,
    string ProductSlug = "lorsabex",
    string? FeatureBoardSlug = "feature-requests")
{
    public const string BaseAddressEnvironmentVariable = "LORSABEX_FEEDBACK_API_URL";

    public static FeedbackBackendConfiguration Default { get; } = new(
        Uri.TryCreate(Environment.GetEnvironmentVariable(BaseAddressEnvironmentVariable), UriKind.Absolute, out var uri) ? uri : null);

    internal Uri Resolve(string relativePath)
    {
        if (BaseAddress is null)
        {
            throw new InvalidOperationException("The feedback service address is not configured.");
        }

        var root = BaseAddress.AbsoluteUri.EndsWith('/') ? BaseAddress : new Uri(BaseAddress.AbsoluteUri + "/");
        return new Uri(root, relativePath);
    }
}
