/*
 * Turns a hardware inventory and a runtime inventory into one status record per acceleration
 * backend on Windows, covering CPU, NVIDIA CUDA, Vulkan, DirectML, Intel OpenVINO, AMD native GPU,
 * AMD Ryzen AI NPU and Qualcomm QNN. GetCapabilities calls nine private builders in a fixed order.
 * Each builder reads only its two arguments and returns a new record. The CUDA, Vulkan and
 * DirectML builders run a chain of checks (hardware, battery policy, driver or runtime files) and
 * stop at the first one that fails, so the record carries the reasons for every check passed up to
 * that point. The Intel, AMD and Qualcomm builders never stop early on missing files and only ever
 * end in UnsupportedHardware or EvaluationOnly, through two shared factory helpers.
 */
using Lorsabex.Core.Acceleration;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// The class has no fields, so each result depends only on the inventories passed to
/// GetCapabilities and nothing carries over between calls.
/// </summary>
public sealed class WindowsAccelerationCapabilityProvider : IAccelerationCapabilityProvider
{
    /// <summary>
    /// Always returns exactly nine records, one per builder, whatever the hardware. A backend that
    /// cannot run still appears, with a non-available status, rather than being left out.
    /// </summary>
    public IReadOnlyList<AccelerationCapability> GetCapabilities(
        HardwareInventory hardware,
        RuntimeInventory runtime)
    {
        // A new list is built on every call, so the caller owns the returned list and later calls
        // do not change it.
        var capabilities = new List<AccelerationCapability>();

        // The order of these Add calls is the order of the returned list. The two CPU records come
        // first and do not depend on either inventory.
        capabilities.Add(BuildCpuBaseline());
        capabilities.Add(BuildOnnxRuntimeCpu());
        capabilities.Add(BuildCuda(hardware, runtime));
        capabilities.Add(BuildVulkan(hardware, runtime));
        capabilities.Add(BuildDirectMl(hardware, runtime));
        capabilities.Add(BuildIntelOpenVino(hardware, runtime));
        capabilities.Add(BuildAmdNativeGpu(hardware, runtime));
        capabilities.Add(BuildAmdRyzenAiNpu(hardware, runtime));
        capabilities.Add(BuildQualcommQnn(hardware, runtime));

        return capabilities;
    }

    // -------------------------------------------------------------------------
    // CPU baselines
    // -------------------------------------------------------------------------

    private static AccelerationCapability BuildCpuBaseline()
    {
        // Reported as Available unconditionally, with no lookup in the inventories, so at least
        // one usable record is always in the list.
        return new AccelerationCapability
        {
            CapabilityId   = "cpu-baseline",
            DisplayName    = "CPU baseline",
            Vendor         = "Any",
            BackendId      = "cpu",
            Status         = AccelerationStatus.Available,
            CanInstallFromApp = false,
            RequiresAdmin  = false,
            RequiresRestart = false,
            MissingComponents = Array.Empty<string>(),
            Reasons        = ["CPU transcription is always available on supported Windows x64 devices."],
            StatusSummary  = "CPU transcription is ready."
        };
    }

    private static AccelerationCapability BuildOnnxRuntimeCpu()
    {
        // Shares BackendId "cpu" with the baseline record, so BackendId alone does not identify a
        // record here; CapabilityId tells the two apart.
        return new AccelerationCapability
        {
            CapabilityId   = "onnxruntime-cpu",
            DisplayName    = "ONNX Runtime CPU",
            Vendor         = "Microsoft",
            BackendId      = "cpu",
            Status         = AccelerationStatus.Available,
            CanInstallFromApp = false,
            RequiresAdmin  = false,
            RequiresRestart = false,
            MissingComponents = Array.Empty<string>(),
            Reasons        = ["ONNX Runtime CPU provider is bundled with the app."],
            StatusSummary  = "ONNX Runtime CPU is ready."
        };
    }

    // -------------------------------------------------------------------------
    // Vendor accelerator candidates
    // -------------------------------------------------------------------------

    private static AccelerationCapability BuildCuda(
        HardwareInventory hardware,
        RuntimeInventory runtime)
    {
        // PrimaryGpu may be null. The null-conditional access then makes nvidiaPresent false,
        // which sends a machine with no primary GPU down the UnsupportedHardware path.
        var gpu = hardware.PrimaryGpu;
        // Only the primary adapter is examined, and the match is exact and case-sensitive. This
        // differs from HasGpuVendor, which scans every adapter and ignores case.
        bool nvidiaPresent = gpu?.Vendor == "NVIDIA";

        // Reasons accumulate across the checks below. A record returned at a later gate therefore
        // also lists the checks that passed before it.
        var reasons = new List<string>();
        var missing = new List<string>();

        // Hardware is the first gate. Without NVIDIA hardware, power state and DLLs are never
        // examined.
        if (!nvidiaPresent)
        {
            reasons.Add("No NVIDIA GPU detected.");
            return new AccelerationCapability
            {
                CapabilityId   = "cuda-nvidia",
                DisplayName    = "NVIDIA CUDA",
                Vendor         = "NVIDIA",
                BackendId      = "cuda",
                Status         = AccelerationStatus.UnsupportedHardware,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = Array.Empty<string>(),
                Reasons        = reasons,
                StatusSummary  = "CUDA requires an NVIDIA GPU; none detected."
            };
        }

        // The policy applies only when battery saver is on and the device is not on AC power. For
        // example, battery saver on while plugged in makes the condition false, and the driver
        // checks continue.
        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            reasons.Add("Battery saver is active  -  GPU acceleration is disabled to conserve power.");
            return new AccelerationCapability
            {
                CapabilityId   = "cuda-nvidia",
                DisplayName    = "NVIDIA CUDA",
                Vendor         = "NVIDIA",
                BackendId      = "cuda",
                Status         = AccelerationStatus.DisabledByPolicy,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = Array.Empty<string>(),
                Reasons        = reasons,
                StatusSummary  = "CUDA is disabled while battery saver is on."
            };
        }

        // The null-forgiving operator depends on nvidiaPresent, which can only be true when gpu is
        // non-null.
        reasons.Add($"NVIDIA GPU detected: {gpu!.Name}.");

        // A missing nvcuda.dll is treated as a system driver problem. The record therefore asks
        // for admin rights and a restart, and is not installable from the app.
        if (!runtime.NvCudaPresent)
        {
            reasons.Add("nvcuda.dll not found  -  NVIDIA display driver may be missing or outdated.");
            missing.Add("nvcuda.dll (NVIDIA display driver)");
            return new AccelerationCapability
            {
                CapabilityId   = "cuda-nvidia",
                DisplayName    = "NVIDIA CUDA",
                Vendor         = "NVIDIA",
                BackendId      = "cuda",
                Status         = AccelerationStatus.MissingDriverComponent,
                CanInstallFromApp = false,
                RequiresAdmin  = true,
                RequiresRestart = true,
                MissingComponents = missing,
                Reasons        = reasons,
                StatusSummary  = "NVIDIA GPU detected; driver update required to enable CUDA."
            };
        }

        reasons.Add("nvcuda.dll is present.");

        // Any one missing library sends the record to this branch. For example, cudart present
        // with both cuBLAS libraries absent gives a missing list of "cublas64_*.dll" and
        // "cublasLt64_*.dll".
        if (!runtime.CudartPresent || !runtime.CublasPresent || !runtime.CublasLtPresent)
        {
            if (!runtime.CudartPresent)   missing.Add("cudart64_*.dll");
            if (!runtime.CublasPresent)   missing.Add("cublas64_*.dll");
            if (!runtime.CublasLtPresent) missing.Add("cublasLt64_*.dll");
            reasons.Add("App-private CUDA runtime libraries are missing; Whisper CUDA requires the Lorsabex CUDA acceleration pack.");
            // This is the only CUDA outcome with CanInstallFromApp set to true, because the
            // missing pieces are app-private libraries, not driver files.
            return new AccelerationCapability
            {
                CapabilityId   = "cuda-nvidia",
                DisplayName    = "NVIDIA CUDA",
                Vendor         = "NVIDIA",
                BackendId      = "cuda",
                Status         = AccelerationStatus.MissingAppComponent,
                CanInstallFromApp = true,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = missing,
                Reasons        = reasons,
                StatusSummary  = "NVIDIA GPU and driver ready; Lorsabex can install the optional CUDA acceleration pack."
            };
        }

        // Even with every file present the status is InstalledButUnvalidated, not Available.
        // Finding the files on disk does not prove that CUDA runs.
        reasons.Add($"CUDA runtime libraries detected ({runtime.CudaSource}).");
        return new AccelerationCapability
        {
            CapabilityId   = "cuda-nvidia",
            DisplayName    = "NVIDIA CUDA",
            Vendor         = "NVIDIA",
            BackendId      = "cuda",
            Status         = AccelerationStatus.InstalledButUnvalidated,
            CanInstallFromApp = false,
            RequiresAdmin  = false,
            RequiresRestart = false,
            MissingComponents = Array.Empty<string>(),
            Reasons        = reasons,
            StatusSummary  = "CUDA runtime detected; validation not yet run."
        };
    }

    private static AccelerationCapability BuildVulkan(
        HardwareInventory hardware,
        RuntimeInventory runtime)
    {
        // Only the primary adapter decides eligibility here. The count reported further down
        // covers all adapters.
        var gpu = hardware.PrimaryGpu;
        // Any primary GPU whose vendor is not exactly "Unknown" qualifies, including NVIDIA, AMD,
        // Intel and Qualcomm. The comparison is case-sensitive.
        bool gpuPresent = gpu != null && gpu.Vendor != "Unknown";

        var reasons = new List<string>();

        if (!gpuPresent)
        {
            reasons.Add("No usable GPU detected.");
            return new AccelerationCapability
            {
                CapabilityId   = "vulkan-cross-vendor",
                DisplayName    = "Vulkan (GPU acceleration)",
                Vendor         = "Cross-vendor",
                BackendId      = "vulkan",
                Status         = AccelerationStatus.UnsupportedHardware,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = Array.Empty<string>(),
                Reasons        = reasons,
                StatusSummary  = "Vulkan requires a GPU; none detected."
            };
        }

        // Same battery rule as CUDA, placed after the hardware gate, so a machine with no GPU
        // reports UnsupportedHardware rather than DisabledByPolicy.
        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            reasons.Add("Battery saver is active  -  GPU acceleration is disabled.");
            return new AccelerationCapability
            {
                CapabilityId   = "vulkan-cross-vendor",
                DisplayName    = "Vulkan (GPU acceleration)",
                Vendor         = "Cross-vendor",
                BackendId      = "vulkan",
                Status         = AccelerationStatus.DisabledByPolicy,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = Array.Empty<string>(),
                Reasons        = reasons,
                StatusSummary  = "Vulkan is disabled while battery saver is on."
            };
        }

        // Uses the full GpuAdapters count. Two adapters give "2 GPU adapter(s) detected" even
        // though only the primary one passed the gate.
        reasons.Add($"{hardware.GpuAdapters.Count} GPU adapter(s) detected; see backend candidates for per-adapter Vulkan eligibility.");

        // vulkan-1.dll is supplied by the GPU driver, so its absence is reported as a driver
        // component that needs admin rights and a restart, not as an app install.
        if (!runtime.SystemVulkanPresent)
        {
            reasons.Add("vulkan-1.dll not found  -  GPU driver may not include Vulkan support.");
            return new AccelerationCapability
            {
                CapabilityId   = "vulkan-cross-vendor",
                DisplayName    = "Vulkan (GPU acceleration)",
                Vendor         = "Cross-vendor",
                BackendId      = "vulkan",
                Status         = AccelerationStatus.MissingDriverComponent,
                CanInstallFromApp = false,
                RequiresAdmin  = true,
                RequiresRestart = true,
                MissingComponents = new[] { "vulkan-1.dll (GPU driver with Vulkan support)" },
                Reasons        = reasons,
                StatusSummary  = "GPU detected; Vulkan runtime missing. A driver update may enable it."
            };
        }

        reasons.Add("vulkan-1.dll is present.");
        // Success ends at InstalledButUnvalidated, as with CUDA.
        return new AccelerationCapability
        {
            CapabilityId   = "vulkan-cross-vendor",
            DisplayName    = "Vulkan (GPU acceleration)",
            Vendor         = "Cross-vendor",
            BackendId      = "vulkan",
            Status         = AccelerationStatus.InstalledButUnvalidated,
            CanInstallFromApp = false,
            RequiresAdmin  = false,
            RequiresRestart = false,
            MissingComponents = Array.Empty<string>(),
            Reasons        = reasons,
            StatusSummary  = "Vulkan runtime detected; validation not yet run."
        };
    }

    private static AccelerationCapability BuildDirectMl(
        HardwareInventory hardware,
        RuntimeInventory runtime)
    {
        var gpu = hardware.PrimaryGpu;
        // Uses the same primary-GPU gate as Vulkan, so a GPU from any vendor can proceed to the
        // DirectX 12 check.
        bool gpuPresent = gpu != null && gpu.Vendor != "Unknown";

        var reasons = new List<string>();
        var missing = new List<string>();

        if (!gpuPresent)
        {
            reasons.Add("No GPU detected; DirectML requires a DirectX 12-capable GPU.");
            return new AccelerationCapability
            {
                CapabilityId   = "directml-onnx",
                DisplayName    = "DirectML (ONNX GPU acceleration)",
                Vendor         = "Microsoft",
                BackendId      = "directml",
                Status         = AccelerationStatus.UnsupportedHardware,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = Array.Empty<string>(),
                Reasons        = reasons,
                StatusSummary  = "DirectML requires a DirectX 12-capable GPU; none detected."
            };
        }

        // The DirectX 12 check comes before the battery check. A non-DX12 GPU on battery saver
        // therefore reports UnsupportedHardware, not DisabledByPolicy.
        if (!gpu!.SupportsDx12)
        {
            reasons.Add($"{gpu.Name} does not appear to support DirectX 12.");
            return new AccelerationCapability
            {
                CapabilityId   = "directml-onnx",
                DisplayName    = "DirectML (ONNX GPU acceleration)",
                Vendor         = "Microsoft",
                BackendId      = "directml",
                Status         = AccelerationStatus.UnsupportedHardware,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = Array.Empty<string>(),
                Reasons        = reasons,
                StatusSummary  = "DirectML requires DirectX 12; this GPU does not appear to support it."
            };
        }

        // Reached only for a DX12-capable GPU, so DisabledByPolicy here means the hardware would
        // otherwise qualify.
        if (hardware.BatterySaverEnabled && !hardware.OnAcPower)
        {
            reasons.Add("Battery saver is active  -  GPU acceleration is disabled.");
            return new AccelerationCapability
            {
                CapabilityId   = "directml-onnx",
                DisplayName    = "DirectML (ONNX GPU acceleration)",
                Vendor         = "Microsoft",
                BackendId      = "directml",
                Status         = AccelerationStatus.DisabledByPolicy,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = Array.Empty<string>(),
                Reasons        = reasons,
                StatusSummary  = "DirectML is disabled while battery saver is on."
            };
        }

        reasons.Add($"GPU detected: {gpu.Name} ({gpu.Vendor})  -  DirectX 12 capable.");

        // Any one of the three locations is enough. A system copy of DirectML alone satisfies this
        // check, even with no bundled or app-private copy.
        bool directMlPresent =
            runtime.SystemDirectMlPresent ||
            runtime.AppPrivateDirectMlPresent ||
            runtime.BundledDirectMlPresent;

        if (!directMlPresent)
        {
            // The OS version alone decides whether the app offers the download. It sets both
            // CanInstallFromApp and the wording of the reason and summary.
            bool canDownload = runtime.IsWindows10v1903OrNewer;
            missing.Add("DirectML.dll");
            // onnxruntime.dll is listed only when the ONNX Runtime DirectML package is also
            // absent. With both absent, the list is "DirectML.dll" then "onnxruntime.dll".
            if (!runtime.OnnxRuntimeDirectMlPackagePresent)
                missing.Add("onnxruntime.dll");
            reasons.Add(canDownload
                ? "DirectML.dll not found  -  Lorsabex can download the app-private redistribution package."
                : "DirectML.dll not found. Windows 10 1903 or newer is required for the app-private redistributable.");
            return new AccelerationCapability
            {
                CapabilityId   = "directml-onnx",
                DisplayName    = "DirectML (ONNX GPU acceleration)",
                Vendor         = "Microsoft",
                BackendId      = "directml",
                Status         = AccelerationStatus.MissingAppComponent,
                CanInstallFromApp = canDownload,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = missing,
                Reasons        = reasons,
                StatusSummary  = canDownload
                    ? "DirectML runtime not found  -  Lorsabex can install the app component."
                    : "DirectML runtime not found  -  Windows 10 1903+ required."
            };
        }

        // A null version is shown as "unknown" rather than producing an empty value in the reason
        // text.
        reasons.Add($"DirectML.dll present (version: {runtime.DirectMlVersion ?? "unknown"}).");

        // DirectML is present but the ONNX Runtime provider is not. The status is still
        // MissingAppComponent, but unlike the branch above, CanInstallFromApp is false.
        if (!runtime.OnnxRuntimeDirectMlPackagePresent)
        {
            missing.Add("onnxruntime-directml-provider");
            // A specific failure reason from the runtime inventory is preferred, and the generic
            // sentence is used only when that reason is null.
            reasons.Add(runtime.OnnxRuntimeDirectMlProviderFailureReason ?? "ONNX Runtime DirectML provider factory is not available.");
            return new AccelerationCapability
            {
                CapabilityId   = "directml-onnx",
                DisplayName    = "DirectML (ONNX GPU acceleration)",
                Vendor         = "Microsoft",
                BackendId      = "directml",
                Status         = AccelerationStatus.MissingAppComponent,
                CanInstallFromApp = false,
                RequiresAdmin  = false,
                RequiresRestart = false,
                MissingComponents = missing,
                Reasons        = reasons,
                StatusSummary  = "DirectML detected; the ONNX Runtime DirectML provider is missing or incompatible with the app package."
            };
        }

        reasons.Add("DirectML and ONNX Runtime DirectML library detected.");

        // Only a DX12 GPU on acceptable power, with DirectML and the ONNX Runtime provider both
        // present, gets here, and it is still reported as unvalidated.
        return new AccelerationCapability
        {
            CapabilityId   = "directml-onnx",
            DisplayName    = "DirectML (ONNX GPU acceleration)",
            Vendor         = "Microsoft",
            BackendId      = "directml",
            Status         = AccelerationStatus.InstalledButUnvalidated,
            CanInstallFromApp = false,
            RequiresAdmin  = false,
            RequiresRestart = false,
            MissingComponents = Array.Empty<string>(),
            Reasons        = reasons,
            StatusSummary  = "DirectML detected; available for future ONNX acceleration. Validation pending."
        };
    }

    private static AccelerationCapability BuildIntelOpenVino(HardwareInventory hardware, RuntimeInventory runtime)
    {
        // Unlike the CUDA, Vulkan and DirectML gates, this scans every GPU and NPU adapter with
        // case-insensitive matching. An Intel adapter that is not the primary one therefore
        // counts, and no battery policy is applied.
        bool intelPresent = HasGpuVendor(hardware, "Intel") || HasNpuVendor(hardware, "Intel");
        var reasons = new List<string>();
        var missing = new List<string>();
        if (!intelPresent)
        {
            reasons.Add("No Intel GPU or Intel NPU detected.");
            return BuildUnsupported("intel-openvino", "Intel OpenVINO (ONNX evaluation)", "Intel", "openvino", reasons, "OpenVINO evaluation requires Intel CPU/GPU/NPU hardware; none detected.");
        }

        reasons.Add("Intel hardware detected.");
        // The provider and runtime checks below do not return early. Both can add entries, and the
        // status stays EvaluationOnly in every case.
        if (!runtime.OpenVinoProviderPresent)
        {
            missing.Add("onnxruntime_providers_openvino.dll");
            reasons.Add("ONNX Runtime OpenVINO provider DLL was not detected.");
        }
        if (!runtime.OpenVinoRuntimePresent)
        {
            missing.Add("OpenVINO runtime DLLs");
            reasons.Add("OpenVINO runtime DLLs were not detected.");
        }
        // The confirming reason is added only when neither of the two checks above added a missing
        // entry. For example, provider present and runtime absent leaves only "OpenVINO runtime
        // DLLs" in the missing list and skips this line.
        if (runtime.OpenVinoProviderPresent && runtime.OpenVinoRuntimePresent)
            reasons.Add("OpenVINO provider and runtime files were detected locally.");
        reasons.Add("OpenVINO execution is an evaluation track for ONNX-compatible dictation-adjacent models; it is not enabled for production dictation yet.");

        // The missing list is passed through even though the status does not depend on it, so the
        // caller can still see which files were absent.
        return BuildEvaluationOnly("intel-openvino", "Intel OpenVINO (ONNX evaluation)", "Intel", "openvino", reasons,
            "Intel hardware detected; OpenVINO is reported for evaluation only.", missing);
    }

    private static AccelerationCapability BuildAmdNativeGpu(HardwareInventory hardware, RuntimeInventory runtime)
    {
        // Any AMD GPU adapter counts, matched case-insensitively, not only the primary adapter.
        bool amdPresent = HasGpuVendor(hardware, "AMD");
        var reasons = new List<string>();
        var missing = new List<string>();
        if (!amdPresent)
        {
            reasons.Add("No AMD GPU detected.");
            // The backend id "amd-native" differs from the capability id "amd-rocm-migraphx", so a
            // lookup by one will not match the other.
            return BuildUnsupported("amd-rocm-migraphx", "AMD native GPU (ROCm/MIGraphX evaluation)", "AMD", "amd-native", reasons, "AMD-native GPU evaluation requires AMD GPU hardware; none detected.");
        }

        reasons.Add("AMD GPU detected.");
        // Uses the same independent two-check pattern as OpenVINO. Each absent piece adds one
        // missing entry and one reason, and neither check changes the final status.
        if (!runtime.MiGraphXProviderPresent)
        {
            missing.Add("onnxruntime_providers_migraphx.dll");
            reasons.Add("ONNX Runtime MIGraphX provider DLL was not detected.");
        }
        if (!runtime.RocmRuntimePresent)
        {
            missing.Add("ROCm/HIP or MIGraphX runtime DLLs");
            reasons.Add("ROCm/HIP or MIGraphX runtime DLLs were not detected.");
        }
        if (runtime.MiGraphXProviderPresent && runtime.RocmRuntimePresent)
            reasons.Add("MIGraphX provider and AMD runtime files were detected locally.");
        reasons.Add("ROCm/HIP/MIGraphX execution is not bundled or production-enabled; DirectML and Vulkan remain the supported AMD GPU paths.");

        return BuildEvaluationOnly("amd-rocm-migraphx", "AMD native GPU (ROCm/MIGraphX evaluation)", "AMD", "amd-native", reasons,
            "AMD GPU detected; AMD-native acceleration is reported for evaluation only.", missing);
    }

    private static AccelerationCapability BuildAmdRyzenAiNpu(HardwareInventory hardware, RuntimeInventory runtime)
    {
        // An NPU qualifies either by an AMD vendor string or by "Ryzen AI" in its name, both
        // case-insensitive. A name match alone is enough even when the vendor string differs.
        bool ryzenNpuPresent = hardware.NpuAdapters.Count > 0 &&
            hardware.NpuAdapters.Any(n => n.Vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase) || n.Name.Contains("Ryzen AI", StringComparison.OrdinalIgnoreCase));
        var reasons = new List<string>();
        var missing = new List<string>();
        if (!ryzenNpuPresent)
        {
            reasons.Add("No AMD Ryzen AI NPU detected.");
            return BuildUnsupported("amd-ryzen-ai-npu", "AMD Ryzen AI NPU (ONNX evaluation)", "AMD", "amd-npu", reasons, "AMD Ryzen AI NPU evaluation requires a detected Ryzen AI NPU.");
        }

        reasons.Add("AMD Ryzen AI NPU detected.");
        // Exactly one of these two reasons is added, because there is only one file to check here.
        if (!runtime.VitisAiProviderPresent)
        {
            missing.Add("onnxruntime_providers_vitisai.dll");
            reasons.Add("ONNX Runtime Vitis AI provider DLL was not detected.");
        }
        else
        {
            reasons.Add("Vitis AI provider DLL was detected locally.");
        }
        // Added whether or not the provider was found, so every detected-NPU record ends with this
        // limitation.
        reasons.Add("NPU execution is limited to future ONNX-compatible workloads until model compatibility, quantization, and fallback quality are proven.");

        return BuildEvaluationOnly("amd-ryzen-ai-npu", "AMD Ryzen AI NPU (ONNX evaluation)", "AMD", "amd-npu", reasons,
            "Ryzen AI NPU detected but not used for the current dictation model.", missing);
    }

    private static AccelerationCapability BuildQualcommQnn(HardwareInventory hardware, RuntimeInventory runtime)
    {
        // Any of four signals passes this gate. For example, an Arm64 operating system with no
        // Qualcomm adapter still qualifies, while a Qualcomm adapter on an x64 system also
        // qualifies.
        bool qualcommArmPresent = HasGpuVendor(hardware, "Qualcomm") || HasNpuVendor(hardware, "Qualcomm") ||
            string.Equals(hardware.ProcessArchitecture, "Arm64", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(hardware.OsArchitecture, "Arm64", StringComparison.OrdinalIgnoreCase);
        var reasons = new List<string>();
        var missing = new List<string>();
        if (!qualcommArmPresent)
        {
            reasons.Add("No Qualcomm GPU/NPU or Windows ARM64 architecture detected.");
            return BuildUnsupported("qualcomm-qnn", "Qualcomm QNN (Windows ARM64 evaluation)", "Qualcomm", "qnn", reasons, "QNN evaluation requires Qualcomm AI-PC hardware or a Windows ARM64 runtime.");
        }

        reasons.Add("Qualcomm or Windows ARM64 signal detected.");
        // Uses the same independent provider and runtime checks as the other evaluation builders,
        // with no early return.
        if (!runtime.QnnProviderPresent)
        {
            missing.Add("onnxruntime_providers_qnn.dll");
            reasons.Add("ONNX Runtime QNN provider DLL was not detected.");
        }
        if (!runtime.QnnRuntimePresent)
        {
            missing.Add("QNN runtime DLLs");
            reasons.Add("QNN runtime DLLs were not detected.");
        }
        if (runtime.QnnProviderPresent && runtime.QnnRuntimePresent)
            reasons.Add("QNN provider and runtime files were detected locally.");
        reasons.Add("QNN execution is a future evaluation track and is not enabled for production dictation.");

        return BuildEvaluationOnly("qualcomm-qnn", "Qualcomm QNN (Windows ARM64 evaluation)", "Qualcomm", "qnn", reasons,
            "Qualcomm/ARM64 capability is reported for evaluation only.", missing);
    }

    /// <summary>
    /// Produces a record with UnsupportedHardware and all three flags false. None of the four
    /// callers passes missingComponents, so the record always gets the empty array.
    /// </summary>
    private static AccelerationCapability BuildUnsupported(
        string capabilityId,
        string displayName,
        string vendor,
        string backendId,
        IReadOnlyList<string> reasons,
        string summary,
        IReadOnlyList<string>? missingComponents = null)
    {
        return new AccelerationCapability
        {
            CapabilityId = capabilityId,
            DisplayName = displayName,
            Vendor = vendor,
            BackendId = backendId,
            Status = AccelerationStatus.UnsupportedHardware,
            CanInstallFromApp = false,
            RequiresAdmin = false,
            RequiresRestart = false,
            MissingComponents = missingComponents ?? Array.Empty<string>(),
            Reasons = reasons,
            StatusSummary = summary
        };
    }

    /// <summary>
    /// Produces a record with EvaluationOnly and all three flags false, whatever files were found.
    /// Every caller passes its own missing list, which may be empty.
    /// </summary>
    private static AccelerationCapability BuildEvaluationOnly(
        string capabilityId,
        string displayName,
        string vendor,
        string backendId,
        IReadOnlyList<string> reasons,
        string summary,
        IReadOnlyList<string>? missingComponents = null)
    {
        return new AccelerationCapability
        {
            CapabilityId = capabilityId,
            DisplayName = displayName,
            Vendor = vendor,
            BackendId = backendId,
            Status = AccelerationStatus.EvaluationOnly,
            CanInstallFromApp = false,
            RequiresAdmin = false,
            RequiresRestart = false,
            MissingComponents = missingComponents ?? Array.Empty<string>(),
            Reasons = reasons,
            StatusSummary = summary
        };
    }

    /// <summary>
    /// Scans every GPU adapter with case-insensitive vendor matching. An empty adapter list gives
    /// false.
    /// </summary>
    private static bool HasGpuVendor(HardwareInventory hardware, string vendor)
        => hardware.GpuAdapters.Any(g => g.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The NPU counterpart of HasGpuVendor. It also returns false for an empty adapter list.
    /// </summary>
    private static bool HasNpuVendor(HardwareInventory hardware, string vendor)
        => hardware.NpuAdapters.Any(n => n.Vendor.Equals(vendor, StringComparison.OrdinalIgnoreCase));
}
