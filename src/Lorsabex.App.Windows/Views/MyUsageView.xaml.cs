using System.Windows;
using System.Windows.Controls;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.App.Windows.Views.Windows;

namespace Lorsabex.App.Windows.Views;

/// <summary>The dashboard's My Usage section over <c>PersonalUsageViewModel</c>.</summary>
public partial class MyUsageView : UserControl
{
    public MyUsageView()
    {
        InitializeComponent();
    }

    private void ShareStreak_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DailyStreakSheetViewModel streaks)
            return;
        var snapshot = streaks.ShareSnapshot is { } workday
            ? StreakShareSnapshot.FromWorkday(workday)
            : StreakShareSnapshot.FromSummary(streaks.Summary);
        if (snapshot is null)
            return;
        new StreakShareWindow(snapshot) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void Milestone_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { DataContext: DailyStreakSheetViewModel streaks, SelectedItem: StreakMilestone milestone })
            streaks.SelectMilestone(milestone);
    }
}
