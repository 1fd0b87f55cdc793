/*
 * Holds every fact about the app, OS, ONNX Runtime, DirectML, CUDA and Vulkan libraries, and the
 * primary and selected GPU adapters that identifies one validation result. Build copies these
 * facts from a hardware inventory, a runtime inventory and an optional adapter.
 * GetStoragePartition hashes the serialized record into a short folder-style name. Because it is a
 * record, two keys are equal only when every property is equal.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Exact identity of a hardware, runtime, application, and benchmark-contract tuple.
/// Any material change creates a new key.
/// </summary>
public sealed record ValidationCacheKey
{
    /// <summary>
    /// The schema version is serialized with the other properties, so raising it gives every
    /// existing key a new storage partition.
    /// </summary>
    public const int CurrentSchemaVersion = 11;

    /// <summary>
    /// Keys created with an object initializer get the current version unless it is overridden;
    /// Build also sets it explicitly.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string AppVersion { get; init; }
    public string? OsBuild { get; init; }
    public string? ProcessArchitecture { get; init; }
    public string? OsArchitecture { get; init; }
    public string? OnnxRuntimeVersion { get; init; }
    public string? DirectMlVersion { get; init; }
    public bool SystemDirectMlPresent { get; init; }
    public bool AppPrivateDirectMlPresent { get; init; }
    public bool BundledDirectMlPresent { get; init; }

    /// <summary>Primary GPU cache dimensions.</summary>
    public string? GpuAdapterName { get; init; }
    public string? GpuVendor { get; init; }
    public string? GpuVendorId { get; init; }
    public string? GpuDeviceId { get; init; }
    public string? GpuDriverVersion { get; init; }

    /// <summary>Exact evaluated adapter, including its local instance key.</summary>
    public string? SelectedGpuAdapterName { get; init; }
    public string? SelectedGpuVendor { get; init; }
    public string? SelectedGpuVendorId { get; init; }
    public string? SelectedGpuDeviceId { get; init; }
    public string? SelectedGpuDriverVersion { get; init; }
    /// <summary>
    /// The primary GPU fields have no instance key, so two identical cards can be told apart only
    /// through the selected adapter fields.
    /// </summary>
    public string? SelectedGpuLocalInstanceKey { get; init; }

    public bool NvCudaPresent { get; init; }
    public bool AppPrivateCudaPresent { get; init; }
    public bool BundledCudaPresent { get; init; }
    public bool CudartPresent { get; init; }
    public bool CublasPresent { get; init; }
    public bool CublasLtPresent { get; init; }
    public string? CudaSource { get; init; }
    /// <summary>
    /// Paths are part of the key, so moving a CUDA library to another folder gives a different key
    /// even when every version string matches.
    /// </summary>
    public string? NvCudaPath { get; init; }
    public string? CudartPath { get; init; }
    public string? CublasPath { get; init; }
    public string? CublasLtPath { get; init; }
    public string? NvCudaVersion { get; init; }
    public string? CudartVersion { get; init; }
    public string? CublasVersion { get; init; }
    public string? CublasLtVersion { get; init; }
    public bool SystemVulkanPresent { get; init; }

    /// <summary>Optional local provider.</summary>
    public string? ProviderId { get; init; }
    /// <summary>
    /// Build never sets the provider fields, the model fields or BenchmarkEvidenceVersion. They
    /// stay null unless a caller sets them with an initializer or a with-expression, and null
    /// values still take part in equality and serialization.
    /// </summary>
    public string? ProviderRuntimeVersion { get; init; }
    public string? ProviderDeviceId { get; init; }
    public string? ModelId { get; init; }
    public string? ModelArtifactVersion { get; init; }
    public string? ModelArtifactSha256 { get; init; }
    public int? BenchmarkEvidenceVersion { get; init; }

    public static ValidationCacheKey Build(
        string appVersion,
        HardwareInventory hardware,
        RuntimeInventory runtime,
        HardwareAdapter? selectedAdapter = null)
    {
        // When the inventory has no primary GPU, all five Gpu fields are null. Omitting
        // selectedAdapter likewise leaves every SelectedGpu field null.
        HardwareAdapter? primaryGpu = hardware.PrimaryGpu;
        return new ValidationCacheKey
        {
            SchemaVersion = CurrentSchemaVersion,
            AppVersion = appVersion,
            OsBuild = hardware.OsBuild,
            ProcessArchitecture = hardware.ProcessArchitecture,
            OsArchitecture = hardware.OsArchitecture,
            OnnxRuntimeVersion = runtime.OnnxRuntimeVersion,
            DirectMlVersion = runtime.DirectMlVersion,
            SystemDirectMlPresent = runtime.SystemDirectMlPresent,
            AppPrivateDirectMlPresent = runtime.AppPrivateDirectMlPresent,
            BundledDirectMlPresent = runtime.BundledDirectMlPresent,
            GpuAdapterName = primaryGpu?.Name,
            GpuVendor = primaryGpu?.Vendor,
            GpuVendorId = primaryGpu?.VendorId,
            GpuDeviceId = primaryGpu?.DeviceId,
            GpuDriverVersion = primaryGpu?.DriverVersion,
            SelectedGpuAdapterName = selectedAdapter?.Name,
            SelectedGpuVendor = selectedAdapter?.Vendor,
            SelectedGpuVendorId = selectedAdapter?.VendorId,
            SelectedGpuDeviceId = selectedAdapter?.DeviceId,
            SelectedGpuDriverVersion = selectedAdapter?.DriverVersion,
            SelectedGpuLocalInstanceKey = selectedAdapter?.LocalInstanceKey,
            NvCudaPresent = runtime.NvCudaPresent,
            AppPrivateCudaPresent = runtime.AppPrivateCudaPresent,
            BundledCudaPresent = runtime.BundledCudaPresent,
            CudartPresent = runtime.CudartPresent,
            CublasPresent = runtime.CublasPresent,
            CublasLtPresent = runtime.CublasLtPresent,
            CudaSource = runtime.CudaSource,
            NvCudaPath = runtime.NvCudaPath,
            CudartPath = runtime.CudartPath,
            CublasPath = runtime.CublasPath,
            CublasLtPath = runtime.CublasLtPath,
            NvCudaVersion = runtime.NvCudaVersion,
            CudartVersion = runtime.CudartVersion,
            CublasVersion = runtime.CublasVersion,
            CublasLtVersion = runtime.CublasLtVersion,
            SystemVulkanPresent = runtime.SystemVulkanPresent,
        };
    }

    /// <summary>Short stable storage partition derived from the full serialized key.</summary>
    public string GetStoragePartition()
    {
        // Default serializer options are used, so the JSON property names become part of the
        // hashed bytes, and renaming a property changes the partition even when its values are
        // unchanged.
        byte[] canonicalKey = JsonSerializer.SerializeToUtf8Bytes(this);
        // SHA-256 always yields 32 bytes, whatever the length of the JSON.
        byte[] hash = SHA256.HashData(canonicalKey);
        // The 32 bytes become 64 uppercase hex characters. They are lowercased, and the first 24
        // are kept, which is 12 bytes or 96 bits of the hash.
        return Convert.ToHexString(hash).ToLowerInvariant()[..24];
    }
}
