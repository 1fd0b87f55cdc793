/*
 * Contract for registering global hotkeys by integer id, with separate events for key press and
 * release.
 */
using System.Windows.Input;

namespace Lorsabex.Core.Platform;

public interface IHotkeyService : IDisposable
{
    bool Register(int id, ModifierKeys modifiers, Key key);
    void Unregister(int id);
    event EventHandler<HotkeyPressedEventArgs>? HotkeyPressed;
    event EventHandler<HotkeyReleasedEventArgs>? HotkeyReleased;
}
