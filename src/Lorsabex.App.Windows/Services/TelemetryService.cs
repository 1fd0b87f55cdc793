using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Usage analytics: events are queued as JSON lines on disk and sent to the configured endpoint when
/// the queue is processed. Without an endpoint (the setting LORSABEX_TELEMETRY_URL) nothing leaves the machine and
/// the queue is kept short; without consent (private mode) nothing is queued or sent.
/// </summary>
public sealed class TelemetryService : ITelemetryService
{
    public const string EndpointEnvironmentVariable = "LORSABEX_TELEMETRY_URL";
    internal const int MaxQueuedEvents = 500;
    private readonly HttpClient? _httpClient;
    private readonly Uri? _endpoint;
    private readonly Func<bool>? _consentGranted;
    private readonly string _queuePath;
    private readonly SemaphoreSlim _queueLock = new(1, 1);
    private DateTimeOffset? _lastAttemptUtc, _lastResultUtc, _lastSuccessUtc;
    private string _lastResult = "-", _lastHttpStatus = "-";
    private int _consecutiveFailures;

    public TelemetryService(HttpClient? httpClient = null, Uri? endpoint = null, string? queueDirectory = null, Func<bool>? consentGranted = null)
    {
        _httpClient = httpClient;
        _endpoint = endpoint;
        _consentGranted = consentGranted;
        _queuePath = Path.Combine(
            queueDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorsabex", "telemetry"),
            "queue.jsonl");
    }

    /// <summary>Velopack's install/update/uninstall hooks run before the app exists: queue the lifecycle event only.</summary>
    public static Task TrackAppLifecycleFastCallbackAsync(string eventName, string appVersion) =>
        new TelemetryService().TrackAppLifecycleAsync(eventName, appVersion, "win-x64", "alpha");

    public Task TrackEventAsync(string eventName, IDictionary<string, string>? properties = null, IDictionary<string, double>? metrics = null) =>
        EnqueueAsync(new TelemetryEvent(eventName, DateTimeOffset.UtcNow, properties, metrics));

    public Task TrackErrorAsync(Exception ex, string? context = null, IDictionary<string, string>? properties = null)
    {
        var values = new Dictionary<string, string>(properties ?? new Dictionary<string, string>())
        {
            ["exceptionType"] = ex.GetType().Name,
            ["context"] = context ?? string.Empty
        };
        return TrackEventAsync("error", values);
    }

    public Task TrackInstallFirstRunAsync(string appVersion, string platform, string channel) =>
        TrackEventAsync("install_first_run", Describe(appVersion, platform, channel));

    public Task TrackAppLifecycleAsync(string eventName, string appVersion, string platform, string channel) =>
        TrackEventAsync(eventName, Describe(appVersion, platform, channel));

    public Task TrackAppSessionStartAsync(string appSessionId, string appVersion, string platform, string channel) =>
        TrackEventAsync("app_session_start", Describe(appVersion, platform, channel, appSessionId));

    public Task TrackAppSessionHeartbeatAsync(string appSessionId, string appVersion, string platform, string channel) =>
        TrackEventAsync("app_session_heartbeat", Describe(appVersion, platform, channel, appSessionId));

    public Task TrackAppSessionEndAsync(string appSessionId, string appVersion, string platform, string channel) =>
        TrackEventAsync("app_session_end", Describe(appVersion, platform, channel, appSessionId));

    /// <summary>Sends the queued events; on failure they stay queued for the next attempt.</summary>
    public async Task ProcessQueueAsync()
    {
        await _queueLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_endpoint == null || _httpClient == null || _consentGranted?.Invoke() == false)
                return;

            var events = await ReadQueueAsync().ConfigureAwait(false);
            if (events.Count == 0)
                return;

            // Counted as failed until a reply says otherwise, so a send that throws is a failure too.
            _lastAttemptUtc = DateTimeOffset.UtcNow;
            _lastResult = "network-error";
            _consecutiveFailures++;
            using var response = await _httpClient.PostAsJsonAsync(_endpoint, events).ConfigureAwait(false);
            _lastResultUtc = DateTimeOffset.UtcNow;
            _lastHttpStatus = ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
            _lastResult = response.IsSuccessStatusCode ? "success" : "http-error";
            if (response.IsSuccessStatusCode)
            {
                File.Delete(_queuePath);
                _lastSuccessUtc = _lastResultUtc;
                _consecutiveFailures = 0;
            }
        }
        finally
        {
            _queueLock.Release();
        }
    }

    /// <summary>What the Diagnostics window's Telemetry tab shows: the endpoint, the queued events and the last send.</summary>
    public async Task<TelemetryDiagnosticsSnapshot> GetDiagnosticsSnapshotAsync()
    {
        await _queueLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var events = await ReadQueueAsync().ConfigureAwait(false);
            return new TelemetryDiagnosticsSnapshot
            {
                IsTelemetryEnabled = _endpoint != null && _httpClient != null && _consentGranted?.Invoke() != false,
                EndpointHost = _endpoint?.Host ?? "-",
                EndpointPath = _endpoint?.AbsolutePath ?? "-",
                PendingWebsiteEventCount = events.Count,
                PendingWebsiteEventsByName = events.GroupBy(e => e!.Name).ToDictionary(g => g.Key, g => (long)g.Count()),
                LastUploadAttemptUtc = FormatUtc(_lastAttemptUtc),
                LastUploadResultCategory = _lastResult,
                LastUploadResultUtc = FormatUtc(_lastResultUtc),
                LastUploadHttpStatus = _lastHttpStatus,
                ConsecutiveFailureCount = _consecutiveFailures.ToString(CultureInfo.InvariantCulture),
                LastSuccessfulUploadUtc = FormatUtc(_lastSuccessUtc),
                OldestPendingWebsiteEventUtc = FormatUtc(events.Count == 0 ? null : events.Min(e => e!.TimestampUtc))
            };
        }
        finally
        {
            _queueLock.Release();
        }
    }

    private async Task<List<TelemetryEvent?>> ReadQueueAsync() => !File.Exists(_queuePath)
        ? []
        : (await File.ReadAllLinesAsync(_queuePath).ConfigureAwait(false))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => JsonSerializer.Deserialize<TelemetryEvent>(line))
            .ToList();

    private static string FormatUtc(DateTimeOffset? value) =>
        value?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "-";

    private async Task EnqueueAsync(TelemetryEvent telemetryEvent)
    {
        if (_consentGranted?.Invoke() == false)
            return;

        await _queueLock.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_queuePath)!);
            var lines = File.Exists(_queuePath)
                ? (await File.ReadAllLinesAsync(_queuePath).ConfigureAwait(false)).ToList()
                : new List<string>();
            lines.Add(JsonSerializer.Serialize(telemetryEvent));
            await File.WriteAllLinesAsync(_queuePath, lines.TakeLast(MaxQueuedEvents)).ConfigureAwait(false);
        }
        finally
        {
            _queueLock.Release();
        }
    }

    private static Dictionary<string, string> Describe(string appVersion, string platform, string channel, string? appSessionId = null)
    {
        var values = new Dictionary<string, string>
        {
            ["appVersion"] = appVersion,
            ["platform"] = platform,
            ["channel"] = channel
        };
        if (appSessionId != null)
            values["appSessionId"] = appSessionId;
        return values;
    }

    internal sealed record TelemetryEvent(
        string Name,
        DateTimeOffset TimestampUtc,
        IDictionary<string, string>? Properties,
        IDictionary<string, double>? Metrics);
}
