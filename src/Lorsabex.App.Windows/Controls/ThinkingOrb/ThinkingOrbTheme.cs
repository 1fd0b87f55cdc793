/*
 * Picks the orb's colour theme: Auto, or forced Light or Dark.
 */
namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

public enum ThinkingOrbTheme
{
    Auto,
    Light,
    Dark
}
