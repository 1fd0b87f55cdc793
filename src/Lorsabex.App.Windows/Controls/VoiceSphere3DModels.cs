/*
 * Immutable records for a 3D voice sphere: a command whose optional fields all default to null, so
 * a sender sets only those its Type needs, a per-object state list it can carry, and internal
 * audio features with a shared reset value.
 */
namespace Lorsabex.App.Windows.Controls;

public sealed record VoiceSphere3DCommand(
    string Type,
    string ContractVersion = "1.0",
    string? SceneId = null,
    string? ObjectId = null,
    string? TargetId = null,
    string? RegionId = null,
    string? State = null,
    string? Status = null,
    double? Level = null,
    double? Volume = null,
    double? Speed = null,
    double? Tonality = null,
    double? Activity = null,
    bool? Enabled = null,
    bool? Peak = null,
    string? Animation = null,
    string? Preset = null,
    bool? Animated = null,
    IReadOnlyList<VoiceSphere3DObjectState>? Objects = null);

public sealed record VoiceSphere3DObjectState(string Id, string RegionId, bool Selected, string Status);

internal sealed record VoiceSphere3DAudioFeatures(double Volume, double Speed, double Tonality, double Activity, string State, bool Peak, bool Enabled)
{
    /// <summary>
    /// Built once and shared; positional record properties are init-only, so callers can reuse this
    /// instance without copying it.
    /// </summary>
    public static VoiceSphere3DAudioFeatures Reset { get; } = new(0, 0, .5, 0, "ready", false, false);
}
