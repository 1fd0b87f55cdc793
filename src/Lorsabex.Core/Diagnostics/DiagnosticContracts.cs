using System.Text.Json.Serialization;

namespace Lorsabex.Core.Diagnostics
{
    /// <summary>
    /// Sanitized error codes for persisted diagnostic records.
    /// </summary>
    public static class DiagnosticErrorCode
    {
        /// <summary>Runtime startup or initialization failed outside a narrower component-specific code.</summary>
        public const string AppStartupFailed = "APP-STARTUP-001";

        /// <summary>Background initialization failed after the main window remained available.</summary>
        public const string BackgroundInitializationFailed = "APP-INIT-001";

        /// <summary>The local or remote application control check failed or returned an update requirement.</summary>
        public const string AppControlCheckFailed = "SERVICE-APPCONTROL-001";

        /// <summary>The production update service failed while resolving channels, updates, packages, or install state.</summary>
        public const string UpdateCheckFailed = "SERVICE-UPDATE-001";

        /// <summary>The selected ASR model could not be resolved from installed, cached, or configured sources.</summary>
        public const string ModelResolutionFailed = "ASR-MODEL-001";

        /// <summary>Model schema resolution, download, integrity verification, or staged installation failed.</summary>
        public const string ModelDownloadFailed = "ASR-MODEL-002";

        /// <summary>The configured global hotkey could not be registered.</summary>
        public const string HotkeyRegistrationFailed = "TRIGGER-HOTKEY-001";

        /// <summary>A hotkey input was rejected by the active session lifecycle state.</summary>
        public const string HotkeyInvalidStateTransition = "TRIGGER-STATE-001";

        /// <summary>Dictation could not start; kind distinguishes blocked input from an unexpected fault.</summary>
        public const string DictationSessionStartFailed = "TRIGGER-SESSION-001";

        /// <summary>Audio capture resources or device execution could not be initialized.</summary>
        public const string AudioCaptureInitializationFailed = "AUDIO-CAPTURE-001";

        /// <summary>Capture completed without app-owned audio data; kind records whether transcription was attempted.</summary>
        public const string AudioCaptureZeroBytes = "AUDIO-CAPTURE-002";

        /// <summary>An active capture ended without a user stop or synchronized recovery path.</summary>
        public const string AudioCaptureUnexpectedStop = "AUDIO-CAPTURE-003";

        /// <summary>Capture shutdown failed without a safer final state being available.</summary>
        public const string AudioCaptureStopFailed = "AUDIO-CAPTURE-004";

        /// <summary>Capture shutdown exceeded its bounded wait for in-flight frame delivery.</summary>
        public const string AudioCaptureStopDrainTimeout = "AUDIO-CAPTURE-005";

        /// <summary>Captured audio could not be processed before ASR handoff; kind carries the sanitized reason.</summary>
        public const string AudioCaptureFrameProcessingFailed = "AUDIO-CAPTURE-006";

        /// <summary>Contiguous audio data could not be verified before ASR handoff.</summary>
        public const string AudioCaptureFrameGapDetected = "AUDIO-CAPTURE-007";

        /// <summary>A recording produced no meaningful non-silent signal.</summary>
        public const string AudioSignalSilenceDetected = "AUDIOQUALITY-SIGNAL-001";

        /// <summary>A recording reached the configured clipping threshold.</summary>
        public const string AudioSignalClippingDetected = "AUDIOQUALITY-SIGNAL-002";

        /// <summary>Microphone access was denied, expired, disabled, or otherwise not granted to the runtime.</summary>
        public const string MicrophonePermissionDenied = "AUDIO-MIC-PERMISSION-001";

        /// <summary>The audio service enumerated successfully but no microphone device exists.</summary>
        public const string MicrophoneDeviceMissing = "AUDIO-MIC-DEVICE-001";

        /// <summary>The microphone exists but activation failed or returned no usable device.</summary>
        public const string MicrophoneDeviceUnavailable = "AUDIO-MIC-DEVICE-002";

        /// <summary>The microphone or audio service is locked/busy by another consumer.</summary>
        public const string MicrophoneDeviceInUse = "AUDIO-MIC-DEVICE-003";

        /// <summary>The Windows audio service, app service, or endpoint communication failed.</summary>
        public const string MicrophoneAudioServiceUnavailable = "AUDIO-MIC-SERVICE-001";

        /// <summary>A bounded audio-service operation timed out.</summary>
        public const string MicrophoneInitializationTimeout = "AUDIO-MIC-SERVICE-002";

        /// <summary>Capture produced zero bytes with normal non-denied permission state.</summary>
        public const string MicrophoneNoSignal = "AUDIO-MIC-SIGNAL-001";

        /// <summary>The selected local ASR engine could not be initialized.</summary>
        public const string AsrEngineInitializationFailed = "ASR-INIT-001";

        /// <summary>The local ASR engine could not finalize transcription; category records product impact.</summary>
        public const string AsrFinalizeFailed = "ASR-FINALIZE-001";

        /// <summary>The transcript could not be inserted or copied to the clipboard.</summary>
        public const string TranscriptInsertFailed = "OUTPUT-INSERT-001";

        /// <summary>Local history persistence failed.</summary>
        public const string HistoryWriteFailed = "PERSIST-HISTORY-001";

        /// <summary>A diagnostics or metrics record could not be captured into the bounded queue.</summary>
        public const string TelemetryEnqueueFailed = "PERSIST-TELEMETRY-001";

        /// <summary>Diagnostics are retained locally because consented upload is currently deferred.</summary>
        public const string TelemetryUploadDeferred = "PERSIST-TELEMETRY-002";

        /// <summary>Durable diagnostics persistence failed after bounded retry handling.</summary>
        public const string DiagnosticsWriteFailed = "DIAG-PIPELINE-001";

        /// <summary>A persisted diagnostic scrub invariant was violated or evaluation failed.</summary>
        public const string DiagnosticsRedactionFailed = "DIAG-PRIVACY-001";

        /// <summary>An incident remained open after its bounded correlation window expired.</summary>
        public const string DiagnosticsIncidentCorrelationIncomplete = "DIAG-CORRELATION-001";

        /// <summary>A support bundle could not be linked to one or more incidents.</summary>
        public const string DiagnosticsIncidentSupportBundleLinkIncomplete = "DIAG-CORRELATION-002";

        /// <summary>The local-only support bundle could not be created.</summary>
        public const string DiagnosticsSupportBundleCreationFailed = "DIAG-BUNDLE-001";

        /// <summary>The local-only crash artifact record could not be created.</summary>
        public const string DiagnosticsCrashArtifactWriteFailed = "DIAG-CRASH-001";

        /// <summary>Bounded crash artifact retention or deletion could not be completed.</summary>
        public const string DiagnosticsCrashArtifactLifecycleFailed = "DIAG-CRASH-002";
    }

    /// <summary>
    /// Privacy scrub status attached to one stored log record.
    /// </summary>
    public enum DiagnosticRedactionStatus
    {
        /// <summary>The record origin does not guarantee a known scrub status.</summary>
        Unknown = 0,

        /// <summary>No scrubber was required or applied.</summary>
        None = 1,

        /// <summary>The approved redactor processed the record.</summary>
        Scrubbed = 2,

        /// <summary>The scrub pipeline failed and another safe source may not be substituted.</summary>
        Failed = 3
    }

    /// <summary>
    /// Records a failure as an incident. machineErrorCode is a plain string, so nothing in this
    /// signature limits it to the DiagnosticErrorCode constants; a mistyped code still compiles.
    /// The severity is a LogSeverity, so Verbose and Info are accepted here as well as Warning and
    /// Error.
    /// </summary>
    public interface IIncidentLifecycleManager
    {
        /// <summary>
        /// failureClass and machineErrorCode are separate inputs, and nothing here checks one
        /// against the other. The four trailing parameters default to null, so calls made outside a
        /// dictation session can leave them out. A new parameter belongs after them as an optional
        /// one; inserting one earlier breaks existing positional calls or binds their arguments to
        /// the wrong parameter.
        /// </summary>
        Task RecordFailureAsync(
            IncidentFailureClass failureClass,
            string userVisibleOutcome,
            LogSeverity severity,
            string machineErrorCode,
            string summary,
            string? dictationSessionId = null,
            string? dictationOutcome = null,
            string? dedupeKey = null,
            IncidentEvidenceLinks? evidenceLinks = null);
    }

    /// <summary>
    /// Aggregate owner of correlated incidents for one app process lifetime.
    /// </summary>
    public interface IIncidentStore
    {
        /// <summary>Hashed process instance identifier copied into every record.</summary>
        string AppSessionId { get; }

        /// <summary>Raised after an incident is durably recorded or mutated.</summary>
        event EventHandler<IncidentRecord>? IncidentRecorded;

        /// <summary>
        /// Persists the incident using the configured durable-log policy.
        /// Infallible best-effort capture may absorb store failures.
        /// </summary>
        Task RecordAsync(IncidentRecord incident);

        /// <summary>Returns up to <paramref name="limit"/> persisted incidents, newest first.</summary>
        Task<IReadOnlyList<IncidentRecord>> GetRecentAsync(int limit = 20);

        /// <summary>Returns bounded incident rows matching the supplied outer filters.</summary>
        Task<IReadOnlyList<IncidentRecord>> QueryAsync(IncidentQuery query);
    }

    /// <summary>
    /// Links incident records to a sanitized local-only support bundle.
    /// </summary>
    public interface IIncidentSupportBundleLinker
    {
        /// <summary>Adds the bundle identifier to bounded incident evidence links.</summary>
        Task<IReadOnlyCollection<string>> AttachSupportBundleAsync(
            IReadOnlyCollection<string> incidentIds,
            string supportBundleId);
    }

    /// <summary>
    /// The backend recording boundary for dictation performance metrics.
    /// </summary>
    public interface IMetricsRecorder
    {
        /// <summary>Starts timing a newly requested dictation session.</summary>
        DictationMetrics BeginSession(string engineName, string modelName, DateTimeOffset sessionStartTs);

        /// <summary>Completes a started session, calculates deltas, and persists the remaining data.</summary>
        void CompleteSession(DictationMetrics metrics);

        /// <summary>Gets the most recently completed dictation session.</summary>
        DictationMetrics? LastSession { get; }

        /// <summary>Raised when a new session result is recorded.</summary>
        event EventHandler<DictationMetrics>? LastSessionUpdated;
    }

    /// <summary>
    /// Read-only contract for accessing recent dictation performance metrics.
    /// </summary>
    public interface IRecentDictationMetricsProvider
    {
        /// <summary>Gets the most recent sessions, up to the requested count, ordered from newest to oldest.</summary>
        IReadOnlyList<DictationMetrics> GetRecentSessions(int maximumCount = 30);
    }

    /// <summary>
    /// Values are set explicitly from 0 to 9, so reordering members leaves every number unchanged,
    /// while renumbering changes what any stored or compared integer means. There is no None
    /// member: default(IncidentFailureClass) is AppLifecycle, so an unset field reads as an app
    /// lifecycle failure rather than as missing.
    /// </summary>
    public enum IncidentFailureClass
    {
        AppLifecycle = 0,
        TriggerInteraction = 1,
        AudioCapture = 2,
        AudioQualityPreprocessing = 3,
        AsrTranscription = 4,
        ServiceConnectivity = 5,
        OutputInsertion = 6,
        PerformanceDegradation = 7,
        EnvironmentCompatibility = 8,
        /// <summary>
        /// This is the highest defined value. A cast from an integer outside 0 to 9 still compiles
        /// and yields an unnamed value, so rejecting such values needs Enum.IsDefined.
        /// </summary>
        TelemetryDiagnostics = 9
    }

    /// <summary>
    /// Open is 0, so an IncidentState that is never set reads as Open and the incident counts as
    /// unfinished. An incident still Open after its bounded correlation window expires falls under
    /// DiagnosticsIncidentCorrelationIncomplete.
    /// </summary>
    public enum IncidentState
    {
        Open = 0,
        /// <summary>
        /// Closed is the only non-default state, so closing an incident always needs an explicit
        /// assignment.
        /// </summary>
        Closed = 1
    }

    /// <summary>
    /// Diagnostic event categories used to filter log records.
    /// </summary>
    public enum LogCategory
    {
        /// <summary>Startup, runtime lifecycle, and operating-system interaction.</summary>
        System = 0,

        /// <summary>Audio device, capture, preprocessing, and signal-quality interaction.</summary>
        Audio = 1,

        /// <summary>ASR model and transcription engine interaction.</summary>
        Engine = 2,

        /// <summary>User-facing interface behavior and state.</summary>
        UI = 3,

        /// <summary>Consent, redaction, storage, retention, and diagnostic privacy operations.</summary>
        Privacy = 4
    }

    /// <summary>
    /// Diagnostic event severity used to filter log records.
    /// </summary>
    public enum LogSeverity
    {
        /// <summary>Highly detailed diagnostic information.</summary>
        Verbose = 0,

        /// <summary>Normal operational information.</summary>
        Info = 1,

        /// <summary>Potentially harmful or unexpected behavior that did not stop the operation.</summary>
        Warning = 2,

        /// <summary>A failure that prevented the requested operation from completing normally.</summary>
        Error = 3
    }
}
