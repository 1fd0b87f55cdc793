namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// Defines the telemetry service interface for sending usage analytics.
/// </summary>
public interface ITelemetryService
{
    /// <summary>
    /// Tracks a custom event asynchronously.
    /// </summary>
    /// <param name="eventName">The name of the event.</param>
    /// <param name="properties">Optional custom properties.</param>
    /// <param name="metrics">Optional numeric metrics.</param>
    Task TrackEventAsync(string eventName, IDictionary<string, string>? properties = null, IDictionary<string, double>? metrics = null);

    /// <summary>
    /// Tracks an exception asynchronously.
    /// </summary>
    /// <param name="ex">The exception to track.</param>
    /// <param name="context">Optional context information.</param>
    Task TrackErrorAsync(Exception ex, string? context = null, IDictionary<string, string>? properties = null);

    /// <summary>
    /// Processes the offline telemetry queue asynchronously.
    /// </summary>
    Task ProcessQueueAsync();

    /// <summary>
    /// Tracks first launch on a new installation.
    /// </summary>
    Task TrackInstallFirstRunAsync(string appVersion, string platform, string channel)
    {
        // Members with a body are default interface implementations. They complete immediately and
        // send nothing, so an implementation only needs to override the events it actually
        // reports.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks a lifecycle event.
    /// </summary>
    Task TrackAppLifecycleAsync(string eventName, string appVersion, string platform, string channel)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks an application session start.
    /// </summary>
    Task TrackAppSessionStartAsync(string appSessionId, string appVersion, string platform, string channel)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks an application session heartbeat.
    /// </summary>
    Task TrackAppSessionHeartbeatAsync(string appSessionId, string appVersion, string platform, string channel)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks an application session end.
    /// </summary>
    Task TrackAppSessionEndAsync(string appSessionId, string appVersion, string platform, string channel)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks transcription lifecycle.
    /// </summary>
    Task TrackTranscriptionStartedAsync(string dictationSessionId, string engineName, string modelName)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks the end of a transcription. By default it is a no-op, and the metrics object is
    /// neither read nor checked for null.
    /// </summary>
    Task TrackTranscriptionFinishedAsync(DictationMetrics metrics)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks explicit selection/configuration state for a specific ASR model asset.
    /// </summary>
    Task TrackModelSelectionAsync(ModelSelectionTelemetry telemetry)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks desktop acceleration startup from already-detected local inventory.
    /// </summary>
    Task TrackAccelerationStartupAsync(Acceleration.AccelerationStartupResult result)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks desktop acceleration startup with optional audited Portable ASR pack runtime source context.
    /// </summary>
    Task TrackAccelerationStartupWithModelSourceAsync(
        Acceleration.AccelerationStartupResult result,
        Asr.Models.ModelRuntimeSourceContext? modelSourceContext)
    {
        // The default drops modelSourceContext and forwards only the result. An implementation
        // that overrides just TrackAccelerationStartupAsync still receives these calls, but
        // without the source context.
        return TrackAccelerationStartupAsync(result);
    }

    /// <summary>
    /// Tracks active backend validation from measured local runtime state.
    /// </summary>
    Task TrackAccelerationValidationAsync(
        Acceleration.BackendValidationResult validation,
        Acceleration.HardwareInventory? hardware = null,
        Acceleration.RuntimeInventory? runtime = null)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks active backend validation with optional audited Portable ASR pack runtime source context.
    /// </summary>
    Task TrackAccelerationValidationWithModelSourceAsync(
        Acceleration.BackendValidationResult validation,
        Acceleration.HardwareInventory? hardware,
        Acceleration.RuntimeInventory? runtime,
        Asr.Models.ModelRuntimeSourceContext? modelSourceContext)
    {
        // As with the startup overload, the default discards modelSourceContext and passes
        // hardware and runtime through unchanged.
        return TrackAccelerationValidationAsync(validation, hardware, runtime);
    }

    /// <summary>
    /// Tracks active ASR backend/model swap results using coarse acceleration metadata.
    /// </summary>
    Task TrackAccelerationEngineSwapAsync(
        string requestedBackendId,
        string? activeBackendId,
        string engineId,
        string? modelId,
        bool succeeded,
        long? initializationMs = null,
        string? failureReason = null)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks coarse benchmark/canary prerequisites for a measured backend.
    /// Forbidden fields and values must never be serialized by implementations.
    /// </summary>
    Task TrackAccelerationRuntimePerformanceAsync(Acceleration.BackendRuntimePerformanceResult result)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tracks a bounded field evidence campaign lifecycle event.
    /// </summary>
    Task TrackAccelerationFieldEvidenceCampaignLifecycleAsync(AccelerationFieldEvidenceCampaignLifecycleTelemetry telemetry)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The default takes no arguments and records nothing, so a canary call against an
    /// implementation that does not override it has no effect.
    /// </summary>
    Task TrackClientPipelineCanaryAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets a snapshot of the telemetry diagnostics state.
    /// </summary>
    Task<TelemetryDiagnosticsSnapshot> GetDiagnosticsSnapshotAsync()
    {
        // The default returns a freshly constructed snapshot on every call, so it shows the
        // snapshot type's defaults rather than any recorded state.
        return Task.FromResult(new TelemetryDiagnosticsSnapshot());
    }
}

/// <summary>
/// Terminology-safe projection for a bounded campaign
/// lifecycle event. Raw runtime paths, source URLs, operation IDs, bundle roots,
/// credentials, and free-form diagnostics are intentionally absent.
/// </summary>
public sealed record AccelerationFieldEvidenceCampaignLifecycleTelemetry
{
    /// <summary>
    /// Being a const, this value is compiled into the assemblies that reference it. Changing it
    /// only takes effect in callers after they are rebuilt.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Stage, Result and Reason default to empty strings, while the fields below default to
    /// "unknown" or "not-selected". An empty value therefore means "never set", as opposed to
    /// "explicitly unknown".
    /// </summary>
    public string Stage { get; init; } = string.Empty;
    public string Result { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// An unset attempt count reads as the first attempt, never as zero.
    /// </summary>
    public int AttemptNumber { get; init; } = 1;
    public string HttpStatusClass { get; init; } = "unknown";
    public string CollectionProfile { get; init; } = "not-selected";
    public bool HasPendingBundle { get; init; }
    /// <summary>
    /// Null means no duration was measured, which is distinct from TimeSpan.Zero.
    /// </summary>
    public TimeSpan? Elapsed { get; init; }
    public string HardwareCohort { get; init; } = "unknown";
    public string EngineId { get; init; } = "unknown";
    public string RequestedBackend { get; init; } = "unknown";
    public string SelectedBackend { get; init; } = "unknown";
    public string ActiveBackend { get; init; } = "unknown";
    public string AccelerationOutcome { get; init; } = "unknown";
}

/// <summary>
/// Privacy-safe selection telemetry contract. This record intentionally contains no audio,
/// transcript text, waveform, filesystem paths, or runtime library payloads.
/// </summary>
public sealed record ModelSelectionTelemetry
{
    /// <summary>
    /// Action is the only non-nullable string and defaults to empty. Every other identifier here
    /// may be null when not applicable.
    /// </summary>
    public string Action { get; init; } = string.Empty;
    public string? SelectedModelId { get; init; }
    public string? SelectedTechnicalModelId { get; init; }
    public string? SelectedLegalModelName { get; init; }
    public string? RecommendedModelId { get; init; }
    public string? RecommendedTechnicalModelId { get; init; }
    public string? SavedModelId { get; init; }
    public string? PreviousModelId { get; init; }
    public string? EngineId { get; init; }
    public string? SpeedTier { get; init; }
    public string? SelectionSource { get; init; }
    public string? HardwareCategory { get; init; }
    /// <summary>
    /// The flags below default to false, so an unset record claims no recommendation, no
    /// heavier-model choice and no lock.
    /// </summary>
    public bool IsRecommended { get; init; }
    public bool IsMateriallyHeavierThanRecommendation { get; init; }
    public bool OverrideLocked { get; init; }
}
