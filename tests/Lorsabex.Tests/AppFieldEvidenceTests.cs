using System.IO.Compression;
using System.Text.Json;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Acceleration.FieldEvidence;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Xunit;

namespace Lorsabex.Tests;

public sealed class AppFieldEvidenceTests
{
    [Fact]
    public async Task CreateAsync_WritesSanitizedBundleTheUploaderCanRead()
    {
        var output = Path.Combine(Path.GetTempPath(), "lorsabex-field-" + Guid.NewGuid().ToString("N"));
        var bundle = await new AccelerationFieldEvidenceService().CreateAsync(
            new AccelerationFieldTestRequest
            {
                Profile = AccelerationFieldTestProfile.SafeValidation,
                ConsentAcceptedAtUtc = DateTimeOffset.UtcNow,
                AdvancedConsentAccepted = false,
                OutputDirectory = output,
                SubmissionId = "sub-42"
            },
            new SnapshotOrchestrator(),
            new ModelMetadata { Id = "base", EngineId = "whisper" },
            null,
            "cpu",
            [new LogEntry(DateTime.UtcNow, LogSeverity.Info, LogCategory.System, @"loaded C:\Users\alice\m.bin", null!)],
            CancellationToken.None,
            liveRuntimeStateProvider: () => new AccelerationLiveRuntimeState { ActualBackendId = "cpu", CapturedAt = DateTimeOffset.UtcNow });

        using var archive = ZipFile.OpenRead(bundle);
        var evidence = new StreamReader(archive.GetEntry("field-evidence.json")!.Open()).ReadToEnd();
        using var report = JsonDocument.Parse(archive.GetEntry("privacy/sanitizer-report.json")!.Open());
        using var root = JsonDocument.Parse(evidence);
        Assert.True(report.RootElement.GetProperty("passed").GetBoolean());
        Assert.Equal("sub-42", root.RootElement.GetProperty("fieldTest").GetProperty("submissionId").GetString());
        Assert.Equal("cpu-only", root.RootElement.GetProperty("hardwareClassification").GetProperty("hardwareClass").GetString());
        Assert.Equal("passed", root.RootElement.GetProperty("execution").GetProperty("validationState").GetString());
        Assert.DoesNotContain("alice", evidence);
        Assert.DoesNotContain("alice", new StreamReader(archive.GetEntry("logs/recent.log")!.Open()).ReadToEnd());
    }

    private sealed class SnapshotOrchestrator : IAccelerationOrchestrator
    {
        public Task<AccelerationDiagnosticsSnapshot> BuildDiagnosticsSnapshotAsync(CancellationToken ct = default) =>
            Task.FromResult(new AccelerationDiagnosticsSnapshot
            {
                GeneratedAt = DateTimeOffset.UtcNow,
                AppVersion = "1.0.0",
                FeatureFlags = new AccelerationFeatureFlags(),
                Preference = AccelerationPreference.Automatic,
                InactiveReason = @"probe failed in C:\Users\alice\AppData\Local\Lorsabex"
            });

        public Task<AccelerationStartupResult> InitializeAsync(AccelerationStartupMode mode, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AccelerationActivationResult> ActivateAsync(string capabilityId, AccelerationPreference preference, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<BackendValidationResult> RunValidationAsync(string capabilityId, string? modelPath = null, CancellationToken ct = default) =>
            capabilityId == CapabilityIds.CpuBaseline
                ? Task.FromResult(new BackendValidationResult { CapabilityId = capabilityId, Passed = true, ValidatedAt = DateTimeOffset.UtcNow, DurationMs = 1, CacheKey = new ValidationCacheKey { AppVersion = "1.0.0" } })
                : throw new InvalidOperationException($"No validation handler registered for capability '{capabilityId}'.");
        public Task<WhisperBackendSpeedResult> RunWhisperSpeedProofAsync(string modelPath, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<AccelerationRepairResult> RepairAsync(string capabilityId, IProgress<double>? progress = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task ResetFailuresAsync(string capabilityId, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
