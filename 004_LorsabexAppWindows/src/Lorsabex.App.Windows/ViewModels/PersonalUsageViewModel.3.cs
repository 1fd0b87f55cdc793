using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class PersonalUsageViewModel : ViewModelBase, IViewActivationAware
{
}
