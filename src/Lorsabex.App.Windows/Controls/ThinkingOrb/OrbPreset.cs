/*
 * Pairs an orb mode with a base speed and a read-only set of named numeric options.
 */
namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

internal sealed record OrbPreset(
    ThinkingOrbMode Mode,
    double BaseSpeed,
    IReadOnlyDictionary<string, double> Options);
