/*
 * Maps a machine error code to an incident failure class in two passes over the trimmed,
 * upper-cased code: first by known prefixes, then by keywords found anywhere in it. The first
 * match wins, so the order of checks settles overlaps, and a blank or unmatched code gets the
 * caller's fallback.
 */
namespace Lorsabex.Core.Diagnostics;

public static class IncidentFailureClassifier
{
    public static IncidentFailureClass Classify(
        string? machineErrorCode,
        IncidentFailureClass fallback)
    {
        // Null, empty or whitespace codes return the fallback before any normalizing.
        if (string.IsNullOrWhiteSpace(machineErrorCode))
            return fallback;

        // Normalizing lets " asr-x " match the "ASR-" prefix just as "ASR-X" does.
        var normalized = machineErrorCode.Trim().ToUpperInvariant();

        if (normalized.StartsWith("TRIGGER-", StringComparison.Ordinal))
            return IncidentFailureClass.TriggerInteraction;
        if (normalized.StartsWith("AUDIO-", StringComparison.Ordinal) ||
            normalized.StartsWith("WASAPI-", StringComparison.Ordinal))
            return IncidentFailureClass.AudioCapture;
        if (normalized.StartsWith("AUDIOQUALITY-", StringComparison.Ordinal))
            return IncidentFailureClass.AudioQualityPreprocessing;
        // ASR-MODEL-002 is the only ASR code sent to service connectivity; every other "ASR-" code
        // is a transcription failure.
        if (normalized.StartsWith("ASR-", StringComparison.Ordinal))
            return normalized is "ASR-MODEL-002"
                ? IncidentFailureClass.ServiceConnectivity
                : IncidentFailureClass.AsrTranscription;
        if (normalized.StartsWith("OUTPUT-", StringComparison.Ordinal))
            return IncidentFailureClass.OutputInsertion;
        if (normalized.StartsWith("SERVICE-", StringComparison.Ordinal) ||
            normalized.StartsWith("NETWORK-", StringComparison.Ordinal))
            return IncidentFailureClass.ServiceConnectivity;
        if (normalized.StartsWith("PERF-", StringComparison.Ordinal) ||
            normalized.StartsWith("WATCHDOG-", StringComparison.Ordinal))
            return IncidentFailureClass.PerformanceDegradation;
        if (normalized.StartsWith("ENV-", StringComparison.Ordinal) ||
            normalized.StartsWith("COMPAT-", StringComparison.Ordinal))
            return IncidentFailureClass.EnvironmentCompatibility;
        if (normalized.StartsWith("DIAG-", StringComparison.Ordinal) ||
            normalized.StartsWith("PERSIST-", StringComparison.Ordinal))
            return IncidentFailureClass.TelemetryDiagnostics;
        if (normalized.StartsWith("APP-", StringComparison.Ordinal))
            return IncidentFailureClass.AppLifecycle;

        // The keyword pass runs only when no prefix matched and uses plain substrings, so order
        // decides overlaps: "OUTPUT_TIMEOUT" is an output insertion, because that check comes
        // before the performance one.
        if (ContainsAny(normalized, "HOTKEY", "TRIGGER", "INVALID_TRANSITION"))
            return IncidentFailureClass.TriggerInteraction;
        if (ContainsAny(normalized, "WASAPI", "AUDIO_CAPTURE", "CAPTURE_", "MICROPHONE"))
            return IncidentFailureClass.AudioCapture;
        if (ContainsAny(normalized, "SILENCE", "CLIPPING", "AUDIO_QUALITY"))
            return IncidentFailureClass.AudioQualityPreprocessing;
        // "ASR_DOWNLOAD_FAILED" lands here rather than in service connectivity, since this check
        // precedes the "DOWNLOAD" keyword.
        if (ContainsAny(normalized, "ASR", "TRANSCRIPTION", "ENGINE_INIT", "MODEL_INIT"))
            return IncidentFailureClass.AsrTranscription;
        if (ContainsAny(normalized, "INSERT", "CLIPBOARD", "OUTPUT"))
            return IncidentFailureClass.OutputInsertion;
        if (ContainsAny(normalized, "APP_CONTROL", "UPDATE", "DOWNLOAD", "HTTP", "NETWORK", "SERVICE"))
            return IncidentFailureClass.ServiceConnectivity;
        if (ContainsAny(normalized, "PERFORMANCE", "TIMEOUT", "WATCHDOG", "LATENCY"))
            return IncidentFailureClass.PerformanceDegradation;
        if (ContainsAny(normalized, "COMPATIBILITY", "RUNTIME", "DRIVER", "HARDWARE", "POLICY"))
            return IncidentFailureClass.EnvironmentCompatibility;
        if (ContainsAny(normalized, "DIAGNOSTIC", "TELEMETRY", "HISTORY_WRITE", "PERSIST"))
            return IncidentFailureClass.TelemetryDiagnostics;
        // "APP_CONTROL" codes never reach this check, because the service check above already
        // claims them.
        if (ContainsAny(normalized, "STARTUP", "SHUTDOWN", "APP_"))
            return IncidentFailureClass.AppLifecycle;

        return fallback;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so it depends on the code already being upper-cased;
    /// it returns on the first hit, and false when no candidate matches.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (value.Contains(candidate, StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
