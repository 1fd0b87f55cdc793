/*
 * Builds a fixed list of eight acceleration-provider descriptors from detected hardware and
 * runtime flags. For each provider, GetProviders computes one runtime-readiness flag and one
 * hardware-presence flag. Build then combines those two flags with fixed metadata into a
 * descriptor. HasDirectMlRuntime feeds only the DirectML entry, and no state persists between
 * calls, so each call rebuilds the array from its inputs.
 */
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Conservatively reports production provider coverage. Optional runtime packages are never
/// inferred from a generic hardware vendor alone, and bundled diagnostics are not production.
/// </summary>
public sealed class WindowsProviderRuntimeInventory : IProviderRuntimeInventory
{
    /// <summary>
    /// CPU is passed true for both flags, so it always reports ready. Vendor checks use ordinal
    /// case-insensitive comparison, so an adapter vendor of "nvidia" also matches. CUDA is ready
    /// only when all four CUDA runtime flags are true; if only cuBLASLt is missing, the runtime
    /// flag is false even with an NVIDIA adapter. OpenVINO, AMD Vitis AI, AMD MIGraphX and QNN pass
    /// an explicit reason, so they keep it even when both flags are true. QNN counts hardware as
    /// present for a Qualcomm NPU or when either the process or OS architecture is Arm64.
    /// </summary>
    public IReadOnlyList<ProviderDescriptor> GetProviders(
        HardwareInventory hardware,
        RuntimeInventory runtime)
        => new[]
        {
            Build("cpu", "CPU", new[] { "whisper-cpp", "sherpa-onnx" }, new[] { "ggml", "onnx" },
                ProviderMaturity.Production, ProviderPackagingStatus.Bundled, true, true),
            Build("cuda", "NVIDIA CUDA", new[] { "whisper-cpp" }, new[] { "ggml" },
                ProviderMaturity.Production, ProviderPackagingStatus.AppPrivateOptional,
                runtime.NvCudaPresent && runtime.CudartPresent && runtime.CublasPresent
                && runtime.CublasLtPresent,
                hardware.GpuAdapters.Any(gpu => gpu.Vendor.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase))),
            Build("vulkan", "Vulkan", new[] { "whisper-cpp" }, new[] { "ggml" },
                ProviderMaturity.Production, ProviderPackagingStatus.ExternalRuntime,
                runtime.SystemVulkanPresent, hardware.GpuAdapters.Count > 0),
            Build("directml", "DirectML", new[] { "sherpa-onnx" }, new[] { "onnx" },
                ProviderMaturity.Production, ProviderPackagingStatus.Bundled,
                HasDirectMlRuntime(runtime) && runtime.OnnxRuntimeDirectMlPackagePresent,
                hardware.GpuAdapters.Any(gpu => gpu.SupportsDx12)),
            Build("openvino", "Intel OpenVINO", new[] { "sherpa-onnx" }, new[] { "onnx" },
                ProviderMaturity.Preview, ProviderPackagingStatus.AppPrivateOptional,
                runtime.OpenVinoProviderPresent && runtime.OpenVinoRuntimePresent,
                hardware.GpuAdapters.Any(gpu => gpu.Vendor.Equals("Intel", StringComparison.OrdinalIgnoreCase))
                || hardware.NpuAdapters.Any(npu => npu.Vendor.Equals("Intel", StringComparison.OrdinalIgnoreCase)),
                unavailableReason:
                    "The production Sherpa runtime cannot inject or confirm OpenVINO; current Parakeet encoder and decoder require CPU-provider fallback."),
            Build("amd-npu", "AMD Vitis AI", new[] { "sherpa-onnx" }, new[] { "onnx-int8", "onnx-bf16" },
                ProviderMaturity.Preview, ProviderPackagingStatus.ExternalRuntime,
                runtime.VitisAiProviderPresent,
                hardware.NpuAdapters.Any(npu => npu.Vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase)),
                "Requires a separately installed supported Ryzen AI runtime and complete no-fallback graph validation."),
            Build("amd-native", "AMD MIGraphX/ROCm", new[] { "sherpa-onnx" }, new[] { "onnx" },
                ProviderMaturity.Feasibility, ProviderPackagingStatus.AppPrivateOptional,
                runtime.MiGraphXProviderPresent && runtime.RocmRuntimePresent,
                hardware.GpuAdapters.Any(gpu => gpu.Vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase)),
                "No generally deployable supported Windows production runtime is available."),
            Build("qnn", "Qualcomm QNN", new[] { "sherpa-onnx" }, new[] { "onnx" },
                ProviderMaturity.Preview, ProviderPackagingStatus.AppPrivateOptional,
                runtime.QnnProviderPresent && runtime.QnnRuntimePresent,
                hardware.NpuAdapters.Any(npu => npu.Vendor.Equals("Qualcomm", StringComparison.OrdinalIgnoreCase))
                || string.Equals(hardware.ProcessArchitecture, "Arm64", StringComparison.OrdinalIgnoreCase)
                || string.Equals(hardware.OsArchitecture, "Arm64", StringComparison.OrdinalIgnoreCase),
                "Requires an isolated Windows ARM64 runtime and complete HTP no-fallback validation.")
        };

    /// <summary>
    /// The hardware flag yields one marker entry or an empty SupportedHardware list. The runtime
    /// flag works the other way: RequiredRuntimeComponents is empty when the runtime is ready.
    /// Architecture is Arm64 only for "qnn" and X64 for every other id, and only Production
    /// maturity gets the approved licensing status. An explicit unavailableReason wins; otherwise
    /// the generic message appears whenever either flag is false, and the reason is null only when
    /// both are true. For example, Vulkan present with no GPU adapters gives empty
    /// SupportedHardware, empty RequiredRuntimeComponents and the generic message.
    /// </summary>
    private static ProviderDescriptor Build(
        string providerId,
        string displayName,
        IReadOnlyList<string> engines,
        IReadOnlyList<string> formats,
        ProviderMaturity maturity,
        ProviderPackagingStatus packaging,
        bool runtimeAvailable,
        bool hardwareAvailable,
        string? unavailableReason = null)
        => new()
        {
            ProviderId = providerId,
            DisplayName = displayName,
            CompatibleEngineIds = engines,
            CompatibleArtifactFormats = formats,
            SupportedArchitectures = providerId == "qnn"
                ? new[] { "Arm64" }
                : new[] { "X64" },
            SupportedHardware = hardwareAvailable ? new[] { "detected-compatible-hardware" } : Array.Empty<string>(),
            RequiredRuntimeComponents = runtimeAvailable
                ? Array.Empty<string>()
                : new[] { "provider-runtime-not-ready" },
            CanConfirmActualProvider = providerId is "cpu" or "cuda" or "vulkan" or "directml",
            CanConfirmDeviceIdentity = false,
            PackagingStatus = packaging,
            LicensingStatus = maturity == ProviderMaturity.Production
                ? "approved-production-path"
                : "review-required",
            Maturity = maturity,
            UnavailableReason = unavailableReason ?? ((!runtimeAvailable || !hardwareAvailable)
                ? "Required hardware or runtime components were not detected."
                : null)
        };

    /// <summary>
    /// Any one of the system, app-private or bundled DirectML flags is enough here. The DirectML
    /// entry in GetProviders also requires the ONNX Runtime DirectML package flag.
    /// </summary>
    private static bool HasDirectMlRuntime(RuntimeInventory runtime)
        => runtime.SystemDirectMlPresent || runtime.AppPrivateDirectMlPresent
        || runtime.BundledDirectMlPresent;
}
