/*
 * Holds a GPU's memory picture: its integration kind, dedicated memory, optional shared,
 * available-system and provider-limit figures, a conservative reservable amount, source and
 * confidence labels for integration and budget, and whether a measured probe is still required.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record GpuMemoryBudget
{
    public required GpuIntegrationKind IntegrationKind { get; init; }

    public required string IntegrationSource { get; init; }

    public required string IntegrationConfidence { get; init; }

    public required long DedicatedMemoryBytes { get; init; }

    public long? SharedSystemMemoryBytes { get; init; }

    public long? AvailableSystemMemoryBytes { get; init; }

    public long? ProviderAllocationLimitBytes { get; init; }

    public required long ConservativeReservableBytes { get; init; }

    public required string BudgetSource { get; init; }

    public required string BudgetConfidence { get; init; }

    public bool RequiresMeasuredProbe { get; init; }
}
