using System.Windows.Controls;

namespace Lorsabex.App.Windows.Views;

/// <summary>The Models section of <see cref="ViewModels.ModelsViewModel"/>: choose, download and delete models, and the spoken language.</summary>
public partial class ModelsView : UserControl
{
    public ModelsView() => InitializeComponent();
}
