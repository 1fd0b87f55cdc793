/*
 * Defines immutable data shapes for transcription acceleration: a capability offered on this
 * machine, the outcome of trying to activate one, and a compatibility policy holding rules and
 * per-model selection thresholds. None of these types carry behavior; properties use init
 * accessors, so instances are set once at construction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Core.Acceleration;

public sealed record AccelerationActivationResult
{
    public required string RequestedCapabilityId { get; init; }

    /// <summary>
    /// Both backend ids default to the CPU backend, so a result built without them reports CPU as
    /// requested and active.
    /// </summary>
    public string RequestedBackendId { get; init; } = TranscriptionBackendIds.Cpu;

    public string ActiveBackendId { get; init; } = TranscriptionBackendIds.Cpu;

    /// <summary>
    /// Activated is required, while UsedFallback defaults to false unless the builder sets it.
    /// </summary>
    public required bool Activated { get; init; }

    public bool UsedFallback { get; init; }

    public BackendValidationResult? ValidationResult { get; init; }

    public TranscriptionPathDecision? SelectedBackendDecision { get; init; }

    public BackendRuntimePerformanceResult? PerformanceResult { get; init; }

    public AccelerationPolicyDecision? PolicyDecision { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate reasons without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

    public string? ErrorMessage { get; init; }
}

public sealed class AccelerationCapability
{
    public required string CapabilityId { get; init; }

    public required string DisplayName { get; init; }

    public required string Vendor { get; init; }

    public required string BackendId { get; init; }

    public required AccelerationStatus Status { get; init; }

    /// <summary>
    /// StatusSummary is the only optional text here and defaults to an empty string.
    /// </summary>
    public string StatusSummary { get; init; } = string.Empty;

    public required bool CanInstallFromApp { get; init; }

    public required bool RequiresAdmin { get; init; }

    public required bool RequiresRestart { get; init; }

    public required IReadOnlyList<string> MissingComponents { get; init; }

    public required IReadOnlyList<string> Reasons { get; init; }
}

public sealed record AccelerationCompatibilityPolicy
{
    /// <summary>
    /// Unset policies get schema version 1 and the literal default action "allow".
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string DefaultAction { get; init; } = "allow";

    public IReadOnlyList<string> ApprovedSpeechCorpusSha256 { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Stays null unless a campaign policy is supplied.
    /// </summary>
    public CustomerReviewedSpeechCampaignPolicy? CustomerReviewedSpeechCampaign { get; init; }

    public IReadOnlyList<ProviderModelSelectionThresholdRule> ModelSelectionThresholds { get; init; } =
        Array.Empty<ProviderModelSelectionThresholdRule>();

    public IReadOnlyList<AccelerationCompatibilityRule> Rules { get; init; } =
        Array.Empty<AccelerationCompatibilityRule>();
}

/// <summary>
/// Each threshold rule is tied to one engine, model, artifact version and artifact hash, all of
/// them required.
/// </summary>
public sealed record ProviderModelSelectionThresholdRule
{
    public required string ModelEngineId { get; init; }

    public required string ModelId { get; init; }

    public required string ModelArtifactVersion { get; init; }

    public required string ModelArtifactSha256 { get; init; }

    public required ProviderSelectionThresholds Thresholds { get; init; }
}
