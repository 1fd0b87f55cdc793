/*
 * Immutable, value-compared snapshot of one acceleration capability: its identity, backend,
 * reported and detected status, validation and active-model applicability state, and the reason
 * lists behind them. The required members must be set in the object initializer, and the rest have
 * defaults.
 */
using System;
using System.Collections.Generic;

namespace Lorsabex.Core.Acceleration;

public sealed record CapabilityDiagnosticsSummary
{
    public required string CapabilityId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Vendor { get; init; } = string.Empty;
    public required string BackendId { get; init; }
    public required AccelerationStatus Status { get; init; }
    /// <summary>
    /// Unlike the required Status, this is optional and holds the enum's default value when unset.
    /// </summary>
    public AccelerationStatus DetectedStatus { get; init; }
    public bool ProviderAvailable { get; init; }
    public string ValidationState { get; init; } = "not-run";
    public string NotValidatedReason { get; init; }
    public string ActiveModelApplicability { get; init; } = "unknown";
    public string ActiveModelApplicabilityReason { get; init; }
    public bool CanInstallFromApp { get; init; }
    /// <summary>
    /// Lists start as empty arrays, so readers need no null check unless a caller explicitly
    /// assigns null.
    /// </summary>
    public IReadOnlyList<string> MissingComponents { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DetectionReasons { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ValidationReasons { get; init; } = Array.Empty<string>();
    public string StatusSummary { get; init; } = string.Empty;
}
