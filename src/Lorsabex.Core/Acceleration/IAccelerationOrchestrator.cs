/*
 * Defines the async, cancellable operations for startup inventory, backend activation, validation,
 * repair, diagnostics and failure reset. Several members have default bodies, so an implementation
 * only overrides what it supports: the model source context is null, the benchmark campaign yields
 * an empty list, and reviewed-speech benchmarking and family-model refinement return faulted
 * tasks. The targeted-provider overload forwards to the untargeted campaign unless it is
 * overridden.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Coordinates capability discovery, package installation, and backend activation.
/// </summary>
public interface IAccelerationOrchestrator
{
    // ── Startup inventory ──
    Task<AccelerationStartupResult> InitializeAsync(
        AccelerationStartupMode mode,
        CancellationToken ct = default);

    // ── Explicit activation and validation ──
    Task<AccelerationActivationResult> ActivateAsync(
        string capabilityId,
        AccelerationPreference preference,
        CancellationToken ct = default);

    Task<BackendValidationResult> RunValidationAsync(
        string capabilityId,
        string? modelPath = null,
        CancellationToken ct = default);

    Task<WhisperBackendSpeedResult> RunWhisperSpeedProofAsync(
        string modelPath,
        CancellationToken ct = default);

    // ── Repair ──
    Task<AccelerationRepairResult> RepairAsync(
        string capabilityId,
        IProgress<double>? progress = null,
        CancellationToken ct = default);

    // ── Diagnostics ──
    Task<AccelerationDiagnosticsSnapshot> BuildDiagnosticsSnapshotAsync(
        CancellationToken ct = default);

    // ── Failure state ──
    Task ResetFailuresAsync(
        string capabilityId,
        CancellationToken ct = default);

    /// <summary>
    /// Default: no published model source is tracked.
    /// </summary>
    ModelRuntimeSourceContext? ModelSourceContext => null;

    /// <summary>
    /// The default completes with an empty list rather than failing, so a caller cannot tell an
    /// orchestrator without benchmarking from a campaign that produced no results.
    /// </summary>
    Task<IReadOnlyList<ProviderBenchmarkResult>> RunProviderBenchmarkCampaignAsync(
        string modelPath,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ProviderBenchmarkResult>>([]);

    /// <summary>
    /// The default drops targetedProviderId and calls the two-argument overload, so unless this
    /// overload is overridden a targeted request runs the whole campaign.
    /// </summary>
    Task<IReadOnlyList<ProviderBenchmarkResult>> RunProviderBenchmarkCampaignAsync(
        string modelPath,
        string? targetedProviderId,
        CancellationToken ct = default)
        => RunProviderBenchmarkCampaignAsync(modelPath, ct);

    /// <summary>
    /// The default returns a faulted task instead of throwing, so the NotSupportedException
    /// surfaces only when the caller awaits the result.
    /// </summary>
    Task<IReadOnlyList<ProviderBenchmarkResult>> RunReviewedSpeechBenchmarkCampaignAsync(
        string modelPath,
        string corpusManifestPath,
        CancellationToken ct = default)
        => Task.FromException<IReadOnlyList<ProviderBenchmarkResult>>(
            new System.NotSupportedException(
                "Reviewed speech benchmarking is unavailable in this orchestrator."));

    /// <summary>
    /// Like the reviewed-speech default, this fails only when awaited.
    /// </summary>
    Task<ProviderFamilyModelRefinementResult> RunFamilyModelRefinementAsync(
        string modelPath,
        string referenceCorpusSha256,
        CancellationToken ct = default)
        => Task.FromException<ProviderFamilyModelRefinementResult>(
            new System.NotSupportedException(
                "Family-model refinement is unavailable in this orchestrator."));
}
