using Lorsabex.Core.Licensing;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private AppControlStatus? _accessStatus;

    /// <summary>The last application-control decision; null until the startup check has run.</summary>
    public AppControlStatus? AccessStatus
    {
        get => _accessStatus;
        private set => SetProperty(ref _accessStatus, value);
    }

    public void ApplyAccessStatus(AppControlResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        AccessStatus = result.Status;
    }
}
