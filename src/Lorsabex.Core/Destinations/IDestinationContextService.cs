namespace Lorsabex.Core.Destinations;

public interface IDestinationContextService
{
    /// <summary>False when observation is switched off (setting, private mode); callers then use unknown contexts.</summary>
    bool IsObservationEnabled { get; }

    DestinationContext CreateInitialContext(DestinationObservationId observation, DateTimeOffset observedAt);

    Task<DestinationContext> ObserveAsync(
        DestinationObservationId observation,
        DateTimeOffset observedAt,
        int timeoutMilliseconds,
        CancellationToken cancellationToken = default);
}

/// <summary>Observes nothing: every context is unknown.</summary>
public sealed class NoOpDestinationContextService : IDestinationContextService
{
    public static NoOpDestinationContextService Instance { get; } = new();

    public bool IsObservationEnabled => false;

    public DestinationContext CreateInitialContext(DestinationObservationId observation, DateTimeOffset observedAt) =>
        DestinationContext.Unknown(observation, observedAt);

    public Task<DestinationContext> ObserveAsync(
        DestinationObservationId observation,
        DateTimeOffset observedAt,
        int timeoutMilliseconds,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(DestinationContext.Unknown(observation, observedAt));
}
