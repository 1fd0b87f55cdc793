/*
 * Records dictation session metrics as JSON Lines in a per-user file and serves recent sessions
 * back from it. A caller gets a fresh record from BeginSession, fills it in during the session,
 * and hands it to CompleteSession, which clones it, appends it to metrics.jsonl, caches it as
 * LastSession and then raises LastSessionUpdated. GetRecentSessions reads the same file on its own
 * and skips lines that fail to parse. One lock guards the cached snapshot and the append, but file
 * reads do not take it.
 */
using System.IO;
using System.Text.Json;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// JSON-backed dictation metric recorder and bounded recent-session reader.
/// </summary>
public sealed class MetricsRecorder : IMetricsRecorder, IRecentDictationMetricsProvider
{
    private readonly string _filePath;
    /// <summary>
    /// Serializes CompleteSession's clone-append-cache step with reads of LastSession.
    /// </summary>
    private readonly object _lock = new();
    private DictationMetrics? _lastSession;

    public MetricsRecorder(string appName = "Lorsabex", string? dataDirectory = null)
    {
        // With no dataDirectory the file goes in the roaming application data folder, so the
        // default appName gives ...\AppData\Roaming\Lorsabex\metrics.jsonl.
        string baseDir = dataDirectory
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _filePath = Path.Combine(baseDir, appName, "metrics.jsonl");
    }

    // Most recently completed session snapshot (null until a session completes).
    public DictationMetrics? LastSession
    {
        get { lock (_lock) return _lastSession; }
    }

    // Fired after CompleteSession() stores a new snapshot.
    public event EventHandler<DictationMetrics>? LastSessionUpdated;

    public IReadOnlyList<DictationMetrics> GetRecentSessions(int maximumCount = 30)
    {
        // A zero or negative count, or no file yet, yields an empty list without reading anything.
        if (maximumCount <= 0 || !File.Exists(_filePath))
        {
            return Array.Empty<DictationMetrics>();
        }

        try
        {
            // Reverse buffers the whole file so that Take keeps the last maximumCount lines, which
            // are the newest appends. Unparseable lines are dropped after Take, so with
            // maximumCount 30 and two bad lines among the last 30, only 28 sessions come back. The
            // survivors are then sorted newest-first by SessionStartTs rather than by their
            // position in the file.
            return File.ReadLines(_filePath)
                .Reverse()
                .Take(maximumCount)
                .Select(line => TryDeserialize(line))
                .Where(metrics => metrics is not null)
                .Cast<DictationMetrics>()
                .OrderByDescending(metrics => metrics.SessionStartTs)
                .ToList();
        }
        catch (IOException)
        {
            // File access failures give an empty result, but other exception types still
            // propagate.
            return Array.Empty<DictationMetrics>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<DictationMetrics>();
        }
    }

    /// <summary>
    /// Only builds the in-progress record: nothing is written or cached until CompleteSession. The
    /// id is a GUID in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public DictationMetrics BeginSession(string engineName, string modelName, DateTimeOffset sessionStartTs)
    {
        return new DictationMetrics
        {
            DictationSessionId = Guid.NewGuid().ToString("N"),
            EngineName = engineName,
            ModelName = modelName,
            SessionStartTs = sessionStartTs,
            Outcome = "started"
        };
    }

    public void CompleteSession(DictationMetrics metrics)
    {
        if (metrics is null)
        {
            throw new ArgumentNullException(nameof(metrics));
        }

        DictationMetrics retainedMetrics;
        lock (_lock)
        {
            // The copy means later property changes on the caller's object do not alter what
            // LastSession returns or what the event delivers.
            retainedMetrics = Clone(metrics);
            EnsureDirectory();
            // If creating the directory or appending throws, _lastSession keeps its previous value
            // and no event fires, because both steps come after the write.
            AppendJsonLine(retainedMetrics);
            _lastSession = retainedMetrics;
        }

        // Raised after the lock is released, so handlers run without holding _lock and do not
        // block other callers.
        LastSessionUpdated?.Invoke(this, retainedMetrics);
    }

    private void EnsureDirectory()
    {
        string? dir = Path.GetDirectoryName(_filePath);
        // GetDirectoryName gives null or empty when the path has no directory part, and then there
        // is nothing to create.
        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }

        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // already exists.
        Directory.CreateDirectory(dir);
    }

    private void AppendJsonLine(DictationMetrics metrics)
    {
        string json = JsonSerializer.Serialize(metrics);
        // The serializer's default output is not indented, so each record fits on one line.
        // GetRecentSessions depends on this layout to read and skip entries one at a time.
        File.AppendAllText(_filePath, json + Environment.NewLine);
    }

    /// <summary>
    /// Copies properties one by one, so any DictationMetrics property not listed here comes out at
    /// its default in both the stored line and the snapshot.
    /// </summary>
    private static DictationMetrics Clone(DictationMetrics metrics)
    {
        return new DictationMetrics
        {
            DictationSessionId = metrics.DictationSessionId,
            SessionStartTs = metrics.SessionStartTs,
            FirstPartialTs = metrics.FirstPartialTs,
            FirstInRecordingPartialTs = metrics.FirstInRecordingPartialTs,
            PartialCount = metrics.PartialCount,
            PartialsBeforeStopCount = metrics.PartialsBeforeStopCount,
            StopPressedTs = metrics.StopPressedTs,
            PreWarmStartTs = metrics.PreWarmStartTs,
            PreWarmEndTs = metrics.PreWarmEndTs,
            FinalizeStartTs = metrics.FinalizeStartTs,
            FinalizeTs = metrics.FinalizeTs,
            InsertStartTs = metrics.InsertStartTs,
            InsertEndTs = metrics.InsertEndTs,
            InsertSucceeded = metrics.InsertSucceeded,
            DeliveryTransport = metrics.DeliveryTransport,
            DeliveryOutcome = metrics.DeliveryOutcome,
            DeliveryReason = metrics.DeliveryReason,
            DeliveryAttempted = metrics.DeliveryAttempted,
            ClipboardWriteSucceeded = metrics.ClipboardWriteSucceeded,
            InputMayHaveBeenDispatched = metrics.InputMayHaveBeenDispatched,
            DestinationInitialObservationDurationMs = metrics.DestinationInitialObservationDurationMs,
            DestinationFinalObservationDurationMs = metrics.DestinationFinalObservationDurationMs,
            DestinationInitialObservationOutcome = metrics.DestinationInitialObservationOutcome,
            DestinationFinalObservationOutcome = metrics.DestinationFinalObservationOutcome,
            Outcome = metrics.Outcome,
            ErrorCode = metrics.ErrorCode,
            ErrorMessageSanitized = metrics.ErrorMessageSanitized,
            EngineName = metrics.EngineName,
            ModelName = metrics.ModelName,
            SupportsStreaming = metrics.SupportsStreaming,
            BackendId = metrics.BackendId,
            AccelerationPreference = metrics.AccelerationPreference,
            AccelerationAnalysisPending = metrics.AccelerationAnalysisPending,
            TranscriptCharacterCount = metrics.TranscriptCharacterCount,
            TranscriptWordCount = metrics.TranscriptWordCount,
            TimeSavedSeconds = metrics.TimeSavedSeconds,
            PartialCadenceMsP50 = metrics.PartialCadenceMsP50,
            PartialCadenceMsP95 = metrics.PartialCadenceMsP95,
            AudioDurationSeconds = metrics.AudioDurationSeconds,
            OriginalAudioDurationSeconds = metrics.OriginalAudioDurationSeconds,
            ProcessedAudioDurationSeconds = metrics.ProcessedAudioDurationSeconds,
            TrimmedAudioDurationSeconds = metrics.TrimmedAudioDurationSeconds,
            AsrProcessingDurationMs = metrics.AsrProcessingDurationMs,
            AsrProcessorSetupDurationMs = metrics.AsrProcessorSetupDurationMs,
            AsrPreprocessDurationMs = metrics.AsrPreprocessDurationMs,
            AsrInferenceDurationMs = metrics.AsrInferenceDurationMs,
            AsrPostprocessDurationMs = metrics.AsrPostprocessDurationMs,
            ProcessedAudioRealTimeFactor = metrics.ProcessedAudioRealTimeFactor,
            PerformanceNote = metrics.PerformanceNote,
            DecodeAttemptCount = metrics.DecodeAttemptCount,
            RepetitionRecoveryAttempted = metrics.RepetitionRecoveryAttempted,
            RepetitionRecoveryApplied = metrics.RepetitionRecoveryApplied,
            ConfiguredInferenceThreads = metrics.ConfiguredInferenceThreads,
            ProcessCpuMs = metrics.ProcessCpuMs,
            NormalizedProcessCpuPercent = metrics.NormalizedProcessCpuPercent,
            WorkingSetDeltaBytes = metrics.WorkingSetDeltaBytes
        };
    }

    private static DictationMetrics? TryDeserialize(string json)
    {
        try
        {
            // A blank or malformed line throws JsonException and becomes null, and a literal null
            // line also gives null. The caller filters out both.
            return JsonSerializer.Deserialize<DictationMetrics>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
