/*
 * Turns the provider descriptors reported by the Windows runtime inventory into engine factories
 * and validation probes for a production registry. Only production-maturity descriptors are kept.
 * Each one is wrapped in its own provider factory, and one probe is built per distinct provider
 * id, sharing the caller's validation and model-load services. A provider factory first screens a
 * model by engine id, maturity and availability, then by the runtime libraries and GPU adapters
 * its provider needs. It then creates a whisper.cpp or sherpa-onnx engine bound to the requested
 * provider id.
 */
using System;
using System.Linq;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>Creates provider-specific Whisper/whisper.cpp or sherpa-onnx runners.</summary>
public sealed class WindowsTranscriptionProviderFactory : ITranscriptionProviderFactory
{
    public WindowsTranscriptionProviderFactory(ProviderDescriptor descriptor)
    {
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
    }

    public ProviderDescriptor Descriptor { get; }

    public bool IsCompatible(ModelMetadata model, HardwareInventory hardware, RuntimeInventory runtime)
    {
        // A descriptor that is not production, has an unavailable reason, or does not list the
        // model's engine id (compared ignoring case) rules the model out before any hardware is
        // checked.
        if (!Descriptor.CompatibleEngineIds.Contains(model.EngineId, StringComparer.OrdinalIgnoreCase)
            || Descriptor.Maturity != ProviderMaturity.Production
            || Descriptor.UnavailableReason != null)
        {
            return false;
        }

        // Provider ids are matched exactly here, and any id other than these four is incompatible.
        // For example, "cuda" needs all four CUDA runtime flags and an NVIDIA adapter. "directml"
        // needs the ONNX Runtime DirectML package, any one of three DirectML sources, and a
        // DX12-capable adapter.
        return Descriptor.ProviderId switch
        {
            "cpu" => true,
            "cuda" => runtime.NvCudaPresent && runtime.CudartPresent
                && runtime.CublasPresent && runtime.CublasLtPresent
                && hardware.GpuAdapters.Any(IsNvidia),
            "vulkan" => runtime.SystemVulkanPresent && hardware.GpuAdapters.Count > 0,
            "directml" => runtime.OnnxRuntimeDirectMlPackagePresent
                && (runtime.SystemDirectMlPresent
                    || runtime.AppPrivateDirectMlPresent
                    || runtime.BundledDirectMlPresent)
                && hardware.GpuAdapters.Any(adapter => adapter.SupportsDx12),
            _ => false
        };
    }

    public IAsrEngine Create(ModelMetadata model, string requestedProviderId)
    {
        // Create checks the provider and engine match again, so a factory never builds an engine
        // for a provider other than its own; both comparisons ignore case.
        if (!string.Equals(Descriptor.ProviderId, requestedProviderId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"Factory '{Descriptor.ProviderId}' cannot create provider '{requestedProviderId}'.",
                nameof(requestedProviderId));
        }

        if (!Descriptor.CompatibleEngineIds.Contains(model.EngineId, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"Provider '{requestedProviderId}' is incompatible with engine '{model.EngineId}'.",
                nameof(model));
        }

        // For example, a whisper-cpp model requested on "vulkan" gets a GPU-preferring engine
        // bound to the vulkan backend, while "cpu" turns GPU preference off. sherpa-onnx receives
        // the provider id only through its runtime options.
        return model.EngineId switch
        {
            "whisper-cpp" => new WhisperCppEngine(
                preferGpu: requestedProviderId != "cpu",
                requestedBackendId: requestedProviderId),
            "sherpa-onnx" => new SherpaOnnxEngine(new AsrEngineRuntimeOptions
            {
                BackendId = requestedProviderId
            }),
            _ => throw new NotSupportedException(
                $"Provider '{requestedProviderId}' has no production engine factory.")
        };
    }

    /// <summary>
    /// Matches an adapter by vendor name or by vendor id 10DE, both ignoring case.
    /// </summary>
    private static bool IsNvidia(HardwareAdapter adapter)
        => string.Equals(adapter.Vendor, "NVIDIA", StringComparison.OrdinalIgnoreCase)
        || string.Equals(adapter.VendorId, "10DE", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Single Windows wiring point for production transcription providers.</summary>
public static class WindowsProductionProviderRegistryFactory
{
    public static IProductionProviderRegistry Create(
        HardwareInventory hardware,
        RuntimeInventory runtime,
        IBackendValidationService validationService,
        IModelLoadProbeService modelLoadProbeService)
    {
        WindowsProviderRuntimeInventory inventory = new();
        ProviderDescriptor[] productionDescriptors = inventory.GetProviders(hardware, runtime)
            .Where(provider => provider.Maturity == ProviderMaturity.Production)
            .ToArray();

        ITranscriptionProviderFactory[] factories = productionDescriptors
            .Select(descriptor => (ITranscriptionProviderFactory)new WindowsTranscriptionProviderFactory(descriptor))
            .ToArray();

        // Descriptors sharing a provider id, ignoring case, get a single probe, while factories
        // stay one per descriptor.
        ITranscriptionProviderProbe[] probes = productionDescriptors
            .Select(static descriptor => descriptor.ProviderId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(providerId => (ITranscriptionProviderProbe)new WindowsTranscriptionProviderProbe(
                providerId,
                validationService,
                modelLoadProbeService))
            .ToArray();

        // The registry receives the same inventory instance that produced the descriptors.
        return new ProductionProviderRegistry(inventory, factories, probes);
    }
}
