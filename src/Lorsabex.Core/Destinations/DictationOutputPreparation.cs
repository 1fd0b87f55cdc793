namespace Lorsabex.Core.Destinations;

public sealed record DictationOutputPreparationRequest
{
    public string? BaselineText { get; init; }
    public required DestinationContext Destination { get; init; }
}

public sealed record DestinationAttributionDecision
{
    public static DestinationAttributionDecision Disabled { get; } = new()
    {
        ShouldAppend = false,
        Reason = DestinationAttributionReason.DisabledByFeatureState
    };

    public bool ShouldAppend { get; init; }
    public DestinationAttributionReason Reason { get; init; }
}

public sealed record PreparedDictationOutput
{
    public string? BaselineText { get; init; }
    public string? BodyText { get; init; }
    public string? InsertionText { get; init; }
    public required DestinationContext Destination { get; init; }
    public DestinationTextPreparationOutcome Outcome { get; init; }
    public DestinationAttributionDecision Attribution { get; init; } = DestinationAttributionDecision.Disabled;
}

/// <summary>Leaves the transcript exactly as dictated, with no attribution.</summary>
public sealed class IdentityDictationOutputPreparer : IDictationOutputPreparer
{
    public static IdentityDictationOutputPreparer Instance { get; } = new();

    public Task<PreparedDictationOutput> PrepareAsync(
        DictationOutputPreparationRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(new PreparedDictationOutput
        {
            BaselineText = request.BaselineText,
            BodyText = request.BaselineText,
            InsertionText = request.BaselineText,
            Destination = request.Destination,
            Outcome = DestinationTextPreparationOutcome.Identity,
            Attribution = DestinationAttributionDecision.Disabled
        });
    }
}
