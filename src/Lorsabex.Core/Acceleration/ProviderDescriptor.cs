/*
 * Describes one acceleration provider as an immutable record: the engines, artifact formats,
 * architectures and hardware it works with, the runtime components it needs, and whether it can
 * confirm the provider and device actually used. Record equality compares the list properties by
 * reference, not by content.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record ProviderDescriptor
{
    public required string ProviderId { get; init; }
    public required string DisplayName { get; init; }
    public required IReadOnlyList<string> CompatibleEngineIds { get; init; }
    public required IReadOnlyList<string> CompatibleArtifactFormats { get; init; }
    public required IReadOnlyList<string> SupportedArchitectures { get; init; }
    public required IReadOnlyList<string> SupportedHardware { get; init; }
    public required IReadOnlyList<string> RequiredRuntimeComponents { get; init; }
    public required bool CanConfirmActualProvider { get; init; }
    public required bool CanConfirmDeviceIdentity { get; init; }
    /// <summary>
    /// This list is not required and defaults to an empty array, so callers may leave it out and
    /// readers need no null check.
    /// </summary>
    public IReadOnlyList<string> ModelOperatorConstraints { get; init; } = Array.Empty<string>();
    public required ProviderPackagingStatus PackagingStatus { get; init; }
    public required string LicensingStatus { get; init; }
    public required ProviderMaturity Maturity { get; init; }
    public string? UnavailableReason { get; init; }
}
