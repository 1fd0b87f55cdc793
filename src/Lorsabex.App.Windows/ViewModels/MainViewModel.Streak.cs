using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>The weekly streak kept in settings, for views without the usage database.</summary>
    public StreakInfo StreakInfo => new StreakService(Settings, _settingsStore).GetStreakInfo();
}
