using System.Windows.Controls;

namespace Lorsabex.App.Windows.Views;

/// <summary>The Privacy section: history, private mode, usage retention and sharing of <see cref="ViewModels.PrivacyViewModel"/>.</summary>
public partial class PrivacyView : UserControl
{
    public PrivacyView() => InitializeComponent();
}
