using Lorsabex.Core;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Output;

namespace Lorsabex.Tests;

// Output, transcript sink, metrics, history, telemetry and privacy settings for a DictationSession under test:
// inserted text, final results and history entries are kept; private mode is off unless a test sets it.
internal sealed class DictationFakes : IOutputRouter, ITranscriptSink, IInsertionModeProvider, IMetricsRecorder, IHistoryService, ITelemetryService, IPrivacySettings
{
    public List<string> Inserted { get; } = [];
    public List<string> Finals { get; } = [];
    public List<HistoryEntry> History { get; } = [];
    public Task<bool> InsertTextAsync(string text, InsertionMode mode, CancellationToken ct = default) { Inserted.Add(text); return Task.FromResult(true); }
    public Task PreWarmClipboardAsync(CancellationToken ct = default) => Task.CompletedTask;
    public void OnPartialResult(string text) { }
    public void OnFinalResult(string text) => Finals.Add(text);
    public InsertionMode PreferredInsertionMode => InsertionMode.Auto;
    public DictationMetrics BeginSession(string engineName, string modelName, DateTimeOffset sessionStartTs) =>
        new() { SessionStartTs = sessionStartTs, DictationSessionId = Guid.NewGuid().ToString("N") };
    public void CompleteSession(DictationMetrics metrics) => LastSession = metrics;
    public DictationMetrics? LastSession { get; private set; }
    public event EventHandler<DictationMetrics>? LastSessionUpdated { add { } remove { } }
    public event EventHandler<HistoryEntry> EntryAdded { add { } remove { } }
    public Task AddEntryAsync(HistoryEntry entry) { History.Add(entry); return Task.CompletedTask; }
    public Task<IEnumerable<HistoryEntry>> GetEntriesAsync(int limit) => Task.FromResult<IEnumerable<HistoryEntry>>(History);
    public Task DeleteEntryAsync(string id) => Task.CompletedTask;
    public Task ClearHistoryAsync() => Task.CompletedTask;
    public Task CleanupOldEntriesAsync(int daysToKeep) => Task.CompletedTask;
    public Task TrackEventAsync(string eventName, IDictionary<string, string>? properties = null, IDictionary<string, double>? metrics = null) => Task.CompletedTask;
    public Task TrackErrorAsync(Exception ex, string? context = null, IDictionary<string, string>? properties = null) => Task.CompletedTask;
    public Task ProcessQueueAsync() => Task.CompletedTask;
    public bool SaveHistory => !PrivateMode;
    public int HistoryLimit => 100;
    public bool PrivateMode { get; init; }
    public bool HelpImproveTranscription => false;
    public bool ShareTranscripts => false;
    public bool ShareAudio => false;
    public string? PreferredAudioInputDeviceId => null;
}
