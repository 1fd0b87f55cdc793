using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Tests;

public class CoreDiagnosticsTests
{
    [Fact]
    public void LogStoreRotatesFilesAndKeepsBoundedScrubbedRecentEvents()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorsabex-log-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new DiagnosticLogStore(dir, 3, 200, 2);
            for (var i = 0; i < 20; i++)
                store.Write($"message {i} at C:\\Users\\alice\\a.txt", LogSeverity.Info, LogCategory.System);

            Assert.True(File.Exists(Path.Combine(dir, "debug.2.log")));
            Assert.False(File.Exists(Path.Combine(dir, "debug.3.log")));
            Assert.True(File.Exists(Path.Combine(dir, "events-current.1.jsonl")));
            Assert.False(File.Exists(store.ErrorLogPath));
            var recent = store.GetRecentEvents();
            Assert.Equal(3, recent.Count);
            Assert.Equal("message 19 at [local-path]", recent[^1].Message);
            Assert.Equal(DiagnosticRedactionStatus.Scrubbed, recent[^1].RedactionStatus);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void LogStoreKeepsEventsInMemoryWhenTheDirectoryCannotBeWritten()
    {
        var blocker = Path.GetTempFileName();
        try
        {
            var store = new DiagnosticLogStore(blocker, 10, 1024, 1);
            LogEntry? raised = null;
            store.LogWritten += (_, entry) => raised = entry;

            store.Write("disk unavailable", LogSeverity.Error, LogCategory.System, "probe_failed", errorCode: "DIAG-PIPELINE-001");

            Assert.Equal("probe_failed", Assert.Single(store.GetRecentEvents()).EventName);
            Assert.Equal("disk unavailable", raised?.Message);
        }
        finally
        {
            File.Delete(blocker);
        }
    }

    [Fact]
    public void ScrubberRemovesPathsUserFoldersAndEmails()
    {
        Assert.Equal("open [local-path] for [email]", LogScrubber.Scrub(@"open C:\Users\bob\a.wav for bob@example.com"));
        Assert.Equal("[user-folder]/x", LogScrubber.Scrub("/home/bob/x"));
        Assert.Equal(string.Empty, LogScrubber.Scrub(null));
    }

    [Fact]
    public async Task IncidentManagerRecordsOneScrubbedIncidentPerDictationSession()
    {
        var store = new MemoryIncidentStore();
        var manager = new IncidentLifecycleManager(store);
        var links = new IncidentEvidenceLinks(["asr_failed"], "s1");

        for (var i = 0; i < 2; i++)
            await manager.RecordFailureAsync(IncidentFailureClass.AsrTranscription, "no text", LogSeverity.Error,
                "ASR-FINALIZE-001", @"failed on C:\m\model.bin", "s1", evidenceLinks: links);

        var incident = Assert.Single(store.Records);
        Assert.Equal("failed on [local-path]", incident.Summary);
        Assert.Equal("app-1", incident.AppSessionId);
    }

    [Fact]
    public async Task IncidentThatFailsToStoreCanBeRecordedAgain()
    {
        var store = new MemoryIncidentStore { FailNext = true };
        var manager = new IncidentLifecycleManager(store);
        var links = new IncidentEvidenceLinks(["asr_failed"], "s2");

        await Assert.ThrowsAsync<IOException>(() => manager.RecordFailureAsync(IncidentFailureClass.AsrTranscription,
            "no text", LogSeverity.Error, null, "x", "s2", evidenceLinks: links));
        await manager.RecordFailureAsync(IncidentFailureClass.AsrTranscription, "no text", LogSeverity.Error, null, "x", "s2", evidenceLinks: links);

        Assert.Single(store.Records);
    }

    private sealed class MemoryIncidentStore : IIncidentStore
    {
        public List<IncidentRecord> Records { get; } = [];
        public bool FailNext { get; set; }
        public string AppSessionId => "app-1";
        public event EventHandler<IncidentRecord>? IncidentRecorded;

        public Task RecordAsync(IncidentRecord incident)
        {
            if (FailNext)
            {
                FailNext = false;
                throw new IOException("disk full");
            }

            Records.Add(incident);
            IncidentRecorded?.Invoke(this, incident);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<IncidentRecord>> GetRecentAsync(int limit = 20) => Task.FromResult<IReadOnlyList<IncidentRecord>>(Records);
        public Task<IReadOnlyList<IncidentRecord>> QueryAsync(IncidentQuery query) => GetRecentAsync(query.Limit);
    }
}
