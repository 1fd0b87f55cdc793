using System.Text.Json;
using System.Text.Json.Nodes;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Acceleration.FieldEvidence;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Tests;

public class CoreAccelerationTests
{
    private static readonly string Sha = new('a', 64);

    private static ProviderBenchmarkResult Benchmark(string provider, double realTimeFactor, bool cpuFallback = false) => new()
    {
        EngineId = "whisper", ModelId = "base", ModelArtifactVersion = "1", RequestedProviderId = provider, ActualProviderId = provider,
        FixtureSetId = "fixtures-v1", FixtureSetSha256 = Sha, MeasuredAt = DateTimeOffset.UnixEpoch,
        CorrectnessEvidenceKind = ProviderCorrectnessEvidenceKinds.ReviewedSpeechCorpus, ReferenceCorpusId = "corpus", ReferenceCorpusSha256 = Sha,
        ReferenceWordErrorRate = 0.05, TranscriptParityScore = 1, TranscriptStabilityScore = 1, CpuFallbackOccurred = cpuFallback,
        PassedCorrectnessGate = true, PassedStabilityGate = true, OnAcPower = true, BatterySaverEnabled = false,
        CacheKey = new ValidationCacheKey { AppVersion = "1.0.0", ModelArtifactSha256 = Sha },
        Samples = new[] { "short", "medium", "long" }.SelectMany(sampleClass => Enumerable.Range(0, 4).Select(run => new ProviderBenchmarkSample
        {
            SampleClass = sampleClass, IsWarmup = run == 0, RunNumber = run + 1, AudioDurationSeconds = 10,
            InitializationMs = 0, ProcessingMs = (long)(realTimeFactor * 10000), TotalMs = (long)(realTimeFactor * 10000), RealTimeFactor = realTimeFactor
        })).ToArray()
    };

    [Fact]
    public void RankerPicksTheProviderThatBeatsCpuByTheMargin()
    {
        var ranking = ProviderBenchmarkRanker.Rank("whisper", "base",
            [Benchmark("cpu", 0.5), Benchmark("vulkan", 0.45), Benchmark("cuda", 0.2)], new HashSet<string>());

        Assert.Equal("cuda", ranking.WinningProviderId);
        Assert.All(ranking.Entries, entry => Assert.True(entry.Passed));
    }

    [Fact]
    public void RankerRejectsBenchmarksThatFellBackToCpu()
    {
        var ranking = ProviderBenchmarkRanker.Rank("whisper", "base",
            [Benchmark("cpu", 0.5), Benchmark("cuda", 0.2, cpuFallback: true)], new HashSet<string>());

        Assert.Null(ranking.WinningProviderId);
        Assert.Contains("CPU fallback occurred.", ranking.Entries.Single(e => e.Benchmark.RequestedProviderId == "cuda").Reasons);
    }

    [Fact]
    public void ModelFitBlocksOversizedModelsUnlessAMatchingProbeSucceeded()
    {
        var budget = new GpuMemoryBudget
        {
            IntegrationKind = GpuIntegrationKind.Discrete, IntegrationSource = "test", IntegrationConfidence = "high",
            DedicatedMemoryBytes = 4L << 30, ConservativeReservableBytes = 2L << 30, BudgetSource = "test", BudgetConfidence = "medium"
        };
        var probe = new ModelLoadProbeResult
        {
            EngineId = "whisper", ModelId = "large", ModelArtifactVersion = "1", RequestedProviderId = "cuda",
            InitializationSucceeded = true, InferenceSucceeded = true
        };
        var expectation = new ModelLoadProbeExpectation { EngineId = "whisper", ModelId = "large", ModelArtifactVersion = "1", RequestedProviderId = "cuda" };

        Assert.Equal(ModelProviderFitState.Blocked, ModelProviderFitEvaluator.Evaluate(3L << 30, budget, null).State);
        Assert.Equal(ModelProviderFitState.Supported, ModelProviderFitEvaluator.Evaluate(3L << 30, budget, probe, expectation).State);
        Assert.Equal(ModelProviderFitState.Blocked,
            ModelProviderFitEvaluator.Evaluate(3L << 30, budget, probe, expectation with { ModelId = "small" }).State);
    }

    [Fact]
    public void FieldEvidenceSanitizerRedactsForbiddenPropertiesPathsAndEmails()
    {
        var result = new AccelerationFieldEvidenceSanitizer().SanitizeJson(
            """{"machineName":"PC1","log":"C:\\Users\\bob\\a.txt","note":"mail bob@example.com"}""");

        var json = JsonNode.Parse(result.SanitizedContent)!;
        Assert.Equal("[redacted]", (string?)json["machineName"]);
        Assert.Equal("[user-profile-path]", (string?)json["log"]);
        Assert.Equal("mail [email-redacted]", (string?)json["note"]);
        Assert.True(result.Report.Passed);
        Assert.Equal(3, result.Report.RedactionCount);
    }

    private static HardwareInventory Hardware(string driverVersion) => new()
    {
        CpuName = "cpu", CpuLogicalCores = 8, TotalRamBytes = 16L << 30, OsVersion = "10", OsBuild = "22631",
        OnAcPower = true, BatterySaverEnabled = false,
        GpuAdapters = [new HardwareAdapter { Name = "GeForce GTX 1650", Vendor = "NVIDIA", DriverVersion = driverVersion, DedicatedVramBytes = 4L << 30, SupportsDx12 = true }]
    };

    [Fact]
    public void PolicyRuleDisablesBackendOnlyForMatchingDriverRange()
    {
        var policy = new AccelerationCompatibilityPolicy
        {
            Rules = [new AccelerationCompatibilityRule
            {
                Id = "old-nvidia", Action = "disableBackend", BackendId = "cuda",
                Match = new AccelerationCompatibilityMatch { GpuVendor = "nvidia", DriverVersionMaxExclusive = "500.0" }
            }]
        };

        var old = AccelerationCompatibilityPolicyEvaluator.Evaluate(policy, "nvidia-cuda", "cuda", Hardware("472.12"), "1.0.0", null);
        var current = AccelerationCompatibilityPolicyEvaluator.Evaluate(policy, "nvidia-cuda", "cuda", Hardware("551.86"), "1.0.0", null);

        Assert.True(old.Matched);
        Assert.True(old.BlocksAcceleration);
        Assert.Equal("old-nvidia", old.RuleId);
        Assert.False(current.Matched);
        Assert.False(current.BlocksAcceleration);
    }

    [Fact]
    public void PolicyWithUnknownDefaultActionFallsBackToAllow() =>
        Assert.Equal("allow", AccelerationCompatibilityPolicyEvaluator.Evaluate(
            new AccelerationCompatibilityPolicy { DefaultAction = "explode" }, "x", "cuda", Hardware("1.0"), "1.0.0", null).Action);

    [Fact]
    public void DiagnosticsJsonScrubsLocalPaths()
    {
        var json = AccelerationDiagnosticsJsonFormatter.Format(new AccelerationDiagnosticsSnapshot
        {
            GeneratedAt = DateTimeOffset.UnixEpoch, AppVersion = "1.0.0", OsVersion = "10", OsBuild = "22631", RuntimeActualBackendId = "cpu",
            InactiveReason = @"load failed: C:\Users\bob\ggml-cuda.dll", FeatureFlags = new AccelerationFeatureFlags(), Preference = AccelerationPreference.Automatic
        });

        using var document = JsonDocument.Parse(json);
        Assert.Equal("load failed: [local-path]", document.RootElement.GetProperty("acceleration").GetProperty("inactiveReason").GetString());
        Assert.DoesNotContain("bob", json);
    }

    [Fact]
    public void ThresholdResolverUsesOnlyAUniqueSafeRuleForTheExactModelArtifact()
    {
        var model = new ModelMetadata { Id = "base", EngineId = "whisper", Version = "1", Sha256 = Sha };
        var fallback = new ProviderSelectionThresholds();
        ProviderModelSelectionThresholdRule Rule(ProviderSelectionThresholds thresholds) => new()
        {
            ModelEngineId = "whisper", ModelId = "base", ModelArtifactVersion = "1", ModelArtifactSha256 = Sha, Thresholds = thresholds
        };
        var custom = fallback with { MinimumSpeedupOverCpu = 0.3 };

        Assert.Same(custom, ProviderSelectionThresholdResolver.Resolve(
            new AccelerationCompatibilityPolicy { ModelSelectionThresholds = [Rule(custom)] }, model, fallback));
        Assert.Same(fallback, ProviderSelectionThresholdResolver.Resolve(
            new AccelerationCompatibilityPolicy { ModelSelectionThresholds = [Rule(fallback with { MinimumMeasuredRuns = 1 })] }, model, fallback));
        Assert.Same(fallback, ProviderSelectionThresholdResolver.Resolve(
            new AccelerationCompatibilityPolicy { ModelSelectionThresholds = [Rule(custom), Rule(custom)] }, model, fallback));
    }
}
