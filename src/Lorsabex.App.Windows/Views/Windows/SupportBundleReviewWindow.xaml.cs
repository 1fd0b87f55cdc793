/*
 * Review dialog that shows counts and the file list from a support bundle preview. It lets the
 * user add a note, and keeps a "user-note.txt" entry in the list only while the note has
 * non-whitespace text. The create button returns a true dialog result, and the caller reads
 * UserNote afterwards.
 */
using Lorsabex.App.Windows.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Lorsabex.App.Windows;

public partial class SupportBundleReviewWindow : Window
{
    public SupportBundleReviewWindow(SupportBundleGenerator.SupportBundlePreview preview)
    {
        InitializeComponent();

        // N0 adds group separators with no decimals, for example 12345 becomes "12,345" under an
        // English culture.
        ReviewCounts = $"Current snapshot: {preview.RecentEventCount:N0} diagnostic events and {preview.RecentIncidentCount:N0} incidents.";
        IncludedFiles = new ObservableCollection<string>(preview.IncludedFiles);
        // The window binds to its own properties.
        DataContext = this;
    }

    public string ReviewCounts { get; }

    public ObservableCollection<string> IncludedFiles { get; }

    public string UserNote => UserNoteTextBox.Text;

    private void UserNoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var hasUserNote = !string.IsNullOrWhiteSpace(UserNoteTextBox.Text);
        var hasEntry = IncludedFiles.Contains("user-note.txt");

        if (hasUserNote && !hasEntry)
        {
            // Adding the note entry re-sorts the list case-insensitively. The list is cleared and
            // refilled in place, so bindings that hold this collection instance see the change.
            var sortedFiles = IncludedFiles
                .Append("user-note.txt")
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            IncludedFiles.Clear();

            foreach (var file in sortedFiles)
            {
                IncludedFiles.Add(file);
            }
        }
        else if (!hasUserNote && hasEntry)
        {
            IncludedFiles.Remove("user-note.txt");
        }
    }

    private void CreateZip_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
