/*
 * Lets a tray exit command run once per instance: the first caller that passes CanExecute wins an
 * atomic flag, closes the menu, then hands Execute to dispatch.
 */
using System.Windows.Input;

namespace Lorsabex.App.Windows.Tray;

internal sealed class TrayExitCommandDispatcher
{
    private int _isDispatched;

    public bool TryDispatch(ICommand? command, Action dismissMenu, Action<Action> dispatch)
    {
        ArgumentNullException.ThrowIfNull(dismissMenu);
        ArgumentNullException.ThrowIfNull(dispatch);

        // CanExecute is checked before the flag, so a refused or null command leaves the flag
        // unset for a later try.
        if (command?.CanExecute(null) != true ||
            Interlocked.CompareExchange(ref _isDispatched, 1, 0) != 0)
        {
            return false;
        }

        dismissMenu();
        dispatch(() => command.Execute(null));
        return true;
    }
}
