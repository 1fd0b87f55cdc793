using System.Net;
using System.Net.Sockets;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Usage;

namespace Lorsabex.Tests;

public class AppStartTests
{
    private static string NewDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lorsabex-app-start-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void UserDataSnapshotIsRestoredWhenTheDataIsGone()
    {
        string root = NewDirectory();
        string data = Path.Combine(root, "data");
        string snapshots = Path.Combine(root, "snapshots");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"SaveHistory\":true}");
        File.WriteAllText(Path.Combine(data, "history.db"), "rows");

        Assert.True(UserDataLifecycleGuard.TryCreateSnapshot("app_uninstalled", "1.2.3", data, snapshots));
        Directory.Delete(data, recursive: true);

        Assert.True(UserDataLifecycleGuard.TryRestoreLatestSnapshot(data, snapshots));
        Assert.Equal("{\"SaveHistory\":true}", File.ReadAllText(Path.Combine(data, "settings.json")));
        Assert.Equal("rows", File.ReadAllText(Path.Combine(data, "history.db")));
    }

    [Fact]
    public void UserDataRestoreLeavesExistingDataAlone()
    {
        string root = NewDirectory();
        string data = Path.Combine(root, "data");
        string snapshots = Path.Combine(root, "snapshots");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), "old");
        UserDataLifecycleGuard.TryCreateSnapshot("app_updated", "1.0.0", data, snapshots);
        File.WriteAllText(Path.Combine(data, "settings.json"), "new");

        Assert.False(UserDataLifecycleGuard.TryRestoreLatestSnapshot(data, snapshots));
        Assert.Equal("new", File.ReadAllText(Path.Combine(data, "settings.json")));
    }

    [Fact]
    public void UserDataSnapshotsKeepOnlyTheNewest()
    {
        string root = NewDirectory();
        string data = Path.Combine(root, "data");
        string snapshots = Path.Combine(root, "snapshots");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "dictionary.db"), "d");

        for (int i = 0; i < UserDataLifecycleGuard.SnapshotsToKeep + 2; i++)
        {
            UserDataLifecycleGuard.TryCreateSnapshot("app_updated", $"1.0.{i}", data, snapshots);
            Thread.Sleep(5);
        }

        Assert.Equal(UserDataLifecycleGuard.SnapshotsToKeep, Directory.GetDirectories(snapshots).Length);
    }

    [Fact]
    public void TrayIconIsEmbeddedWhereTheStartsPackUriLooksForIt()
    {
        using var resources = System.Reflection.Assembly.Load("Lorsabex").GetManifestResourceStream("Lorsabex.g.resources")!;
        var keys = new System.Resources.ResourceReader(resources).Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key);

        Assert.Contains("assets/lorsabex.ico", keys);
    }

    [Fact]
    public async Task SessionLeftOpenByACrashIsCountedInterruptedAfterTheNextStart()
    {
        using var repository = new UsageSessionRepository(Path.Combine(NewDirectory(), "usage.db"));
        await using (var crashed = new UsageSessionRecorder(repository))
        {
            crashed.BeginSession(new UsageSessionStart("open", DateTimeOffset.UtcNow, "UTC", "whisper", "base", "cpu", "en", "1.0", false));
            await crashed.DrainAsync();
        }

        await using var recorder = new UsageSessionRecorder(repository);
        await recorder.RecoverInterruptedSessionsAsync();

        var snapshot = await new PersonalUsageQueryService(repository, recorder).GetSnapshotAsync();
        Assert.Equal(1, snapshot.Reliability.InterruptedCount);
    }

    [Theory]
    [InlineData(200, false)]
    [InlineData(503, true)]
    public async Task TelemetryQueueIsSentAndKeptOnlyWhenTheEndpointFails(int statusCode, bool keptQueued)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string prefix = $"http://127.0.0.1:{port}/telemetry/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        string queue = NewDirectory();
        using var client = new HttpClient();
        var telemetry = new TelemetryService(client, new Uri(prefix), queue);
        await telemetry.TrackAppSessionStartAsync("s1", "1.0.0", "win-x64", "alpha");
        await telemetry.TrackEventAsync("dictation_completed");

        var sending = telemetry.ProcessQueueAsync();
        var context = await listener.GetContextAsync();
        string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = statusCode;
        context.Response.Close();
        await sending;

        Assert.Contains("app_session_start", body);
        Assert.Contains("dictation_completed", body);
        Assert.Equal(keptQueued, File.Exists(Path.Combine(queue, "queue.jsonl")));
    }

    [Fact]
    public async Task TelemetryInPrivateModeIsNeitherQueuedNorSent()
    {
        bool privateMode = false;
        var telemetry = new TelemetryService(new HttpClient(), new Uri("http://localhost:9/telemetry/"), NewDirectory(), () => !privateMode);
        await telemetry.TrackEventAsync("before_private_mode");
        privateMode = true;
        await telemetry.TrackEventAsync("in_private_mode");
        await telemetry.ProcessQueueAsync(); // a send would fail on the closed port

        var snapshot = await telemetry.GetDiagnosticsSnapshotAsync();
        Assert.Equal(1, snapshot.PendingWebsiteEventCount);
        Assert.False(snapshot.IsTelemetryEnabled);
    }
}
