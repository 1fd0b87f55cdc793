namespace Lorsabex.Core.Asr;

/// <summary>Session parameters passed to <see cref="IAsrEngine.StartSession"/>.</summary>
public sealed record AsrSessionConfig
{
    public string EngineId { get; init; } = string.Empty;
    public string ModelName { get; init; } = string.Empty;
    public string? ModelId { get; init; }
    public string? Language { get; init; }
    public string? DictionaryLanguageCode { get; init; }
    /// <summary>Inference threads; 0 lets the engine choose.</summary>
    public int ThreadCount { get; init; }
    public bool EnableTimestamps { get; init; }
    public string? BackendId { get; init; }
    public string? AccelerationPreference { get; init; }
    public bool AccelerationAnalysisPending { get; init; }
}

/// <summary>A model artifact handed to an engine together with its provider choice.</summary>
public sealed record AsrModelFile(
    string ModelId,
    string Version,
    string Path,
    string EngineId,
    string ProviderId,
    string SessionHash);

/// <summary>What an engine implementation declares it can do.</summary>
public sealed record AsrEngineCapabilities
{
    public bool SupportsStreaming { get; init; }
    public bool SupportsLanguageDetection { get; init; }
    public IReadOnlyList<string> SupportedLanguages { get; init; } = Array.Empty<string>();
}

/// <summary>The final transcript of a session with its timing breakdown.</summary>
public sealed record AsrFinalResult
{
    public string Text { get; init; } = string.Empty;
    public TimeSpan ProcessingDuration { get; init; }
    public TimeSpan? ProcessorSetupDuration { get; init; }
    public TimeSpan? PreprocessDuration { get; init; }
    public TimeSpan? InferenceDuration { get; init; }
    public TimeSpan? PostprocessDuration { get; init; }
    public TimeSpan AudioDuration { get; init; }
    public TimeSpan OriginalAudioDuration { get; init; }
    public TimeSpan ProcessedAudioDuration { get; init; }
    public TimeSpan TrimmedAudioDuration { get; init; }
    public string? PerformanceNote { get; init; }
    public bool ChunkingApplicable { get; init; }
    public string? ChunkingStatus { get; init; }
    public int DecodeAttemptCount { get; init; } = 1;
    public bool RepetitionRecoveryAttempted { get; init; }
    public bool RepetitionRecoveryApplied { get; init; }

    /// <summary>Processing time over processed audio time; null when no audio was processed.</summary>
    public double? RealTimeFactor
    {
        get
        {
            var audio = ProcessedAudioDuration > TimeSpan.Zero ? ProcessedAudioDuration : AudioDuration;
            return audio > TimeSpan.Zero ? ProcessingDuration.TotalSeconds / audio.TotalSeconds : null;
        }
    }
}

public sealed class AsrPartialResultEventArgs : EventArgs
{
    public string Text { get; init; } = string.Empty;
    public float Stability { get; init; }
    public bool IsFinal { get; init; }
    public int StableCharacterCount { get; init; }
}

public sealed class AsrFinalResultEventArgs : EventArgs
{
    public required AsrFinalResult Result { get; init; }
}

public sealed class AsrErrorEventArgs : EventArgs
{
    public AsrErrorCode Code { get; init; }
    public string Message { get; init; } = string.Empty;
    public Exception? Exception { get; init; }
    public bool IsFatal { get; init; }
}

public sealed class AsrMetricsEventArgs : EventArgs
{
    public TimeSpan TimeToFirstToken { get; init; }
    public TimeSpan ChunkProcessingTime { get; init; }
    public float RealTimeFactor { get; init; }
}
