using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Platform.Windows.Acceleration;

// ---------------------------------------------------------------------------
// WindowsBackendValidationService
//
// Validates platform-agnostic backend candidates on Windows using real OS probes.
//
// Validation stages per capability:
//   directml-onnx        → run an Identity model on the DirectML provider
//   cuda-nvidia          → locate nvcuda.dll + TryLoad
//   vulkan-cross-vendor  → locate vulkan-1.dll + TryLoad
//
// Results are cached to disk, keyed by the full ValidationCacheKey.
// ---------------------------------------------------------------------------

public sealed class WindowsBackendValidationService : IBackendValidationService, IWhisperBackendSmokeValidationService
{
    private static readonly TimeSpan DefaultValidationTimeout = TimeSpan.FromSeconds(30);
    private const int WhisperProbeSampleRate = 16000;

    private readonly string _cacheDirectory;
    private readonly string _appVersion;
    private readonly TimeSpan _validationTimeout;
    private readonly Func<TimeSpan, Task> _timeoutSignalFactory;
    private readonly IWhisperRuntimeAdapterProbe _runtimeAdapterProbe;
    private readonly IWhisperRuntimeEngineFactory _whisperRuntimeFactory;
    private readonly IWhisperBackendValidationProcessRunner _whisperValidationProcessRunner;
    private readonly SemaphoreSlim _validationExecutionGate = new(1, 1);

    // Minimal ONNX model bytes (opset 17): Identity node copying input "X" to "Y".
    // Input  X: float[1]
    // Output Y: float[1]
    // Embedded as a byte literal to avoid a binary asset file.
    internal static readonly byte[] MicroOnnxModel =
    {
        // ModelProto field 1: ir_version = 8
        0x08, 0x08,
        // field 7: GraphProto (52 bytes)
        0x3A, 0x34,
            // NodeProto { input="X", output="Y", op_type="Identity" }
            0x0A, 0x10,
            0x0A, 0x01, 0x58,                         // input:  "X"
            0x12, 0x01, 0x59,                         // output: "Y"
            0x22, 0x08, 0x49, 0x64, 0x65, 0x6E, 0x74,  // op_type: "Identity"
                       0x69, 0x74, 0x79,
            // graph input ValueInfoProto — X: float[1]
            0x5A, 0x0F, 0x0A, 0x01, 0x58,
            0x12, 0x0A, 0x0A, 0x08, 0x08, 0x01, 0x12, 0x04, 0x0A, 0x02, 0x08, 0x01,
            // graph output ValueInfoProto — Y: float[1]
            0x62, 0x0F, 0x0A, 0x01, 0x59,
            0x12, 0x0A, 0x0A, 0x08, 0x08, 0x01, 0x12, 0x04, 0x0A, 0x02, 0x08, 0x01,
        // field 8: opset_import { domain = "", version = 17 }
        0x42, 0x04, 0x0A, 0x00, 0x10, 0x11,
    };

    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    public WindowsBackendValidationService(
        string? cacheDirectory = null,
        string? appVersion = null,
        TimeSpan? validationTimeout = null,
        IWhisperRuntimeAdapterProbe? runtimeAdapterProbe = null,
        IWhisperRuntimeEngineFactory? whisperRuntimeFactory = null,
        IWhisperBackendValidationProcessRunner? whisperValidationProcessRunner = null,
        Func<TimeSpan, Task>? timeoutSignalFactory = null)
    {
        _cacheDirectory = cacheDirectory
            ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorsabex", "ValidationCache");
        _appVersion = appVersion
            ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? "0.0.0.0";
        _validationTimeout = validationTimeout is { } configuredTimeout && configuredTimeout > TimeSpan.Zero
            ? configuredTimeout
            : DefaultValidationTimeout;
        _timeoutSignalFactory = timeoutSignalFactory ?? (timeout => Task.Delay(timeout));
        _runtimeAdapterProbe = runtimeAdapterProbe
            ?? new WhisperNetRuntimeAdapterProbe(
                nativeBridge: null);
        _whisperRuntimeFactory = whisperRuntimeFactory ?? new WhisperCppRuntimeEngineFactory();
        _whisperValidationProcessRunner = whisperValidationProcessRunner
            ?? new WhisperBackendValidationProcessRunner();
    }

    // ------------------------------------------------------------------
    // IBackendValidationService
    // ------------------------------------------------------------------

    public async Task<BackendValidationResult> ValidateAsync(
        string capabilityId,
        HardwareInventory hardware,
        RuntimeInventory runtime,
        CancellationToken ct = default)
    {
        var cacheKey = ValidationCacheKey.Build(_appVersion, hardware, runtime, hardware.PrimaryGpu);
        var started = DateTimeOffset.UtcNow;
        var sw = Stopwatch.StartNew();

        DebugLog.LogDiagnostic(
            "backend_validation_started",
            $"[Validation] Starting validation for '{capabilityId}'.",
            LogSeverity.Info,
            LogCategory.Engine,
            component: "BackendValidation",
            properties: new Dictionary<string, object?>
            {
                ["capabilityId"] = capabilityId,
                ["gpuAdapter"] = hardware.PrimaryGpu?.Name
            });

        BackendValidationResult result;
        try
        {
            result = capabilityId switch
            {
                "directml-onnx"         => await RunValidationWithTimeoutAsync(
                    capabilityId,
                    hardware.PrimaryGpu?.Name,
                    cacheKey,
                    started,
                    sw,
                    () => ValidateDirectMl(capabilityId, cacheKey, hardware, started, sw),
                    ct).ConfigureAwait(false),
                "cuda-nvidia"           => await RunValidationWithTimeoutAsync(
                    capabilityId,
                    hardware.PrimaryGpu?.Name,
                    cacheKey,
                    started,
                    sw,
                    () => ValidateCuda(capabilityId, cacheKey, runtime,
                                       hardware.PrimaryGpu?.Name, started, sw),
                    ct).ConfigureAwait(false),
                "vulkan-cross-vendor"   => await RunValidationWithTimeoutAsync(
                    capabilityId,
                    hardware.PrimaryGpu?.Name,
                    cacheKey,
                    started,
                    sw,
                    () => ValidateVulkan(capabilityId, cacheKey, runtime,
                                         hardware.PrimaryGpu?.Name, started, sw),
                    ct).ConfigureAwait(false),
                "cpu-baseline" or "onnxruntime-cpu"
                                        =>
                    // CPU is always valid — return without validation overhead
                    BuildInstantPass(capabilityId, "cpu", cacheKey, started),

                _ => Fail(capabilityId, null, null, cacheKey, started, sw,
                          $"No validation handler registered for capability '{capabilityId}'.")
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            sw.Stop();
            result = Fail(capabilityId, null, null, cacheKey, started, sw,
                            ex.Message, ex.ToString());
        }

        await PersistAsync(result, ct).ConfigureAwait(false);

        var attribution = result.Passed
            ? string.Empty
            : $", FailureCategory={result.FailureCategory}, Error={FormatSupportError(result.ErrorMessage)}";
        DebugLog.LogDiagnostic(
            result.Passed ? "backend_validation_passed" : "backend_validation_failed",
            $"[Validation] '{capabilityId}' → {(result.Passed ? "PASSED" : "FAILED")} " +
            $"in {result.DurationMs} ms. " +
            $"RequestedBackend={result.RequestedBackendId ?? "n/a"}, ActualBackend={result.ActualBackendId ?? "unconfirmed"}, " +
            $"Provider={result.ProviderName ?? "n/a"}, RuntimeAdapter={result.AdapterName ?? "unknown"}, CandidateAdapter={result.CandidateAdapterName ?? "n/a"}{attribution}",
            severity: result.Passed ? LogSeverity.Info : LogSeverity.Warning,
            category: LogCategory.Engine,
            component: "BackendValidation",
            result: result.Passed ? "pass" : "fail",
            properties: new Dictionary<string, object?>
            {
                ["capabilityId"] = capabilityId,
                ["durationMs"] = result.DurationMs,
                ["requestedBackendId"] = result.RequestedBackendId,
                ["actualBackendId"] = result.ActualBackendId,
                ["errorMessage"] = result.ErrorMessage
            });
        return result;
    }

    private static string FormatSupportError(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "none";

        var normalized = message
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        return normalized.Length <= 320
            ? normalized
            : normalized[..320] + "…";
    }

    public async Task<BackendValidationResult> ValidateWhisperBackendAsync(
        string capabilityId,
        ModelMetadata model,
        string modelPath,
        HardwareInventory hardware,
        RuntimeInventory runtime,
        HardwareAdapter? selectedAdapter = null,
        int? selectedGpuDeviceId = null,
        CancellationToken ct = default)
    {
        var cacheKey = ValidationCacheKey.Build(_appVersion, hardware, runtime, selectedAdapter) with
        {
            ModelId = model.Id,
            ModelArtifactVersion = model.Version,
            ModelArtifactSha256 = model.File.Sha256 ?? model.Sha256
        };
        var adapterName = selectedAdapter?.Name ?? hardware.PrimaryGpu?.Name;
        var started = DateTimeOffset.UtcNow;
        var sw = Stopwatch.StartNew();
        var requestedBackendId = ToRequestedWhisperBackendId(capabilityId);

        if (requestedBackendId is null)
        {
            var unsupported = Fail(
                capabilityId,
                adapterName,
                providerName: null,
                cacheKey,
                started,
                sw,
                $"Whisper smoke validation is not available for capability '{capabilityId}'.",
                validationStage: BackendValidationStage.AvailabilityCheck,
                failureCategory: BackendValidationFailureCategory.AdapterUnsupported);
            await PersistAsync(unsupported, ct).ConfigureAwait(false);
            return unsupported;
        }

        var preflight = capabilityId switch
        {
            "cuda-nvidia" =>
                ValidateCuda(capabilityId, cacheKey, runtime, adapterName, started, sw),
            "vulkan-cross-vendor" =>
                ValidateVulkan(capabilityId, cacheKey, runtime, adapterName, started, sw),
            _ => null
        };

        if (preflight is not null && preflight.Passed is false)
        {
            await PersistAsync(preflight, ct).ConfigureAwait(false);
            return preflight;
        }

        sw.Restart();

        if (!string.Equals(model.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase))
        {
            sw.Stop();
            var unsupported = Fail(
                capabilityId,
                adapterName,
                preflight?.ProviderName,
                cacheKey,
                started,
                sw,
                $"The active model '{model.Id}' does not use whisper.cpp.",
                validationStage: BackendValidationStage.AvailabilityCheck,
                failureCategory: BackendValidationFailureCategory.AdapterUnsupported);
            await PersistAsync(unsupported, ct).ConfigureAwait(false);
            return unsupported;
        }

        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
        {
            sw.Stop();
            var unsupported = Fail(
                capabilityId,
                adapterName,
                preflight?.ProviderName,
                cacheKey,
                started,
                sw,
                "Whisper model file is not available for real-model backend smoke validation.",
                validationStage: BackendValidationStage.AvailabilityCheck,
                failureCategory: BackendValidationFailureCategory.RuntimeComponentMissing);
            await PersistAsync(unsupported, ct).ConfigureAwait(false);
            return unsupported;
        }

        try
        {
            var processResult = await _whisperValidationProcessRunner.RunAsync(
                new WhisperBackendValidationProcessRequest
                {
                    ModelId = model.Id,
                    ModelName = string.IsNullOrWhiteSpace(model.DisplayName) ? model.Id : model.DisplayName,
                    ModelPath = modelPath,
                    ModelVersion = model.Version,
                    ExpectedModelSha256 = model.File.Sha256 ?? model.Sha256,
                    RequestedBackendId = requestedBackendId,
                    RequestedGpuDeviceId = selectedGpuDeviceId,
                    RequestedAdapter = selectedAdapter ?? hardware.PrimaryGpu
                },
                TimeSpan.FromSeconds(45),
                ct).ConfigureAwait(false);
            sw.Stop();

            var actualBackendId = processResult.ActualBackendId;
            var adapterDiagnostic = processResult.RuntimeAdapterDiagnostic;
            var correctnessCurrent = string.Equals(
                processResult.CorrectnessFixtureId,
                "digital-silence-stability-16khz-v2",
                StringComparison.Ordinal)
                && processResult.CorrectnessMeasuredRunCount >= 2
                && processResult.TranscriptStable is true
                && processResult.TranscriptSha256.Count == processResult.CorrectnessMeasuredRunCount;
            if (processResult.Passed && !correctnessCurrent)
            {
                processResult = processResult with
                {
                    Passed = false,
                    ErrorMessage = "The isolated Whisper validation host did not return current correctness and transcript-stability evidence.",
                    FailureCategory = BackendValidationFailureCategory.CorrectnessCheckFailed
                };
            }

            if (!processResult.Passed)
            {
                var failed = Fail(
                    capabilityId,
                    adapterName,
                    FormatWhisperProviderName(actualBackendId),
                    cacheKey,
                    started,
                    sw,
                    processResult.ErrorMessage ?? $"Whisper isolated real-model validation failed with exit code {processResult.ExitCode}.",
                    processResult.ErrorDetails,
                    requestedBackendId,
                    actualBackendId,
                    validationStage: processResult.FailureCategory == BackendValidationFailureCategory.CorrectnessCheckFailed
                        ? BackendValidationStage.SmokeInference
                        : BackendValidationStage.ModelLoadProbe,
                    failureCategory: processResult.FailureCategory) with
                {
                    RuntimeAdapterDiagnostic = adapterDiagnostic,
                    ValidationHostExitCode = processResult.ExitCode,
                    ModelArtifactSha256 = processResult.ModelArtifactSha256,
                    ModelArtifactVersion = processResult.ModelVersion,
                    RuntimeBinarySetSha256 = processResult.RuntimeBinaryIdentity?.AggregateSha256,
                    RuntimeBinaryFileNames = processResult.RuntimeBinaryIdentity?.FileNames ?? Array.Empty<string>(),
                    RuntimeBinaryFiles = processResult.RuntimeBinaryIdentity?.Files ?? Array.Empty<RuntimeBinaryArtifactIdentity>(),
                    CorrectnessFixtureId = processResult.CorrectnessFixtureId,
                    CorrectnessMeasuredRunCount = processResult.CorrectnessMeasuredRunCount,
                    TranscriptStable = processResult.TranscriptStable,
                    NonSpeechOutputDetected = processResult.NonSpeechOutputDetected,
                    TranscriptSha256 = processResult.TranscriptSha256,
                    RuntimeAdapterConfirmationState = adapterDiagnostic is null
                        ? RuntimeAdapterConfirmationState.Unknown
                        : ToConfirmationState(adapterDiagnostic.BindingOutcome)
                };
                await PersistAsync(failed, ct).ConfigureAwait(false);
                return failed;
            }

            if (adapterDiagnostic is null)
            {
                var failed = Fail(
                    capabilityId,
                    adapterName,
                    FormatWhisperProviderName(actualBackendId),
                    cacheKey,
                    started,
                    sw,
                    "The isolated Whisper validation host did not return adapter-binding evidence.",
                    requestedBackendId: requestedBackendId,
                    actualBackendId: actualBackendId,
                    validationStage: BackendValidationStage.ModelLoadProbe,
                    failureCategory: BackendValidationFailureCategory.UnknownFailure) with
                {
                    ValidationHostExitCode = processResult.ExitCode,
                    ModelArtifactSha256 = processResult.ModelArtifactSha256,
                    ModelArtifactVersion = processResult.ModelVersion,
                    RuntimeBinarySetSha256 = processResult.RuntimeBinaryIdentity?.AggregateSha256,
                    RuntimeBinaryFileNames = processResult.RuntimeBinaryIdentity?.FileNames ?? Array.Empty<string>(),
                    RuntimeBinaryFiles = processResult.RuntimeBinaryIdentity?.Files ?? Array.Empty<RuntimeBinaryArtifactIdentity>(),
                    CorrectnessFixtureId = processResult.CorrectnessFixtureId,
                    CorrectnessMeasuredRunCount = processResult.CorrectnessMeasuredRunCount,
                    TranscriptStable = processResult.TranscriptStable,
                    NonSpeechOutputDetected = processResult.NonSpeechOutputDetected,
                    TranscriptSha256 = processResult.TranscriptSha256
                };
                await PersistAsync(failed, ct).ConfigureAwait(false);
                return failed;
            }

            var requiresExactAdapter = string.Equals(requestedBackendId, "vulkan", StringComparison.OrdinalIgnoreCase);
            if (!WhisperRuntimeAdapterBindingPolicy.IsAcceptedForSelection(selectedGpuDeviceId, adapterDiagnostic)
                || (requiresExactAdapter && adapterDiagnostic.BindingOutcome != WhisperRuntimeAdapterBindingOutcome.Confirmed))
            {
                var failed = Fail(
                    capabilityId,
                    adapterName,
                    FormatWhisperProviderName(actualBackendId),
                    cacheKey,
                    started,
                    sw,
                    adapterDiagnostic.Detail ?? "The loaded runtime did not confirm the signed GPU ordinal.",
                    requestedBackendId: requestedBackendId,
                    actualBackendId: actualBackendId,
                    validationStage: BackendValidationStage.ModelLoadProbe,
                    failureCategory: adapterDiagnostic.BindingOutcome == WhisperRuntimeAdapterBindingOutcome.Mismatch
                        ? BackendValidationFailureCategory.BackendMismatch
                        : BackendValidationFailureCategory.UnknownFailure) with
                {
                    RuntimeAdapterDiagnostic = adapterDiagnostic,
                    ValidationHostExitCode = processResult.ExitCode,
                    ModelArtifactSha256 = processResult.ModelArtifactSha256,
                    ModelArtifactVersion = processResult.ModelVersion,
                    RuntimeBinarySetSha256 = processResult.RuntimeBinaryIdentity?.AggregateSha256,
                    RuntimeBinaryFileNames = processResult.RuntimeBinaryIdentity?.FileNames ?? Array.Empty<string>(),
                    RuntimeBinaryFiles = processResult.RuntimeBinaryIdentity?.Files ?? Array.Empty<RuntimeBinaryArtifactIdentity>(),
                    CorrectnessFixtureId = processResult.CorrectnessFixtureId,
                    CorrectnessMeasuredRunCount = processResult.CorrectnessMeasuredRunCount,
                    TranscriptStable = processResult.TranscriptStable,
                    NonSpeechOutputDetected = processResult.NonSpeechOutputDetected,
                    TranscriptSha256 = processResult.TranscriptSha256,
                    RuntimeAdapterConfirmationState = ToConfirmationState(adapterDiagnostic.BindingOutcome)
                };
                await PersistAsync(failed, ct).ConfigureAwait(false);
                return failed;
            }

            var passed = Pass(
                capabilityId,
                adapterName,
                FormatWhisperProviderName(actualBackendId),
                cacheKey,
                started,
                sw,
                BackendValidationStage.ModelLoadProbe,
                requestedBackendId: requestedBackendId,
                actualBackendId: actualBackendId) with
            {
                RuntimeAdapterDiagnostic = adapterDiagnostic,
                ValidationHostExitCode = processResult.ExitCode,
                ModelArtifactSha256 = processResult.ModelArtifactSha256,
                ModelArtifactVersion = processResult.ModelVersion,
                RuntimeBinarySetSha256 = processResult.RuntimeBinaryIdentity?.AggregateSha256,
                RuntimeBinaryFileNames = processResult.RuntimeBinaryIdentity?.FileNames ?? Array.Empty<string>(),
                RuntimeBinaryFiles = processResult.RuntimeBinaryIdentity?.Files ?? Array.Empty<RuntimeBinaryArtifactIdentity>(),
                CorrectnessFixtureId = processResult.CorrectnessFixtureId,
                CorrectnessMeasuredRunCount = processResult.CorrectnessMeasuredRunCount,
                TranscriptStable = processResult.TranscriptStable,
                NonSpeechOutputDetected = processResult.NonSpeechOutputDetected,
                TranscriptSha256 = processResult.TranscriptSha256,
                RuntimeAdapterConfirmationState = ToConfirmationState(adapterDiagnostic.BindingOutcome),
                AdapterName = adapterDiagnostic.ResolvedDeviceName
            };
            await PersistAsync(passed, ct).ConfigureAwait(false);
            return passed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            sw.Stop();
            var failed = Fail(
                capabilityId,
                adapterName,
                preflight?.ProviderName,
                cacheKey,
                started,
                sw,
                ex.Message,
                ex.ToString(),
                validationStage: BackendValidationStage.ModelLoadProbe,
                failureCategory: ClassifyWhisperSmokeException(ex));
            await PersistAsync(failed, ct).ConfigureAwait(false);
            return failed;
        }
    }

    public async Task<BackendValidationResult?> GetCachedResultAsync(
        string capabilityId,
        ValidationCacheKey currentKey,
        CancellationToken ct = default)
    {
        var path = CachePath(capabilityId, currentKey);
        if (!File.Exists(path))
            return null;

        try
        {
            await using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true);
            var stored = await JsonSerializer.DeserializeAsync<BackendValidationResult>(
                stream, JsonOpts, ct).ConfigureAwait(false);

            if (stored is null || stored.CacheKey != currentKey)
                return null;

            if (capabilityId is "cuda-nvidia" or "vulkan-cross-vendor")
            {
                if (!string.Equals(
                        stored.CorrectnessFixtureId,
                        "digital-silence-stability-16khz-v2",
                        StringComparison.Ordinal)
                    || stored.CorrectnessMeasuredRunCount < 2
                    || stored.TranscriptStable is not true
                    || await WhisperValidationArtifactIdentity.IsCurrentAsync(
                            stored.RuntimeBinaryFiles,
                            ct).ConfigureAwait(false) is not true)
                {
                    return null;
                }
            }

            return NormalizeLegacyAdapterAttribution(stored);
        }
        catch
        {
            return null;
        }
    }

    public async Task InvalidateCacheAsync(string capabilityId, CancellationToken ct = default)
    {
        if (!Directory.Exists(_cacheDirectory))
            return;

        var prefix = $"validation_{SanitizeFilePart(capabilityId)}_";
        // Delete any cache entry that starts with this capability prefix
        foreach (var path in Directory.EnumerateFiles(_cacheDirectory, prefix + "*.json"))
        {
            await Task.Run(() => File.Delete(path), ct).ConfigureAwait(false);
        }

        var legacyPath = LegacyCachePath(capabilityId);
        if (File.Exists(legacyPath))
        {
            await Task.Run(() => File.Delete(legacyPath), ct).ConfigureAwait(false);
        }
    }

    // ------------------------------------------------------------------
    // Timeout support
    // ------------------------------------------------------------------

    internal async Task<BackendValidationResult> RunValidationWithTimeoutAsync(
        string capabilityId,
        string? adapterName,
        ValidationCacheKey cacheKey,
        DateTimeOffset started,
        Stopwatch sw,
        Func<BackendValidationResult> validate,
        CancellationToken ct)
    {
        try
        {
            var deadlineTask = _timeoutSignalFactory(_validationTimeout);
            var gateTask = _validationExecutionGate.WaitAsync();
            Task waitWinner;
            try
            {
                waitWinner = await Task.WhenAny(gateTask, deadlineTask).WaitAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                ReleaseGateWhenAcquired(gateTask);
                throw;
            }
            if (waitWinner != gateTask)
            {
                ReleaseGateWhenAcquired(gateTask);
                throw new TimeoutException();
            }
            await gateTask.ConfigureAwait(false);

            if (deadlineTask.IsCompleted)
            {
                _validationExecutionGate.Release();
                throw new TimeoutException();
            }

            Task<BackendValidationResult> validationTask;
            try
            {
                validationTask = Task.Factory.StartNew(
                    validate,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }
            catch
            {
                _validationExecutionGate.Release();
                throw;
            }
            _ = validationTask.ContinueWith(
                static (task, state) =>
                {
                    _ = task.Exception;
                    ((SemaphoreSlim)state!).Release();
                },
                _validationExecutionGate,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            var completed = await Task.WhenAny(validationTask, deadlineTask).WaitAsync(ct).ConfigureAwait(false);
            if (completed == validationTask)
                return await validationTask.ConfigureAwait(false);
            throw new TimeoutException();
        }
        catch (TimeoutException timeout)
        {
            sw.Stop();
            return Fail(
                capabilityId,
                adapterName,
                providerName: null,
                cacheKey,
                started,
                sw,
                $"Backend validation timed out after {_validationTimeout.TotalSeconds:0.#} seconds.",
                timeout.ToString(),
                requestedBackendId: null,
                actualBackendId: null,
                validationStage: BackendValidationStage.Unknown,
                failureCategory: BackendValidationFailureCategory.TimedOut);
        }
    }

    private void ReleaseGateWhenAcquired(Task gateTask) =>
        _ = gateTask.ContinueWith(
            static (_, state) => ((SemaphoreSlim)state!).Release(),
            _validationExecutionGate,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    private static BackendValidationResult ValidateDirectMl(
        string capabilityId,
        ValidationCacheKey cacheKey,
        HardwareInventory hardware,
        DateTimeOffset started,
        Stopwatch sw)
    {
        var adapter = hardware.PrimaryGpu?.Name;

        try
        {
            using var so = new Microsoft.ML.OnnxRuntime.SessionOptions();
            so.LogSeverityLevel = Microsoft.ML.OnnxRuntime.OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR;
            so.AddSessionConfigEntry("session.disable_cpu_ep_fallback", "1");
            so.AppendExecutionProvider_DML();

            using var session = new Microsoft.ML.OnnxRuntime.InferenceSession(MicroOnnxModel, so);

            var input = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(
                new float[] { 1f }, new[] { 1 });
            var inputs = new[] { Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("X", input) };
            using var results = session.Run(inputs);

            var output = results.First().AsEnumerable<float>().First();

            const float epsilon = 1e-5f;
            sw.Stop();

            if (Math.Abs(output - 1f) > epsilon)
            {
                return Fail(capabilityId, adapter, "DmlExecutionProvider", cacheKey, started, sw,
                    $"Identity inference returned unexpected value {output:G} (expected 1.0).",
                    requestedBackendId: "directml",
                    actualBackendId: "directml",
                    validationStage: BackendValidationStage.SmokeInference,
                    failureCategory: BackendValidationFailureCategory.InferenceSmokeTestFailed);
            }

            return Pass(capabilityId, adapter, "DmlExecutionProvider", cacheKey, started, sw,
                BackendValidationStage.SmokeInference,
                requestedBackendId: "directml",
                actualBackendId: "directml");
        }
        catch (Exception ex)
        {
            sw.Stop();
            return Fail(capabilityId, adapter, null, cacheKey, started, sw,
                ex.Message, ex.ToString(),
                requestedBackendId: "directml",
                actualBackendId: null,
                failureCategory: ClassifyDirectMlException(ex));
        }
    }

    // ------------------------------------------------------------------
    // Per-capability validators
    // ------------------------------------------------------------------

    private static BackendValidationResult ValidateCuda(
        string capabilityId,
        ValidationCacheKey cacheKey,
        RuntimeInventory runtime,
        string? candidateAdapterName,
        DateTimeOffset started,
        Stopwatch sw)
    {
        var nvCudaPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "nvcuda.dll");

        if (!runtime.NvCudaPresent || !File.Exists(nvCudaPath))
        {
            sw.Stop();
            return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                "nvcuda.dll not found — NVIDIA driver may be missing or outdated.",
                validationStage: BackendValidationStage.AvailabilityCheck);
        }

        if (!runtime.CudartPresent || !runtime.CublasPresent || !runtime.CublasLtPresent)
        {
            sw.Stop();
            return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                "Lorsabex CUDA acceleration pack libraries are missing.",
                validationStage: BackendValidationStage.AvailabilityCheck);
        }

        try
        {
            if (!System.Runtime.InteropServices.NativeLibrary.TryLoad(
                    nvCudaPath, out var handle))
            {
                sw.Stop();
                return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                    "nvcuda.dll exists but could not be loaded.",
                    validationStage: BackendValidationStage.InitializationCheck);
            }

            System.Runtime.InteropServices.NativeLibrary.Free(handle);

            var cudaRuntimeFailure = TryLoadCudaRuntimeLibraries();
            if (cudaRuntimeFailure is not null)
            {
                sw.Stop();
                return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                    cudaRuntimeFailure,
                    validationStage: BackendValidationStage.InitializationCheck);
            }

            sw.Stop();
            return Pass(capabilityId, candidateAdapterName, "CUDA", cacheKey, started, sw,
                BackendValidationStage.InitializationCheck);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                ex.Message, ex.ToString());
        }
    }

    private static string? TryLoadCudaRuntimeLibraries()
    {
        foreach (var pattern in new[] { "cudart64_*.dll", "cublas64_*.dll", "cublasLt64_*.dll" })
        {
            var candidate = FindFirstRuntimeFile(pattern);
            if (candidate is null)
                return $"{pattern} was not found in Lorsabex app-private, bundled, or PATH runtime locations.";

            if (!System.Runtime.InteropServices.NativeLibrary.TryLoad(candidate, out var nativeHandle))
                return $"{Path.GetFileName(candidate)} exists but could not be loaded.";

            System.Runtime.InteropServices.NativeLibrary.Free(nativeHandle);
        }

        return null;
    }

    private static string? FindFirstRuntimeFile(string pattern)
    {
        var searchedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var directory in WindowsRuntimeComponentPaths.EnumerateRuntimeDirectories())
        {
            foreach (var candidate in EnumerateMatchingFiles(directory, pattern, searchedDirectories))
                return candidate;
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathValue))
            return null;

        foreach (var rawDirectory in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (var candidate in EnumerateMatchingFiles(rawDirectory, pattern, searchedDirectories))
                return candidate;
        }

        return null;
    }

    private static IEnumerable<string> EnumerateMatchingFiles(string? directory, string pattern, HashSet<string> searchedDirectories)
    {
        if (string.IsNullOrWhiteSpace(directory))
            yield break;

        if (!searchedDirectories.Add(directory))
            yield break;

        IEnumerable<string> results;
        try
        {
            if (!Directory.Exists(directory))
                yield break;

            results = Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly).ToList();
        }
        catch
        {
            yield break;
        }

        foreach (var result in results)
            yield return result;
    }

    private static BackendValidationResult ValidateVulkan(
        string capabilityId,
        ValidationCacheKey cacheKey,
        RuntimeInventory runtime,
        string? candidateAdapterName,
        DateTimeOffset started,
        Stopwatch sw)
    {
        var vulkanPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "vulkan-1.dll");

        if (!runtime.SystemVulkanPresent || !File.Exists(vulkanPath))
        {
            sw.Stop();
            return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                "vulkan-1.dll not found — GPU driver may not include Vulkan support.",
                validationStage: BackendValidationStage.AvailabilityCheck);
        }

        try
        {
            if (!System.Runtime.InteropServices.NativeLibrary.TryLoad(
                    vulkanPath, out var handle))
            {
                sw.Stop();
                return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                    "vulkan-1.dll exists but could not be loaded.",
                    validationStage: BackendValidationStage.InitializationCheck);
            }

            System.Runtime.InteropServices.NativeLibrary.Free(handle);

            sw.Stop();
            return Pass(capabilityId, candidateAdapterName, "Vulkan", cacheKey, started, sw,
                BackendValidationStage.InitializationCheck);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return Fail(capabilityId, candidateAdapterName, null, cacheKey, started, sw,
                ex.Message, ex.ToString());
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static string? ToRequestedWhisperBackendId(string capabilityId) =>
        capabilityId switch
        {
            "cuda-nvidia" => "cuda",
            "vulkan-cross-vendor" => "vulkan",
            _ => null
        };

    private static string? FormatWhisperProviderName(string? backendId) =>
        backendId switch
        {
            null => null,
            "cuda" => "Whisper CUDA",
            "vulkan" => "Whisper Vulkan",
            "cpu" => "Whisper CPU",
            _ => $"Whisper {backendId}"
        };

    internal static short[] BuildWhisperProbeAudio()
    {
        var pcm = new short[WhisperProbeSampleRate / 2];
        for (var index = 0; index < pcm.Length; index++)
        {
            var envelope = Math.Sin(Math.PI * index / Math.Max(1, pcm.Length - 1));
            var voiceCarrier = Math.Sin(2 * Math.PI * 220 * index / WhisperProbeSampleRate);
            pcm[index] = (short)(short.MaxValue * 0.12 * envelope * voiceCarrier);
        }

        return pcm;
    }

    internal static BackendValidationFailureCategory ClassifyDirectMlException(Exception ex)
    {
        if (ex is EntryPointNotFoundException)
            return BackendValidationFailureCategory.ProviderLoadFailed;

        var text = (ex.GetType().Name + " " + ex.Message).ToLowerInvariant();
        if (text.Contains("opset") || text.Contains("modelproto") || text.Contains("invalid graph") ||
            text.Contains("invalid model") || text.Contains("schema"))
        {
            return BackendValidationFailureCategory.InferenceSmokeTestFailed;
        }

        if (text.Contains("not found") || text.Contains("unable to load dll") || text.Contains("missing"))
            return BackendValidationFailureCategory.RuntimeComponentMissing;
        if (text.Contains("provider") || text.Contains("executionprovider") || text.Contains("load"))
            return BackendValidationFailureCategory.ProviderLoadFailed;
        if (text.Contains("adapter") || text.Contains("device") || text.Contains("unsupported"))
            return BackendValidationFailureCategory.AdapterUnsupported;

        return BackendValidationFailureCategory.InferenceSmokeTestFailed;
    }

    private static BackendValidationFailureCategory ClassifyValidationFailure(
        string capabilityId,
        string errorMessage)
    {
        var text = errorMessage.ToLowerInvariant();
        if (text.Contains("not found") || text.Contains("missing"))
            return BackendValidationFailureCategory.RuntimeComponentMissing;
        if (text.Contains("loaded '") || text.Contains("instead of"))
            return BackendValidationFailureCategory.BackendMismatch;
        if (text.Contains("unsupported") || text.Contains("adapter") || text.Contains("device"))
            return BackendValidationFailureCategory.AdapterUnsupported;
        if (text.Contains("load") || text.Contains("provider") || text.Contains("dll"))
            return BackendValidationFailureCategory.ProviderLoadFailed;
        if (string.Equals(capabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase))
            return BackendValidationFailureCategory.InferenceSmokeTestFailed;

        return BackendValidationFailureCategory.UnknownFailure;
    }

    private static BackendValidationFailureCategory ClassifyWhisperSmokeException(Exception ex)
    {
        var text = (ex.GetType().Name + " " + ex.Message).ToLowerInvariant();
        if (text.Contains("not found") || text.Contains("missing"))
            return BackendValidationFailureCategory.RuntimeComponentMissing;
        if (text.Contains("loaded '") || text.Contains("instead of"))
            return BackendValidationFailureCategory.BackendMismatch;
        if (text.Contains("unsupported") || text.Contains("adapter") || text.Contains("device"))
            return BackendValidationFailureCategory.AdapterUnsupported;
        if (text.Contains("load") || text.Contains("dll") || text.Contains("runtime") ||
            text.Contains("vulkan") || text.Contains("cuda"))
        {
            return BackendValidationFailureCategory.ProviderLoadFailed;
        }

        return BackendValidationFailureCategory.InferenceSmokeTestFailed;
    }

    private static BackendValidationStage ClassifyValidationStage(
        string capabilityId,
        string errorMessage,
        BackendValidationFailureCategory failureCategory)
    {
        var resolved = failureCategory == BackendValidationFailureCategory.UnknownFailure
            ? ClassifyValidationFailure(capabilityId, errorMessage)
            : failureCategory;

        return resolved switch
        {
            BackendValidationFailureCategory.RuntimeComponentMissing => BackendValidationStage.AvailabilityCheck,
            BackendValidationFailureCategory.ProviderLoadFailed => BackendValidationStage.InitializationCheck,
            BackendValidationFailureCategory.AdapterUnsupported => BackendValidationStage.InitializationCheck,
            BackendValidationFailureCategory.BackendMismatch => BackendValidationStage.ModelLoadProbe,
            BackendValidationFailureCategory.InferenceSmokeTestFailed when string.Equals(capabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase) =>
                BackendValidationStage.SmokeInference,
            BackendValidationFailureCategory.InferenceSmokeTestFailed => BackendValidationStage.ModelLoadProbe,
            _ => BackendValidationStage.Unknown
        };
    }

    private static BackendValidationResult BuildInstantPass(
        string capabilityId,
        string? providerName,
        ValidationCacheKey cacheKey,
        DateTimeOffset started) =>
        new()
        {
            CapabilityId = capabilityId,
            Passed = true,
            ValidatedAt = started,
            DurationMs = 0,
            ProviderName = providerName,
            RequestedBackendId = "cpu",
            ActualBackendId = "cpu",
            ValidationStage = BackendValidationStage.AvailabilityCheck,
            CacheKey = cacheKey
        };

    private static BackendValidationResult NormalizeLegacyAdapterAttribution(BackendValidationResult result)
    {
        // An adapter name that was not explicitly confirmed is demoted back to
        // an unconfirmed candidate.
        if (result.RuntimeAdapterConfirmationState == RuntimeAdapterConfirmationState.Confirmed ||
            string.IsNullOrWhiteSpace(result.AdapterName))
        {
            return result;
        }

        return result with
        {
            CandidateAdapterName = result.CandidateAdapterName ?? result.AdapterName,
            AdapterName = null,
            RuntimeAdapterConfirmationState = RuntimeAdapterConfirmationState.Unknown
        };
    }

    private static BackendValidationResult Pass(
        string capabilityId,
        string? adapterName,
        string? providerName,
        ValidationCacheKey cacheKey,
        DateTimeOffset started,
        Stopwatch sw,
        BackendValidationStage validationStage,
        string? requestedBackendId = null,
        string? actualBackendId = null) =>
        new()
        {
            CapabilityId = capabilityId,
            Passed = true,
            ValidatedAt = started,
            DurationMs = sw.ElapsedMilliseconds,
            CandidateAdapterName = adapterName,
            AdapterName = null,
            RuntimeAdapterConfirmationState = RuntimeAdapterConfirmationState.Unknown,
            ProviderName = providerName,
            RequestedBackendId = requestedBackendId ?? ToBackendId(capabilityId),
            ActualBackendId = actualBackendId,
            ValidationStage = validationStage,
            CacheKey = cacheKey
        };

    private static BackendValidationResult Fail(
        string capabilityId,
        string? adapterName,
        string? providerName,
        ValidationCacheKey cacheKey,
        DateTimeOffset started,
        Stopwatch sw,
        string errorMessage,
        string? errorDetails = null,
        string? requestedBackendId = null,
        string? actualBackendId = null,
        BackendValidationStage validationStage = BackendValidationStage.Unknown,
        BackendValidationFailureCategory failureCategory = BackendValidationFailureCategory.UnknownFailure) =>
        new()
        {
            CapabilityId = capabilityId,
            Passed = false,
            ValidatedAt = started,
            DurationMs = sw.ElapsedMilliseconds,
            CandidateAdapterName = adapterName,
            AdapterName = null,
            RuntimeAdapterConfirmationState = RuntimeAdapterConfirmationState.Unknown,
            ProviderName = providerName,
            RequestedBackendId = requestedBackendId ?? ToBackendId(capabilityId),
            ActualBackendId = actualBackendId,
            CacheKey = cacheKey,
            ErrorMessage = errorMessage,
            ErrorDetails = errorDetails,
            ValidationStage = validationStage == BackendValidationStage.Unknown
                ? ClassifyValidationStage(capabilityId, errorMessage, failureCategory)
                : validationStage,
            FailureCategory = failureCategory == BackendValidationFailureCategory.UnknownFailure
                ? ClassifyValidationFailure(capabilityId, errorMessage)
                : failureCategory
        };

    private static RuntimeAdapterConfirmationState ToConfirmationState(
        WhisperRuntimeAdapterBindingOutcome outcome) =>
        outcome switch
        {
            WhisperRuntimeAdapterBindingOutcome.Confirmed =>
                RuntimeAdapterConfirmationState.Confirmed,
            WhisperRuntimeAdapterBindingOutcome.Unconfirmed =>
                RuntimeAdapterConfirmationState.PartiallyConfirmed,
            WhisperRuntimeAdapterBindingOutcome.Mismatch =>
                RuntimeAdapterConfirmationState.Mismatch,
            _ => RuntimeAdapterConfirmationState.Unknown
        };

    private static string? ToBackendId(string capabilityId) =>
        capabilityId switch
        {
            "cpu-baseline" or "onnxruntime-cpu" => "cpu",
            "directml-onnx"                      => "directml",
            "cuda-nvidia"                        => "cuda",
            "vulkan-cross-vendor"                => "vulkan",
            _                                    => null
        };

    private async Task PersistAsync(BackendValidationResult result, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(_cacheDirectory);
            var path = CachePath(result.CapabilityId, result.CacheKey);
            await using var stream = new FileStream(path, FileMode.Create,
                FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true);
            await JsonSerializer.SerializeAsync(stream, result, JsonOpts, ct)
                                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[Validation] Failed to persist cache for '{result.CapabilityId}': {ex.Message}",
                         LogSeverity.Warning, LogCategory.Engine);
        }
    }

    private string CachePath(string capabilityId, ValidationCacheKey key) =>
        System.IO.Path.Combine(_cacheDirectory,
            $"validation_{SanitizeFilePart(capabilityId)}_{key.GetStoragePartition()}.json");

    private string LegacyCachePath(string capabilityId) =>
        System.IO.Path.Combine(_cacheDirectory,
            $"validation_{SanitizeFilePart(capabilityId)}.json");

    private static string SanitizeFilePart(string value) =>
        value.Replace('-', '_');
}
