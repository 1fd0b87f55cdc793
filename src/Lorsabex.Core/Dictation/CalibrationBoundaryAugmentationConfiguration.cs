namespace Lorsabex.Core.Dictation;

/// <summary>
/// Describes one bounded calibration run's deterministic boundary-padding profile list.
/// </summary>
public sealed record CalibrationBoundaryAugmentationConfiguration
{
    /// <summary>
    /// The large authored range is intentionally bounded for calibration runs; authored lists may
    /// still be smaller. This prevents a future experimental preset from silently becoming an
    /// unbounded operator-selected repeated-ASR loop.
    /// </summary>
    public const int MaximumProfileCount = 6;

    public IReadOnlyList<CalibrationBoundaryProfile> Profiles { get; init; } =
    [
        new("tight", TimeSpan.Zero, TimeSpan.Zero),
        new("both-short", TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250)),
        new("leading-short", TimeSpan.FromMilliseconds(250), TimeSpan.Zero),
        new("trailing-short", TimeSpan.Zero, TimeSpan.FromMilliseconds(250)),
        new("leading-long", TimeSpan.FromMilliseconds(750), TimeSpan.Zero),
        new("trailing-long", TimeSpan.Zero, TimeSpan.FromMilliseconds(750))
    ];

    public bool StopAfterStableProfilePair { get; init; } = true;

    public void Validate()
    {
        // An empty list is rejected. The six defaults already fill the cap, so adding a default
        // profile means raising MaximumProfileCount.
        if (Profiles.Count is <= 0 or > MaximumProfileCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(Profiles),
                $"Configure between one and {MaximumProfileCount} boundary profiles.");
        }

        // Zero padding is valid, as the "tight" profile uses; only negative durations and blank
        // IDs fail.
        if (Profiles.Any(profile =>
                string.IsNullOrWhiteSpace(profile.Id) ||
                profile.LeadingPaddingDuration < TimeSpan.Zero ||
                profile.TrailingPaddingDuration < TimeSpan.Zero))
        {
            throw new ArgumentException("Boundary profile IDs and padding durations must be valid.", nameof(Profiles));
        }

        // IDs are compared case-insensitively, so "Tight" and "tight" count as duplicates even
        // though the records differ.
        if (Profiles.Select(static profile => profile.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            Profiles.Count)
        {
            throw new ArgumentException("Boundary profile IDs must be unique.", nameof(Profiles));
        }
    }
}
