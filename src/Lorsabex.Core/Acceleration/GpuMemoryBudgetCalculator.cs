using System;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Computes a conservative, explainable GPU memory budget for model fit and admission.
/// Integrated GPUs share system memory; discrete GPUs have dedicated VRAM. The budget is
/// clamped to the provider allocation limit when one is known.
/// Pure functions — no side effects, no I/O.
/// </summary>
public static class GpuMemoryBudgetCalculator
{
    /// <summary>
    /// The product 1,073,741,824 still fits in an int. The 4L in the reserve below keeps that
    /// multiplication in long.
    /// </summary>
    private const long OneGiB = 1024 * 1024 * 1024;

    /// <summary>
    /// Minimum system RAM (bytes) reserved for OS and other processes on an integrated GPU.
    /// </summary>
    private const long MinimumSystemReserveBytes = 4L * OneGiB;

    /// <summary>
    /// The result's reservable bytes are never negative. The provider limit can only lower the
    /// hardware-derived budget, never raise it.
    /// </summary>
    public static GpuMemoryBudget Calculate(
        HardwareAdapter adapter,
        long totalSystemMemoryBytes,
        long? availableSystemMemoryBytes,
        long? providerAllocationLimitBytes = null)
    {
        // ── 1. Determine integration kind ───────────────────────────────────
        var integration = adapter.IsIntegrated switch
        {
            true => GpuIntegrationKind.Integrated,
            false => GpuIntegrationKind.Discrete,
            null => GpuIntegrationKind.Unknown
        };

        // ── 2. Base budget from hardware type ───────────────────────────────
        long baseBudget = integration switch
        {
            GpuIntegrationKind.Integrated => CalculateIntegratedBudget(
                adapter.SharedSystemMemoryBytes, totalSystemMemoryBytes, availableSystemMemoryBytes),
            GpuIntegrationKind.Discrete => CalculateDiscreteBudget(
                adapter.DedicatedVramBytes),
            _ => CalculateUncertainBudget(
                adapter.DedicatedVramBytes, availableSystemMemoryBytes)
        };

        // ── 3. Clamp to provider allocation limit when known ────────────────
        var safeBudget = baseBudget;
        // A zero or negative limit is treated as unknown, so it cannot force the budget to zero.
        if (providerAllocationLimitBytes.HasValue && providerAllocationLimitBytes.Value > 0)
        {
            safeBudget = Math.Min(safeBudget, providerAllocationLimitBytes.Value);
        }

        // Only dedicated memory and the final budget are floored at zero. Shared memory is passed
        // through as reported, including null. Unknown classification always yields low confidence
        // and a measured-probe requirement.
        return new GpuMemoryBudget
        {
            IntegrationKind = integration,
            IntegrationSource = adapter.IntegrationClassificationSource ?? "unavailable",
            IntegrationConfidence = adapter.IntegrationClassificationConfidence ?? "low",
            DedicatedMemoryBytes = Math.Max(0, adapter.DedicatedVramBytes),
            SharedSystemMemoryBytes = adapter.SharedSystemMemoryBytes,
            AvailableSystemMemoryBytes = availableSystemMemoryBytes,
            ProviderAllocationLimitBytes = providerAllocationLimitBytes,
            ConservativeReservableBytes = Math.Max(0, safeBudget),
            BudgetSource = integration switch
            {
                GpuIntegrationKind.Integrated => "shared-memory-and-available-system-memory",
                GpuIntegrationKind.Discrete => "dedicated-memory-minus-safety-reserve",
                _ => "uncertain-classification-conservative-estimate"
            },
            BudgetConfidence = integration == GpuIntegrationKind.Unknown ? "low" : "medium",
            RequiresMeasuredProbe = integration == GpuIntegrationKind.Unknown,
        };
    }

    /// <summary>
    /// Discrete GPU: use dedicated VRAM minus reserve for desktop/UI. The 512 MiB or 10 % is
    /// the minimum reserve to leave space for the display driver and compositor overhead.
    /// </summary>
    private static long CalculateDiscreteBudget(long dedicatedBytes)
    {
        // Adapters reporting no dedicated memory get no budget instead of a negative one.
        if (dedicatedBytes <= 0) return 0;
        // 8 GiB gives a reserve of max(512 MiB, ~819 MiB), leaving ~7.2 GiB. 4 GiB gives a 512 MiB
        // reserve, leaving 3.5 GiB. At 512 MiB or less the floor below returns 0.
        var reserve = Math.Max(512L * 1024 * 1024, dedicatedBytes / 10);
        return Math.Max(0, dedicatedBytes - reserve);
    }

    /// <summary>
    /// Integrated GPU: the smallest of half the shared system memory, half the available RAM,
    /// and the available RAM left after reserving memory for the OS and other processes.
    ///
    /// The reserve is whichever is larger: 4 GiB minimum or 25 % of <c>totalSystemMemoryBytes</c>.
    /// </summary>
    private static long CalculateIntegratedBudget(
        long? sharedBytes,
        long totalSystemBytes,
        long? availableSystemBytes)
    {
        // Unknown or non-positive shared or available memory gives 0, not a guess.
        if (sharedBytes is not > 0 || availableSystemBytes is not > 0)
            return 0;

        // Example: total 16 GiB, available 12 GiB, shared 8 GiB. The reserve is 4 GiB and
        // reservable is 8 GiB, so the result is min(4, 6, 8) = 4 GiB. Above 16 GiB total, the 25 %
        // term dominates.
        var systemReserve = Math.Max(MinimumSystemReserveBytes, totalSystemBytes / 4);
        var reservableSystem = Math.Max(0, availableSystemBytes.Value - systemReserve);
        var sharedHalf = sharedBytes.Value / 2;
        var availableHalf = availableSystemBytes.Value / 2;
        return Math.Min(sharedHalf, Math.Min(availableHalf, reservableSystem));
    }

    /// <summary>
    /// Uncertain classification: conservative estimate from both dedicated and system memory.
    /// </summary>
    private static long CalculateUncertainBudget(long dedicatedBytes, long? availableSystemBytes)
    {
        // Both sources must be known and positive, otherwise the minimum is 0. Example: 8 GiB
        // dedicated and 16 GiB available gives min(4, 4) = 4 GiB.
        var fromDedicated = dedicatedBytes > 0 ? dedicatedBytes / 2 : 0;
        var fromSystem = availableSystemBytes is > 0 ? availableSystemBytes.Value / 4 : 0L;
        return Math.Min(fromDedicated, fromSystem);
    }
}
