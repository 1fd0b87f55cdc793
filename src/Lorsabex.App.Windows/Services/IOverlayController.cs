using System.Windows;
using Lorsabex.App.Windows.Controls;
using Lorsabex.Core.Dictation;
using Lorsabex.Platform.Windows;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Contract for the overlay. Callers show it with ShowNewSession or Show, hide it, push
/// OverlayUpdate values, and pass or reset audio features. OverlayState lists the phases from Idle
/// through arming, listening, transcribing and pasting to the inserted, error and cancelled
/// outcomes.
/// </summary>
public interface IOverlayController
{
    void ShowNewSession();
    void Show();
    void Hide();
    void Update(OverlayUpdate update);
    void UpdateAudioFeatures(Lorsabex.Core.DictationAudioFeatures features);
    void ResetAudioFeatures();
}

public enum OverlayState
{
    Idle,
    Arming,
    Listening,
    Transcribing,
    Pasting,
    Inserted,
    Error,
    RecoverableCancelled,
    Cancelled
}
