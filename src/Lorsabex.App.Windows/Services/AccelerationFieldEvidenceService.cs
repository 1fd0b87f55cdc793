using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Acceleration.FieldEvidence;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Builds a sanitized acceleration field-evidence bundle (zip) that
/// <see cref="AccelerationFieldEvidenceUploader"/> can submit.
/// </summary>
public sealed class AccelerationFieldEvidenceService
{
    public const string CurrentFieldTestId = "accel-field-test-v1";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public async Task<string> CreateAsync(
        AccelerationFieldTestRequest request,
        IAccelerationOrchestrator? orchestrator,
        ModelMetadata activeModel,
        string? modelPath,
        string? requestedBackendId,
        IEnumerable<LogEntry>? recentLogs,
        CancellationToken cancellationToken,
        ModelRuntimeSourceContext? modelSourceContext = null,
        Func<AccelerationLiveRuntimeState>? liveRuntimeStateProvider = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(activeModel);

        var startedAt = DateTimeOffset.UtcNow;
        var snapshot = await orchestrator.BuildDiagnosticsSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var live = liveRuntimeStateProvider?.Invoke();
        snapshot = snapshot with
        {
            RequestedBackendId = requestedBackendId ?? snapshot.RequestedBackendId,
            RuntimeActualBackendId = live?.ActualBackendId ?? snapshot.RuntimeActualBackendId,
            RuntimeDetails = live?.RuntimeDetails ?? snapshot.RuntimeDetails,
            ModelSourceContext = modelSourceContext ?? snapshot.ModelSourceContext
        };

        var profile = request.Profile;
        var hasModel = !string.IsNullOrWhiteSpace(modelPath) && File.Exists(modelPath);
        var failures = new List<string>();

        var validationRequested = profile != AccelerationFieldTestProfile.PassiveSnapshot;
        var validationState = "not-requested";
        if (validationRequested)
        {
            try
            {
                var validation = await orchestrator
                    .RunValidationAsync(
                        BackendRuntimePerformanceWatchdog.ToCapabilityId(snapshot.ActiveBackendId) ?? CapabilityIds.CpuBaseline,
                        hasModel ? modelPath : null,
                        cancellationToken)
                    .ConfigureAwait(false);
                validationState = validation.Passed ? "passed" : "failed";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                validationState = "failed";
                failures.Add("validation: " + exception.GetType().Name);
            }
        }

        var benchmarkRequested = profile is AccelerationFieldTestProfile.ShortBenchmark
            or AccelerationFieldTestProfile.ComparativeBenchmark;
        var benchmarkState = "not-requested";
        string? benchmarkSkipReason = null;
        IReadOnlyList<ProviderBenchmarkResult> benchmarks = [];
        if (benchmarkRequested && !hasModel)
        {
            benchmarkState = "skipped";
            benchmarkSkipReason = "model-unavailable";
        }
        else if (benchmarkRequested)
        {
            try
            {
                benchmarks = await orchestrator
                    .RunProviderBenchmarkCampaignAsync(modelPath!, cancellationToken)
                    .ConfigureAwait(false);
                benchmarkState = "completed";
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                benchmarkState = "failed";
                failures.Add("benchmark: " + exception.GetType().Name);
            }
        }

        var fallbackRequested = profile == AccelerationFieldTestProfile.FallbackSimulation;
        var submissionId = request.SubmissionId ?? Guid.NewGuid().ToString("N");
        var createdAt = DateTimeOffset.UtcNow;
        var execution = new AccelerationFieldTestExecution
        {
            State = failures.Count == 0 ? "completed" : "partial",
            StartedAtUtc = startedAt,
            CompletedAtUtc = createdAt,
            ValidationRequested = validationRequested,
            BenchmarkRequested = benchmarkRequested,
            FallbackSimulationRequested = fallbackRequested,
            ValidationState = validationState,
            BenchmarkState = benchmarkState,
            BenchmarkMode = benchmarkRequested ? profile.ToString() : null,
            BenchmarkSkipReason = benchmarkSkipReason,
            ProviderBenchmarks = benchmarks,
            FallbackSimulationState = fallbackRequested ? "skipped" : "not-requested",
            PartialFailures = failures
        };

        var sourceContext = snapshot.ModelSourceContext;
        var envelope = new AccelerationFieldEvidenceEnvelope
        {
            SchemaVersion = AccelerationFieldEvidenceEnvelope.CurrentSchemaVersion,
            FieldTest = new AccelerationFieldTestMetadata
            {
                FieldTestId = request.FieldTestId ?? CurrentFieldTestId,
                CollectionMode = profile.ToString(),
                CreatedAtUtc = createdAt,
                AppVersion = snapshot.AppVersion,
                BuildChannel = "stable",
                BuildCommitSha = "unknown",
                ConsentVersion = AccelerationFieldConsentMetadata.CurrentConsentVersion,
                AnonymousDeviceId = CreateAnonymousDeviceId(),
                SubmissionId = submissionId
            },
            Consent = new AccelerationFieldConsentMetadata
            {
                ConsentVersion = AccelerationFieldConsentMetadata.CurrentConsentVersion,
                AcceptedAtUtc = request.ConsentAcceptedAtUtc,
                CollectionIncludesHardwareAndDriverInfo = true,
                CollectionIncludesAccelerationLogs = true,
                CollectionIncludesAudio = false,
                CollectionIncludesTranscripts = false,
                UploadMode = request.UploadMode
            },
            AccelerationDiagnostics = snapshot,
            Execution = execution,
            Sanitizer = new AccelerationFieldSanitizerReport
            {
                SanitizerVersion = AccelerationFieldSanitizerReport.CurrentSanitizerVersion,
                Passed = false,
                ScannedAtUtc = createdAt,
                RedactionCount = 0,
                AudioIncluded = false,
                TranscriptsIncluded = false
            },
            HardwareClassification = Classify(snapshot),
            Consistency = CheckConsistency(snapshot),
            ModelRuntime = new AccelerationFieldModelRuntimeMetadata
            {
                ModelId = sourceContext?.ModelId ?? activeModel.Id,
                EngineId = sourceContext?.EngineId ?? activeModel.EngineId,
                ModelVersion = sourceContext?.ModelVersion ?? activeModel.Version,
                ModelSource = sourceContext?.ModelSource ?? "unknown"
            },
            HardwareMatrix = request.HardwareMatrix
        };

        var sanitizer = new AccelerationFieldEvidenceSanitizer();
        var evidence = sanitizer.SanitizeJson(JsonSerializer.Serialize(envelope, JsonOptions));
        var logText = string.Join(
            Environment.NewLine,
            (recentLogs ?? []).Select(entry =>
                $"{entry.Timestamp:O} [{entry.Severity}] [{entry.Category}] {entry.Message}"));
        var logs = sanitizer.SanitizeText(logText, "$.logs");
        var report = AccelerationFieldEvidenceSanitizer.Merge(evidence.Report, logs.Report);

        var root = JsonNode.Parse(evidence.SanitizedContent)!;
        root["sanitizer"] = JsonSerializer.SerializeToNode(report, JsonOptions);

        Directory.CreateDirectory(request.OutputDirectory);
        var bundlePath = Path.Combine(
            request.OutputDirectory,
            $"lorsabex-field-evidence-{createdAt:yyyyMMddHHmmss}-{submissionId}.zip");
        await using (var file = new FileStream(bundlePath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
        {
            WriteEntry(archive, "field-evidence.json", root.ToJsonString(JsonOptions));
            WriteEntry(archive, "privacy/sanitizer-report.json", JsonSerializer.Serialize(report, JsonOptions));
            WriteEntry(archive, "logs/recent.log", logs.SanitizedContent);
        }

        return bundlePath;
    }

    private static HardwareClassificationResult Classify(AccelerationDiagnosticsSnapshot snapshot)
    {
        var hasGpu = snapshot.Gpus.Count > 0;
        var hasNpu = snapshot.Npus.Count > 0;
        return new HardwareClassificationResult
        {
            HardwareClass = hasNpu ? "npu" : hasGpu ? "gpu" : "cpu-only",
            P0Category = snapshot.ActiveBackendId,
            P1Category = snapshot.RuntimeActualBackendId,
            Confidence = snapshot.RuntimeActualBackendId is null ? "low" : "medium",
            Signals = [$"gpus:{snapshot.Gpus.Count}", $"npus:{snapshot.Npus.Count}"]
        };
    }

    private static AccelerationConsistencyReport CheckConsistency(AccelerationDiagnosticsSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.RuntimeActualBackendId))
        {
            return new AccelerationConsistencyReport { ConsistencyDecision = "inconclusive" };
        }

        if (string.Equals(snapshot.RuntimeActualBackendId, snapshot.ActiveBackendId, StringComparison.OrdinalIgnoreCase))
        {
            return new AccelerationConsistencyReport { ConsistencyDecision = "consistent" };
        }

        return new AccelerationConsistencyReport
        {
            ConsistencyDecision = "conflict",
            Issues =
            [
                new AccelerationConsistencyIssue
                {
                    Id = "FIELD-CONSISTENCY-BACKEND-MISMATCH",
                    Severity = "operational",
                    Message = "The runtime backend differs from the active backend in the diagnostics snapshot.",
                    Path = "field-evidence.json"
                }
            ]
        };
    }

    private static string CreateAnonymousDeviceId()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            "lorsabex-field-evidence:" + Environment.MachineName + ":" + Environment.UserName));
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    private static void WriteEntry(ZipArchive archive, string name, string content)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(content);
    }
}
