/*
 * Decides whether an acceleration backend passes validation for the current machine and active
 * model, returning a BackendValidationResult either way. RunValidationAsync takes one inventory
 * snapshot and uses it for every step, so the policy decision, feature-flag checks, probes and
 * cache keys all see the same hardware and runtime data. Policy blocks and disabled feature flags
 * return at once with a zero-duration failure, and no probe runs. Otherwise one of three paths
 * runs: a DirectML load probe of the active sherpa-onnx model, a whisper.cpp smoke test for CUDA
 * or Vulkan, or the general validation service. The result of each of these paths goes through
 * ApplyValidatedPolicy before it is returned.
 */
using Microsoft.Win32;
using Lorsabex.Core.Acceleration;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Platform.Windows.Whisper;
using Timer = System.Threading.Timer;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    public async Task<BackendValidationResult> RunValidationAsync(
        string capabilityId,
        string? modelPath,
        CancellationToken ct = default)
    {
        // Taken once so every later check and cache key in this call is built from the same
        // hardware and runtime state.
        var snapshot = BuildInventorySnapshot();
        var decision = EvaluatePolicy(capabilityId, ToRequestedBackendId(capabilityId), snapshot);
        // A blocking policy returns before any feature-flag check or probe; when the decision has
        // no Reason, the message names the rule id instead.
        if (decision.BlocksAcceleration)
        {
            return new BackendValidationResult
            {
                CapabilityId = capabilityId,
                Passed = false,
                ValidatedAt = DateTimeOffset.UtcNow,
                DurationMs = 0,
                ErrorMessage = decision.Reason ?? $"Acceleration policy rule '{decision.RuleId}' disabled this backend.",
                ValidationStage = BackendValidationStage.AvailabilityCheck,
                FailureCategory = BackendValidationFailureCategory.ValidationDisabled,
                CacheKey = ValidationCacheKey.Build(_appVersion, snapshot.Hardware, snapshot.Runtime, null)
            };
        }

        // Capability ids are compared case-insensitively, so "DirectML-ONNX" is also gated by the
        // DirectML validation flag.
        if (string.Equals(capabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase) &&
            !_featureFlags.EnableDirectMlValidation)
        {
            return new BackendValidationResult
            {
                CapabilityId = capabilityId,
                Passed = false,
                ValidatedAt = DateTimeOffset.UtcNow,
                DurationMs = 0,
                ErrorMessage = "DirectML validation is disabled by the current feature flags.",
                ValidationStage = BackendValidationStage.AvailabilityCheck,
                FailureCategory = BackendValidationFailureCategory.ValidationDisabled,
                CacheKey = ValidationCacheKey.Build(_appVersion, snapshot.Hardware, snapshot.Runtime, null)
            };
        }

        // CUDA is gated by the detection flag rather than a validation flag, so turning off
        // detection also stops its validation here.
        if (string.Equals(capabilityId, "cuda-nvidia", StringComparison.OrdinalIgnoreCase) &&
            !_featureFlags.EnableCudaDetection)
        {
            return new BackendValidationResult
            {
                CapabilityId = capabilityId,
                Passed = false,
                ValidatedAt = DateTimeOffset.UtcNow,
                DurationMs = 0,
                ErrorMessage = "CUDA detection is disabled by the current feature flags.",
                ValidationStage = BackendValidationStage.AvailabilityCheck,
                FailureCategory = BackendValidationFailureCategory.ValidationDisabled,
                CacheKey = ValidationCacheKey.Build(_appVersion, snapshot.Hardware, snapshot.Runtime, null)
            };
        }

        // The model probe runs only for DirectML when the active model uses the sherpa-onnx engine
        // and modelPath names an existing directory; otherwise DirectML falls through to the
        // general validation service.
        if (string.Equals(capabilityId, "directml-onnx", StringComparison.OrdinalIgnoreCase) &&
            _activeModel is not null &&
            string.Equals(_activeModel.EngineId, "sherpa-onnx", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(modelPath) &&
            Directory.Exists(modelPath))
        {
            // The timestamp is read before the probe so DurationMs covers the probe's full await.
            var startedAt = Stopwatch.GetTimestamp();
            var modelProbe = await _modelLoadProbeService.ProbeAsync(
                    _activeModel,
                    modelPath,
                    "directml",
                    snapshot.Hardware,
                    snapshot.Runtime,
                    ct)
                .ConfigureAwait(false);
            var passed = IsSuccessfulDirectMlModelProbe(modelProbe);
            var adapter = snapshot.Hardware.PrimaryGpu;
            // The with expression binds tighter than ??, so the probe's own cache key is used
            // unchanged when present; only the locally built key gets the DirectML provider,
            // device and model fields.
            var cacheKey = modelProbe.CacheKey ?? ValidationCacheKey.Build(_appVersion, snapshot.Hardware, snapshot.Runtime, adapter) with
            {
                ProviderId = "directml",
                ProviderRuntimeVersion = snapshot.Runtime.OnnxRuntimeVersion,
                ProviderDeviceId = modelProbe.DeviceId ?? adapter?.DeviceId,
                ModelId = _activeModel.Id,
                ModelArtifactVersion = _activeModel.Version
            };
            // A default ProbedAt means the probe gave no time, so the current time is used;
            // AdapterName is set only when the probe reported a device id, while
            // CandidateAdapterName always names the snapshot's primary GPU.
            var validation = new BackendValidationResult
            {
                CapabilityId = capabilityId,
                Passed = passed,
                ValidatedAt = modelProbe.ProbedAt == default ? DateTimeOffset.UtcNow : modelProbe.ProbedAt,
                DurationMs = Math.Max(0, (long)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds),
                AdapterName = modelProbe.DeviceId is null ? null : adapter?.Name,
                CandidateAdapterName = adapter?.Name,
                RuntimeAdapterConfirmationState = modelProbe.DeviceId is null
                    ? RuntimeAdapterConfirmationState.Unknown
                    : RuntimeAdapterConfirmationState.Confirmed,
                ProviderName = modelProbe.ActualProviderId,
                RequestedBackendId = "directml",
                ActualBackendId = modelProbe.ActualProviderId,
                ErrorMessage = passed ? null : modelProbe.FailureReason ?? "The active-model DirectML probe did not confirm the requested provider.",
                ValidationStage = BackendValidationStage.SmokeInference,
                FailureCategory = passed ? BackendValidationFailureCategory.None : modelProbe.FailureCategory,
                CacheKey = cacheKey
            };

            return ApplyValidatedPolicy(validation, snapshot);
        }

        // This path needs all four conditions: a model path, a whisper.cpp active model, a
        // validation service that also supports whisper smoke tests, and a CUDA or Vulkan
        // capability. If any condition fails, the request goes to the general validation below.
        if (!string.IsNullOrWhiteSpace(modelPath) &&
            IsWhisperCppModel(_activeModel) &&
            _activeModel is not null &&
            _validationService is IWhisperBackendSmokeValidationService whisperBackendSmokeValidationService &&
            (string.Equals(capabilityId, "cuda-nvidia", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(capabilityId, "vulkan-cross-vendor", StringComparison.OrdinalIgnoreCase)))
        {
            // The adapter and GPU device id are chosen from the snapshot for the requested
            // capability before the smoke test runs.
            var whisperValidation = await whisperBackendSmokeValidationService.ValidateWhisperBackendAsync(
                    capabilityId,
                    _activeModel,
                    modelPath,
                    snapshot.Hardware,
                    snapshot.Runtime,
                    ResolveSelectedWhisperAdapter(snapshot, capabilityId),
                    ResolveSelectedWhisperGpuDeviceId(snapshot, capabilityId),
                    ct)
                .ConfigureAwait(false);

            return ApplyValidatedPolicy(whisperValidation, snapshot);
        }

        // Every request that reaches this point, including DirectML without a usable sherpa-onnx
        // model, is checked with the hardware and runtime data alone and gets no model path.
        var validationResult = await _validationService.ValidateAsync(
                capabilityId,
                snapshot.Hardware,
                snapshot.Runtime,
                ct)
            .ConfigureAwait(false);

        return ApplyValidatedPolicy(validationResult, snapshot);
    }
}
