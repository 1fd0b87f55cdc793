/*
 * Declares the status vocabularies for checking an acceleration backend and benchmarking Whisper
 * runs: failure categories, the validation stage reached, campaign and fixture outcomes, and how
 * far a runtime adapter was confirmed or bound. Each is a plain enum numbered from zero in
 * declaration order.
 */
namespace Lorsabex.Core.Acceleration
{
    public enum BackendValidationFailureCategory
    {
        /// <summary>
        /// None is zero, so an unassigned or default category reads as no failure.
        /// </summary>
        None,
        RuntimeComponentMissing,
        ProviderLoadFailed,
        AdapterUnsupported,
        InferenceSmokeTestFailed,
        BackendMismatch,
        ArtifactIntegrityFailed,
        CorrectnessCheckFailed,
        TimedOut,
        ValidationDisabled,
        UnknownFailure,
        CpuSlowerThresholdFailed,
        /// <summary>Validation was cut short by the app's own lifecycle, not by the backend.</summary>
        LifecycleInterrupted
    }

    public enum BackendValidationStage
    {
        Unknown,
        NotRequired,
        AvailabilityCheck,
        InitializationCheck,
        SmokeInference,
        ModelLoadProbe,
        CorrectnessCheck
    }

    public enum WhisperBenchmarkCampaignState
    {
        /// <summary>
        /// Completed is zero, so a default-initialized campaign state reads as completed, not
        /// failed.
        /// </summary>
        Completed,
        TimedOut,
        Failed
    }

    public enum WhisperBenchmarkFixtureState
    {
        Completed,
        TimedOut,
        Skipped,
        Failed
    }

    public enum RuntimeAdapterConfirmationState
    {
        Unknown,
        NotAttempted,
        Confirmed,
        Unsupported,
        Failed,
        Mismatch,
        PartiallyConfirmed,
        Inferred
    }

    public enum WhisperRuntimeAdapterBindingOutcome
    {
        Confirmed,
        Unconfirmed,
        Mismatch,
        Fallback
    }
}
