/*
 * Holds one benchmark timing result as an immutable record: required backend identifiers and
 * millisecond timings, plus optional adapter, CUDA and runtime details that stay null when not
 * supplied.
 */
namespace Lorsabex.Core.Acceleration;

public sealed record BenchmarkTimingSample
{
    public required string BackendId { get; init; }

    public required string ActualBackendId { get; init; }

    public required long TotalMs { get; init; }

    public required long InitializationMs { get; init; }

    public required long ProcessingMs { get; init; }

    public required double RealTimeFactor { get; init; }

    /// <summary>
    /// An initializer that leaves this unset gets "measured", and RunNumber starts at 1.
    /// </summary>
    public string SamplePhase { get; init; } = "measured";

    public int RunNumber { get; init; } = 1;

    public long? StopToPasteMs { get; init; }

    /// <summary>
    /// A sample built without either stop-to-paste field reads as null with "not-measured".
    /// </summary>
    public string StopToPasteMeasurement { get; init; } = "not-measured";

    public string? AdapterName { get; init; }

    public string? AdapterVendor { get; init; }

    public string? AdapterVendorId { get; init; }

    public string? AdapterDeviceId { get; init; }

    public string? AdapterDriverVersion { get; init; }

    public long? AdapterDedicatedVramBytes { get; init; }

    public int? CudaDeviceOrdinal { get; init; }

    public string? CudaComputeCapability { get; init; }

    public string? RuntimeVersion { get; init; }

    /// <summary>
    /// Starts as "unknown" unless set, with a null reason.
    /// </summary>
    public string AdapterBindingProofState { get; init; } = "unknown";

    public string? AdapterBindingProofReason { get; init; }
}
