namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>
/// Kind of feedback post: a feature request or a bug report.
/// </summary>
public enum FeedbackPostType
{
    FeatureRequest,
    BugReport
}
