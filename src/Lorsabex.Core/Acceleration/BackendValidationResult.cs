using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Immutable value produced by validating a backend capability.
/// A validation result represents a one-time or restored validation outcome; it is never a liveness or readiness status.
/// </summary>
public sealed record BackendValidationResult
{
    /// <summary>
    /// Gets the unique identifier of the capability that was validated.
    /// </summary>
    public required string CapabilityId { get; init; }

    /// <summary>
    /// Gets a value indicating whether the backend passed all validation checks.
    /// </summary>
    public required bool Passed { get; init; }

    /// <summary>
    /// Gets the timestamp of when the validation was performed.
    /// </summary>
    public required DateTimeOffset ValidatedAt { get; init; }

    /// <summary>
    /// Gets the duration of the validation process in milliseconds.
    /// </summary>
    public required long DurationMs { get; init; }

    /// <summary>
    /// Gets the name of the confirmed runtime adapter.
    /// </summary>
    public string? AdapterName { get; init; }

    /// <summary>
    /// Gets the name of the candidate runtime adapter.
    /// </summary>
    public string? CandidateAdapterName { get; init; }

    /// <summary>
    /// Gets the confirmation state of the runtime adapter.
    /// </summary>
    public RuntimeAdapterConfirmationState RuntimeAdapterConfirmationState { get; init; }

    /// <summary>
    /// Gets the name of the provider that was validated.
    /// </summary>
    public string? ProviderName { get; init; }

    /// <summary>
    /// Gets the requested backend identifier.
    /// </summary>
    public string? RequestedBackendId { get; init; }

    /// <summary>
    /// Gets the actual backend identifier that was used.
    /// </summary>
    public string? ActualBackendId { get; init; }

    /// <summary>
    /// Gets the exit code from the validation host, if applicable.
    /// </summary>
    public int? ValidationHostExitCode { get; init; }

    /// <summary>
    /// Gets the SHA256 hash of the model artifact used for validation.
    /// </summary>
    public string? ModelArtifactSha256 { get; init; }

    /// <summary>
    /// Gets the version of the model artifact used for validation.
    /// </summary>
    public string? ModelArtifactVersion { get; init; }

    /// <summary>
    /// Gets the SHA256 hash of the complete runtime binary set.
    /// </summary>
    public string? RuntimeBinarySetSha256 { get; init; }

    /// <summary>
    /// Gets the list of runtime binary file names.
    /// </summary>
    public IReadOnlyList<string> RuntimeBinaryFileNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the list of runtime binary artifact identities.
    /// </summary>
    public IReadOnlyList<RuntimeBinaryArtifactIdentity> RuntimeBinaryFiles { get; init; } = Array.Empty<RuntimeBinaryArtifactIdentity>();

    /// <summary>
    /// Gets the identifier of the correctness fixture used for validation.
    /// </summary>
    public string? CorrectnessFixtureId { get; init; }

    /// <summary>
    /// Gets the number of measured runs for correctness validation.
    /// </summary>
    public int CorrectnessMeasuredRunCount { get; init; }

    /// <summary>
    /// Gets a value indicating whether the transcript output was stable across runs.
    /// </summary>
    public bool? TranscriptStable { get; init; }

    /// <summary>
    /// Gets a value indicating whether non-speech output was detected.
    /// </summary>
    public bool? NonSpeechOutputDetected { get; init; }

    /// <summary>
    /// Gets the list of transcript SHA256 hashes.
    /// </summary>
    public IReadOnlyList<string> TranscriptSha256 { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the runtime adapter diagnostic information.
    /// </summary>
    public WhisperRuntimeAdapterDiagnostic? RuntimeAdapterDiagnostic { get; init; }

    /// <summary>
    /// Gets the error message if the validation failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets the error details if the validation failed.
    /// </summary>
    public string? ErrorDetails { get; init; }

    /// <summary>
    /// Gets the validation stage where the result was determined.
    /// </summary>
    public BackendValidationStage ValidationStage { get; init; }

    /// <summary>
    /// Gets the failure category if the validation failed.
    /// </summary>
    public BackendValidationFailureCategory FailureCategory { get; init; }

    /// <summary>
    /// Gets the cache key used for this validation result.
    /// </summary>
    public required ValidationCacheKey CacheKey { get; init; }
}
