namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

// Maps an orb state to its animation mode; small orbs get sparser fields so dots stay legible.
internal static class OrbPresetCatalog
{
    private const int CompactSize = 32;
    private static readonly IReadOnlyDictionary<string, double> Defaults = new Dictionary<string, double>();

    internal static OrbPreset Resolve(ThinkingOrbState state, int size)
    {
        var compact = size <= CompactSize;
        return state switch
        {
            ThinkingOrbState.Working => new(ThinkingOrbMode.Orbits, 1, compact ? Options(("orbitN", 8), ("ghostN", 24)) : Defaults),
            ThinkingOrbState.Searching => new(ThinkingOrbMode.Globe, 1, compact ? Options(("latRings", 11), ("lonDensity", 28)) : Defaults),
            ThinkingOrbState.Solving => new(ThinkingOrbMode.Rubik, 1, compact ? Options(("latRings", 11), ("lonDensity", 28)) : Defaults),
            ThinkingOrbState.Listening => new(ThinkingOrbMode.Wave, 1, compact ? Options(("rings", 11), ("lonDensity", 28)) : Defaults),
            ThinkingOrbState.Composing => new(ThinkingOrbMode.Ribbon, 1, compact ? Options(("ghostN", 90), ("segs", 60)) : Defaults),
            ThinkingOrbState.Shaping => new(ThinkingOrbMode.Morph, 1, Defaults),
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
        };
    }

    private static IReadOnlyDictionary<string, double> Options(params (string Key, double Value)[] values) =>
        values.ToDictionary(value => value.Key, value => value.Value);
}
