using System.Windows.Controls;

namespace Lorsabex.App.Windows.Views;

/// <summary>The Acceleration settings of <see cref="ViewModels.AccelerationViewModel"/>: preference, device, re-run and the per-backend checks.</summary>
public partial class AccelerationView : UserControl
{
    public AccelerationView() => InitializeComponent();
}
