/*
 * Holds one immutable snapshot of which hardware-acceleration runtime components were found, with
 * their sources, file paths, versions and a DirectML provider failure reason. Every property is
 * init-only, so values are fixed once the object is built and a changed copy needs a
 * with-expression.
 */
namespace Lorsabex.Core.Acceleration;

/// <summary>
/// As a sealed record, two instances are equal when every property matches.
/// </summary>
public sealed record RuntimeComponentDiagnostics
{
    public bool SystemDirectMlPresent { get; init; }
    public bool AppPrivateDirectMlPresent { get; init; }
    public bool BundledDirectMlPresent { get; init; }
    /// <summary>
    /// Starts as "not-present" unless set at construction; the string properties without an
    /// initializer start as null.
    /// </summary>
    public string DirectMlSource { get; init; } = "not-present";
    public bool OnnxRuntimeDirectMlPackagePresent { get; init; }
    /// <summary>
    /// Stays null unless set.
    /// </summary>
    public string OnnxRuntimeDirectMlProviderFailureReason { get; init; }
    public bool SystemVulkanPresent { get; init; }
    public bool NvCudaPresent { get; init; }
    public bool AppPrivateCudaPresent { get; init; }
    public bool BundledCudaPresent { get; init; }
    /// <summary>
    /// Each CUDA library flag is separate from CudaSource, and nothing here keeps them consistent.
    /// </summary>
    public bool CudartPresent { get; init; }
    public bool CublasPresent { get; init; }
    public bool CublasLtPresent { get; init; }
    /// <summary>
    /// Uses the same "not-present" default as DirectMlSource.
    /// </summary>
    public string CudaSource { get; init; } = "not-present";
    /// <summary>
    /// All path and version strings are null unless set.
    /// </summary>
    public string NvCudaPath { get; init; }
    public string CudartPath { get; init; }
    public string CublasPath { get; init; }
    public string CublasLtPath { get; init; }
    public string NvCudaVersion { get; init; }
    public string CudartVersion { get; init; }
    public string CublasVersion { get; init; }
    public string CublasLtVersion { get; init; }
    public string DirectMlVersion { get; init; }
    public string OnnxRuntimeVersion { get; init; }
    /// <summary>
    /// OpenVINO, MIGraphX and QNN each pair a provider flag with a runtime flag, while Vitis AI has
    /// only provider fields.
    /// </summary>
    public bool OpenVinoProviderPresent { get; init; }
    public bool OpenVinoRuntimePresent { get; init; }
    public string OpenVinoProviderPath { get; init; }
    public string OpenVinoRuntimePath { get; init; }
    public string OpenVinoProviderVersion { get; init; }
    public string OpenVinoRuntimeVersion { get; init; }
    public bool VitisAiProviderPresent { get; init; }
    public string VitisAiProviderPath { get; init; }
    public string VitisAiProviderVersion { get; init; }
    public bool MiGraphXProviderPresent { get; init; }
    public bool RocmRuntimePresent { get; init; }
    public string MiGraphXProviderPath { get; init; }
    public string RocmRuntimePath { get; init; }
    public string MiGraphXProviderVersion { get; init; }
    public string RocmRuntimeVersion { get; init; }
    public bool QnnProviderPresent { get; init; }
    public bool QnnRuntimePresent { get; init; }
    public string QnnProviderPath { get; init; }
    public string QnnRuntimePath { get; init; }
    public string QnnProviderVersion { get; init; }
    /// <summary>
    /// Null unless set, like the other version strings.
    /// </summary>
    public string QnnRuntimeVersion { get; init; }
}
