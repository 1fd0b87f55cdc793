namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>
/// Three vote weights for feedback, from lowest through medium to most.
/// </summary>
public enum FeedbackVoteTier
{
    Lowest,
    Medium,
    Most
}
