/*
 * Time source for the thinking orb: Elapsed gives running time, and tick callbacks are added with
 * Register and removed with Unregister.
 */
namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

internal interface IThinkingOrbClock
{
    TimeSpan Elapsed { get; }

    void Register(Action tick);

    void Unregister(Action tick);
}
