namespace Lorsabex.Core.Asr;

/// <summary>
/// Optional engine identity contract. Legacy decoders may expose no backend
/// identity; strategy orchestration treats that as a bounded unknown state.
/// </summary>
public interface IBackendAwareAsrEngine
{
    /// <summary>
    /// Requested and actual ids can differ; null in either is the unknown state described above.
    /// </summary>
    string? RequestedBackendId { get; }
    string? ActualBackendId { get; }
}
