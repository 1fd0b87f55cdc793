/*
 * The six public states the thinking orb can show, such as working, searching or composing.
 */
namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

public enum ThinkingOrbState
{
    Working,
    Searching,
    Solving,
    Listening,
    Composing,
    Shaping
}
