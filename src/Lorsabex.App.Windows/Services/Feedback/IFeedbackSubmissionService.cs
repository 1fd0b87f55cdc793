namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>
/// Sends a feedback draft as a guest and returns the submission result asynchronously.
/// </summary>
public interface IFeedbackSubmissionService
{
    Task<FeedbackSubmissionResult> SubmitGuestFeedbackAsync(FeedbackDraft draft, CancellationToken cancellationToken);
}
