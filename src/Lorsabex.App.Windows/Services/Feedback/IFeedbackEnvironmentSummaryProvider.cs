namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>
/// Supplies the environment description as a string that can accompany feedback.
/// </summary>
public interface IFeedbackEnvironmentSummaryProvider
{
    string GetSummary();
}
