using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Lorsabex.Core.Acceleration;
using Lorsabex.Platform.Windows.Acceleration;

namespace Lorsabex.Tests;

public sealed class PlatformAccelerationTests : IDisposable
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly string _root = Directory.CreateTempSubdirectory("lorsabex-accel-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ValidationHost_WithMissingModel_WritesFailedResult()
    {
        var requestPath = Path.Combine(_root, "request.json");
        var resultPath = Path.Combine(_root, "response.json");
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(new WhisperBackendValidationProcessRequest
        {
            ModelPath = Path.Combine(_root, "absent.bin"),
            RequestedBackendId = "vulkan"
        }, Web));

        var exitCode = await WhisperBackendValidationHost.RunAsync(
            [WhisperBackendValidationProcessRunner.HostArgument, requestPath, resultPath]);

        var result = JsonSerializer.Deserialize<WhisperBackendValidationProcessResult>(await File.ReadAllTextAsync(resultPath), Web)!;
        Assert.Equal(1, exitCode);
        Assert.False(result.Passed);
        Assert.Equal(1, result.ExitCode);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
    }

    [Fact]
    public void ValidationHost_StabilityFixture_RejectsDifferingTranscripts()
    {
        Assert.True(WhisperBackendValidationHost.AssessStabilityFixture(["", " "]).Passed);
        Assert.False(WhisperBackendValidationHost.AssessStabilityFixture(["hello", "Hello world"]).Passed);
    }

    [Fact]
    public async Task InstallService_AcceptsLocalFileWithMatchingSizeAndSha256()
    {
        var payload = "runtime bytes"u8.ToArray();
        var component = Component(payload.Length, Sha(payload));
        var service = new WindowsAccelerationComponentInstallService(new HttpClient(), _root, Path.Combine(_root, "bundle"));
        Directory.CreateDirectory(Path.Combine(_root, "dml"));
        await File.WriteAllBytesAsync(Path.Combine(_root, "dml", "DirectML.dll"), payload);

        var result = await service.RepairAsync(component);

        Assert.True(result.Installed);
        Assert.True(service.IsInstalled(component));
    }

    [Fact]
    public void InstallService_RejectsLocalFileWithWrongSha256()
    {
        var payload = "runtime bytes"u8.ToArray();
        var component = Component(payload.Length, Sha("other bytes!!"u8.ToArray()));
        Directory.CreateDirectory(Path.Combine(_root, "dml"));
        File.WriteAllBytes(Path.Combine(_root, "dml", "DirectML.dll"), payload);

        Assert.False(new WindowsAccelerationComponentInstallService(new HttpClient(), _root).IsInstalled(component));
    }

    [Fact]
    public async Task InstallService_RejectsDownloadOfWrongSize()
    {
        var payload = "runtime bytes"u8.ToArray();
        var component = Component(payload.Length + 1, Sha(payload));
        var http = new HttpClient(new FixedResponseHandler(payload));
        var service = new WindowsAccelerationComponentInstallService(http, _root, Path.Combine(_root, "bundle"));

        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(component));
        Assert.False(File.Exists(Path.Combine(_root, "dml", "DirectML.dll")));
    }

    [Fact]
    public async Task Orchestrator_RecentFailureInStore_KeepsCpuWithoutValidating()
    {
        var store = new JsonBackendFailureStore(Path.Combine(_root, "failures"));
        await store.RecordFailureAsync(new BackendFailureRecord
        {
            CapabilityId = CapabilityIds.DirectMlOnnx, BackendId = "directml", FailedAt = DateTimeOffset.UtcNow, ErrorMessage = "device removed"
        });
        var validation = new FakeValidation(passed: true);

        var result = await Orchestrator(validation, store).ActivateAsync(CapabilityIds.DirectMlOnnx, AccelerationPreference.PreferSpeed);

        Assert.Equal("cpu", result.ActiveBackendId);
        Assert.False(result.Activated);
        Assert.Equal(0, validation.Calls);
        Assert.Contains(result.Reasons, reason => reason.Contains("cooldown", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Orchestrator_FailedValidation_FallsBackToCpuWithItsError()
    {
        var validation = new FakeValidation(passed: false);

        var result = await Orchestrator(validation, new JsonBackendFailureStore(Path.Combine(_root, "failures")))
            .ActivateAsync(CapabilityIds.DirectMlOnnx, AccelerationPreference.PreferSpeed);

        Assert.Equal(1, validation.Calls);
        Assert.Equal("cpu", result.ActiveBackendId);
        Assert.True(result.UsedFallback);
        Assert.Equal("DirectML smoke inference failed.", result.ErrorMessage);
    }

    [Fact]
    public async Task ValidationService_WaitThatTimedOutForTheGate_DoesNotKeepItFromLaterValidations()
    {
        var deadlines = new List<TaskCompletionSource>();
        var service = new WindowsBackendValidationService(_root, "1.0.0", timeoutSignalFactory: _ =>
        {
            var deadline = new TaskCompletionSource();
            deadlines.Add(deadline);
            return deadline.Task;
        });
        var release = new ManualResetEventSlim();
        var key = new ValidationCacheKey { AppVersion = "1.0.0" };
        Task<BackendValidationResult> Validate(Func<BackendValidationResult> run) => service.RunValidationWithTimeoutAsync(
            CapabilityIds.DirectMlOnnx, null, key, DateTimeOffset.UtcNow, System.Diagnostics.Stopwatch.StartNew(), run, CancellationToken.None);
        BackendValidationResult Passed() => new() { CapabilityId = CapabilityIds.DirectMlOnnx, Passed = true, ValidatedAt = DateTimeOffset.UtcNow, DurationMs = 1, CacheKey = key };

        var hung = Validate(() => { release.Wait(); return Passed(); });
        deadlines[0].SetResult();
        Assert.False((await hung).Passed);
        var waiting = Validate(Passed);
        deadlines[1].SetResult();
        Assert.False((await waiting).Passed);
        release.Set();

        Assert.True((await Validate(Passed).WaitAsync(TimeSpan.FromSeconds(10))).Passed);
    }

    private IAccelerationOrchestrator Orchestrator(IBackendValidationService validation, IBackendFailureStore store) => new WindowsAccelerationOrchestrator(
        hardwareInventoryService: new Fixed(),
        runtimeInventoryService: new Fixed(),
        validationService: validation,
        failureStore: store,
        whisperSpeedStore: new JsonWhisperBackendSpeedStore(Path.Combine(_root, "speed")),
        appVersion: "1.0.0",
        rolloutIdentityProvider: new LocalAccelerationRolloutIdentityProvider(Path.Combine(_root, "rollout-id")),
        providerEvidenceStore: new JsonProviderEvidenceStore(Path.Combine(_root, "evidence")));

    private sealed class Fixed : IHardwareInventoryService, IRuntimeInventoryService
    {
        public HardwareInventory GetInventory() => new()
        {
            CpuName = "cpu", CpuLogicalCores = 8, TotalRamBytes = 16L << 30, OsVersion = "10.0", OsBuild = "22631",
            OnAcPower = true, BatterySaverEnabled = false,
            GpuAdapters = [new HardwareAdapter { Name = "Radeon", Vendor = "AMD", DedicatedVramBytes = 8L << 30, SupportsDx12 = true }]
        };

        RuntimeInventory IRuntimeInventoryService.GetInventory() => new()
        {
            WindowsVersion = new Version(10, 0, 22631), IsWindows10v1903OrNewer = true, SystemDirectMlPresent = true,
            AppPrivateDirectMlPresent = false, DirectMlVersion = "1.15", OnnxRuntimeDirectMlPackagePresent = true,
            OnnxRuntimeVersion = "1.32.0", SystemVulkanPresent = false, NvCudaPresent = false, CublasPresent = false, CublasLtPresent = false
        };
    }

    private sealed class FakeValidation(bool passed) : IBackendValidationService
    {
        public int Calls { get; private set; }

        public Task<BackendValidationResult> ValidateAsync(string capabilityId, HardwareInventory hardware, RuntimeInventory runtime, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(new BackendValidationResult
            {
                CapabilityId = capabilityId, Passed = passed, ValidatedAt = DateTimeOffset.UtcNow, DurationMs = 5,
                ErrorMessage = passed ? null : "DirectML smoke inference failed.",
                CacheKey = ValidationCacheKey.Build("1.0.0", hardware, runtime, hardware.PrimaryGpu)
            });
        }

        public Task<BackendValidationResult?> GetCachedResultAsync(string capabilityId, ValidationCacheKey currentKey, CancellationToken ct = default)
            => Task.FromResult<BackendValidationResult?>(null);

        public Task InvalidateCacheAsync(string capabilityId, CancellationToken ct = default) => Task.CompletedTask;
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static AccelerationComponentCatalogEntry Component(long size, string sha256) => new()
    {
        ComponentId = "directml-redist",
        CapabilityId = CapabilityIds.DirectMlOnnx,
        DisplayName = "DirectML",
        Vendor = "Microsoft",
        Version = "1.0.0",
        DownloadUri = new Uri("https://updates.lorsabex.example/components/DirectML.dll"),
        Sha256 = sha256,
        SizeBytes = size,
        IsArchive = false,
        DestinationSubdirectory = "dml",
        Files = [new AccelerationComponentFile { SourcePath = "DirectML.dll", RelativeInstallPath = "DirectML.dll", Sha256 = sha256, SizeBytes = size }]
    };

    private sealed class FixedResponseHandler(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
