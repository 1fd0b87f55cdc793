namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// One day cell in the streak calendar, or a placeholder cell that holds no day.
/// A cell may carry milestone artwork.
/// </summary>
public sealed record StreakCalendarCell(
    string DayNumber,
    string Status,
    string AccessibleName,
    bool IsQualified,
    bool IsProtected,
    bool IsToday,
    bool IsPlaceholder,
    string Mark = "",
    bool ConnectsPrevious = false,
    bool ConnectsNext = false,
    string? MilestoneArtworkId = null,
    string? MilestoneName = null)
{
    public bool IsAvailable => !IsPlaceholder;
    /// <summary>
    /// Only the artwork id decides this; a MilestoneName without it does not count.
    /// </summary>
    public bool HasMilestone => MilestoneArtworkId is not null;
}

/// <summary>
/// A streak milestone, either locked or unlocked, with its status, accessible
/// name, artwork id and detail text.
/// </summary>
public sealed record StreakMilestone(
    string Id,
    string Name,
    int Days,
    bool IsAchieved,
    int BestVerifiedRetainedDays)
{
    /// <summary>
    /// Locked text shows progress, e.g. best 4 with Days 7 gives "Best recorded run 4 of 7 days";
    /// the best value is not capped at Days.
    /// </summary>
    public string Status => IsAchieved ? "Unlocked" : $"Best recorded run {BestVerifiedRetainedDays} of {Days} days";
    public string AccessibleName =>
        IsAchieved ? $"{Name}, {Days} day milestone, unlocked" : $"{Name}, locked, unlock at {Days} consecutive days, best recorded run {BestVerifiedRetainedDays} of {Days} days";
    /// <summary>
    /// Locked artwork uses its own key: id "ember" becomes "ember:locked".
    /// </summary>
    public string ArtworkId => IsAchieved ? Id : Id + ":locked";
    public string Detail =>
        IsAchieved
            ? $"{Name} unlocked at {Days} consecutive days. Create a share image using an unlocked flame."
            : $"{Name} unlocks at {Days} consecutive days. Best recorded run: {BestVerifiedRetainedDays} of {Days} days.";
}
