using System.Windows.Controls;

namespace Lorsabex.App.Windows.Views;

/// <summary>The recent transcripts of <see cref="ViewModels.HistoryViewModel"/>, listed in the Home section.</summary>
public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();
}
