using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;
using Microsoft.Data.Sqlite;

namespace Lorsabex.Tests;

public sealed class AppDiagnosticsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lorsabex-diag-" + Guid.NewGuid().ToString("N"));

    public AppDiagnosticsTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task SupportBundleHoldsLogsIncidentsNoteAndAccelerationDataWithScrubbedSecrets()
    {
        var store = new DiagnosticLogStore(Path.Combine(_root, "logs"), 10, 100_000, 2);
        store.Write("opened C:\\Users\\alice\\secret.txt", LogSeverity.Error, LogCategory.System);
        var logs = store.GetRecentEvents().Select(e => new LogEntry(e.UtcTimestamp.UtcDateTime, e.Severity, e.Category, e.Message, e)).ToList();

        var acceleration = AccelerationDiagnosticsJsonFormatter.Format(new AccelerationDiagnosticsSnapshot
        {
            GeneratedAt = DateTimeOffset.UtcNow, AppVersion = "1.0.0", FeatureFlags = new AccelerationFeatureFlags(), Preference = AccelerationPreference.Automatic
        });

        var zip = await new SupportBundleGenerator().CreateAsync(
            Path.Combine(_root, "out"), store.TextLogPath, store.ErrorLogPath, logs, [], accelerationDiagnosticsJson: acceleration, userNote: "  it froze  ");

        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(e => e.FullName).ToHashSet();
        foreach (var name in new[] { "manifest.json", "support-summary.txt", "recent-events.jsonl", "recent-incidents.json", "debug.log", "errors.log", "user-note.txt", "included-files.txt", "acceleration-diagnostics.json" })
            Assert.Contains(name, names);
        foreach (var entry in archive.Entries)
        {
            using var reader = new StreamReader(entry.Open());
            Assert.DoesNotContain("alice", reader.ReadToEnd());
        }
    }

    [Fact]
    public async Task TelemetrySnapshotShowsQueuedEventsAndTheLastFailedSend()
    {
        using var server = StartListener(out var endpoint, _ => (503, "busy"));
        using var client = new HttpClient();
        var telemetry = new TelemetryService(client, endpoint, Path.Combine(_root, "telemetry"));
        await telemetry.TrackEventAsync("dictation_completed");
        await telemetry.TrackEventAsync("dictation_completed");
        await telemetry.ProcessQueueAsync();

        var snapshot = await telemetry.GetDiagnosticsSnapshotAsync();

        Assert.True(snapshot.IsTelemetryEnabled);
        Assert.Equal(2, snapshot.PendingWebsiteEventsByName["dictation_completed"]);
        Assert.Equal(("http-error", "503", "1"), (snapshot.LastUploadResultCategory, snapshot.LastUploadHttpStatus, snapshot.ConsecutiveFailureCount));
    }

    [Fact]
    public async Task UploaderAcceptsMatchingReceiptFromLocalListener()
    {
        var bundle = WriteEvidenceBundle();
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(bundle))).ToLowerInvariant();
        var requests = 0;
        using var server = StartListener(out var endpoint, _ =>
        {
            requests++;
            return (200, JsonSerializer.Serialize(new
            {
                uploadUrl = "", uploadToken = "", alreadyUploaded = true,
                receipt = new { schemaVersion = 1, submissionId = "sub-1", status = "completed", receivedAtUtc = DateTimeOffset.UtcNow, bundleSha256 = sha, storageVerificationState = "verified" }
            }));
        });

        var result = await new AccelerationFieldEvidenceUploader(endpoint: endpoint).UploadAsync(bundle);

        Assert.True(result.Uploaded, result.UploadError);
        Assert.Equal("sub-1", result.Receipt!.SubmissionId);
        Assert.Equal(1, requests);
    }

    [Fact]
    public async Task UploaderWithoutTheSettingMakesNoRequestAndReportsItselfUnavailable()
    {
        var connections = 0;
        using var client = new HttpClient(new SocketsHttpHandler { ConnectCallback = (_, _) => { connections++; throw new IOException("offline"); } });
        Environment.SetEnvironmentVariable(AccelerationFieldEvidenceUploader.EndpointEnvironmentVariable, null);

        var result = await new AccelerationFieldEvidenceUploader(client).UploadAsync(WriteEvidenceBundle());

        Assert.False(result.Uploaded);
        Assert.False(result.Retryable);
        Assert.Equal("unavailable", result.FailureCategory);
        Assert.Equal(0, connections);
    }

    [Fact]
    public async Task UploaderRefusesMismatchedShaBeforeContactingServer()
    {
        var result = await new AccelerationFieldEvidenceUploader(endpoint: new Uri("http://127.0.0.1:9/")).UploadAsync(WriteEvidenceBundle(), null, "00");

        Assert.False(result.Uploaded);
        Assert.Equal("local_validation", result.FailureStage);
    }

    [Fact]
    public async Task UploaderStopsRetryingServerErrorsAfterThreeAttempts()
    {
        var requests = 0;
        using var server = StartListener(out var endpoint, _ => { requests++; return (503, "busy"); });

        var result = await new AccelerationFieldEvidenceUploader(endpoint: endpoint).UploadAsync(WriteEvidenceBundle());

        Assert.False(result.Uploaded);
        Assert.True(result.Retryable);
        Assert.Equal(3, requests);
    }

    [Fact]
    public async Task UploaderTurnsAClientTimeoutIntoARetryableFailure()
    {
        using var server = StartListener(out var endpoint, _ => { Thread.Sleep(500); return (503, "slow"); });
        using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(100) };

        var result = await new AccelerationFieldEvidenceUploader(client, endpoint).UploadAsync(WriteEvidenceBundle());

        Assert.False(result.Uploaded);
        Assert.True(result.Retryable);
    }

    [Fact]
    public void CampaignIsBlockedInPrivateModeAndAwaitsAccelerationOtherwise()
    {
        AutomaticAccelerationFieldEvidenceCampaignState StartWith(bool privateMode, string dir)
        {
            using var coordinator = new AutomaticAccelerationFieldEvidenceCampaignCoordinator(
                new AutomaticAccelerationFieldEvidenceCampaignStore(Path.Combine(_root, dir)),
                new AccelerationFieldEvidenceUploader(endpoint: new Uri("http://127.0.0.1:9/")),
                () => privateMode, (_, _, _, _, _) => { }, _ => { });
            coordinator.Start("campaign-1", "1.0.0");
            return coordinator.Current!.State;
        }

        Assert.Equal(AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode, StartWith(true, "a"));
        Assert.Equal(AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady, StartWith(false, "b"));
        Assert.False(AutomaticAccelerationFieldEvidenceCampaignCoordinator.IsTransitionAllowed(
            AutomaticAccelerationFieldEvidenceCampaignState.Completed, AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode));
    }

    [Fact]
    public async Task CampaignSendsNothingWhenPrivateModeIsTurnedOnWhileItsBundleIsGenerated()
    {
        var requests = 0;
        using var server = StartListener(out var endpoint, _ => { requests++; return (503, "busy"); });
        var privateMode = false;
        var generating = new TaskCompletionSource();
        var finishGeneration = new TaskCompletionSource();
        using var coordinator = new AutomaticAccelerationFieldEvidenceCampaignCoordinator(
            new AutomaticAccelerationFieldEvidenceCampaignStore(Path.Combine(_root, "campaign")),
            new AccelerationFieldEvidenceUploader(endpoint: endpoint),
            () => privateMode, (_, _, _, _, _) => { }, _ => { });
        async Task<string?> Generate(string submissionId, string staging, CancellationToken ct)
        {
            generating.TrySetResult();
            await finishGeneration.Task;
            var bundle = Path.Combine(staging, submissionId + ".zip");
            File.Copy(WriteEvidenceBundle(), bundle);
            return bundle;
        }

        coordinator.Start("campaign-1", "1.0.0");
        while (!generating.Task.IsCompleted)
        {
            // The runner that Start began may still hold the campaign; signal again until generation starts.
            coordinator.SignalAccelerationReady(Generate);
            await Task.WhenAny(generating.Task, Task.Delay(50));
        }
        privateMode = true;
        coordinator.NotifyPrivacySettingsChanged();
        finishGeneration.SetResult();
        for (var i = 0; i < 200 && coordinator.Current!.State != AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode; i++)
            await Task.Delay(50);

        Assert.Equal(AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode, coordinator.Current!.State);
        Assert.Equal(0, requests);
    }

    [Fact]
    public async Task IncidentsAreStoredAndListedNewestFirst()
    {
        var store = new IncidentStore("app-1", Path.Combine(_root, "incidents.db"));
        await store.RecordAsync(Incident("i-1", DateTimeOffset.UtcNow.AddMinutes(-5)));
        await store.RecordAsync(Incident("i-2", DateTimeOffset.UtcNow));

        var recent = await store.GetRecentAsync();

        Assert.Equal(["i-2", "i-1"], recent.Select(i => i.IncidentId));
    }

    [Fact]
    public async Task IncidentStoreOpensADatabaseFromBeforeTheOutcomeColumn()
    {
        var path = Path.Combine(_root, "old-incidents.db");
        using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE Incidents (IncidentId TEXT PRIMARY KEY, IncidentTimeUtc TEXT NOT NULL, IncidentState TEXT NOT NULL,
                    PrimaryFailureClass TEXT NOT NULL, UserVisibleOutcome TEXT NOT NULL, Severity TEXT NOT NULL, AppVersion TEXT NOT NULL,
                    ReleaseChannel TEXT NOT NULL, OsVersion TEXT NOT NULL, OsBuild TEXT NOT NULL, AppSessionId TEXT NOT NULL,
                    DictationSessionId TEXT NULL, MachineErrorCode TEXT NULL, Summary TEXT NULL);
                """;
            command.ExecuteNonQuery();
        }

        var store = new IncidentStore("app-1", path);
        await store.RecordAsync(Incident("i-1", DateTimeOffset.UtcNow));

        Assert.Equal("i-1", Assert.Single(await store.GetRecentAsync()).IncidentId);
    }

    [Fact]
    public void CrashArtifactIsDiscoveredReviewedAndDiscarded()
    {
        var service = new CrashArtifactService(Path.Combine(_root, "crashes"));
        var artifact = service.Write(new InvalidOperationException("boom"), "test");

        Assert.Single(service.DiscoverUnreviewed());
        service.MarkReviewed([artifact]);
        Assert.Empty(service.DiscoverUnreviewed());
        Assert.Single(service.Discover());
        service.Discard([artifact]);
        Assert.Empty(service.Discover());
    }

    private static IncidentRecord Incident(string id, DateTimeOffset at) => new(
        id, at, IncidentState.Open, IncidentFailureClass.AudioCapture, "No audio", LogSeverity.Error,
        "1.0.0", "stable", "Windows", "26100", "app-1", null, "AUDIO-001", null, "summary");

    private string WriteEvidenceBundle()
    {
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Add(archive, "field-evidence.json", new
            {
                schemaVersion = 1,
                fieldTest = new { submissionId = "sub-1", createdAtUtc = DateTimeOffset.UtcNow, appVersion = "1.0.0", buildChannel = "stable", collectionMode = "automatic", anonymousDeviceId = "dev" },
                consent = new { consentVersion = "1" },
                hardwareClassification = new { hardwareClass = "integrated-gpu" }
            });
            Add(archive, "privacy/sanitizer-report.json", new { passed = true, sanitizerVersion = "2", audioIncluded = false, transcriptsIncluded = false });
        }

        return path;
    }

    private static void Add(ZipArchive archive, string name, object content)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(JsonSerializer.Serialize(content));
    }

    private static HttpListener StartListener(out Uri endpoint, Func<HttpListenerRequest, (int Status, string Body)> respond)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        endpoint = new Uri($"http://127.0.0.1:{port}/api/uploads");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var (status, body) = respond(context.Request);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return listener;
    }
}
