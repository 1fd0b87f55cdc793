using Lorsabex.Core.Asr;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Immutable live diagnostics snapshot. This is intentionally distinct from a saved CPU/GPU
/// preference: it describes what was observed for the active local engine at a point in time.
/// </summary>
public sealed record AccelerationLiveRuntimeState
{
    /// <summary>
    /// Backend observed running, which can differ from the saved CPU/GPU preference.
    /// </summary>
    public required string ActualBackendId { get; init; }

    /// <summary>
    /// Optional, so it may stay at its default.
    /// </summary>
    public BackendRuntimeDetails RuntimeDetails { get; init; }

    public required DateTimeOffset CapturedAt { get; init; }
}
