using System.Windows;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows;

/// <summary>
/// States for the update UI, the stage at which an update notice opens, and the actions offered for
/// crash recovery.
/// </summary>
public enum UpdateUiState
{
    Available,
    Downloading,
    ReadyToInstall,
    Installing,
    Error
}

public enum UpdateNotificationInitialStage
{
    Review,
    Ready
}

public enum CrashRecoveryAction
{
    NotNow,
    Review,
    Discard
}
