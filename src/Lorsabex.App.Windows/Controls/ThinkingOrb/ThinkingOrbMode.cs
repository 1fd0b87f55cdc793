/*
 * The six animation shapes the thinking orb can take, from Orbits to Morph.
 */
namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

internal enum ThinkingOrbMode
{
    Orbits,
    Globe,
    Rubik,
    Wave,
    Ribbon,
    Morph
}
