/*
 * Records which acceleration runtimes and execution providers were found, grouped by family, as
 * init-only values. Required members must be supplied by every creator; the others default to
 * false or null, and CudaSource to "not-present", so a family left unset reads as absent. Most
 * families pair presence flags with optional file paths and version strings.
 */
using System;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Immutable snapshot of installed acceleration runtimes.
/// </summary>
public sealed class RuntimeInventory
{
    // ── Windows version ──
    public required Version WindowsVersion { get; init; }
    /// <summary>
    /// Stored independently of WindowsVersion, so whoever builds the snapshot must keep the two
    /// consistent.
    /// </summary>
    public required bool IsWindows10v1903OrNewer { get; init; }

    // ── DirectML ──
    public required bool SystemDirectMlPresent { get; init; }
    public required bool AppPrivateDirectMlPresent { get; init; }
    /// <summary>
    /// Unlike the system and app-private flags, this one is optional and defaults to false.
    /// </summary>
    public bool BundledDirectMlPresent { get; init; }
    public required string DirectMlVersion { get; init; }

    // ── ONNX Runtime DirectML provider ──
    public required bool OnnxRuntimeDirectMlPackagePresent { get; init; }
    /// <summary>
    /// Null when no provider failure was recorded.
    /// </summary>
    public string? OnnxRuntimeDirectMlProviderFailureReason { get; init; }
    public required string OnnxRuntimeVersion { get; init; }

    // ── Vulkan ──
    public required bool SystemVulkanPresent { get; init; }

    // ── CUDA ──
    public required bool NvCudaPresent { get; init; }
    public bool AppPrivateCudaPresent { get; init; }
    public bool BundledCudaPresent { get; init; }
    /// <summary>
    /// Optional and false by default, while the cuBLAS flags are required.
    /// </summary>
    public bool CudartPresent { get; init; }
    public required bool CublasPresent { get; init; }
    public required bool CublasLtPresent { get; init; }
    public string? NvCudaPath { get; init; }
    public string? CudartPath { get; init; }
    public string? CublasPath { get; init; }
    public string? CublasLtPath { get; init; }
    public string? NvCudaVersion { get; init; }
    public string? CudartVersion { get; init; }
    public string? CublasVersion { get; init; }
    public string? CublasLtVersion { get; init; }
    /// <summary>
    /// Stays "not-present" unless the creator sets a source.
    /// </summary>
    public string CudaSource { get; init; } = "not-present";

    // ── OpenVINO / GenAI ──
    public bool OpenVinoProviderPresent { get; init; }
    public bool OpenVinoRuntimePresent { get; init; }
    public string? OpenVinoProviderPath { get; init; }
    public string? OpenVinoRuntimePath { get; init; }
    public string? OpenVinoProviderVersion { get; init; }
    public string? OpenVinoRuntimeVersion { get; init; }

    // ── Vitis AI ──
    public bool VitisAiProviderPresent { get; init; }
    public string? VitisAiProviderPath { get; init; }
    public string? VitisAiProviderVersion { get; init; }

    // ── MIGraphX ──
    public bool MiGraphXProviderPresent { get; init; }
    /// <summary>
    /// The ROCm runtime flag is kept separate from the MIGraphX provider flag, so either can be
    /// present without the other.
    /// </summary>
    public bool RocmRuntimePresent { get; init; }
    public string? MiGraphXProviderPath { get; init; }
    public string? RocmRuntimePath { get; init; }
    public string? MiGraphXProviderVersion { get; init; }
    public string? RocmRuntimeVersion { get; init; }

    // ── QNN / QAIRT ──
    public bool QnnProviderPresent { get; init; }
    /// <summary>
    /// The QNN runtime flag is likewise independent of the QNN provider flag.
    /// </summary>
    public bool QnnRuntimePresent { get; init; }
    public string? QnnProviderPath { get; init; }
    public string? QnnRuntimePath { get; init; }
    public string? QnnProviderVersion { get; init; }
    public string? QnnRuntimeVersion { get; init; }
}
