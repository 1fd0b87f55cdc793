/*
 * Shows a personal dictionary import plan for review before anything is applied. A summary line
 * gives the plan's counts. Two buttons set UseImported on every conflicting item at once. The
 * window closes with true for Import and false for Cancel, and it is left to the caller to apply
 * the plan.
 */
using System.Linq;
using System.Windows;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.Views.Windows;

public partial class DictionaryImportReviewWindow : Window
{
    private readonly PersonalDictionaryImportPlan _plan;

    public DictionaryImportReviewWindow(PersonalDictionaryImportPlan plan)
    {
        InitializeComponent();
        _plan = plan;
        DataContext = plan;
        SummaryText.Text = $"{plan.NewCount} new, {plan.ConflictCount} conflicts, {plan.UnchangedCount} unchanged, {plan.RejectedCount} rejected. Conflicts keep the existing entry unless selected.";
    }

    private void KeepAll_OnClick(object sender, RoutedEventArgs e)
    {
        // Only items marked Conflict are changed; new, unchanged and rejected items keep their
        // settings.
        foreach (var item in _plan.Items.Where(i => i.Disposition == PersonalDictionaryImportDisposition.Conflict))
        {
            item.UseImported = false;
        }

        ItemsRefresh();
    }

    private void UseAll_OnClick(object sender, RoutedEventArgs e)
    {
        foreach (var item in _plan.Items.Where(i => i.Disposition == PersonalDictionaryImportDisposition.Conflict))
        {
            item.UseImported = true;
        }

        ItemsRefresh();
    }

    private void ItemsRefresh()
    {
        // Clearing and then restoring the DataContext makes every binding re-read the plan, so the
        // changed UseImported values show up.
        DataContext = null;
        DataContext = _plan;
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Import_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
