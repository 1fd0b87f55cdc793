/*
 * Supporting helpers for the Windows acceleration orchestrator turn hardware and runtime inventory
 * into diagnostic summaries, DirectML source labels and user-facing dashboard text. They also
 * build validation cache keys that combine app version, hardware, runtime, the adapter chosen per
 * provider and the active model's identity. Other helpers emit a rejected benchmark record when
 * validation refuses benchmarking, and decide whether a provider may enter automatic ranking.
 * Private records carry inventory snapshots, selection results, policy decisions and the outcome
 * of Whisper adapter resolution between steps.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Platform.Windows.Acceleration;

public sealed partial class WindowsAccelerationOrchestrator : IAccelerationOrchestrator
{
    private static GpuDiagnosticsSummary ToGpuDiagnostics(HardwareAdapter adapter)
    {
        // MemoryClass checks IsIntegrated against true, so a null or false value falls through to
        // VRAM. Dedicated bytes are rounded to whole GiB with a floor of 1: 8589934592 bytes gives
        // "8 GB dedicated", and 512 MiB rounds to 0 and is raised to "1 GB dedicated". With no
        // dedicated VRAM the label is "unknown/shared".
        return new GpuDiagnosticsSummary
        {
            Name = adapter.Name,
            Vendor = adapter.Vendor,
            VendorId = adapter.VendorId,
            DeviceId = adapter.DeviceId,
            DriverVersion = adapter.DriverVersion,
            IsIntegrated = adapter.IsIntegrated,
            IntegrationClassificationSource = adapter.IntegrationClassificationSource,
            IntegrationClassificationConfidence = adapter.IntegrationClassificationConfidence,
            DedicatedVramBytes = adapter.DedicatedVramBytes,
            SharedSystemMemoryBytes = adapter.SharedSystemMemoryBytes,
            MemoryClass = adapter.IsIntegrated == true
                ? "integrated/shared"
                : adapter.DedicatedVramBytes > 0
                    ? $"{Math.Max(1, (int)Math.Round(adapter.DedicatedVramBytes / 1024d / 1024d / 1024d))} GB dedicated"
                    : "unknown/shared",
            SupportsDx12 = adapter.SupportsDx12
        };
    }

    private static long? GetCurrentProcessWorkingSetBytes()
    {
        // Any exception while reading the process working set gives null instead of propagating,
        // so diagnostics can still be built.
        try
        {
            return Process.GetCurrentProcess().WorkingSet64;
        }
        catch
        {
            return null;
        }
    }

    private static readonly TimeSpan DefaultFailureCooldown = TimeSpan.FromHours(24);

    private static bool HasDirectMlRuntime(RuntimeInventory runtime)
    {
        // True when DirectML is found in at least one of the three inventoried locations.
        return runtime.SystemDirectMlPresent
               || runtime.AppPrivateDirectMlPresent
               || runtime.BundledDirectMlPresent;
    }

    private static string BuildDirectMlSource(RuntimeInventory runtime)
    {
        // Maps each combination of the three flags, in the order system, app-private, bundled, to
        // one label. For example, only app-private and bundled present gives
        // "app-private-and-bundled", and no flags gives "not-present".
        return (runtime.SystemDirectMlPresent,
                runtime.AppPrivateDirectMlPresent,
                runtime.BundledDirectMlPresent) switch
        {
            (true, true, true) => "system-app-private-and-bundled",
            (true, true, false) => "system-and-app-private",
            (true, false, true) => "system-and-bundled",
            (false, true, true) => "app-private-and-bundled",
            (true, false, false) => "system",
            (false, true, false) => "app-private",
            (false, false, true) => "bundled",
            _ => "not-present"
        };
    }

    private static string BuildDashboardSummary(
        string activeBackendId,
        IReadOnlyList<string> skipReasons,
        IReadOnlyList<string> failureReasons)
    {
        // Order sets precedence: an active DirectML backend wins even when failures were recorded,
        // failures outrank skips, and skip reasons matter only when there are no failures.
        if (activeBackendId == "directml")
        {
            return "Faster local transcription is ready. CPU fallback remains available.";
        }

        if (failureReasons.Count > 0)
        {
            return "CPU transcription is ready. Acceleration was skipped after validation did not pass.";
        }

        if (skipReasons.Count > 0)
        {
            return "CPU transcription is ready. Acceleration checks are available in the background.";
        }

        return "CPU transcription is ready.";
    }

    private static string ResolveAppVersion()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
            ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
            ?? new Version(0, 0, 0, 0);

        // Drops the revision and clamps an undefined build of -1 to 0, so a two-part version 2.3
        // becomes "2.3.0".
        return new Version(
            version.Major,
            Math.Max(version.Minor, 0),
            version.Build >= 0 ? version.Build : 0).ToString();
    }

    private ValidationCacheKey BuildProviderCacheKey(
        InventorySnapshot snapshot,
        string providerId)
    {
        // The adapter depends on the provider: none for cpu, an NVIDIA adapter for cuda, and the
        // primary GPU otherwise.
        var adapter = ResolveProviderAdapter(snapshot.Hardware, providerId);
        // Starts from the generic key, then overrides the provider-specific fields. The runtime
        // version falls back from the CUDA runtime to the NVIDIA driver CUDA version for cuda,
        // from DirectML to ONNX Runtime for directml, and uses ONNX Runtime for all other
        // providers. The model hash prefers the file's SHA-256 over the model-level one. With no
        // active model, all model fields stay null.
        return ValidationCacheKey.Build(_appVersion, snapshot.Hardware, snapshot.Runtime, adapter) with
        {
            ProviderId = providerId,
            ProviderRuntimeVersion = providerId switch
            {
                "cuda" => snapshot.Runtime.CudartVersion ?? snapshot.Runtime.NvCudaVersion,
                "directml" => snapshot.Runtime.DirectMlVersion ?? snapshot.Runtime.OnnxRuntimeVersion,
                _ => snapshot.Runtime.OnnxRuntimeVersion
            },
            ProviderDeviceId = adapter?.DeviceId,
            ModelId = _activeModel?.Id,
            ModelArtifactVersion = _activeModel?.Version,
            ModelArtifactSha256 = _activeModel?.File.Sha256 ?? _activeModel?.Sha256,
            BenchmarkEvidenceVersion = 5
        };
    }

    private static bool IsSha256(string? value)
    {
        // Accepts exactly 64 hex characters in either case; null, or any other length, gives
        // false.
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    private static HardwareAdapter? ResolveProviderAdapter(HardwareInventory hardware, string providerId)
    {
        if (providerId == "cpu")
        {
            return null;
        }

        if (providerId == "cuda")
        {
            // Vendor name "NVIDIA" or vendor id "10DE" matches, compared case-insensitively. The
            // first match in list order is taken, and null is returned when none matches.
            return hardware.GpuAdapters.FirstOrDefault(adapter =>
                string.Equals(adapter.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase)
                || string.Equals(adapter.VendorId, "10DE", StringComparison.OrdinalIgnoreCase));
        }

        return hardware.PrimaryGpu;
    }

    private static ProviderBenchmarkResult BuildRejectedBenchmark(
        ProviderValidationRequest request,
        ValidationCacheKey cacheKey,
        ProviderValidationResult validation)
    {
        // Records no samples and fails both gates. Provider, device, CPU fallback and failure
        // category come from the validation result, and power state comes from the request's
        // hardware. The stored reason is a fixed generic message, not the validator's own text.
        return new ProviderBenchmarkResult
        {
            EngineId = request.Model.EngineId,
            ModelId = request.Model.Id,
            ModelArtifactVersion = request.Model.Version,
            RequestedProviderId = request.Provider.ProviderId,
            ActualProviderId = validation.ActualProviderId,
            DeviceId = validation.DeviceId,
            MeasuredAt = DateTimeOffset.UtcNow,
            Samples = Array.Empty<ProviderBenchmarkSample>(),
            CpuFallbackOccurred = validation.CpuFallbackOccurred,
            PassedCorrectnessGate = false,
            PassedStabilityGate = false,
            OnAcPower = request.Hardware.OnAcPower,
            BatterySaverEnabled = request.Hardware.BatterySaverEnabled,
            FailureCategory = validation.FailureCategory,
            FailureReason = "Provider validation rejected benchmarking; inspect local diagnostics.",
            CacheKey = cacheKey
        };
    }

    private bool IsProviderEligibleForAutomaticRanking(ProviderDescriptor provider)
    {
        // All four conditions must hold. The engine match is case-insensitive, and the
        // null-forgiving access assumes an active model is already set when this is called.
        return provider.Maturity == ProviderMaturity.Production
               && provider.UnavailableReason == null
               && IsProviderAutomaticRankingAllowed(provider.ProviderId)
               && provider.CompatibleEngineIds.Contains(_activeModel!.EngineId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One pass of inventory gathering, kept together so that hardware, runtime and capabilities
    /// come from the same moment.
    /// </summary>
    private sealed record InventorySnapshot(
        HardwareInventory Hardware,
        RuntimeInventory Runtime,
        IReadOnlyList<AccelerationCapability> Capabilities);

    /// <summary>
    /// ModelLoadProbe is optional and stays null when no probe result is attached.
    /// </summary>
    private sealed record SelectionResult(
        TranscriptionPathDecision Decision,
        string RequestedBackendId,
        ModelLoadProbeResult? ModelLoadProbe = null);

    private sealed record PolicyDecisionEntry(
        string CapabilityId,
        string BackendId,
        AccelerationPolicyDecision Decision);

    private sealed partial record WhisperAdapterResolution(
        AccelerationPolicyDecision? Decision,
        WhisperAdapterSelectionPolicy? Policy,
        string? BackendId,
        HardwareAdapter? Adapter,
        int? ResolvedOrdinal,
        string Source,
        string Outcome,
        string? Reason)
    {
        /// <summary>
        /// Each factory fixes a Source and Outcome pair. Only None uses source "none", while
        /// Disabled, Unresolved and Resolved all report "signed-policy".
        /// </summary>
        public static WhisperAdapterResolution None() => new(
            null,
            null,
            null,
            null,
            null,
            Source: "none",
            Outcome: "not-requested",
            Reason: null);

        public static WhisperAdapterResolution Disabled() => new(
            null,
            null,
            null,
            null,
            null,
            Source: "signed-policy",
            Outcome: "feature-disabled",
            Reason: "Whisper policy adapter selection is disabled by feature flags.");

        /// <summary>
        /// Keeps the policy decision and backend for diagnostics but carries no adapter or ordinal,
        /// with the reason explaining the failure.
        /// </summary>
        public static WhisperAdapterResolution Unresolved(
            AccelerationPolicyDecision decision,
            WhisperAdapterSelectionPolicy policy,
            string backendId,
            string reason) => new(
            decision,
            policy,
            backendId,
            null,
            null,
            Source: "signed-policy",
            Outcome: "unresolved",
            reason);

        /// <summary>
        /// The only outcome that carries an adapter and ordinal; it has no reason text.
        /// </summary>
        public static WhisperAdapterResolution Resolved(
            AccelerationPolicyDecision decision,
            WhisperAdapterSelectionPolicy policy,
            string backendId,
            HardwareAdapter adapter,
            int ordinal) => new(
            decision,
            policy,
            backendId,
            adapter,
            ordinal,
            Source: "signed-policy",
            Outcome: "resolved",
            null);
    }
}
