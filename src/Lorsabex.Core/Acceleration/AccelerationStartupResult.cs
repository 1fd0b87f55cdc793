#nullable disable
using System;
using System.Collections.Generic;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
namespace Lorsabex.Core.Acceleration;
/// <summary>
/// Describes the active backend selected during startup.
/// </summary>
public sealed record BackendSelectionEvidence
{
    /// <summary>
    /// Gets the active backend capability identifier.
    /// </summary>
    public string? CapabilityId { get; init; }
    /// <summary>
    /// Gets a value indicating whether active backend validation passed.
    /// </summary>
    public bool? ValidationPassed { get; init; }
    /// <summary>
    /// Gets the active backend validation stage.
    /// </summary>
    public BackendValidationStage ValidationStage { get; init; }
    /// <summary>
    /// Gets the active backend validation timestamp.
    /// </summary>
    public DateTimeOffset? ValidatedAt { get; init; }
    /// <summary>
    /// Gets the diagnostic provider name for the active backend.
    /// </summary>
    public string? ProviderName { get; init; }
}
/// <summary>
/// Describes startup acceleration negotiation outcome.
/// </summary>
public sealed record AccelerationStartupResult
{
    /// <summary>
    /// Gets the initialization mode represented by the result.
    /// </summary>
    public required AccelerationStartupMode Mode { get; init; }
    /// <summary>
    /// Gets the UTC timestamp when startup negotiation began.
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// Gets the UTC timestamp when startup negotiation completed.
    /// </summary>
    public required DateTimeOffset CompletedAt { get; init; }
    /// <summary>
    /// Gets feature flags used during startup negotiation.
    /// </summary>
    public required AccelerationFeatureFlags FeatureFlags { get; init; }
    /// <summary>
    /// Gets the effective acceleration preference.
    /// </summary>
    public required AccelerationPreference Preference { get; init; }
    /// <summary>
    /// Gets detected hardware inventory.
    /// </summary>
    public HardwareInventory? Hardware { get; init; }
    /// <summary>
    /// Gets available runtime inventory.
    /// </summary>
    public RuntimeInventory? Runtime { get; init; }
    /// <summary>
    /// Gets the selected model source context.
    /// </summary>
    public ModelRuntimeSourceContext? ModelSourceContext { get; init; }
    /// <summary>
    /// Gets evaluated backend capabilities.
    /// </summary>
    public IReadOnlyList<AccelerationCapability> Capabilities { get; init; } = [];
    /// <summary>
    /// Gets backend validation results keyed by capability identifier.
    /// </summary>
    public IReadOnlyDictionary<string, BackendValidationResult> ValidationResults { get; init; } = new Dictionary<string, BackendValidationResult>();
    /// <summary>
    /// Gets the optional lazy model load probe result.
    /// </summary>
    public ModelLoadProbeResult? ModelLoadProbe { get; init; }
    /// <summary>
    /// Gets the legacy transcription path decision.
    /// </summary>
    public TranscriptionPathDecision? SelectedBackendDecision { get; init; }
    /// <summary>
    /// Gets the source of the final backend selection request.
    /// </summary>
    public string RequestSource { get; init; } = "automatic";
    /// <summary>
    /// Gets selection evidence for the active capability.
    /// </summary>
    public BackendSelectionEvidence? SelectionEvidence { get; init; }
    /// <summary>
    /// Gets the requested backend identifier.
    /// </summary>
    public string RequestedBackendId { get; init; } = "cpu";
    /// <summary>
    /// Gets the selected backend identifier from negotiation.
    /// </summary>
    public string SelectedBackendId { get; init; } = "cpu";
    /// <summary>
    /// Gets the backend identifier reported by the engine diagnostics.
    /// </summary>
    public string? RuntimeActualBackendId { get; init; }
    /// <summary>
    /// Gets the active backend identifier after engine validation.
    /// </summary>
    public string ActiveBackendId { get; init; } = "cpu";
    /// <summary>
    /// Gets whether final activation used fallback behavior.
    /// </summary>
    public bool UsedFallback { get; init; }
    /// <summary>
    /// Gets skipped capability reasons collected during negotiation.
    /// </summary>
    public IReadOnlyList<string> SkipReasons { get; init; } = [];
    /// <summary>
    /// Gets failure reasons collected during negotiation.
    /// </summary>
    public IReadOnlyList<string> FailureReasons { get; init; } = [];
    /// <summary>
    /// Gets policy decisions collected during negotiation.
    /// </summary>
    public IReadOnlyList<AccelerationPolicyDecision> PolicyDecisions { get; init; } = [];
    /// <summary>
    /// Gets the UI-friendly startup summary.
    /// </summary>
    public string DashboardSummary { get; init; } = string.Empty;
}
/// <summary>
/// Captures a diagnostic record for backend initialization or runtime failure.
/// </summary>
public sealed record BackendFailureRecord
{
    /// <summary>
    /// Gets the failing capability identifier.
    /// </summary>
    public required string CapabilityId { get; init; }
    /// <summary>
    /// Gets the failing backend identifier.
    /// </summary>
    public required string BackendId { get; init; }
    /// <summary>
    /// Gets the failure timestamp in UTC.
    /// </summary>
    public required DateTimeOffset FailedAt { get; init; }
    /// <summary>
    /// Gets the safe error message.
    /// </summary>
    public required string ErrorMessage { get; init; }
    /// <summary>
    /// Gets additional diagnostic context.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Context { get; init; }
}
