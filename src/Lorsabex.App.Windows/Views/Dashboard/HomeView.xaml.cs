using System.Windows.Controls;

namespace Lorsabex.App.Windows.Views;

/// <summary>The Home section: status, automatic setup progress, streak and totals, last transcript.</summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
