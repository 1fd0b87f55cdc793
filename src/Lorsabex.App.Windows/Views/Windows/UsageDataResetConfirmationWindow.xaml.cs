/*
 * Guards a usage-data reset by enabling the reset button only while the typed text, trimmed,
 * matches a fixed phrase exactly.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorsabex.App.Windows;

public partial class UsageDataResetConfirmationWindow : Window
{
    internal const string ConfirmationPhrase = "DELETE";

    public UsageDataResetConfirmationWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ConfirmationTextBox.Focus();
    }

    /// <summary>
    /// Ordinal comparison is case-sensitive: " DELETE " passes after trimming, "delete" and null
    /// fail.
    /// </summary>
    internal static bool IsConfirmationValid(string? value)
        => string.Equals(value?.Trim(), ConfirmationPhrase, StringComparison.Ordinal);

    private void ConfirmationTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => ResetButton.IsEnabled = IsConfirmationValid(ConfirmationTextBox.Text);

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Rechecked on click so a stale enabled state cannot confirm.
        if (!IsConfirmationValid(ConfirmationTextBox.Text))
            return;

        DialogResult = true;
    }
}
