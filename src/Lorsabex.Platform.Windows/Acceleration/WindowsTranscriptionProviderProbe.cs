/*
 * Checks whether one provider id can really run a given model on this machine and packages the
 * outcome as a provider validation result. A memory budget comes from the adapter the provider
 * resolves to, or from system RAM when there is none. CPU passes at once; other providers run a
 * probe under a timeout linked to the caller's token. The fit evaluator then combines required
 * memory, budget and probe. A result passes only if the fit is not blocked, there is no CPU
 * fallback and the requested provider is the one actually used.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed class WindowsTranscriptionProviderProbe : ITranscriptionProviderProbe
{
    private readonly IBackendValidationService _validation;
    private readonly IModelLoadProbeService _modelProbe;

    public WindowsTranscriptionProviderProbe(
        string providerId,
        IBackendValidationService validation,
        IModelLoadProbeService modelProbe)
    {
        ProviderId = providerId;
        _validation = validation;
        _modelProbe = modelProbe;
    }

    public string ProviderId { get; }

    public async Task<ProviderValidationResult> ValidateAsync(
        ProviderValidationRequest request,
        CancellationToken ct = default)
    {
        // Each probe is bound to one provider id, so a request for another provider is rejected
        // instead of being validated under the wrong backend; the comparison ignores case.
        if (!string.Equals(request.Provider.ProviderId, ProviderId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The validation request provider does not match this probe.", nameof(request));
        }

        // CUDA takes the first NVIDIA adapter, and Vulkan and DirectML take the primary GPU. Any
        // other id, or no matching adapter, gives a budget built from available system RAM.
        HardwareAdapter? selectedAdapter = ResolveAdapter(ProviderId, request.Hardware);
        GpuMemoryBudget budget = selectedAdapter is null
            ? CpuBudget(request.Hardware.AvailableRamBytes)
            : GpuMemoryBudgetCalculator.Calculate(
                selectedAdapter,
                request.Hardware.TotalRamBytes,
                request.Hardware.AvailableRamBytes);
        // A model without acceleration metadata requires 0 bytes.
        long requiredBytes = request.Model.Acceleration?.RecommendedGpuMemoryBytes ?? 0;

        // CPU always passes without a probe; its fit is evaluated with zero required bytes.
        if (ProviderId == "cpu")
        {
            ModelProviderFitResult fit = ModelProviderFitEvaluator.Evaluate(0, budget, null);
            return Build(request, passed: true, actual: ProviderId, deviceId: null, fit, probe: null);
        }

        // The linked source cancels on the caller's token or after request.Timeout, whichever
        // comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(request.Timeout);

        try
        {
            BackendValidationResult? backendResult = null;
            ModelLoadProbeResult probe;
            // This path needs the validation service to also implement the whisper smoke-test
            // interface; otherwise CUDA and Vulkan use the generic model-load probe, as DirectML
            // does.
            if ((ProviderId is "cuda" or "vulkan")
                && _validation is IWhisperBackendSmokeValidationService whisperValidation)
            {
                backendResult = await whisperValidation.ValidateWhisperBackendAsync(
                    CapabilityFor(ProviderId),
                    request.Model,
                    request.ModelPath,
                    request.Hardware,
                    request.Runtime,
                    selectedAdapter,
                    null,
                    timeout.Token).ConfigureAwait(false);
                // Maps the smoke-test result into probe form so the fit evaluator sees one shape.
                // Initialization and inference success both mirror Passed, and an actual backend
                // of "cpu" counts as CPU fallback.
                probe = new ModelLoadProbeResult
                {
                    EngineId = request.Model.EngineId,
                    ModelId = request.Model.Id,
                    ModelArtifactVersion = request.Model.Version,
                    RequestedProviderId = ProviderId,
                    ActualProviderId = backendResult.ActualBackendId,
                    DeviceId = backendResult.RuntimeAdapterDiagnostic?.ResolvedDeviceId,
                    InitializationSucceeded = backendResult.Passed,
                    InferenceSucceeded = backendResult.Passed,
                    CpuFallbackOccurred = backendResult.ActualBackendId == "cpu",
                    TimedOut = backendResult.FailureCategory == BackendValidationFailureCategory.TimedOut,
                    FailureCategory = backendResult.FailureCategory,
                    FailureReason = backendResult.ErrorMessage,
                    ProbedAt = backendResult.ValidatedAt,
                    CacheKey = backendResult.CacheKey
                };
            }
            else
            {
                probe = await _modelProbe.ProbeAsync(
                        request.Model,
                        request.ModelPath,
                        ProviderId,
                        request.Hardware,
                        request.Runtime,
                        timeout.Token)
                    .ConfigureAwait(false);
            }

            // The expectation lets the evaluator check the probe against the model's identity and
            // the requested provider; the file hash is used when present, otherwise the model
            // hash.
            ModelProviderFitResult fit = ModelProviderFitEvaluator.Evaluate(
                requiredBytes,
                budget,
                probe,
                new ModelLoadProbeExpectation
                {
                    EngineId = request.Model.EngineId,
                    ModelId = request.Model.Id,
                    ModelArtifactVersion = request.Model.Version,
                    ModelArtifactSha256 = request.Model.File.Sha256 ?? request.Model.Sha256,
                    RequestedProviderId = ProviderId
                });

            string? actual = probe?.ActualProviderId ?? backendResult?.ActualBackendId;
            bool fallback = probe?.CpuFallbackOccurred == true || actual == "cpu";
            // For example, a CUDA request whose smoke test reports actual backend "cpu" sets
            // fallback and fails even with an unblocked fit. An actual id of "vulkan" also fails
            // the id match.
            bool passed = fit.State != ModelProviderFitState.Blocked
                && !fallback
                && string.Equals(ProviderId, actual, StringComparison.OrdinalIgnoreCase);
            return Build(
                request,
                passed,
                actual,
                probe?.DeviceId,
                fit,
                probe,
                backendResult?.FailureCategory ?? probe?.FailureCategory ?? BackendValidationFailureCategory.None,
                backendResult?.ErrorMessage ?? probe?.FailureReason,
                fallback);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the linked timeout fired and the caller's own token is not
            // cancelled, so caller cancellation still propagates. The fit is evaluated without a
            // probe and the result is reported as timed out.
            ModelProviderFitResult fit = ModelProviderFitEvaluator.Evaluate(requiredBytes, budget, null);
            return Build(
                request,
                passed: false,
                actual: null,
                deviceId: null,
                fit,
                probe: null,
                category: BackendValidationFailureCategory.TimedOut,
                reason: "Provider validation timed out.");
        }
    }

    private static ProviderValidationResult Build(
        ProviderValidationRequest request,
        bool passed,
        string? actual,
        string? deviceId,
        ModelProviderFitResult fit,
        ModelLoadProbeResult? probe,
        BackendValidationFailureCategory category = BackendValidationFailureCategory.None,
        string? reason = null,
        bool fallback = false)
    {
        // On a pass the failure category and reason are cleared; on a failure a missing reason is
        // taken from the fit result.
        return new ProviderValidationResult
        {
            Provider = request.Provider,
            ValidatedAt = DateTimeOffset.UtcNow,
            Passed = passed,
            RequestedProviderId = request.Provider.ProviderId,
            ActualProviderId = actual,
            DeviceId = deviceId,
            CpuFallbackOccurred = fallback,
            ModelFit = fit,
            ModelLoadProbe = probe,
            FailureCategory = passed ? BackendValidationFailureCategory.None : category,
            FailureReason = passed ? null : reason ?? fit.Reason
        };
    }

    /// <summary>
    /// In this class it is called only for cuda and vulkan; any other id maps to the CPU baseline.
    /// </summary>
    private static string CapabilityFor(string providerId) => providerId switch
    {
        "cuda" => "cuda-nvidia",
        "vulkan" => "vulkan-cross-vendor",
        "directml" => "directml-onnx",
        _ => "cpu-baseline"
    };

    private static HardwareAdapter? ResolveAdapter(string providerId, HardwareInventory inventory)
        => providerId switch
        {
            "cuda" => inventory.GpuAdapters.FirstOrDefault(adapter =>
                string.Equals(adapter.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase)
                || string.Equals(adapter.VendorId, "10DE", StringComparison.OrdinalIgnoreCase)),
            "vulkan" or "directml" => inventory.PrimaryGpu,
            _ => null
        };

    /// <summary>
    /// Dedicated memory is taken as zero, and unknown available RAM gives zero reservable bytes.
    /// </summary>
    private static GpuMemoryBudget CpuBudget(long? availableBytes) => new()
    {
        IntegrationKind = GpuIntegrationKind.Unknown,
        IntegrationSource = "not-applicable",
        IntegrationConfidence = "high",
        DedicatedMemoryBytes = 0,
        AvailableSystemMemoryBytes = availableBytes,
        ConservativeReservableBytes = availableBytes ?? 0,
        BudgetSource = "system-memory",
        BudgetConfidence = "high"
    };
}
