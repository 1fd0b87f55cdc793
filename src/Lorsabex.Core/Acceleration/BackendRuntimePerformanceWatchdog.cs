/*
 * Checks one transcription's timing metrics against the thresholds carried in a context, and
 * stores a failure record through the injected store when a check fails during an active trial on
 * a GPU backend. EvaluateAsync turns fallback chains of metrics into whole-millisecond timings and
 * asks BuildFailureReason for the first rule that fails. It then builds the result, records the
 * failure when needed, and writes a diagnostic log entry on either outcome. Outside an active
 * trial, or on a backend that ToCapabilityId does not map, every evaluation passes. The store
 * reference is the only instance state.
 */
using System.Globalization;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Core.Acceleration;

/// <summary>Measures the first accelerated transcription and records confirmed slow runtime failures.</summary>
public sealed class BackendRuntimePerformanceWatchdog : IBackendRuntimePerformanceWatchdog
{
    /// <summary>
    /// Written to only when EvaluateAsync finds a failure on an accelerated backend during an
    /// active trial.
    /// </summary>
    private readonly IBackendFailureStore _failureStore;

    /// <summary>Initializes a performance watchdog with the persistent failure store.</summary>
    public BackendRuntimePerformanceWatchdog(IBackendFailureStore failureStore)
    {
        _failureStore = failureStore ?? throw new ArgumentNullException(nameof(failureStore));
    }

    /// <summary>Evaluates one transcription result and records only confirmed slow accelerated runtime failures.</summary>
    public async Task<BackendRuntimePerformanceResult> EvaluateAsync(
        BackendRuntimePerformanceContext context,
        DictationMetrics metrics,
        Exception? failure = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(metrics);

        // Uses the in-recording partial latency first, then any first partial, then
        // finalize-to-final time; stays null when all three are missing.
        var firstResultMs = ToWholeMilliseconds(
            metrics.FirstInRecordingPartialLatencyMs
            ?? metrics.FirstPartialLatencyMs
            ?? metrics.FinalizeStartToFinalTextMs);
        // Uses stop-to-paste first, then finalize-to-final, then raw ASR processing time.
        var totalTranscriptionMs = ToWholeMilliseconds(
            metrics.StopToPasteMs
            ?? metrics.FinalizeStartToFinalTextMs
            ?? metrics.AsrProcessingDurationMs);
        var processedRtf = metrics.ProcessedAudioRealTimeFactor;
        // Falls back to the unprocessed audio duration when no processed duration was measured.
        var processedAudioSeconds = metrics.ProcessedAudioDurationSeconds ?? metrics.AudioDurationSeconds;
        var failureReason = BuildFailureReason(
            context,
            failure,
            firstResultMs,
            totalTranscriptionMs,
            processedRtf,
            processedAudioSeconds);
        // A null reason also comes from the trial and backend gate, so runs outside a trial always
        // report Passed true.
        var passed = failureReason is null;
        // Missing doubles become empty strings through FormatDouble, so every key is present in
        // the result's Context.
        var result = new BackendRuntimePerformanceResult
        {
            CapabilityId = context.CapabilityId,
            BackendId = context.BackendId,
            ModelId = context.ModelId,
            Passed = passed,
            MeasuredAt = DateTimeOffset.UtcNow,
            EngineInitializationMs = context.EngineInitializationMs,
            FirstResultMs = firstResultMs,
            TotalTranscriptionMs = totalTranscriptionMs,
            FirstResultThresholdMs = context.FirstResultThresholdMs,
            TotalTranscriptionThresholdMs = context.TotalTranscriptionThresholdMs,
            ErrorMessage = failureReason,
            Context = new Dictionary<string, string>
            {
                ["trialActive"] = context.TrialActive.ToString(),
                ["outcome"] = metrics.Outcome,
                ["engineName"] = metrics.EngineName,
                ["modelName"] = metrics.ModelName,
                ["processedRtf"] = FormatDouble(processedRtf),
                ["processedAudioSeconds"] = FormatDouble(processedAudioSeconds)
            }
        };

        // Repeats the gate in BuildFailureReason; the null-forgiving failureReason below relies on
        // !passed implying a non-null reason.
        if (!passed
            && context.TrialActive
            && IsAcceleratedBackend(context.BackendId))
        {
            // Reuses result.MeasuredAt so the stored failure and the returned result carry the
            // same timestamp; missing values are written as empty strings.
            await _failureStore.RecordFailureAsync(new BackendFailureRecord
            {
                CapabilityId = context.CapabilityId,
                BackendId = context.BackendId,
                FailedAt = result.MeasuredAt,
                ErrorMessage = failureReason!,
                Context = new Dictionary<string, string>
                {
                    ["modelId"] = context.ModelId ?? string.Empty,
                    ["engineInitializationMs"] = context.EngineInitializationMs?.ToString() ?? string.Empty,
                    ["firstResultMs"] = firstResultMs?.ToString() ?? string.Empty,
                    ["totalTranscriptionMs"] = totalTranscriptionMs?.ToString() ?? string.Empty,
                    ["firstResultThresholdMs"] = context.FirstResultThresholdMs?.ToString() ?? string.Empty,
                    ["totalTranscriptionThresholdMs"] = context.TotalTranscriptionThresholdMs?.ToString() ?? string.Empty,
                    ["processedRtf"] = FormatDouble(processedRtf),
                    ["processedRtfThreshold"] = FormatDouble(context.ProcessedRtfThreshold),
                    ["processedAudioSeconds"] = FormatDouble(processedAudioSeconds),
                    ["shortProcessedAudioThresholdSeconds"] = FormatDouble(context.ShortProcessedAudioThresholdSeconds),
                    ["shortTranscriptionThresholdMs"] = context.ShortTranscriptionThresholdMs?.ToString() ?? string.Empty
                }
            }, ct).ConfigureAwait(false);
        }

        // Logged for both outcomes, at Info on success and Warning on failure, with the raw
        // nullable values rather than formatted strings.
        DebugLog.LogDiagnostic(
            "acceleration_runtime_performance_evaluated",
            passed
                ? $"[BackendRuntimePerformanceWatchdog] Runtime performance passed for {context.BackendId}."
                : $"[BackendRuntimePerformanceWatchdog] Runtime performance failed for {context.BackendId}: {failureReason}",
            passed ? LogSeverity.Info : LogSeverity.Warning,
            LogCategory.Engine,
            nameof(BackendRuntimePerformanceWatchdog),
            passed ? "passed" : "failed",
            null,
            null,
            new Dictionary<string, object?>
            {
                ["capabilityId"] = context.CapabilityId,
                ["backendId"] = context.BackendId,
                ["modelId"] = context.ModelId,
                ["trialActive"] = context.TrialActive,
                ["engineInitializationMs"] = context.EngineInitializationMs,
                ["firstResultMs"] = firstResultMs,
                ["totalTranscriptionMs"] = totalTranscriptionMs,
                ["firstResultThresholdMs"] = context.FirstResultThresholdMs,
                ["totalTranscriptionThresholdMs"] = context.TotalTranscriptionThresholdMs,
                ["processedRtf"] = processedRtf,
                ["processedRtfThreshold"] = context.ProcessedRtfThreshold,
                ["processedAudioSeconds"] = processedAudioSeconds,
                ["shortProcessedAudioThresholdSeconds"] = context.ShortProcessedAudioThresholdSeconds,
                ["shortTranscriptionThresholdMs"] = context.ShortTranscriptionThresholdMs,
                ["failureType"] = failure?.GetType().Name,
                ["failureReason"] = failureReason
            });

        return result;
    }

    /// <summary>
    /// Checks run in order and the first match wins. Each threshold rule is skipped when its
    /// threshold or measurement is null or not positive, so unset thresholds never fail a run.
    /// </summary>
    private static string? BuildFailureReason(
        BackendRuntimePerformanceContext context,
        Exception? failure,
        long? firstResultMs,
        long? totalTranscriptionMs,
        double? processedRtf,
        double? processedAudioSeconds)
    {
        if (!context.TrialActive || !IsAcceleratedBackend(context.BackendId))
        {
            return null;
        }

        // A thrown exception fails the run before any timing check, whatever the metrics say.
        if (failure is not null)
        {
            return $"First accelerated transcription failed: {failure.GetType().Name}.";
        }

        // With a first result of 1800 ms and a threshold of 1500 ms, this returns a reason; with a
        // 0 ms measurement the rule is skipped.
        if (context.FirstResultThresholdMs is > 0 && firstResultMs is > 0
            && firstResultMs.Value > context.FirstResultThresholdMs.Value)
        {
            return $"First accelerated transcription result exceeded threshold ({firstResultMs.Value} ms > {context.FirstResultThresholdMs.Value} ms).";
        }

        if (context.TotalTranscriptionThresholdMs is > 0 && totalTranscriptionMs is > 0
            && totalTranscriptionMs.Value > context.TotalTranscriptionThresholdMs.Value)
        {
            return $"First accelerated transcription total time exceeded threshold ({totalTranscriptionMs.Value} ms > {context.TotalTranscriptionThresholdMs.Value} ms).";
        }

        // Short clips are excluded, because the startup cost of short audio inflates RTF. For
        // example, RTF 0.8 against a threshold of 0.5 on 2 s of audio, with a 3 s short threshold,
        // falls through to the short-audio rule.
        if (context.ProcessedRtfThreshold is > 0 && processedRtf is > 0
            && processedRtf.Value > context.ProcessedRtfThreshold.Value
            && !IsShortProcessedAudio(context, processedAudioSeconds))
        {
            return $"First accelerated transcription processed RTF exceeded threshold ({processedRtf.Value:0.##} > {context.ProcessedRtfThreshold.Value:0.##}).";
        }

        // Applies a flat time limit to short clips instead. For 2 s of audio under a 3 s
        // threshold, a total of 4000 ms fails against a 2500 ms limit. Zero seconds of audio
        // counts as short.
        if (context.ShortProcessedAudioThresholdSeconds is > 0
            && context.ShortTranscriptionThresholdMs is > 0
            && processedAudioSeconds is >= 0
            && totalTranscriptionMs is > 0
            && processedAudioSeconds.Value < context.ShortProcessedAudioThresholdSeconds.Value
            && totalTranscriptionMs.Value > context.ShortTranscriptionThresholdMs.Value)
        {
            return $"First accelerated short transcription exceeded threshold ({totalTranscriptionMs.Value} ms > {context.ShortTranscriptionThresholdMs.Value} ms for {processedAudioSeconds.Value:0.##} s processed audio).";
        }

        return null;
    }

    private static bool IsShortProcessedAudio(
        BackendRuntimePerformanceContext context,
        double? processedAudioSeconds)
    {
        // Matches the duration test in the short-audio rule, so that every clip skipped by the RTF
        // check can still be judged by it.
        return context.ShortProcessedAudioThresholdSeconds is > 0
            && processedAudioSeconds is >= 0
            && processedAudioSeconds.Value < context.ShortProcessedAudioThresholdSeconds.Value;
    }

    /// <summary>Maps a runtime backend identifier to the acceleration capability identifier.</summary>
    public static string? ToCapabilityId(string? backendId) => backendId switch
    {
        "directml" => "directml-onnx",
        "cuda" => "cuda-nvidia",
        "vulkan" => "vulkan-cross-vendor",
        _ => null
    };

    /// <summary>Returns whether the backend is one of the GPU acceleration candidates.</summary>
    public static bool IsAcceleratedBackend(string? backendId) => ToCapabilityId(backendId) is not null;

    private static long? ToWholeMilliseconds(double? milliseconds)
    {
        // A missing metric stays null rather than becoming zero, so the threshold checks skip it.
        if (milliseconds is not { } value)
        {
            return null;
        }

        // Rounds half away from zero and clamps at zero: 1234.5 becomes 1235, and -3.2 becomes 0.
        return Math.Max(0, (long)Math.Round(value, MidpointRounding.AwayFromZero));
    }

    private static string FormatDouble(double? value)
    {
        // Uses the invariant culture with up to three decimals, so 0.12345 becomes "0.123"
        // whatever the locale; null gives an empty string.
        return value?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
