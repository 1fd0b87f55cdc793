namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// The four calibration wizard steps, from setup through capture and review to complete.
/// </summary>
internal enum DictionaryCalibrationStep
{
    Setup,
    Capture,
    Review,
    Complete
}
