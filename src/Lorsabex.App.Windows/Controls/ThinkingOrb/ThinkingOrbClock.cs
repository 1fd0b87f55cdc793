/*
 * Keeps one stopwatch and a set of tick callbacks. It hooks CompositionTarget.Rendering only while
 * the set is non-empty, so every subscribed orb reads the same Elapsed on each frame.
 */
using System.Diagnostics;
using System.Windows.Media;

namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

// One shared CompositionTarget clock drives every subscribed orb.
internal sealed class ThinkingOrbClock : IThinkingOrbClock
{
    internal static ThinkingOrbClock Shared { get; } = new();
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly HashSet<Action> _subscribers = [];
    private bool _attached;

    public TimeSpan Elapsed => _stopwatch.Elapsed;
    internal int SubscriberCount => _subscribers.Count;
    internal bool IsRenderingAttached => _attached;

    public void Register(Action tick)
    {
        // A duplicate callback returns early, and the hook is added only when the first one
        // arrives.
        if (!_subscribers.Add(tick) || _attached) return;
        CompositionTarget.Rendering += OnRendering;
        _attached = true;
    }

    public void Unregister(Action tick)
    {
        _subscribers.Remove(tick);
        if (_subscribers.Count != 0 || !_attached) return;
        CompositionTarget.Rendering -= OnRendering;
        _attached = false;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Iterates a copy, so a tick can register or unregister without breaking the loop.
        foreach (var tick in _subscribers.ToArray()) tick();
    }
}
