/*
 * Holds the runtime conditions a Gemma model setup is expected to meet, as an immutable record
 * with init-only properties. Most strings default to empty; the adapter id, architecture and
 * quantization have non-empty defaults. Numeric minimums default to zero and the CPU-fallback flag
 * to false.
 */
using System.Collections.Generic;

namespace Lorsabex.Core.Asr.Models;

public record GemmaRuntimeRequirements
{
    public string AdapterId { get; init; } = "windows-transformers";
    public string RuntimePackageVersion { get; init; } = string.Empty;
    public string RuntimePackageSha256 { get; init; } = string.Empty;
    public string ExpectedArchitecture { get; init; } = "Gemma4ForConditionalGeneration";
    public string ExpectedQuantization { get; init; } = "none";
    public string ExpectedKernel { get; init; } = string.Empty;
    public string ExpectedAttentionBackend { get; init; } = string.Empty;
    public string RequiredVllmVersion { get; init; } = string.Empty;
    public string MinimumWslVersion { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public List<string> SupportedDistributions { get; init; } = [];
    public double MinimumComputeCapability { get; init; }
    public long MinimumGpuMemoryBytes { get; init; }
    public long RequiredFreeGpuHeadroomBytes { get; init; }
    public long MinimumWslRamBytes { get; init; }
    public long MinimumWslSwapBytes { get; init; }
    public bool ProhibitCpuFallback { get; init; }
}
