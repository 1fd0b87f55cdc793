/*
 * Lets the user pick which candidate entry a source entry should be merged with. The window is its
 * own DataContext and exposes the source, the candidates and the merge options to its bindings.
 * Merge stores the chosen candidate and closes with true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Views.Windows;

public partial class DictionaryMergeWindow : Window
{
    public DictionaryMergeWindow(
        PersonalDictionaryEntryViewModel source,
        IReadOnlyList<PersonalDictionaryEntryViewModel> candidates)
    {
        InitializeComponent();
        Source = source;
        Candidates = candidates;
        DataContext = this;
    }

    public PersonalDictionaryEntryViewModel Source { get; }

    public IReadOnlyList<PersonalDictionaryEntryViewModel> Candidates { get; }

    public PersonalDictionaryEntryViewModel? SelectedCandidate { get; set; }

    /// <summary>
    /// This defaults to true and is not changed anywhere in this code.
    /// </summary>
    public bool KeepSource { get; set; } = true;

    private void Merge_OnClick(object sender, RoutedEventArgs e)
    {
        // The choice is read from the list control itself. With nothing selected, an alert is
        // shown and the window stays open.
        if (CandidateList.SelectedItem is not PersonalDictionaryEntryViewModel candidate)
        {
            DictionaryDialogWindow.Alert(this, "Choose an entry", "Choose the compatible dictionary entry to merge.");
            return;
        }

        SelectedCandidate = candidate;
        DialogResult = true;
    }
}
