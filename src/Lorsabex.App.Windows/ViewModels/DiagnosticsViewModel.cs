/*
 * Backs the WPF diagnostics window. It gathers debug log entries, recent incidents, dictation
 * metrics and telemetry snapshots into bindable properties, and turns them into clipboard text, a
 * Desktop log export, support bundles and field evidence bundles. The constructor replays buffered
 * logs and stored incidents, then subscribes to DebugLog.OnLog, the recorder's LastSessionUpdated
 * and, when a store is given, IncidentRecorded. Each of these handlers routes its work through
 * DispatchToUi so that collections change on the dispatcher thread while one is running. A health
 * snapshot is recomputed from AllLogs and RecentIncidents after either one changes, and derived
 * properties are raised by name because they have no backing fields. Dispose unhooks the events
 * and cancels a running field test, and the _disposed flag turns later callbacks into no-ops.
 */
using System;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using Lorsabex.Core.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Lorsabex.App.Windows.ViewModels
{
    /// <summary>
    /// Implements IDisposable because it subscribes to the static DebugLog.OnLog event and to
    /// injected events. Until Dispose removes those handlers, the event sources hold references to
    /// this instance.
    /// </summary>
    public sealed class DiagnosticsViewModel : ViewModelBase, IDisposable
    {
        internal const bool CustomerFieldTestUploadRequired = true;

        private bool _showErrorsOnly;
        private IncidentRecord? _selectedIncident;
        /// <summary>
        /// Assigned in the constructor once AllLogs has been filled. The null-forgiving initializer
        /// only silences the nullable warning until then.
        /// </summary>
        private ICollectionView _filteredLogs = null!;
        private readonly IIncidentStore? _incidentStore;
        private readonly IMetricsRecorder _metricsRecorder;
        /// <summary>
        /// Comes from casting the metrics recorder. It is null when the recorder does not implement
        /// the history interface, and then no past sessions are preloaded into
        /// RecentPerformanceSessions.
        /// </summary>
        private readonly IRecentDictationMetricsProvider? _metricsHistoryProvider;
        private readonly ITelemetryService? _telemetryService;
        /// <summary>
        /// Invoked only while a support bundle is being written, so the bundle records the model
        /// that is active at that moment.
        /// </summary>
        private readonly Func<Lorsabex.Core.Asr.Models.ModelMetadata?>? _activeModelProvider;
        private readonly Func<Task<string?>>? _accelerationDiagnosticsProvider;
        /// <summary>
        /// When this is null, CanCreateFieldEvidence returns false and the field evidence command
        /// stays disabled for the life of the view model.
        /// </summary>
        private readonly Func<Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile, bool, bool, CancellationToken, Task<Services.AccelerationFieldEvidenceExportResult>>? _fieldEvidenceExporter;
        private readonly Services.SupportBundleGenerator _supportBundleGenerator;
        private bool _isCreatingSupportBundle;
        private bool _includeFieldTestBenchmark;
        private bool _isFieldTestRunning;
        private string? _lastFieldEvidenceSummary;
        /// <summary>
        /// Non-null only while a field test runs. CreateFieldEvidenceAsync replaces it at the start
        /// and clears it in its finally block. Dispose takes it atomically so that it can cancel a
        /// run still in progress.
        /// </summary>
        private CancellationTokenSource? _fieldTestCancellation;
        /// <summary>
        /// Holds 0 while live and 1 after Dispose. It is an int so that Interlocked.Exchange and
        /// Volatile.Read can guard it against event callbacks arriving on other threads.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// Keeps the raw session id of the last metrics update, separate from DictationSessionId,
        /// which shows "-" for blank ids. BuildPerformanceCopyText uses it to find the matching row
        /// in RecentPerformanceSessions.
        /// </summary>
        private string? _performanceCopySessionId;

        // Session metrics
        private string _dictationSessionId = "-";
        /// <summary>
        /// These display strings read "-" until UpdateFromMetrics fills them from a completed
        /// session.
        /// </summary>
        private string _engineName = "-";
        private string _engineMode = "-";
        private string _modelName = "-";
        private string _sessionStart = "-";
        private string _firstPartial = "-";
        private string _finalize = "-";
        private string _insertStart = "-";
        private string _insertEnd = "-";
        private string _insertResult = "-";
        /// <summary>
        /// Count fields start at "0" rather than "-", so an empty view shows zero counts instead of
        /// missing values.
        /// </summary>
        private string _partialCount = "0";
        private string _ttft = "-";
        private string _firstPartialLatency = "-";
        private string _firstInRecordingPartialLatency = "-";
        private string _partialsBeforeStopCount = "0";
        private string _finalizeStartToFinalText = "-";
        private string _finalizeDuration = "-";

        public ObservableCollection<LogEntry> AllLogs { get; } = new();
        public ObservableCollection<IncidentRecord> RecentIncidents { get; } = new();
        /// <summary>
        /// Starts from an analysis of empty inputs so that the health properties bind to valid text
        /// before the constructor computes the real snapshot.
        /// </summary>
        private DiagnosticsHealthSnapshot _diagnosticsHealth =
            DiagnosticsHealthAnalyzer.Analyze(Array.Empty<DiagnosticEvent>(), Array.Empty<IncidentRecord>());
        /// <summary>
        /// Holds an empty snapshot until the first asynchronous refresh started by the constructor
        /// completes.
        /// </summary>
        private TelemetryDiagnosticsSnapshot _telemetryDiagnostics = new();
        private string _supportBundleStatus = "Ready";
        private string _fieldTestStatus = "Ready to create a privacy-scrubbed field evidence bundle.";

        /// <summary>
        /// CollectionViewSource.GetDefaultView returns the same view for the same collection. The
        /// filter and descending sort set in the constructor therefore also apply to any other
        /// binding made directly to AllLogs.
        /// </summary>
        public ICollectionView FilteredLogs => _filteredLogs;
        /// <summary>
        /// Holds the newest session first, at most 30 rows and one row per session id;
        /// AddRecentPerformanceSession enforces all three.
        /// </summary>
        public ObservableCollection<DictationPerformanceComparisonRow> RecentPerformanceSessions { get; } = new();
        /// <summary>
        /// Every derived SelectedIncident* property reads this value. The setter raises their
        /// change notifications only when the reference actually changes.
        /// </summary>
        public IncidentRecord? SelectedIncident
        {
            get => _selectedIncident;
            set
            {
                if (SetProperty(ref _selectedIncident, value))
                {
                    NotifySelectedIncidentChanged();
                }
            }
        }

        /// <summary>
        /// Refresh re-runs FilterLogs over every entry. CopyLogs applies the same filter, so copied
        /// text matches the rows the filter lets through.
        /// </summary>
        public bool ShowErrorsOnly
        {
            get => _showErrorsOnly;
            set
            {
                if (SetProperty(ref _showErrorsOnly, value))
                {
                    FilteredLogs.Refresh();
                }
            }
        }

        /// <summary>
        /// All commands are created in the constructor. The async ones discard their tasks, and
        /// each of those methods catches its own failures.
        /// </summary>
        public ICommand ClearLogsCommand { get; }
        public ICommand CopyLogsCommand { get; }
        public ICommand CopyPerformanceCommand { get; }
        public ICommand CopyResourceImpactCommand { get; }
        public ICommand CopyIncidentsCommand { get; }
        public ICommand CopySelectedIncidentCommand { get; }
        public ICommand RefreshTelemetryCommand { get; }
        public ICommand CopyTelemetryCommand { get; }
        public ICommand ExportLogsCommand { get; }
        public ICommand CreateSupportBundleCommand { get; }
        public ICommand CreateFieldEvidenceCommand { get; }
        public ICommand CancelFieldEvidenceCommand { get; }
        public ICommand CopyFieldEvidenceSummaryCommand { get; }
        /// <summary>
        /// Computed from the collection without a backing field, so every place that adds or
        /// removes incidents raises its change notification by hand.
        /// </summary>
        public string RecentIncidentCount => RecentIncidents.Count.ToString();
        /// <summary>
        /// Combines a readable failure class with the severity, for example "Audio capture · Error"
        /// for an AudioCapture incident whose severity is Error.
        /// </summary>
        public string SelectedIncidentTitle => SelectedIncident is null
            ? "Select an incident"
            : $"{FormatFailureClass(SelectedIncident.PrimaryFailureClass)} · {SelectedIncident.Severity}";
        public string SelectedIncidentSummary => SelectedIncident?.Summary ?? "Select a recent incident to inspect its privacy-safe support details.";
        /// <summary>
        /// Converts to UTC and formats with the invariant culture, for example "2024-01-05
        /// 09:30:12.045 UTC" in format only.
        /// </summary>
        public string SelectedIncidentTimeUtc => SelectedIncident is null
            ? "-"
            : SelectedIncident.IncidentTimeUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture);
        public string SelectedIncidentMachineErrorCode => DisplayValue(SelectedIncident?.MachineErrorCode);
        public string SelectedIncidentOutcome => DisplayValue(SelectedIncident?.UserVisibleOutcome);
        public string SelectedIncidentDictationSessionId => DisplayValue(SelectedIncident?.DictationSessionId);
        public string SelectedIncidentEvidence => FormatEvidence(SelectedIncident?.EvidenceLinks?.DiagnosticEventNames);
        public string SelectedIncidentMetricsCorrelationId => DisplayValue(SelectedIncident?.EvidenceLinks?.MetricsCorrelationId);
        /// <summary>
        /// Uses a specific fallback text instead of "-" so that an incident not yet linked to a
        /// bundle is easy to tell apart from missing data.
        /// </summary>
        public string SelectedIncidentSupportBundleId => DisplayValue(
            SelectedIncident?.EvidenceLinks?.SupportBundleId,
            "Not included in a bundle yet");
        public string SelectedIncidentEnvironment => SelectedIncident is null
            ? "-"
            : $"Lorsabex {SelectedIncident.AppVersion} · {SelectedIncident.ReleaseChannel} · {SelectedIncident.OsVersion} (build {SelectedIncident.OsBuild})";
        public string SelectedIncidentId => DisplayValue(SelectedIncident?.IncidentId);
        /// <summary>
        /// Describes how much data the health figures rest on, using counts from the last
        /// RefreshDiagnosticsHealth call.
        /// </summary>
        public string DiagnosticsHealthScope =>
            string.Format(CultureInfo.InvariantCulture,
                "Based on {0} retained diagnostic events and {1} recent incidents on this device.",
                _diagnosticsHealth.RetainedEventCount,
                _diagnosticsHealth.IncidentCount);
        /// <summary>
        /// A null rate falls back to 0, but only when incidents exist, because zero incidents take
        /// the first branch. For example, a rate of 0.75 with 3 of 4 incidents correlated renders
        /// as 75 percent complete, "(3 of 4); 1 incomplete."
        /// </summary>
        public string IncidentCorrelationHealth =>
            _diagnosticsHealth.IncidentCount == 0
                ? "No local incidents have been recorded yet."
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:P0} complete ({1} of {2}); {3} incomplete.",
                    _diagnosticsHealth.IncidentCorrelationRate ?? 0,
                    _diagnosticsHealth.CorrelatedIncidentCount,
                    _diagnosticsHealth.IncidentCount,
                    _diagnosticsHealth.IncompleteIncidentCount);
        /// <summary>
        /// Gaps are sorted by key with ordinal comparison so that the text stays stable between
        /// refreshes, for example "evidence: 2, session: 1" for two keys.
        /// </summary>
        public string IncidentCorrelationGaps =>
            _diagnosticsHealth.CorrelationGaps.Count == 0
                ? "No correlation gaps in the retained incident set."
                : string.Join(", ",
                    _diagnosticsHealth.CorrelationGaps
                        .OrderBy(item => item.Key, StringComparer.Ordinal)
                        .Select(item => $"{item.Key}: {item.Value}"));
        /// <summary>
        /// Shows either the scrubbed-event count or the failure count, never both. Any nonzero
        /// failure count switches to the failure wording.
        /// </summary>
        public string RedactionHealth =>
            _diagnosticsHealth.RedactionFailureCount == 0
                ? $"No redaction validation failures; {_diagnosticsHealth.ScrubbedEventCount} event(s) were safely scrubbed."
                : $"{_diagnosticsHealth.RedactionFailureCount} redaction validation failure(s) were safely suppressed.";
        /// <summary>
        /// Both outcome properties look up a rate by exact ordinal name. A name that differs from
        /// what DiagnosticsHealthAnalyzer emits shows "No completed local samples yet."
        /// </summary>
        public string RecentOperationOutcomeRate =>
            FormatOutcomeRate(_diagnosticsHealth.OutcomeRates, "Recent operation outcomes");
        public string SupportBundleOutcomeRate =>
            FormatOutcomeRate(_diagnosticsHealth.OutcomeRates, "Support bundle creation");

        /// <summary>
        /// Shown until UpdateResourceComparison runs. It runs once history loads or a session
        /// completes, and then replaces both texts with its own wording.
        /// </summary>
        private string _resourceComparisonSummary =
            "Record completed CPU and accelerated sessions to compare their resource impact.";
        private string _resourceComparisonDetails =
            "The comparison uses local timing, CPU, and memory metrics only.";
        /// <summary>
        /// These overlay and calibration texts are replaced only by UpdateOverlayPerformanceSummary
        /// when a matching diagnostic event arrives or is replayed.
        /// </summary>
        private string _latestOverlayRenderSummary = "No completed 3D overlay sample yet.";
        private string _latestOverlayActivationSummary = "No overlay activation sample yet.";
        private string _latestOverlaySuspensionSummary = "No WebView suspension sample yet.";
        private string _latestCalibrationEffectiveness = "No completed voice-calibration boundary session yet.";
        private string _latestCalibrationCost = "Run Improve recognition to measure local boundary-test cost.";
        public string ResourceComparisonSummary => _resourceComparisonSummary;
        public string ResourceComparisonDetails => _resourceComparisonDetails;
        public string LatestOverlayRenderSummary => _latestOverlayRenderSummary;
        public string LatestOverlayActivationSummary => _latestOverlayActivationSummary;
        public string LatestOverlaySuspensionSummary => _latestOverlaySuspensionSummary;
        public string LatestCalibrationEffectiveness => _latestCalibrationEffectiveness;
        public string LatestCalibrationCost => _latestCalibrationCost;

        /// <summary>
        /// Every telemetry property reads the current snapshot. SetTelemetryDiagnostics raises them
        /// together each time the snapshot is swapped.
        /// </summary>
        public string TelemetryConsentStatus =>
            _telemetryDiagnostics.IsTelemetryEnabled ? "Enabled" : "Disabled";
        public string TelemetryEndpointHost => _telemetryDiagnostics.EndpointHost;
        public string TelemetryEndpointPath => _telemetryDiagnostics.EndpointPath;
        /// <summary>
        /// Formatted with the invariant culture so that copied diagnostics do not depend on the
        /// user's number formatting.
        /// </summary>
        public string PendingWebsiteTelemetryCount =>
            _telemetryDiagnostics.PendingWebsiteEventCount.ToString(CultureInfo.InvariantCulture);
        public string PendingWebsiteTelemetryEvents =>
            FormatPendingTelemetryEvents(_telemetryDiagnostics.PendingWebsiteEventsByName);
        public string LastTelemetryUploadAttempt => _telemetryDiagnostics.LastUploadAttemptUtc;
        public string LastTelemetryUploadResult => _telemetryDiagnostics.LastUploadResultCategory;
        public string LastTelemetryUploadResultAt => _telemetryDiagnostics.LastUploadResultUtc;
        public string LastTelemetryUploadHttpStatus => _telemetryDiagnostics.LastUploadHttpStatus;
        public string NextTelemetryRetryAfter => _telemetryDiagnostics.NextRetryAfterUtc;
        public string ConsecutiveTelemetryUploadFailures => _telemetryDiagnostics.ConsecutiveFailureCount;
        public string LastSuccessfulTelemetryUpload => _telemetryDiagnostics.LastSuccessfulUploadUtc;
        public string OldestPendingTelemetryEvent => _telemetryDiagnostics.OldestPendingWebsiteEventUtc;
        /// <summary>
        /// Only this class writes the status. It moves through the preparing, cancelled, creating,
        /// created or failed texts during CreateSupportBundleAsync.
        /// </summary>
        public string SupportBundleStatus
        {
            get => _supportBundleStatus;
            private set => SetProperty(ref _supportBundleStatus, value);
        }

        /// <summary>
        /// Acts as the re-entry guard for CreateSupportBundleAsync and is cleared in its finally
        /// block, so even a failed run releases it.
        /// </summary>
        public bool IsCreatingSupportBundle
        {
            get => _isCreatingSupportBundle;
            private set => SetProperty(ref _isCreatingSupportBundle, value);
        }

        public bool IncludeFieldTestBenchmark
        {
            get => _includeFieldTestBenchmark;
            set => SetProperty(ref _includeFieldTestBenchmark, value);
        }

        /// <summary>
        /// On change, InvalidateRequerySuggested asks WPF to re-query CanExecute. The create and
        /// cancel field evidence commands both depend on this flag.
        /// </summary>
        public bool IsFieldTestRunning
        {
            get => _isFieldTestRunning;
            private set
            {
                if (SetProperty(ref _isFieldTestRunning, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string FieldTestStatus
        {
            get => _fieldTestStatus;
            private set => SetProperty(ref _fieldTestStatus, value);
        }

        /// <summary>
        /// Only metricsRecorder is required. Each optional dependency that is left null turns off
        /// its feature: incidents, model info, telemetry, acceleration diagnostics or field
        /// evidence. The support bundle generator is the exception, because it gets a default
        /// instance.
        /// </summary>
        public DiagnosticsViewModel(
            IMetricsRecorder metricsRecorder,
            IIncidentStore? incidentStore = null,
            Func<Lorsabex.Core.Asr.Models.ModelMetadata?>? activeModelProvider = null,
            ITelemetryService? telemetryService = null,
            Services.SupportBundleGenerator? supportBundleGenerator = null,
            Func<Task<string?>>? accelerationDiagnosticsProvider = null,
            Func<Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile, bool, bool, CancellationToken, Task<Services.AccelerationFieldEvidenceExportResult>>? fieldEvidenceExporter = null)
        {
            _metricsRecorder = metricsRecorder ?? throw new ArgumentNullException(nameof(metricsRecorder));
            _telemetryService = telemetryService;
            _activeModelProvider = activeModelProvider;
            _accelerationDiagnosticsProvider = accelerationDiagnosticsProvider;
            _fieldEvidenceExporter = fieldEvidenceExporter;
            _supportBundleGenerator = supportBundleGenerator ?? new Services.SupportBundleGenerator();
            // A recorder that also implements IRecentDictationMetricsProvider supplies session
            // history. Otherwise this stays null and LoadRecentPerformanceSessions does nothing.
            _metricsHistoryProvider = metricsRecorder as IRecentDictationMetricsProvider;

            // Subscribe to metrics updates
            _metricsRecorder.LastSessionUpdated += OnLastSessionUpdated;

            // Initial state from last session if any
            if (metricsRecorder.LastSession != null)
            {
                // Fills the session fields and _performanceCopySessionId before history loads.
                // Once the history rows exist, the performance copy can then find the matching
                // row.
                UpdateFromMetrics(metricsRecorder.LastSession);
            }

            _incidentStore = incidentStore;
            // Replays buffered entries before subscribing to live ones, and feeds each one to the
            // overlay summary so the summaries reflect events logged before the window opened.
            foreach (var log in Lorsabex.Core.Diagnostics.DebugLog.GetRecentLogs())
            {
                AllLogs.Add(log);
                UpdateOverlayPerformanceSummary(log.DiagnosticEvent);
            }
            // Computes health from the replayed logs. LoadRecentIncidents recomputes it again
            // after incidents arrive.
            RefreshDiagnosticsHealth();
            LoadRecentPerformanceSessions();
            // The view is created only after AllLogs is filled. The sort names the Timestamp
            // property by string, so the name must match a LogEntry property.
            _filteredLogs = CollectionViewSource.GetDefaultView(AllLogs);
            _filteredLogs.Filter = FilterLogs;
            _filteredLogs.SortDescriptions.Add(new SortDescription("Timestamp", ListSortDirection.Descending));

            // Subscribed last among the log sources. From here on, OnDebugLog appends each new
            // entry and recomputes health.
            Lorsabex.Core.Diagnostics.DebugLog.OnLog += OnDebugLog;
            if (_incidentStore is not null)
            {
                // Existing incidents load before the live subscription, so the store's recent set
                // forms the base list and new incidents are inserted above it.
                LoadRecentIncidents(_incidentStore);
                _incidentStore.IncidentRecorded += OnIncidentRecorded;
            }

            ClearLogsCommand = new RelayCommand(() => ClearLogs());
            CopyLogsCommand = new RelayCommand(() => CopyLogs());
            CopyPerformanceCommand = new RelayCommand(() => CopyPerformance());
            CopyResourceImpactCommand = new RelayCommand(() => CopyResourceImpact());
            CopyIncidentsCommand = new RelayCommand(() => CopyIncidents());
            CopySelectedIncidentCommand = new RelayCommand(() => CopySelectedIncident());
            // The refresh task is discarded because RefreshTelemetryDiagnosticsAsync logs its own
            // failures instead of throwing.
            RefreshTelemetryCommand = new RelayCommand(() => _ = RefreshTelemetryDiagnosticsAsync());
            CopyTelemetryCommand = new RelayCommand(() => CopyTelemetryDiagnostics());
            ExportLogsCommand = new RelayCommand(() => ExportLogs());
            CreateSupportBundleCommand = new RelayCommand(() => _ = CreateSupportBundleAsync());
            // Enabled only when an exporter was supplied and no field test is running. Changes to
            // IsFieldTestRunning trigger the re-query.
            CreateFieldEvidenceCommand = new RelayCommand(() => _ = CreateFieldEvidenceAsync(), CanCreateFieldEvidence);
            CancelFieldEvidenceCommand = new RelayCommand(CancelFieldEvidence, () => IsFieldTestRunning);
            // Stays disabled until a field evidence run has stored a non-blank summary read from
            // its bundle.
            CopyFieldEvidenceSummaryCommand = new RelayCommand(
                CopyFieldEvidenceSummary,
                () => !string.IsNullOrWhiteSpace(_lastFieldEvidenceSummary));
            // Started without awaiting, so the telemetry properties show the empty snapshot until
            // the service answers.
            _ = RefreshTelemetryDiagnosticsAsync();
        }

        /// <summary>
        /// Can be raised on any logging thread. The disposed check skips work cheaply, and
        /// DispatchToUi applies the same check again before running the update.
        /// </summary>
        private void OnDebugLog(object? sender, LogEntry entry)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            try
            {
                // The append, overlay update and health recompute run together on the dispatcher,
                // so health is always computed from a list that includes the new entry.
                DispatchToUi(() =>
                {
                    AllLogs.Add(entry);
                    UpdateOverlayPerformanceSummary(entry.DiagnosticEvent);
                    RefreshDiagnosticsHealth();
                });
            }
            catch (NotSupportedException)
            {
                // The application dispatcher is already shutting down.
            }
        }

        /// <summary>
        /// Keeps the newest incident at index 0 and caps the list at 20, the same count
        /// LoadRecentIncidents requests.
        /// </summary>
        private void OnIncidentRecorded(object? sender, IncidentRecord incident)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            DispatchToUi(() =>
            {
                RecentIncidents.Insert(0, incident);
                // With 20 incidents shown, inserting one makes 21, and this loop removes the last
                // item to return to 20.
                while (RecentIncidents.Count > 20)
                {
                    RecentIncidents.RemoveAt(RecentIncidents.Count - 1);
                }
                OnPropertyChanged(nameof(RecentIncidentCount));
                RefreshDiagnosticsHealth();

                // Auto-selects the first incident to arrive when nothing is selected. An existing
                // user selection is never replaced.
                if (SelectedIncident is null)
                {
                    SelectedIncident = incident;
                }
            });
        }

        /// <summary>
        /// Rejects objects that are not LogEntry. With ShowErrorsOnly set, only Error severity
        /// passes, so warnings are hidden as well.
        /// </summary>
        private bool FilterLogs(object obj)
        {
            if (obj is not LogEntry entry) return false;

            if (ShowErrorsOnly && entry.Severity != LogSeverity.Error)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears only the in-memory list. The log files and DebugLog's recent buffer are
        /// untouched, so ExportLogs and support bundles still include those entries.
        /// </summary>
        private void ClearLogs()
        {
            AllLogs.Clear();
        }

        /// <summary>
        /// Produces lines such as "[14:03:07] [Error] message". They follow AllLogs insertion
        /// order, not the view's descending timestamp sort.
        /// </summary>
        private void CopyLogs()
        {
            var logsText = string.Join(Environment.NewLine,
                AllLogs.Where(l => FilterLogs(l)).Select(l => $"[{l.Timestamp:HH:mm:ss}] [{l.Severity}] {l.Message}"));

            System.Windows.Clipboard.SetText(logsText);
        }

        private void CopyPerformance()
        {
            System.Windows.Clipboard.SetText(BuildPerformanceCopyText());
        }

        private void CopyResourceImpact()
        {
            System.Windows.Clipboard.SetText(BuildResourceImpactCopyText());
        }

        private void CopyTelemetryDiagnostics()
        {
            System.Windows.Clipboard.SetText(BuildTelemetryCopyText());
        }

        private void CopyIncidents()
        {
            System.Windows.Clipboard.SetText(BuildIncidentsCopyText(RecentIncidents));
        }

        private void CopySelectedIncident()
        {
            System.Windows.Clipboard.SetText(BuildIncidentDetailsCopyText(SelectedIncident));
        }

        /// <summary>
        /// Writes to the Desktop under a local-time name such as Lorsabex_Logs_20240105_093012.txt.
        /// Any failure, including I/O errors, is reported in a message box instead of being thrown.
        /// </summary>
        private void ExportLogs()
        {
            try
            {
                string logPath = Lorsabex.Core.Diagnostics.DebugLog.GetLogPath();
                string errorPath = Lorsabex.Core.Diagnostics.DebugLog.GetErrorLogPath();
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string exportPath = Path.Combine(desktop, $"Lorsabex_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

                // File.Exists and File.ReadAllText are passed as delegates, so BuildLogExportText
                // itself does no file I/O and can run against substitute readers.
                string content = BuildLogExportText(
                    logPath,
                    errorPath,
                    Lorsabex.Core.Diagnostics.DebugLog.GetRecentLogs(),
                    DateTimeOffset.Now,
                    File.Exists,
                    File.ReadAllText);

                File.WriteAllText(exportPath, content);
                LorsabexMessageBox.Show($"Logs exported to Desktop:\n{Path.GetFileName(exportPath)}", "Export Successful", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LorsabexMessageBox.Show($"Failed to export logs: {ex.Message}", "Export Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Called from the constructor. It blocks synchronously on the store's async read of 20
        /// recent incidents, so construction waits for the store.
        /// </summary>
        private void LoadRecentIncidents(IIncidentStore incidentStore)
        {
            foreach (IncidentRecord incident in incidentStore.GetRecentAsync(20).GetAwaiter().GetResult())
            {
                RecentIncidents.Add(incident);
            }

            OnPropertyChanged(nameof(RecentIncidentCount));
            // Selecting through the property raises every SelectedIncident* notification. An empty
            // store leaves the selection null.
            SelectedIncident = RecentIncidents.FirstOrDefault();
            RefreshDiagnosticsHealth();
        }

        /// <summary>
        /// Re-analyses every retained log and incident on each call. OnDebugLog calls it once per
        /// new entry, so its cost grows with AllLogs.
        /// </summary>
        private void RefreshDiagnosticsHealth()
        {
            _diagnosticsHealth = DiagnosticsHealthAnalyzer.Analyze(
                AllLogs.Select(entry => entry.DiagnosticEvent),
                RecentIncidents);
            OnPropertyChanged(nameof(DiagnosticsHealthScope));
            OnPropertyChanged(nameof(IncidentCorrelationHealth));
            OnPropertyChanged(nameof(IncidentCorrelationGaps));
            OnPropertyChanged(nameof(RedactionHealth));
            OnPropertyChanged(nameof(RecentOperationOutcomeRate));
            OnPropertyChanged(nameof(SupportBundleOutcomeRate));
        }

        /// <summary>
        /// Finds the rate whose name matches exactly. For example, a rate of 0.9 with 9 succeeded,
        /// 1 failed and 10 samples renders as 90 percent success, "(9 succeeded, 1 failed; 10
        /// completed samples)." A missing rate or zero samples gives the placeholder.
        /// </summary>
        private static string FormatOutcomeRate(
            IEnumerable<DiagnosticsOutcomeRate> rates,
            string name)
        {
            DiagnosticsOutcomeRate? rate = rates.FirstOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.Ordinal));
            return rate is null || rate.SampleCount == 0
                ? "No completed local samples yet."
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:P0} success ({1} succeeded, {2} failed; {3} completed samples).",
                    rate.SuccessRate ?? 0,
                    rate.SuccessCount,
                    rate.FailureCount,
                    rate.SampleCount);
        }

        public string EngineName
        {
            get => _engineName;
            set => SetProperty(ref _engineName, value);
        }

        /// <summary>
        /// Flow: snapshot logs and crash artifacts, show a review dialog, write the bundle to the
        /// Desktop, then try to link it to recent incidents. The link result only changes the
        /// wording and never fails the bundle.
        /// </summary>
        private async Task CreateSupportBundleAsync()
        {
            // The check and the set both happen before the first await, so a second click on the
            // UI thread returns here while a run is in progress.
            if (IsCreatingSupportBundle)
            {
                return;
            }

            IsCreatingSupportBundle = true;

            try
            {
                SupportBundleStatus = "Preparing bundle review...";
                // The same log list and crash artifacts feed both the preview and the written
                // bundle, so the user approves exactly the content that is saved.
                var recentLogs = Lorsabex.Core.Diagnostics.DebugLog.GetRecentLogs().ToList();
                IReadOnlyList<Services.CrashArtifact> crashArtifacts =
                    new Services.CrashArtifactService().Discover();
                // Returns null both when no provider exists and when it fails. The preview is only
                // told whether acceleration data is present.
                string? accelerationDiagnostics = await GetAccelerationDiagnosticsForSupportAsync();
                SupportBundleReviewWindow reviewWindow = new(
                    Services.SupportBundleGenerator.CreatePreview(
                        Lorsabex.Core.Diagnostics.DebugLog.GetLogPath(),
                        Lorsabex.Core.Diagnostics.DebugLog.GetErrorLogPath(),
                        recentLogs,
                        RecentIncidents,
                        !string.IsNullOrWhiteSpace(accelerationDiagnostics),
                        crashArtifacts: crashArtifacts))
                {
                    // Parents the dialog to the active DiagnosticsWindow, falls back to the main
                    // window, and leaves it unowned when there is no application.
                    Owner = System.Windows.Application.Current?.Windows
                        .OfType<DiagnosticsWindow>()
                        .FirstOrDefault(window => window.IsActive)
                        ?? System.Windows.Application.Current?.MainWindow
                };
                // ShowDialog returns bool?, so both false and null count as cancellation and
                // nothing is written.
                if (reviewWindow.ShowDialog() != true)
                {
                    SupportBundleStatus = "Bundle creation cancelled";
                    return;
                }

                SupportBundleStatus = "Creating bundle...";
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                Services.SupportBundleGenerator.SupportBundleCreationResult result =
                    await _supportBundleGenerator.CreateDetailedAsync(
                        outputDirectory: desktop,
                        textLogPath: Lorsabex.Core.Diagnostics.DebugLog.GetLogPath(),
                        errorLogPath: Lorsabex.Core.Diagnostics.DebugLog.GetErrorLogPath(),
                        recentLogs: recentLogs,
                        recentIncidents: RecentIncidents,
                        activeModel: _activeModelProvider?.Invoke(),
                        accelerationDiagnosticsJson: accelerationDiagnostics,
                        userNote: reviewWindow.UserNote,
                        crashArtifacts: crashArtifacts);

                // Runs only after the bundle file exists. A false result adds a note to the status
                // and the message, but the bundle is still reported as created.
                bool incidentLinksPersisted = await AttachSupportBundleToIncidentsAsync(result.SupportBundleId);

                SupportBundleStatus = incidentLinksPersisted
                    ? $"Created {Path.GetFileName(result.BundlePath)} · Support ID {result.SupportBundleId}"
                    : $"Created {Path.GetFileName(result.BundlePath)} · Support ID {result.SupportBundleId} · Some incident links unavailable";
                string linkStatus = incidentLinksPersisted
                    ? string.Empty
                    : "\n\nSome incident links could not be saved locally. The bundle is still available.";
                LorsabexMessageBox.Show(
                    $"Support bundle created on Desktop:\n{Path.GetFileName(result.BundlePath)}\n\nSupport ID: {result.SupportBundleId}{linkStatus}",
                    "Support Bundle Created",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure before or during writing lands here, including one thrown by the
                // review dialog or the generator. The finally block still clears the busy flag.
                SupportBundleStatus = "Bundle creation failed";
                LorsabexMessageBox.Show(
                    $"Failed to create support bundle: {ex.Message}",
                    "Support Bundle Failed",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsCreatingSupportBundle = false;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to link, that is, when the store has no linker
        /// interface, there are no incidents or there are no usable ids. It also returns true when
        /// every id is linked. It returns false on a partial link or an exception.
        /// </summary>
        private async Task<bool> AttachSupportBundleToIncidentsAsync(string supportBundleId)
        {
            if (_incidentStore is not IIncidentSupportBundleLinker incidentStore || RecentIncidents.Count == 0)
            {
                return true;
            }

            // Blank ids are dropped and duplicates merged with ordinal comparison, so each id is
            // sent to the store once.
            string[] incidentIds = RecentIncidents
                .Select(incident => incident.IncidentId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (incidentIds.Length == 0)
            {
                return true;
            }

            try
            {
                // The store reports which ids it actually linked. For example, if it is asked for
                // a, b and c and returns a and c, then complete is false and only a and c are
                // updated below.
                HashSet<string> linked = (await incidentStore.AttachSupportBundleAsync(incidentIds, supportBundleId))
                    .ToHashSet(StringComparer.Ordinal);
                bool complete = incidentIds.All(linked.Contains);
                if (!complete)
                {
                    DebugLog.LogDiagnostic(
                        eventName: "support_bundle_incident_link_incomplete",
                        message: "[DiagnosticsViewModel] Support bundle was created but some incident links could not be persisted.",
                        severity: LogSeverity.Warning,
                        category: LogCategory.System,
                        component: nameof(DiagnosticsViewModel),
                        result: "partial",
                        errorCode: "DIAG-CORRELATION-002",
                        properties: new Dictionary<string, object?>
                        {
                            ["supportBundleId"] = supportBundleId,
                            ["requestedIncidentCount"] = incidentIds.Length,
                            ["linkedIncidentCount"] = linked.Count
                        });
                }

                // Rebuilds each linked incident with a `with` copy and assigns it back by index,
                // which raises a replace notification so bound rows show the new bundle id.
                for (int index = 0; index < RecentIncidents.Count; index++)
                {
                    IncidentRecord current = RecentIncidents[index];
                    if (!linked.Contains(current.IncidentId))
                    {
                        continue;
                    }

                    // An incident without links gets an empty link set, so setting SupportBundleId
                    // does not require existing evidence.
                    IncidentEvidenceLinks links = current.EvidenceLinks
                        ?? new IncidentEvidenceLinks(null, null, null);
                    IncidentRecord updated = current with
                    {
                        EvidenceLinks = links with { SupportBundleId = supportBundleId }
                    };
                    RecentIncidents[index] = updated;
                    // The selected instance is being replaced, so the match is made by id. The
                    // field is written directly to skip the setter's per-item notifications.
                    if (string.Equals(SelectedIncident?.IncidentId, current.IncidentId, StringComparison.Ordinal))
                    {
                        _selectedIncident = updated;
                    }
                }

                // Raises the selected-incident notifications once after the loop, so the details
                // pane shows the bundle id whether or not the selection changed.
                NotifySelectedIncidentChanged();
                return complete;
            }
            catch (Exception ex)
            {
                // Logs only the exception type, and the method returns false, so the caller
                // reports missing links while keeping the bundle.
                DebugLog.LogDiagnostic(
                    eventName: "support_bundle_incident_link_failed",
                    message: $"[DiagnosticsViewModel] Support bundle was created but incident links could not be persisted: {ex.GetType().Name}",
                    severity: LogSeverity.Warning,
                    category: LogCategory.System,
                    component: nameof(DiagnosticsViewModel),
                    result: "partial",
                    errorCode: "DIAG-PIPELINE-001",
                    properties: new Dictionary<string, object?>
                    {
                        ["supportBundleId"] = supportBundleId,
                        ["incidentCount"] = incidentIds.Length,
                        ["exceptionType"] = ex.GetType().Name
                    });
                return false;
            }
        }

        /// <summary>
        /// Never throws to its caller. It returns null when no provider exists, and returns null
        /// after logging a partial result when the provider fails, so bundle creation goes on
        /// without acceleration data.
        /// </summary>
        private async Task<string?> GetAccelerationDiagnosticsForSupportAsync()
        {
            if (_accelerationDiagnosticsProvider is null)
            {
                return null;
            }

            try
            {
                return await _accelerationDiagnosticsProvider();
            }
            catch (Exception ex)
            {
                Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
                    eventName: "support_bundle_acceleration_diagnostics_failed",
                    message: $"[DiagnosticsViewModel] Acceleration diagnostics could not be added to the support bundle: {ex.GetType().Name}: {ex.Message}",
                    severity: LogSeverity.Warning,
                    category: LogCategory.System,
                    component: nameof(DiagnosticsViewModel),
                    result: "partial");
                return null;
            }
        }

        /// <summary>
        /// Used both as the command's CanExecute and as the guard inside CreateFieldEvidenceAsync.
        /// </summary>
        private bool CanCreateFieldEvidence()
        {
            return _fieldEvidenceExporter is not null && !IsFieldTestRunning;
        }

        private async Task CreateFieldEvidenceAsync()
        {
            // The second null check repeats part of CanCreateFieldEvidence so that the compiler
            // treats the delegate as non-null below.
            if (!CanCreateFieldEvidence() || _fieldEvidenceExporter is null)
            {
                return;
            }

            // Disposes any leftover source before creating the token for this run. Normally the
            // finally block has already cleared it.
            _fieldTestCancellation?.Dispose();
            _fieldTestCancellation = new CancellationTokenSource();
            // Setting the flag triggers the command re-query, which disables Create and enables
            // Cancel for the duration of the run.
            IsFieldTestRunning = true;
            FieldTestStatus = IncludeFieldTestBenchmark
                ? "Running AI acceleration validation and comparative performance benchmark..."
                : "Running AI acceleration validation...";

            try
            {
                // The benchmark checkbox chooses between the comparative benchmark profile and the
                // safe validation profile.
                var profile = ResolveCustomerFieldTestProfile(IncludeFieldTestBenchmark);
                Services.AccelerationFieldEvidenceExportResult result =
                    await _fieldEvidenceExporter(profile, false, true, _fieldTestCancellation.Token);
                // A bundle without field-test-summary.txt throws InvalidDataException, which is
                // handled by the general catch below as a failed export.
                _lastFieldEvidenceSummary = ReadFieldEvidenceSummary(result.BundlePath);
                // Chooses between three texts: uploaded, upload requested but failed (with its
                // error), or created locally only.
                FieldTestStatus = result.Uploaded
                    ? $"Created and uploaded {Path.GetFileName(result.BundlePath)}"
                    : result.UploadRequested
                        ? $"Created {Path.GetFileName(result.BundlePath)}; upload failed: {result.UploadError}"
                        : $"Created {Path.GetFileName(result.BundlePath)}";
                // Re-queries CanExecute so the copy summary command becomes enabled now that a
                // summary is stored.
                CommandManager.InvalidateRequerySuggested();
                LorsabexMessageBox.Show(
                    result.Uploaded
                        ? $"AI acceleration field evidence created on Desktop and uploaded:\n{Path.GetFileName(result.BundlePath)}"
                        : result.UploadRequested
                            ? $"AI acceleration field evidence was created on Desktop, but upload failed.\n\n{result.UploadError}\n\nThe local ZIP remains available:\n{Path.GetFileName(result.BundlePath)}"
                            : $"AI acceleration field evidence created on Desktop:\n{Path.GetFileName(result.BundlePath)}",
                    result.Uploaded ? "Field Evidence Uploaded" : "Field Evidence Created",
                    System.Windows.MessageBoxButton.OK,
                    result.UploadRequested && !result.Uploaded
                        ? System.Windows.MessageBoxImage.Warning
                        : System.Windows.MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // Reached when the exporter observes the token after CancelFieldEvidence or
                // Dispose. No message box is shown for cancellation.
                FieldTestStatus = "Field test cancelled. No bundle was exported.";
            }
            catch (Exception ex)
            {
                FieldTestStatus = $"Field evidence export failed: {ex.Message}";
                LorsabexMessageBox.Show(
                    $"Failed to create AI acceleration field evidence:\n{ex.Message}",
                    "Field Evidence Failed",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Always clears the running flag, which re-enables Create, and disposes this run's
                // token source.
                IsFieldTestRunning = false;
                _fieldTestCancellation?.Dispose();
                _fieldTestCancellation = null;
            }
        }

        /// <summary>
        /// Only signals the token. The run stops when the exporter observes it, and the catch block
        /// then replaces this status text.
        /// </summary>
        private void CancelFieldEvidence()
        {
            FieldTestStatus = "Cancelling field test...";
            _fieldTestCancellation?.Cancel();
        }

        /// <summary>
        /// Maps the checkbox to a profile: true gives ComparativeBenchmark and false gives
        /// SafeValidation.
        /// </summary>
        internal static Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile ResolveCustomerFieldTestProfile(bool includeBenchmark)
            => includeBenchmark
                ? Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile.ComparativeBenchmark
                : Lorsabex.Core.Acceleration.FieldEvidence.AccelerationFieldTestProfile.SafeValidation;

        private void CopyFieldEvidenceSummary()
        {
            if (!string.IsNullOrWhiteSpace(_lastFieldEvidenceSummary))
            {
                System.Windows.Clipboard.SetText(_lastFieldEvidenceSummary);
            }
        }

        /// <summary>
        /// Opens the ZIP read-only and decodes the single summary entry as UTF-8. The archive and
        /// stream are disposed before returning.
        /// </summary>
        private static string ReadFieldEvidenceSummary(string bundlePath)
        {
            using ZipArchive archive = ZipFile.OpenRead(bundlePath);
            ZipArchiveEntry entry = archive.GetEntry("field-test-summary.txt")
                ?? throw new InvalidDataException("The field evidence bundle does not contain field-test-summary.txt.");
            using Stream stream = entry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        public string EngineMode
        {
            get => _engineMode;
            set => SetProperty(ref _engineMode, value);
        }
        public string DictationSessionId
        {
            get => _dictationSessionId;
            set => SetProperty(ref _dictationSessionId, value);
        }
        public string ModelName
        {
            get => _modelName;
            set => SetProperty(ref _modelName, value);
        }
        public string SessionStart
        {
            get => _sessionStart;
            set => SetProperty(ref _sessionStart, value);
        }
        public string FirstPartial
        {
            get => _firstPartial;
            set => SetProperty(ref _firstPartial, value);
        }
        public string Finalize
        {
            get => _finalize;
            set => SetProperty(ref _finalize, value);
        }
        public string InsertStart
        {
            get => _insertStart;
            set => SetProperty(ref _insertStart, value);
        }
        public string InsertEnd
        {
            get => _insertEnd;
            set => SetProperty(ref _insertEnd, value);
        }
        public string InsertResult
        {
            get => _insertResult;
            set => SetProperty(ref _insertResult, value);
        }
        public string PartialCount
        {
            get => _partialCount;
            set => SetProperty(ref _partialCount, value);
        }
        public string Ttft
        {
            get => _ttft;
            set => SetProperty(ref _ttft, value);
        }
        public string FirstPartialLatency
        {
            get => _firstPartialLatency;
            set => SetProperty(ref _firstPartialLatency, value);
        }
        public string FirstInRecordingPartialLatency
        {
            get => _firstInRecordingPartialLatency;
            set => SetProperty(ref _firstInRecordingPartialLatency, value);
        }
        public string PartialsBeforeStopCount
        {
            get => _partialsBeforeStopCount;
            set => SetProperty(ref _partialsBeforeStopCount, value);
        }
        public string FinalizeStartToFinalText
        {
            get => _finalizeStartToFinalText;
            set => SetProperty(ref _finalizeStartToFinalText, value);
        }
        /// <summary>
        /// ChunkingKpi simply returns FinalizeDuration, so a change here must also raise
        /// ChunkingKpi for bindings to update.
        /// </summary>
        public string FinalizeDuration
        {
            get => _finalizeDuration;
            set
            {
                if (SetProperty(ref _finalizeDuration, value))
                {
                    OnPropertyChanged(nameof(ChunkingKpi));
                }
            }
        }

        /// <summary>
        /// Builds the export in fixed sections: a header with the export time and offset, system
        /// info, file paths, model download events, the main log text and, when present, the error
        /// log text.
        /// </summary>
        internal static string BuildLogExportText(
            string logPath,
            string errorPath,
            IEnumerable<LogEntry> recentLogs,
            DateTimeOffset exportedAt,
            Func<string, bool> fileExists,
            Func<string, string> readAllText)
        {
            var text = new StringBuilder();
            string? diagnosticDirectory = Path.GetDirectoryName(logPath);
            // Places the structured event log beside the text log. For example, C:\logs\app.log
            // gives C:\logs\events-current.jsonl. A path with no directory part falls back to the
            // bare file name.
            string eventLogPath = string.IsNullOrWhiteSpace(diagnosticDirectory)
                ? "events-current.jsonl"
                : Path.Combine(diagnosticDirectory, "events-current.jsonl");
            text.AppendLine($"=== Lorsabex Log Export ({exportedAt:yyyy-MM-dd HH:mm:ss zzz}) ===");
            text.AppendLine();
            text.AppendLine("SYSTEM INFO:");
            text.AppendLine($"OS: {Environment.OSVersion}");
            text.AppendLine($"64Bit: {Environment.Is64BitOperatingSystem}");
            text.AppendLine();
            text.AppendLine("DIAGNOSTIC FILES:");
            AppendField(text, "Text log", logPath);
            AppendField(text, "Error log", errorPath);
            AppendField(text, "Structured event log", eventLogPath);
            text.AppendLine();
            AppendModelDownloadDiagnostics(text, recentLogs);
            text.AppendLine();
            text.AppendLine("LOGS:");
            // A missing main log is noted inline, but the error log section is left out entirely
            // when its file is absent.
            text.AppendLine(fileExists(logPath) ? readAllText(logPath) : $"Log file not found: {logPath}");
            if (fileExists(errorPath))
            {
                text.AppendLine();
                text.AppendLine("ERROR LOGS:");
                text.AppendLine(readAllText(errorPath));
            }

            // TrimEnd drops the newline left by the last AppendLine, so the export ends on
            // content.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Keeps only events whose names start with "model_download_", newest first, and at most 10
        /// of them. Each one is written as a labeled block, with "-" for absent properties.
        /// </summary>
        private static void AppendModelDownloadDiagnostics(
            StringBuilder text,
            IEnumerable<LogEntry> recentLogs)
        {
            var modelEvents = recentLogs
                .Select(log => log.DiagnosticEvent)
                .Where(diagnosticEvent => diagnosticEvent.EventName.StartsWith(
                    "model_download_",
                    StringComparison.Ordinal))
                .OrderByDescending(diagnosticEvent => diagnosticEvent.UtcTimestamp)
                .Take(10)
                .ToList();
            text.AppendLine("MODEL DOWNLOAD DIAGNOSTICS:");
            if (modelEvents.Count == 0)
            {
                text.AppendLine("No recent model download events.");
                return;
            }

            foreach (DiagnosticEvent diagnosticEvent in modelEvents)
            {
                text.AppendLine();
                AppendField(text, "Event", diagnosticEvent.EventName);
                AppendField(text, "Time UTC", diagnosticEvent.UtcTimestamp.ToUniversalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture));
                AppendField(text, "Result", diagnosticEvent.Result);
                AppendDiagnosticProperty(text, diagnosticEvent, "modelId", "Model ID");
                AppendDiagnosticProperty(text, diagnosticEvent, "engineId", "Engine ID");
                AppendDiagnosticProperty(text, diagnosticEvent, "version", "Version");
                AppendDiagnosticProperty(text, diagnosticEvent, "downloadHost", "Download host");
                AppendDiagnosticProperty(text, diagnosticEvent, "downloadPath", "Download path");
                AppendDiagnosticProperty(text, diagnosticEvent, "expectedSizeBytes", "Expected size bytes");
                AppendDiagnosticProperty(text, diagnosticEvent, "downloadedBytes", "Downloaded bytes");
                AppendDiagnosticProperty(text, diagnosticEvent, "expectedSha256", "Expected SHA-256");
                AppendDiagnosticProperty(text, diagnosticEvent, "actualSha256", "Actual SHA-256");
                AppendDiagnosticProperty(text, diagnosticEvent, "hashVerificationResult", "Hash verification");
                AppendDiagnosticProperty(text, diagnosticEvent, "failureCategory", "Failure category");
                AppendDiagnosticProperty(text, diagnosticEvent, "httpStatusCode", "HTTP status");
            }
        }

        /// <summary>
        /// Looks up one property by name and writes it through AppendField. A missing key, null
        /// value or null Properties dictionary all print "-".
        /// </summary>
        private static void AppendDiagnosticProperty(
            StringBuilder text,
            DiagnosticEvent diagnosticEvent,
            string propertyName,
            string label)
        {
            object? value = null;
            // The null-conditional call skips the lookup when Properties is null, which leaves
            // value null.
            diagnosticEvent.Properties?.TryGetValue(propertyName, out value);
            AppendField(text, label, value?.ToString());
        }

        /// <summary>
        /// These chunking fields always return "-". They still appear in the performance copy text
        /// as fixed placeholder lines.
        /// </summary>
        public string TailFinalizeDuration => "-";
        public string BackgroundChunkPlan => "-";
        public string BackgroundChunkSizesUsed => "-";
        public string BackgroundChunksBeforeStop => "-";
        public string AverageBackgroundChunkProcessing => "-";
        public string TailSampleRatio => "-";
        public string ChunkingKpi => FinalizeDuration;

        /// <summary>
        /// Raised by the metrics recorder, possibly off the UI thread. DispatchToUi handles the
        /// disposed check and marshals both updates together.
        /// </summary>
        private void OnLastSessionUpdated(object? sender, DictationMetrics e)
        {
            DispatchToUi(() =>
            {
                UpdateFromMetrics(e);
                AddRecentPerformanceSession(e);
            });
        }

        /// <summary>
        /// Loads up to 30 past sessions and inserts each at the top, so the last session enumerated
        /// ends first. The comparison summary is recomputed once at the end instead of once per
        /// row.
        /// </summary>
        private void LoadRecentPerformanceSessions()
        {
            if (_metricsHistoryProvider is null)
            {
                return;
            }

            foreach (DictationMetrics metrics in _metricsHistoryProvider.GetRecentSessions(30))
            {
                AddRecentPerformanceSession(metrics, updateSummary: false);
            }

            UpdateResourceComparison();
        }

        /// <summary>
        /// Removes any row with the same session id, inserts the new row at index 0 and trims to 30
        /// rows. A repeated update for a session therefore moves that session to the top rather
        /// than duplicating it.
        /// </summary>
        private void AddRecentPerformanceSession(DictationMetrics metrics, bool updateSummary = true)
        {
            DictationPerformanceComparisonRow? existing = RecentPerformanceSessions
                .FirstOrDefault(row => string.Equals(row.SessionId, metrics.DictationSessionId, StringComparison.Ordinal));
            if (existing is not null)
            {
                RecentPerformanceSessions.Remove(existing);
            }

            RecentPerformanceSessions.Insert(0, DictationPerformanceComparisonRow.FromMetrics(metrics));
            while (RecentPerformanceSessions.Count > 30)
            {
                RecentPerformanceSessions.RemoveAt(RecentPerformanceSessions.Count - 1);
            }

            if (updateSummary)
            {
                UpdateResourceComparison();
            }
        }

        /// <summary>
        /// Compares the topmost CPU row with the topmost row from any other non-blank backend.
        /// Backend matching ignores case, so "CPU" also counts as CPU. When either row is missing,
        /// explanatory text is shown instead.
        /// </summary>
        private void UpdateResourceComparison()
        {
            DictationPerformanceComparisonRow? cpu = RecentPerformanceSessions
                .FirstOrDefault(row => string.Equals(row.BackendId, "cpu", StringComparison.OrdinalIgnoreCase));
            DictationPerformanceComparisonRow? acceleratedRow = RecentPerformanceSessions
                .FirstOrDefault(row => !string.IsNullOrWhiteSpace(row.BackendId)
                                       && !string.Equals(row.BackendId, "cpu", StringComparison.OrdinalIgnoreCase));
            if (cpu is null || acceleratedRow is null)
            {
                _resourceComparisonSummary = "Record one completed CPU session and one completed accelerated session to compare their resource impact.";
                _resourceComparisonDetails = "CPU fallback records its capped worker count, process CPU use, working-set change, and transcription RTF.";
            }
            else
            {
                _resourceComparisonSummary =
                    $"CPU ({cpu.RealTimeFactor}) vs {acceleratedRow.BackendId} ({acceleratedRow.RealTimeFactor}) transcription RTF.";
                _resourceComparisonDetails =
                    $"CPU session: {cpu.CpuUsage}, {cpu.InferenceThreads}. {acceleratedRow.BackendId} session: {acceleratedRow.CpuUsage}, {acceleratedRow.InferenceThreads}. " +
                    "Lower RTF and lower CPU usage generally indicate less pressure on the overlay and desktop compositor.";
            }

            OnPropertyChanged(nameof(ResourceComparisonSummary));
            OnPropertyChanged(nameof(ResourceComparisonDetails));
        }

        /// <summary>
        /// Routes by exact event name to one of four summaries: calibration session, overlay
        /// render, first present and WebView suspension. Each branch rebuilds its text from the
        /// event properties with defaults. Any other event is ignored.
        /// </summary>
        internal void UpdateOverlayPerformanceSummary(DiagnosticEvent diagnosticEvent)
        {
            IReadOnlyDictionary<string, object?>? properties = diagnosticEvent.Properties;
            if (string.Equals(diagnosticEvent.EventName, "dictionary_calibration_boundary_session_evaluated", StringComparison.Ordinal))
            {
                string accepted = ReadDiagnosticProperty(properties, "acceptedHumanSamples", "0");
                string additionalSamples = ReadDiagnosticProperty(properties, "samplesWithAdditionalDiscovery", "0");
                string additionalOutputs = ReadDiagnosticProperty(properties, "additionalDistinctTranscriptCount", "0");
                string total = ReadDiagnosticProperty(properties, "distinctTranscriptCount", "0");
                // For example, 3 additional outputs in 2 of 5 recordings out of 9 total produce "3
                // additional exact output(s) beyond Tight across 2 of 5 accepted recording(s); 9
                // total within-recording distinct output(s)."
                _latestCalibrationEffectiveness =
                    $"{additionalOutputs} additional exact output(s) beyond Tight across {additionalSamples} of {accepted} accepted recording(s); {total} total within-recording distinct output(s).";
                string attempts = ReadDiagnosticProperty(properties, "profileAttemptCount", "0");
                string successes = ReadDiagnosticProperty(properties, "profileSuccessCount", "0");
                string failures = ReadDiagnosticProperty(properties, "profileFailureCount", "0");
                string totalCost = ReadDiagnosticProperty(properties, "totalAsrDurationMs", "0");
                string averageCost = ReadDiagnosticProperty(properties, "averageAsrDurationMs", "0");
                _latestCalibrationCost =
                    $"{attempts} sequential ASR run(s): {successes} succeeded, {failures} failed; {totalCost} ms total, {averageCost} ms/run.";
                OnPropertyChanged(nameof(LatestCalibrationEffectiveness));
                OnPropertyChanged(nameof(LatestCalibrationCost));
                return;
            }

            if (string.Equals(diagnosticEvent.EventName, "overlay_render_summary", StringComparison.Ordinal))
            {
                // Missing properties fall back to "0" counts, "-" for the maximum interval and
                // "50" for the threshold, so the sentence always reads completely.
                _latestOverlayRenderSummary =
                    $"{ReadDiagnosticProperty(properties, "renderStallCount", "0")} stalls over " +
                    $"{ReadDiagnosticProperty(properties, "stallThresholdMs", "50")} ms; " +
                    $"max frame interval {ReadDiagnosticProperty(properties, "maxRenderIntervalMs", "-")} ms across " +
                    $"{ReadDiagnosticProperty(properties, "renderIntervalCount", "0")} render intervals.";
                OnPropertyChanged(nameof(LatestOverlayRenderSummary));
                return;
            }

            if (string.Equals(diagnosticEvent.EventName, "overlay_first_present", StringComparison.Ordinal))
            {
                string elapsedMs = ReadDiagnosticProperty(properties, "elapsedMs", "-");
                string budgetMs = ReadDiagnosticProperty(properties, "budgetMs", "100");
                // A null Result shows "unknown". A missing budget shows "100" and a missing
                // elapsed time shows "-".
                _latestOverlayActivationSummary =
                    $"First presentation: {elapsedMs} ms against {budgetMs} ms budget ({diagnosticEvent.Result ?? "unknown"}).";
                OnPropertyChanged(nameof(LatestOverlayActivationSummary));
                return;
            }

            if (string.Equals(diagnosticEvent.EventName, "voice_sphere_3d_suspended", StringComparison.Ordinal))
            {
                string attempts = ReadDiagnosticProperty(properties, "attempts", "-");
                // Only a Result of exactly "suspended" counts as success. Any other value,
                // including null, selects the fallback wording.
                _latestOverlaySuspensionSummary =
                    diagnosticEvent.Result == "suspended"
                        ? $"WebView suspended successfully after {attempts} attempt(s)."
                        : $"WebView suspension unavailable after {attempts} attempt(s); hidden-window fallback applied.";
                OnPropertyChanged(nameof(LatestOverlaySuspensionSummary));
            }
        }

        /// <summary>
        /// Converts with the invariant culture, so 12.5 becomes "12.5" on any locale. A missing
        /// dictionary, key or value, or a null conversion result, returns the fallback.
        /// </summary>
        private static string ReadDiagnosticProperty(
            IReadOnlyDictionary<string, object?>? properties,
            string key,
            string fallback)
        {
            if (properties is null || !properties.TryGetValue(key, out object? value) || value is null)
            {
                return fallback;
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback;
        }

        /// <summary>
        /// Pushes one completed session into the display properties. Each setter raises its change
        /// notification only when the formatted text differs.
        /// </summary>
        private void UpdateFromMetrics(DictationMetrics metrics)
        {
            _performanceCopySessionId = metrics.DictationSessionId;
            // The display value hides blank ids as "-", while _performanceCopySessionId above
            // keeps the raw id for row lookup.
            DictationSessionId = string.IsNullOrWhiteSpace(metrics.DictationSessionId) ? "-" : metrics.DictationSessionId;
            EngineName = metrics.EngineName;
            EngineMode = FormatEngineMode(metrics);
            ModelName = metrics.ModelName;
            SessionStart = FormatTimestamp(metrics.SessionStartTs);
            FirstPartial = FormatFirstPartial(metrics);
            Finalize = FormatTimestamp(metrics.FinalizeTs);
            InsertStart = FormatTimestamp(metrics.InsertStartTs);
            InsertEnd = FormatTimestamp(metrics.InsertEndTs);
            InsertResult = FormatInsertResult(metrics.InsertSucceeded);
            PartialCount = metrics.PartialCount.ToString();
            // TTFT and first partial latency share one formatter, so the two always show the same
            // text.
            Ttft = FormatFirstPartialLatency(metrics);
            FirstPartialLatency = FormatFirstPartialLatency(metrics);
            // Without an in-recording measurement the value shows "-". Unlike the other latency,
            // this one has no full-pass wording.
            FirstInRecordingPartialLatency = metrics.FirstInRecordingPartialLatencyMs.HasValue
                ? FormatMilliseconds(metrics.FirstInRecordingPartialLatencyMs.Value)
                : "-";
            PartialsBeforeStopCount = metrics.PartialsBeforeStopCount.ToString();
            FinalizeStartToFinalText = metrics.FinalizeStartToFinalTextMs.HasValue
                ? FormatMilliseconds(metrics.FinalizeStartToFinalTextMs.Value)
                : "-";
            // Stores the chunking KPI text in FinalizeDuration, whose setter also raises
            // ChunkingKpi.
            FinalizeDuration = FormatChunkingKpi(metrics);
        }

        private static string FormatTimestamp(DateTimeOffset? ts)
        {
            if (!ts.HasValue) return "-";
            // For example, an offset time of 10:30:00.5 at +01:00 becomes "2024-01-05 09:30:00.500
            // UTC".
            return ts.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'");
        }

        /// <summary>
        /// A null SupportsStreaming means the capability is unknown, so the mode shows "-" instead
        /// of the recorder's EngineMode text.
        /// </summary>
        private static string FormatEngineMode(DictationMetrics metrics)
        {
            if (metrics.SupportsStreaming == null)
            {
                return "-";
            }

            return metrics.EngineMode;
        }

        /// <summary>
        /// Uses the timestamp when there is one, explains its absence for a full-pass engine, and
        /// otherwise shows "-".
        /// </summary>
        private static string FormatFirstPartial(DictationMetrics metrics)
        {
            if (metrics.FirstPartialTs.HasValue)
            {
                return FormatTimestamp(metrics.FirstPartialTs);
            }

            if (metrics.SupportsStreaming == false)
            {
                return "n/a (engine is full-pass)";
            }

            return "-";
        }

        private static string FormatFirstPartialLatency(DictationMetrics metrics)
        {
            if (metrics.FirstPartialLatencyMs.HasValue)
            {
                return FormatMilliseconds(metrics.FirstPartialLatencyMs.Value);
            }

            if (metrics.SupportsStreaming == false)
            {
                return "n/a (engine is full-pass)";
            }

            return "-";
        }

        /// <summary>
        /// Uses one decimal place with the invariant culture, for example 123.456 becomes "123.5
        /// ms".
        /// </summary>
        private static string FormatMilliseconds(double value)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} ms", value);
        }

        private static string FormatInsertResult(bool? result)
        {
            if (!result.HasValue) return "-";
            return result.Value ? "Success" : "Failure";
        }

        /// <summary>
        /// Missing original or processed durations fall back to AudioDurationSeconds. For example,
        /// original 10, processed 8.5 and no trimmed value give a trimmed value of 1.5, and an RTF
        /// of 0.2 yields "10.00s audio -&gt; 8.50s processed (1.50s trimmed) - full-pass
        /// transcription - RTF 0.20".
        /// </summary>
        private static string FormatChunkingKpi(DictationMetrics metrics)
        {
            double originalAudioSeconds = metrics.OriginalAudioDurationSeconds ?? metrics.AudioDurationSeconds;
            double processedAudioSeconds = metrics.ProcessedAudioDurationSeconds ?? metrics.AudioDurationSeconds;
            double trimmedAudioSeconds = metrics.TrimmedAudioDurationSeconds
                                         ?? Math.Max(0, originalAudioSeconds - processedAudioSeconds);
            // Trimming of 0.001 s or less is treated as none, which picks the short form that
            // shows only the original duration.
            string kpi = trimmedAudioSeconds > 0.001
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.00}s audio -> {1:0.00}s processed ({2:0.00}s trimmed) - full-pass transcription",
                    originalAudioSeconds,
                    processedAudioSeconds,
                    trimmedAudioSeconds)
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.00}s audio - full-pass transcription",
                    originalAudioSeconds);

            if (metrics.ProcessedAudioRealTimeFactor != null)
            {
                kpi += string.Format(CultureInfo.InvariantCulture, " - RTF {0:0.00}", metrics.ProcessedAudioRealTimeFactor.Value);
            }

            if (!string.IsNullOrWhiteSpace(metrics.PerformanceNote))
            {
                kpi += $" - {metrics.PerformanceNote}";
            }

            return kpi;
        }

        /// <summary>
        /// Lists the displayed session fields in a fixed order. Backend, threads, CPU and memory
        /// lines are added only when a history row matches the last session id.
        /// </summary>
        internal string BuildPerformanceCopyText()
        {
            var text = new StringBuilder();
            text.AppendLine("Lorsabex Performance Diagnostics");
            text.AppendLine($"Copied: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff 'UTC'}");
            text.AppendLine();

            AppendField(text, "Engine", EngineName);
            AppendField(text, "Engine mode", EngineMode);
            AppendField(text, "Session ID", DictationSessionId);
            AppendField(text, "Model", ModelName);
            AppendField(text, "Session start", SessionStart);
            AppendField(text, "First partial", FirstPartial);
            AppendField(text, "TTFT", Ttft);
            AppendField(text, "First partial latency", FirstPartialLatency);
            AppendField(text, "First in-recording partial latency", FirstInRecordingPartialLatency);
            AppendField(text, "Partial count", PartialCount);
            AppendField(text, "Partials before stop", PartialsBeforeStopCount);
            AppendField(text, "Finalize start -> final text", FinalizeStartToFinalText);
            AppendField(text, "Tail finalize duration", TailFinalizeDuration);
            AppendField(text, "Chunk plan", BackgroundChunkPlan);
            AppendField(text, "Chunk sizes used", BackgroundChunkSizesUsed);
            AppendField(text, "Chunks before stop", BackgroundChunksBeforeStop);
            AppendField(text, "Avg chunk processing", AverageBackgroundChunkProcessing);
            AppendField(text, "Tail sample ratio", TailSampleRatio);
            AppendField(text, "Chunking KPI", ChunkingKpi);
            AppendField(text, "Latest calibration effectiveness", LatestCalibrationEffectiveness);
            AppendField(text, "Latest calibration cost", LatestCalibrationCost);

            // A blank session id skips the lookup, so no attempt lines are added for sessions
            // without an id.
            DictationPerformanceComparisonRow? attemptMetrics = string.IsNullOrWhiteSpace(_performanceCopySessionId)
                ? null
                : RecentPerformanceSessions.FirstOrDefault(row =>
                    string.Equals(row.SessionId, _performanceCopySessionId, StringComparison.Ordinal));
            if (attemptMetrics is not null)
            {
                AppendField(text, "Backend", attemptMetrics.BackendId);
                AppendField(text, "Inference threads", attemptMetrics.InferenceThreads);
                AppendField(text, "Process CPU", attemptMetrics.CpuUsage);
                AppendField(text, "Working-set change", attemptMetrics.WorkingSetDelta);
                AppendField(text, "Decode attempts", attemptMetrics.DecodeAttemptCount);
                AppendField(text, "Repetition recovery", attemptMetrics.RepetitionRecovery);
            }

            AppendField(text, "Finalize", Finalize);
            AppendField(text, "Insert start", InsertStart);
            AppendField(text, "Insert end", InsertEnd);
            AppendField(text, "Insert result", InsertResult);

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Combines the comparison and overlay summaries with one line per retained session, newest
        /// first, or a note when the history is empty.
        /// </summary>
        internal string BuildResourceImpactCopyText()
        {
            var text = new StringBuilder();
            text.AppendLine("Lorsabex Recording Resource Impact");
            text.AppendLine($"Copied: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff 'UTC'}");
            text.AppendLine();
            AppendField(text, "Comparison", ResourceComparisonSummary);
            AppendField(text, "Interpretation", ResourceComparisonDetails);
            AppendField(text, "Latest 3D overlay", LatestOverlayRenderSummary);
            AppendField(text, "Latest overlay activation", LatestOverlayActivationSummary);
            AppendField(text, "Latest overlay suspension", LatestOverlaySuspensionSummary);
            text.AppendLine();
            text.AppendLine("RECENT COMPLETED SESSIONS:");
            if (RecentPerformanceSessions.Count == 0)
            {
                text.AppendLine("No completed sessions available.");
            }
            else
            {
                foreach (DictationPerformanceComparisonRow session in RecentPerformanceSessions)
                {
                    text.AppendLine(
                        $"- {session.Timestamp}: backend={session.BackendId}; threads={session.InferenceThreads}; " +
                        $"rtf={session.RealTimeFactor}; cpu={session.CpuUsage}; memory={session.WorkingSetDelta}; outcome={session.Outcome}");
                }
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Copies every telemetry property in a fixed order. Blank values appear as "-" through
        /// AppendField.
        /// </summary>
        internal string BuildTelemetryCopyText()
        {
            var text = new StringBuilder();
            text.AppendLine("Lorsabex Telemetry Diagnostics");
            text.AppendLine($"Copied: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff 'UTC'}");
            text.AppendLine();

            AppendField(text, "Analytics status", TelemetryConsentStatus);
            AppendField(text, "Endpoint host", TelemetryEndpointHost);
            AppendField(text, "Endpoint path", TelemetryEndpointPath);
            AppendField(text, "Pending website telemetry events", PendingWebsiteTelemetryCount);
            AppendField(text, "Pending website event names", PendingWebsiteTelemetryEvents);
            AppendField(text, "Last upload attempt UTC", LastTelemetryUploadAttempt);
            AppendField(text, "Last upload result UTC", LastTelemetryUploadResultAt);
            AppendField(text, "Last upload result category", LastTelemetryUploadResult);
            AppendField(text, "Last upload HTTP status", LastTelemetryUploadHttpStatus);
            AppendField(text, "Next retry after UTC", NextTelemetryRetryAfter);
            AppendField(text, "Consecutive upload failures", ConsecutiveTelemetryUploadFailures);
            AppendField(text, "Last successful upload UTC", LastSuccessfulTelemetryUpload);
            AppendField(text, "Oldest pending event UTC", OldestPendingTelemetryEvent);

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Materializes the incidents once so the count and the loop see the same set. The failure
        /// class here is the raw enum name, not the readable label.
        /// </summary>
        internal static string BuildIncidentsCopyText(IEnumerable<IncidentRecord> incidents)
        {
            List<IncidentRecord> entries = incidents.ToList();
            var text = new StringBuilder();
            text.AppendLine("Lorsabex Recent Incidents");
            text.AppendLine($"Copied: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff 'UTC'}");
            text.AppendLine($"Count: {entries.Count}");

            if (entries.Count == 0)
            {
                text.AppendLine();
                text.AppendLine("No recent incidents.");
                return text.ToString().TrimEnd();
            }

            foreach (IncidentRecord incident in entries)
            {
                text.AppendLine();
                AppendField(text, "Incident ID", incident.IncidentId);
                AppendField(
                    text,
                    "Time UTC",
                    incident.IncidentTimeUtc.ToUniversalTime()
                        .ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture));
                AppendField(text, "State", incident.IncidentState.ToString());
                AppendField(text, "Failure class", incident.PrimaryFailureClass.ToString());
                AppendField(text, "Severity", incident.Severity.ToString());
                AppendField(text, "Outcome", incident.UserVisibleOutcome);
                AppendField(text, "Summary", incident.Summary);
                AppendField(text, "Machine error code", incident.MachineErrorCode);
                AppendField(text, "Dictation session ID", incident.DictationSessionId);
                AppendField(text, "Dictation outcome", incident.DictationOutcome);
                AppendField(text, "App version", incident.AppVersion);
                AppendField(text, "Release channel", incident.ReleaseChannel);
                AppendField(text, "OS version", incident.OsVersion);
                AppendField(text, "OS build", incident.OsBuild);
                AppendField(text, "App session ID", incident.AppSessionId);
                AppendField(text, "Diagnostic event links", FormatEvidence(incident.EvidenceLinks?.DiagnosticEventNames));
                AppendField(text, "Metrics correlation ID", incident.EvidenceLinks?.MetricsCorrelationId);
                AppendField(text, "Support bundle ID", incident.EvidenceLinks?.SupportBundleId);
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// A null incident returns a fixed two-line message without a copy timestamp. Otherwise the
        /// output mirrors the details pane, using the readable failure class.
        /// </summary>
        internal static string BuildIncidentDetailsCopyText(IncidentRecord? incident)
        {
            if (incident is null)
            {
                return "Lorsabex incident details\n\nNo incident is selected.";
            }

            var text = new StringBuilder();
            text.AppendLine("Lorsabex Incident Details");
            text.AppendLine($"Copied: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff 'UTC'}");
            text.AppendLine();
            AppendField(text, "Incident ID", incident.IncidentId);
            AppendField(
                text,
                "Time UTC",
                incident.IncidentTimeUtc.ToUniversalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture));
            AppendField(text, "Failure class", FormatFailureClass(incident.PrimaryFailureClass));
            AppendField(text, "Severity", incident.Severity.ToString());
            AppendField(text, "State", incident.IncidentState.ToString());
            AppendField(text, "Outcome", incident.UserVisibleOutcome);
            AppendField(text, "Summary", incident.Summary);
            AppendField(text, "Machine error code", incident.MachineErrorCode);
            AppendField(text, "Dictation session ID", incident.DictationSessionId);
            AppendField(text, "Dictation outcome", incident.DictationOutcome);
            AppendField(text, "Diagnostic event links", FormatEvidence(incident.EvidenceLinks?.DiagnosticEventNames));
            AppendField(text, "Metrics correlation ID", incident.EvidenceLinks?.MetricsCorrelationId);
            AppendField(text, "Support bundle ID", incident.EvidenceLinks?.SupportBundleId);
            AppendField(text, "App version", incident.AppVersion);
            AppendField(text, "Release channel", incident.ReleaseChannel);
            AppendField(text, "OS version", incident.OsVersion);
            AppendField(text, "OS build", incident.OsBuild);
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Raised whenever the selection or the selected record changes. It covers every derived
        /// property that reads SelectedIncident.
        /// </summary>
        private void NotifySelectedIncidentChanged()
        {
            OnPropertyChanged(nameof(SelectedIncidentTitle));
            OnPropertyChanged(nameof(SelectedIncidentSummary));
            OnPropertyChanged(nameof(SelectedIncidentTimeUtc));
            OnPropertyChanged(nameof(SelectedIncidentMachineErrorCode));
            OnPropertyChanged(nameof(SelectedIncidentOutcome));
            OnPropertyChanged(nameof(SelectedIncidentDictationSessionId));
            OnPropertyChanged(nameof(SelectedIncidentEvidence));
            OnPropertyChanged(nameof(SelectedIncidentMetricsCorrelationId));
            OnPropertyChanged(nameof(SelectedIncidentSupportBundleId));
            OnPropertyChanged(nameof(SelectedIncidentEnvironment));
            OnPropertyChanged(nameof(SelectedIncidentId));
        }

        /// <summary>
        /// Maps known classes to readable labels. Any value not listed falls back to the enum name
        /// instead of throwing.
        /// </summary>
        private static string FormatFailureClass(IncidentFailureClass failureClass)
        {
            return failureClass switch
            {
                IncidentFailureClass.AppLifecycle => "App lifecycle",
                IncidentFailureClass.TriggerInteraction => "Trigger and interaction",
                IncidentFailureClass.AudioCapture => "Audio capture",
                IncidentFailureClass.AudioQualityPreprocessing => "Audio quality and preprocessing",
                IncidentFailureClass.AsrTranscription => "Transcription engine",
                IncidentFailureClass.ServiceConnectivity => "Service connectivity",
                IncidentFailureClass.OutputInsertion => "Output and insertion",
                IncidentFailureClass.PerformanceDegradation => "Performance and degradation",
                IncidentFailureClass.EnvironmentCompatibility => "Environment and compatibility",
                IncidentFailureClass.TelemetryDiagnostics => "Telemetry and diagnostics",
                _ => failureClass.ToString()
            };
        }

        /// <summary>
        /// Joins event names with commas, for example "a, b". A null or empty list gives the
        /// no-links text.
        /// </summary>
        private static string FormatEvidence(IReadOnlyList<string>? eventNames)
        {
            return eventNames is { Count: > 0 }
                ? string.Join(", ", eventNames)
                : "No linked diagnostic events";
        }

        /// <summary>
        /// Treats null, empty and whitespace the same way, returning the fallback ("-" unless one
        /// is given).
        /// </summary>
        private static string DisplayValue(string? value, string fallback = "-")
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Writes "label: value" on one line. A blank value prints "-", so every field line is
        /// present even when data is missing.
        /// </summary>
        private static void AppendField(StringBuilder text, string label, string? value)
        {
            text.Append(label);
            text.Append(": ");
            text.AppendLine(string.IsNullOrWhiteSpace(value) ? "-" : value);
        }

        /// <summary>
        /// Without a service, it shows an empty snapshot. On failure it logs a warning and keeps
        /// the previous snapshot instead of clearing it.
        /// </summary>
        internal async Task RefreshTelemetryDiagnosticsAsync()
        {
            if (_telemetryService is null)
            {
                SetTelemetryDiagnostics(new TelemetryDiagnosticsSnapshot());
                return;
            }

            try
            {
                TelemetryDiagnosticsSnapshot snapshot = await _telemetryService.GetDiagnosticsSnapshotAsync();
                SetTelemetryDiagnostics(snapshot);
            }
            catch (Exception ex)
            {
                Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
                    eventName: "telemetry_diagnostics_refresh_failed",
                    message: $"[DiagnosticsViewModel] Failed to refresh telemetry diagnostics: {ex.GetType().Name}: {ex.Message}",
                    severity: LogSeverity.Warning,
                    category: LogCategory.System,
                    component: nameof(DiagnosticsViewModel),
                    result: "failure",
                    errorCode: "PERSIST-TELEMETRY-002",
                    properties: null);
            }
        }

        /// <summary>
        /// Swaps in the whole snapshot, then raises every telemetry property so no binding shows a
        /// mix of old and new values.
        /// </summary>
        private void SetTelemetryDiagnostics(TelemetryDiagnosticsSnapshot snapshot)
        {
            _telemetryDiagnostics = snapshot;
            OnPropertyChanged(nameof(TelemetryConsentStatus));
            OnPropertyChanged(nameof(TelemetryEndpointHost));
            OnPropertyChanged(nameof(TelemetryEndpointPath));
            OnPropertyChanged(nameof(PendingWebsiteTelemetryCount));
            OnPropertyChanged(nameof(PendingWebsiteTelemetryEvents));
            OnPropertyChanged(nameof(LastTelemetryUploadAttempt));
            OnPropertyChanged(nameof(LastTelemetryUploadResult));
            OnPropertyChanged(nameof(LastTelemetryUploadResultAt));
            OnPropertyChanged(nameof(LastTelemetryUploadHttpStatus));
            OnPropertyChanged(nameof(NextTelemetryRetryAfter));
            OnPropertyChanged(nameof(ConsecutiveTelemetryUploadFailures));
            OnPropertyChanged(nameof(LastSuccessfulTelemetryUpload));
            OnPropertyChanged(nameof(OldestPendingTelemetryEvent));
        }

        /// <summary>
        /// Sorts names ignoring case and formats counts with the invariant culture, for example
        /// "open: 2, Save: 5". An empty dictionary shows "-".
        /// </summary>
        private static string FormatPendingTelemetryEvents(IReadOnlyDictionary<string, long> pendingEvents)
        {
            if (pendingEvents.Count == 0)
            {
                return "-";
            }

            return string.Join(
                ", ",
                pendingEvents
                    .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(item => string.Create(
                        CultureInfo.InvariantCulture,
                        $"{item.Key}: {item.Value}")));
        }

        /// <summary>
        /// Runs the action inline when there is no dispatcher, when it is shutting down or when the
        /// caller is already on its thread. Otherwise it uses a blocking Invoke.
        /// </summary>
        private void DispatchToUi(Action action)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without a usable dispatcher the action runs on the calling thread, which keeps
            // updates flowing when no WPF application is running.
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                action();
                return;
            }

            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            // Invoke blocks the raising thread until the UI thread finishes. The disposed flag is
            // checked again because Dispose may run while the call is queued.
            dispatcher.Invoke(() =>
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    action();
                }
            });
        }

        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent: only the first call unhooks events and
        /// cancels work.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Lorsabex.Core.Diagnostics.DebugLog.OnLog -= OnDebugLog;
            _metricsRecorder.LastSessionUpdated -= OnLastSessionUpdated;
            if (_incidentStore is not null)
            {
                _incidentStore.IncidentRecorded -= OnIncidentRecorded;
            }

            // Takes the source and clears the field in one step, then cancels a running field test
            // and disposes the source.
            CancellationTokenSource? cancellation = Interlocked.Exchange(ref _fieldTestCancellation, null);
            cancellation?.Cancel();
            cancellation?.Dispose();
        }
    }
}
