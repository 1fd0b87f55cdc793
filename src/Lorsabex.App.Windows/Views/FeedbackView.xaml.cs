/*
 * Connects the feedback view's lifecycle and keyboard and mouse input to its FeedbackViewModel.
 * Loading activates the view model and unloading cancels a submission in progress. Escape and
 * overlay clicks close the open feedback detail, while presses inside the drawer are stopped
 * before they bubble further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Views;

public partial class FeedbackView : UserControl
{
    public FeedbackView()
    {
        InitializeComponent();
    }

    private async void FeedbackView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is FeedbackViewModel viewModel)
        {
            // Awaited inside an async void handler, so nothing in the caller waits for activation
            // to finish.
            await viewModel.ActivateSafelyAsync();
        }
    }

    private void FeedbackView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is FeedbackViewModel viewModel)
        {
            viewModel.CancelSubmission();
        }
    }

    private void FeedbackView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is consumed only while the detail is open; otherwise it passes on to other
        // handlers.
        if (e.Key == Key.Escape &&
            DataContext is FeedbackViewModel viewModel &&
            viewModel.IsFeedbackDetailOpen)
        {
            viewModel.CloseFeedbackDetailCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void FeedbackDetailOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is FeedbackViewModel viewModel)
        {
            viewModel.CloseFeedbackDetailCommand.Execute(null);
        }
    }

    private void FeedbackDetailDrawer_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the press stops it bubbling to ancestor MouseDown handlers, so a click inside
        // the drawer does not close it.
        e.Handled = true;
    }
}
