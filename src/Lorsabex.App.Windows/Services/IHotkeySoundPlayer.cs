/*
 * Disposable player with a WarmUp step and separate start and stop sounds for the hotkey.
 */
namespace Lorsabex.App.Windows.Services;

public interface IHotkeySoundPlayer : IDisposable
{
    void WarmUp();
    void PlayStart();
    void PlayStop();
}
