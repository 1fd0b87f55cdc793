/*
 * Asks the user what to do with diagnostics left by earlier unexpected shutdowns. The window binds
 * to itself to show a summary, and each button sets SelectedAction before closing with a true
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.CodeDom.Compiler;
using System.Windows.Markup;

namespace Lorsabex.App.Windows
{
    public partial class CrashRecoveryWindow : Window
    {
        public CrashRecoveryWindow(int artifactCount)
        {
            InitializeComponent();
            // A count of exactly one gets singular wording; any other count is formatted with N0,
            // so 1234 shows as 1,234 under an English culture.
            Summary = artifactCount == 1
                ? "Lorsabex found diagnostic information from one earlier unexpected shutdown."
                : $"Lorsabex found diagnostic information from {artifactCount:N0} earlier unexpected shutdowns.";
            DataContext = this;
        }

        public string Summary { get; }
        /// <summary>
        /// Keeps the enum default until a button succeeds, so it is meaningful only when
        /// DialogResult is true.
        /// </summary>
        public CrashRecoveryAction SelectedAction { get; private set; }

        private void Review_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = CrashRecoveryAction.Review;
            DialogResult = true;
        }

        private void Discard_Click(object sender, RoutedEventArgs e)
        {
            var confirmation = LorsabexMessageBox.Show(
                "Delete the retained crash diagnostic metadata from this device? This cannot be undone.",
                "Discard crash diagnostics",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Anything but Yes leaves the window open with no action chosen.
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            SelectedAction = CrashRecoveryAction.Discard;
            DialogResult = true;
        }
    }
}
