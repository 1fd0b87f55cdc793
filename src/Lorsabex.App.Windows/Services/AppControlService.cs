using System.Text.Json;
using Lorsabex.Core.Accounts;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Licensing;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// The remote application-control policy. The policy is fetched from the configured endpoint
/// (LORSABEX_APP_CONTROL_URL) and evaluated against the installed version; the last good reply is
/// cached. When the server cannot be reached the cached policy decides (its expiry and version
/// rules still apply), and without a cache the bundled policy, which allows the installed version.
/// The entitlement client is accepted for account-based access, which this build does not enforce.
/// </summary>
public sealed class AppControlService : IAppControlService
{
    public const string EndpointEnvironmentVariable = "LORSABEX_APP_CONTROL_URL";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly Version _appVersion;
    private readonly Uri? _endpoint;
    private readonly string? _cachePath;

    public AppControlService(
        HttpClient httpClient,
        Version appVersion,
        IEntitlementClient? entitlementClient = null,
        IIncidentLifecycleManager? incidentLifecycleManager = null,
        Uri? endpoint = null,
        string? cachePath = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _appVersion = appVersion ?? throw new ArgumentNullException(nameof(appVersion));
        _endpoint = endpoint ??
            (Uri.TryCreate(Environment.GetEnvironmentVariable(EndpointEnvironmentVariable), UriKind.Absolute, out var configured) ? configured : null);
        _cachePath = cachePath ??
            (LocalAppDataPath.ResolveLorsabexPaths() is { } root ? Path.Combine(root, "app-control-policy.json") : null);
    }

    public async Task<AppControlResult> CheckStatusAsync(
        AppControlCheckContext checkContext = AppControlCheckContext.Startup,
        CancellationToken cancellationToken = default)
    {
        if (_endpoint is not null)
        {
            try
            {
                var requestUri = new Uri(_endpoint, $"?version={Uri.EscapeDataString(_appVersion.ToString(3))}&context={checkContext.ToString().ToLowerInvariant()}");
                using var response = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var policy = JsonSerializer.Deserialize<AppControlPolicy>(json, JsonOptions)
                    ?? throw new JsonException("The application-control reply was empty.");
                SaveCache(json);
                return Evaluate(policy, TrustedManifestSource.Remote);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                DebugLog.Log($"[AppControl] Policy server unavailable ({ex.GetType().Name}); using the cached or bundled policy.");
            }
        }

        return await CheckLocalStartupStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The periodic re-check while the app runs.</summary>
    public Task<AppControlResult> CheckStatusAsync(CancellationToken cancellationToken)
        => CheckStatusAsync(AppControlCheckContext.Background, cancellationToken);

    public Task<AppControlResult> CheckLocalStartupStatusAsync(CancellationToken cancellationToken = default)
    {
        var cached = LoadCache();
        return Task.FromResult(cached is not null
            ? Evaluate(cached, TrustedManifestSource.Cache)
            : Evaluate(new AppControlPolicy(), TrustedManifestSource.Bundled));
    }

    internal AppControlResult Evaluate(AppControlPolicy policy, TrustedManifestSource source)
    {
        var minimum = ParseVersion(policy.MinimumSupportedVersion);
        var latest = ParseVersion(policy.LatestVersion);
        var blocked = policy.BlockedVersions?.Any(version => ParseVersion(version) == _appVersion) == true;
        var belowMinimum = minimum is not null && _appVersion < minimum;
        var outdated = latest is not null && _appVersion < latest;
        var onRestart = string.Equals(policy.Enforcement, "required_on_restart", StringComparison.OrdinalIgnoreCase);

        var (status, level) =
            policy.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow ? (AppControlStatus.Expired, AppControlEnforcementLevel.RequiredImmediately)
            : policy.AccessRevoked || blocked ? (AppControlStatus.AccessDenied, AppControlEnforcementLevel.RequiredImmediately)
            : belowMinimum && onRestart ? (AppControlStatus.UpdateRequiredOnRestart, AppControlEnforcementLevel.RequiredOnRestart)
            : belowMinimum ? (AppControlStatus.MandatoryUpdateRequired, AppControlEnforcementLevel.RequiredImmediately)
            : outdated ? (AppControlStatus.UpdateRecommended, AppControlEnforcementLevel.Recommended)
            : (AppControlStatus.Allowed, AppControlEnforcementLevel.None);

        var wasCached = source == TrustedManifestSource.Cache;
        var accelerationPolicy = policy.AccelerationPolicy ?? new AccelerationCompatibilityPolicy();
        return new AppControlResult(
            status,
            policy.Message,
            policy.ActionUrl,
            level,
            blocked || belowMinimum ? AppControlVersionState.Unsupported
                : outdated ? AppControlVersionState.Deprecated
                : AppControlVersionState.Supported,
            latest,
            minimum,
            policy.RefreshIntervalSeconds is > 0 ? TimeSpan.FromSeconds(policy.RefreshIntervalSeconds.Value) : null,
            wasCached,
            accelerationPolicy,
            new AccelerationPolicyProvenance
            {
                Source = source.ToString().ToLowerInvariant(),
                SchemaVersion = accelerationPolicy.SchemaVersion,
                DefaultAction = accelerationPolicy.DefaultAction,
                WasCachedPolicyUsed = wasCached,
            });
    }

    private static Version? ParseVersion(string? value)
    {
        if (!Version.TryParse(value, out var version))
        {
            return null;
        }

        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }

    private AppControlPolicy? LoadCache()
    {
        try
        {
            return _cachePath is not null && File.Exists(_cachePath)
                ? JsonSerializer.Deserialize<AppControlPolicy>(File.ReadAllText(_cachePath), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            DebugLog.Log("[AppControl] Cached policy unreadable: " + ex.Message);
            return null;
        }
    }

    private void SaveCache(string json)
    {
        try
        {
            if (_cachePath is null)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            File.WriteAllText(_cachePath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DebugLog.Log("[AppControl] Policy cache not written: " + ex.Message);
        }
    }
}

/// <summary>The policy document the application-control endpoint returns.</summary>
internal sealed record AppControlPolicy
{
    public string? MinimumSupportedVersion { get; init; }
    public string? LatestVersion { get; init; }
    public IReadOnlyList<string>? BlockedVersions { get; init; }
    public bool AccessRevoked { get; init; }
    public string? Enforcement { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string? Message { get; init; }
    public string? ActionUrl { get; init; }
    public int? RefreshIntervalSeconds { get; init; }
    public AccelerationCompatibilityPolicy? AccelerationPolicy { get; init; }
}
