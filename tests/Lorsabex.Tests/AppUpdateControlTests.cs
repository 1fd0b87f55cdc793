using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Startup;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Updates;

namespace Lorsabex.Tests;

public sealed class AppUpdateControlTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorsabex-appcontrol-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class SlowUpdateService : IUpdateService
    {
        private int _running;
        public int MaxConcurrent;
        public Version CurrentVersion => new(1, 0, 0);
        public bool IsUpdateSupported => true;

        public async Task<UpdateInfo?> CheckForUpdatesAsync()
        {
            MaxConcurrent = Math.Max(MaxConcurrent, Interlocked.Increment(ref _running));
            await Task.Delay(100);
            Interlocked.Decrement(ref _running);
            return new UpdateInfo(new Version(1, 1, 0), "", 10, false);
        }

        public Task ApplyUpdateAsync(UpdateInfo update, IProgress<int>? progress = null) => Task.CompletedTask;
        public Task PrepareUpdateAsync(UpdateInfo update, IProgress<int>? progress = null) => Task.CompletedTask;
        public Task ApplyPreparedUpdateAsync(UpdateInfo update) => Task.CompletedTask;
    }

    [Fact]
    public async Task Serialized_update_service_runs_concurrent_checks_one_at_a_time()
    {
        var inner = new SlowUpdateService();
        var service = new SerializedUpdateService(inner);

        var results = await Task.WhenAll(service.CheckForUpdatesAsync(), service.CheckForUpdatesAsync());

        Assert.Equal(1, inner.MaxConcurrent);
        Assert.All(results, update => Assert.Equal(new Version(1, 1, 0), update!.NewVersion));
    }

    private AppControlService Service(Uri endpoint) =>
        new(new HttpClient { Timeout = TimeSpan.FromSeconds(5) }, new Version(1, 2, 0), endpoint: endpoint, cachePath: Path.Combine(_dir, "policy.json"));

    [Theory]
    [InlineData("{\"minimumSupportedVersion\":\"1.0.0\",\"latestVersion\":\"1.2.0\"}", AppControlStatus.Allowed, false)]
    [InlineData("{\"minimumSupportedVersion\":\"1.3.0\",\"latestVersion\":\"1.3.1\",\"actionUrl\":\"https://example.invalid/get\"}", AppControlStatus.MandatoryUpdateRequired, true)]
    [InlineData("{\"blockedVersions\":[\"1.2.0\"],\"message\":\"This version is withdrawn.\"}", AppControlStatus.AccessDenied, true)]
    [InlineData("{\"latestVersion\":\"1.2.0\",\"expiresAt\":\"2020-01-01T00:00:00Z\"}", AppControlStatus.Expired, true)]
    public async Task App_control_reply_decides_the_status_and_whether_the_start_is_blocked(string policy, AppControlStatus expected, bool blocksStart)
    {
        using var server = new LocalJsonServer(_ => (200, policy));

        var result = await Service(server.BaseAddress).CheckStatusAsync(AppControlCheckContext.Startup);

        Assert.Equal(expected, result.Status);
        Assert.Equal(blocksStart, AppStartupPolicy.ShouldBlockOnStartup(result));
        Assert.StartsWith("/api/?version=1.2.0&context=startup", Assert.Single(server.Requests).Path);
    }

    [Fact]
    public void Acceleration_is_reevaluated_only_when_a_refreshed_policy_differs()
    {
        var policy = new AccelerationCompatibilityPolicy();
        var provenance = new AccelerationPolicyProvenance { Source = "remote" };

        Assert.False(AppStartupPolicy.ShouldReevaluateAccelerationAfterPolicyRefresh(policy, provenance, policy with { }, provenance with { WasCachedPolicyUsed = true }));
        Assert.True(AppStartupPolicy.ShouldReevaluateAccelerationAfterPolicyRefresh(policy, provenance, policy with { DefaultAction = "deny" }, provenance));
        Assert.True(AppStartupPolicy.ShouldReevaluateAccelerationAfterPolicyRefresh(policy, provenance, policy, provenance with { DefaultAction = "deny" }));
    }

    [Fact]
    public async Task Unreachable_server_falls_back_to_the_cached_policy_then_the_bundled_one()
    {
        Uri endpoint;
        using (var server = new LocalJsonServer(_ => (200, "{\"minimumSupportedVersion\":\"1.3.0\"}")))
        {
            endpoint = server.BaseAddress;
            Assert.Equal(AppControlStatus.MandatoryUpdateRequired, (await Service(endpoint).CheckStatusAsync()).Status);
        }

        var cached = await Service(endpoint).CheckStatusAsync(AppControlCheckContext.Background);
        Assert.Equal((AppControlStatus.MandatoryUpdateRequired, true), (cached.Status, cached.WasCachedPolicyUsed));

        File.Delete(Path.Combine(_dir, "policy.json"));
        var bundled = await Service(endpoint).CheckStatusAsync(AppControlCheckContext.Background);
        Assert.Equal((AppControlStatus.Allowed, false, "bundled"), (bundled.Status, bundled.WasCachedPolicyUsed, bundled.AccelerationPolicyProvenance!.Source));
    }

    [Fact]
    public async Task Required_update_without_an_in_app_release_opens_the_action_url()
    {
        var opened = new List<string>();
        var handler = new AppControlActionHandler(opened.Add);
        var result = new AppControlResult(AppControlStatus.MandatoryUpdateRequired, ActionUrl: "https://example.invalid/download");

        var outcome = await handler.ExecutePrimaryActionAsync(result, new NoUpdateService());

        Assert.Equal(AppControlActionOutcome.OpenedExternalAction, outcome);
        Assert.Equal(["https://example.invalid/download"], opened);
    }

    private sealed class NoUpdateService : IUpdateService
    {
        public Version CurrentVersion => new(1, 2, 0);
        public bool IsUpdateSupported => true;
        public Task<UpdateInfo?> CheckForUpdatesAsync() => Task.FromResult<UpdateInfo?>(null);
        public Task ApplyUpdateAsync(UpdateInfo update, IProgress<int>? progress = null) => throw new InvalidOperationException();
        public Task PrepareUpdateAsync(UpdateInfo update, IProgress<int>? progress = null) => throw new InvalidOperationException();
        public Task ApplyPreparedUpdateAsync(UpdateInfo update) => throw new InvalidOperationException();
    }
}
