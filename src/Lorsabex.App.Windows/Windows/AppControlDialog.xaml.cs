/*
 * Presents an app control result with matching icon, title and buttons, and runs the result's
 * primary action. The constructor fills in the message, then maps the status through the static
 * CreateConfiguration to an icon, a title, an action label and which buttons to show. Clicking the
 * action button passes the result and the optional update service to AppControlActionHandler, with
 * progress reports driving the progress panel. Changelog opens the latest version's notes, and
 * Exit asks the running App to shut down. A flag and disabled buttons allow only one action at a
 * time, and a finally block restores the buttons whatever the outcome.
 */
using System.CodeDom.Compiler;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Runtime.CompilerServices;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows;
using Lorsabex.App.Windows.Controls;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Updates;
using HeroIconKind = Lorsabex.App.Windows.Controls.HeroIconKind;

namespace Lorsabex.App.Windows
{
    /// <summary>
    /// Dialog shown when app control reports an available or required update,
    /// an expired version, or restricted access. Offers the primary action
    /// (in-app update or external link), the changelog, and exiting the app.
    /// </summary>
    public partial class AppControlDialog : Window
    {
        private readonly AppControlResult _result;
        /// <summary>
        /// May stay null; it is handed to the action handler unchanged on each click.
        /// </summary>
        private readonly IUpdateService? _updateService = null;
        private readonly AppControlActionHandler _actionHandler;
        /// <summary>
        /// Blocks re-entry into Action_Click while an awaited action is still running; it is
        /// cleared only in that method's finally block.
        /// </summary>
        private bool _isExecutingAction;

        public AppControlDialog(AppControlResult result, IUpdateService? updateService = null, AppControlActionHandler? actionHandler = null)
        {
            InitializeComponent();
            _result = result;
            _updateService = updateService;
            // Without a supplied handler, a default one is built with a null argument, so a result
            // alone is enough to open the dialog.
            _actionHandler = actionHandler ?? new AppControlActionHandler(null);

            MessageText.Text = result.Message;

            // The mapping reads only the result, not window state, so it can be worked out without
            // creating a window.
            var configuration = CreateConfiguration(result);
            DialogIcon.Kind = configuration.IconKind;
            TitleText.Text = configuration.Title;
            ActionButton.Content = configuration.ActionButtonLabel;
            // The action button is collapsed when the result has neither an action URL nor an
            // in-app update to run.
            ActionButton.Visibility = configuration.ShowActionButton
                ? Visibility.Visible
                : Visibility.Collapsed;
            ChangelogButton.Visibility = configuration.ShowChangelogButton
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ViewChangelog_Click(object sender, RoutedEventArgs e)
        {
            // On success nothing more happens; on failure the error text from TryOpen is added to
            // a warning box.
            if (ChangelogLinkService.TryOpen(_result.LatestVersion, out var error))
            {
                return;
            }

            LorsabexMessageBox.Show(
                "Lorsabex couldn't open the changelog in your default browser.\n\n" + error,
                "Lorsabex - Changelog Unavailable",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // If the current application is not an App, Exit does nothing and the dialog stays
            // open.
            if (Application.Current is App app)
            {
                app.RequestShutdown("app-control-dialog");
            }
        }

        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            if (_isExecutingAction)
            {
                return;
            }

            // Both buttons are disabled before the await, so the user can neither start a second
            // action nor exit in the middle of one.
            _isExecutingAction = true;
            ExitButton.IsEnabled = false;
            ActionButton.IsEnabled = false;
            // The label is saved first because the progress callback overwrites it; null content
            // falls back to Continue.
            var originalLabel = ActionButton.Content?.ToString() ?? "Continue";

            // Progress<int> runs this callback on the context it was created on, here the UI
            // thread, so it can update controls. A report of 0 shows Preparing update, 0% and
            // Preparing...; a report of 42 shows Downloading update, 42% and Installing....
            var progress = new Progress<int>(percent =>
            {
                ActionProgressPanel.Visibility = Visibility.Visible;
                ActionProgressBar.Value = percent;
                ActionProgressText.Text = percent > 0 ? "Downloading update" : "Preparing update";
                ActionProgressPercentText.Text = $"{percent}%";
                ActionProgressPercentText.Visibility = Visibility.Visible;
                ActionButton.Content = percent > 0 ? "Installing..." : "Preparing...";
            });

            try
            {
                var outcome = await _actionHandler.ExecutePrimaryActionAsync(_result, _updateService, progress);
                // Once an external link is opened, the dialog has nothing left to do and closes
                // itself.
                if (outcome == AppControlActionOutcome.OpenedExternalAction)
                {
                    Close();
                    return;
                }

                // Outcomes other than OpenedExternalAction and NoAction fall through without a
                // message, and the dialog stays open.
                if (outcome == AppControlActionOutcome.NoAction)
                {
                    LorsabexMessageBox.Show(
                        "No update action is available for this version.",
                        "Lorsabex - Update Not Available",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported only by its message, and the finally block re-enables
                // the buttons so the action can be tried again.
                LorsabexMessageBox.Show(
                    $"Update failed: {ex.Message}",
                    "Lorsabex - Update Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                _isExecutingAction = false;
                ExitButton.IsEnabled = true;
                ActionButton.IsEnabled = true;
                ActionButton.Content = originalLabel;
                // If any progress above zero was reported, the panel stays visible with the last
                // percentage; it hides only when nothing advanced.
                if (ActionProgressBar.Value <= 0)
                {
                    ActionProgressPanel.Visibility = Visibility.Collapsed;
                    ActionProgressPercentText.Visibility = Visibility.Collapsed;
                }
            }
        }

        internal static AppControlDialogConfiguration CreateConfiguration(AppControlResult result)
        {
            // These defaults apply to any status not handled below, giving the restricted-access
            // look with a Learn More label.
            var iconKind = HeroIconKind.ExclamationTriangle;
            var title = "Access Restricted";
            var actionLabel = "Learn More";

            switch (result.Status)
            {
                // Both required-update statuses share one presentation.
                case AppControlStatus.UpdateRequiredOnRestart:
                case AppControlStatus.MandatoryUpdateRequired:
                    iconKind = HeroIconKind.ArrowDownTray;
                    title = "Update Required";
                    actionLabel = "Update Now";
                    break;

                case AppControlStatus.Expired:
                    iconKind = HeroIconKind.Clock;
                    title = "Version Expired";
                    actionLabel = "Get Latest Version";
                    break;

                case AppControlStatus.AccessDenied:
                    iconKind = HeroIconKind.ExclamationTriangle;
                    title = "Access Restricted";
                    actionLabel = "More Information";
                    break;

                case AppControlStatus.UpdateRecommended:
                    iconKind = HeroIconKind.Sparkles;
                    title = "Update Available";
                    actionLabel = "Update Now";
                    break;
            }

            // For example, Expired with a blank ActionUrl and no in-app update gives no action
            // button, and its changelog button is hidden too because Expired is not one of the
            // update statuses.
            var hasActionTarget =
                !string.IsNullOrWhiteSpace(result.ActionUrl) ||
                AppControlActionHandler.ShouldUseInAppUpdate(result);
            var showChangelog = result.Status is
                AppControlStatus.UpdateRecommended or
                AppControlStatus.MandatoryUpdateRequired or
                AppControlStatus.UpdateRequiredOnRestart;
            return new AppControlDialogConfiguration(iconKind, title, actionLabel, hasActionTarget, showChangelog);
        }
    }

    /// <summary>
    /// Value holder returned by CreateConfiguration; the constructor copies each field onto one
    /// control.
    /// </summary>
    internal sealed record AppControlDialogConfiguration(
        HeroIconKind IconKind,
        string Title,
        string ActionButtonLabel,
        bool ShowActionButton,
        bool ShowChangelogButton);
}
