/*
 * Holds the outcome of one provider validation: whether it passed, the provider requested versus
 * the one actually used, the device, any CPU fallback, the model fit, an optional load probe, and
 * a failure category and reason.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record ProviderValidationResult
{
    public required ProviderDescriptor Provider { get; init; }
    public required DateTimeOffset ValidatedAt { get; init; }
    public required bool Passed { get; init; }
    public required string RequestedProviderId { get; init; }
    public string? ActualProviderId { get; init; }
    public string? DeviceId { get; init; }
    public bool CpuFallbackOccurred { get; init; }
    public required ModelProviderFitResult ModelFit { get; init; }
    public ModelLoadProbeResult? ModelLoadProbe { get; init; }
    public BackendValidationFailureCategory FailureCategory { get; init; }
    public string? FailureReason { get; init; }
}
