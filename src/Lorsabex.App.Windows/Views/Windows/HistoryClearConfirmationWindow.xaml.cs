/*
 * Confirmation dialog that opens with focus on the cancel button. Only the clear button sets a
 * true dialog result.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorsabex.App.Windows;

public partial class HistoryClearConfirmationWindow : Window
{
    public HistoryClearConfirmationWindow()
    {
        InitializeComponent();

        Loaded += (_, _) => CancelButton.Focus();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
