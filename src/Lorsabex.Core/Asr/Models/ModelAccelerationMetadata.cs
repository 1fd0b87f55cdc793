namespace Lorsabex.Core.Asr.Models;

/// <summary>
/// Optional provider and hardware metadata for a known ASR model.
/// </summary>
public record ModelAccelerationProfile
{
    /// <summary>Gets the provider families the model may expose.</summary>
    public List<string> SupportedProviders { get; init; } = [];

    /// <summary>Gets the recommended total RAM in bytes.</summary>
    public long RecommendedRamBytes { get; init; }

    /// <summary>Gets the recommended GPU/NPU memory in bytes, or zero when unknown.</summary>
    public long RecommendedGpuMemoryBytes { get; init; }

    /// <summary>Gets the expected latency class.</summary>
    public string ExpectedLatencyClass { get; init; } = "unknown";

    /// <summary>Gets a value indicating whether the model is suitable for long audio.</summary>
    public bool SuitableForLongAudio { get; init; } = true;

    /// <summary>Gets provider limitations that can differ by OS or hardware.</summary>
    public List<string> KnownProviderLimitations { get; init; } = [];

    /// <summary>Gets the provider initialization threshold, in milliseconds.</summary>
    public long ProviderLoadThresholdMs { get; init; } = 5_000L;

    /// <summary>Gets the tiny-inference threshold, in milliseconds.</summary>
    public long TinyInferenceThresholdMs { get; init; } = 2_000L;

    /// <summary>Gets the first-transcription fallback threshold, in milliseconds.</summary>
    public long FirstTranscriptionFallbackThresholdMs { get; init; } = 30_000L;

    /// <summary>Gets the maximum valid processed RTF before fallback, or zero when unknown.</summary>
    public double ProcessedRtfFallbackThreshold { get; init; }

    /// <summary>Gets the processed-audio threshold for short-transcription timing.</summary>
    public double ShortProcessedAudioThresholdSeconds { get; init; }

    /// <summary>Gets the short-transcription timing threshold, in milliseconds, or zero when unknown.</summary>
    public long ShortTranscriptionFallbackThresholdMs { get; init; }
}

/// <summary>
/// Describes whether an ASR artifact is suitable for ONNX Runtime provider exploration.
/// </summary>
public record ModelAccelerationEvaluation
{
    /// <summary>Gets the detected artifact format.</summary>
    public string ArtifactFormat { get; init; } = "unknown";

    /// <summary>Gets the ONNX provider compatibility state.</summary>
    public ModelOnnxCompatibility OnnxCompatibility { get; init; }

    /// <summary>Gets candidate providers in user-facing order before runtime availability filtering.</summary>
    public List<string> CandidateProviders { get; init; } = [];

    /// <summary>Gets a value indicating whether this model is a candidate for an explicit experimental NPU profile.</summary>
    public bool NpuCandidate { get; init; }

    /// <summary>Gets the compatibility disposition.</summary>
    public string Disposition { get; init; } = "unassessed";

    /// <summary>Gets the evaluation rationale.</summary>
    public string Rationale { get; init; } = string.Empty;
}

/// <summary>
/// Static, hidden-by-default feature gates and runtime prerequisites for a model family.
/// </summary>
public record ModelRuntimeAvailability
{
    /// <summary>Gets a value indicating whether normal model pickers must hide this model.</summary>
    public bool HiddenByDefault { get; init; }

    /// <summary>Gets the feature flag that may expose model advertising after qualification.</summary>
    public string FeatureFlag { get; init; }

    /// <summary>Gets a value indicating whether runtime evidence is required before any advertising.</summary>
    public bool RequiresRuntimeProbe { get; init; }

    /// <summary>Gets a value indicating whether manual downloads remain available after hiding the model.</summary>
    public bool ManualOnly { get; init; }

    /// <summary>Gets the minimum RAM admission threshold in bytes.</summary>
    public long MinimumRamBytes { get; init; }

    /// <summary>Gets the validated maximum audio duration in seconds.</summary>
    public double MaximumAudioSeconds { get; init; }

    /// <summary>Gets the platforms declared by qualification or release evidence.</summary>
    public List<string> SupportedPlatforms { get; init; } = [];

    /// <summary>Gets structured runtime prerequisites for Gemma experiments.</summary>
    public GemmaRuntimeRequirements Gemma { get; init; }
}
