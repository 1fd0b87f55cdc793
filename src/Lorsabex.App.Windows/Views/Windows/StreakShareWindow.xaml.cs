/*
 * A WPF dialog that renders a streak snapshot as a shareable image. The user picks a template, an
 * output format and whether to include statistics. The template choice decides which formats are
 * listed, and each format or statistics change redraws the preview. Copy and save render the image
 * again through the same renderer, write it out, and report the result in a status line that
 * screen readers announce. The _updating flag stops selection events from firing while the code
 * fills the lists itself.
 */
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Diagnostics;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;


namespace Lorsabex.App.Windows.Views.Windows {
    public partial class StreakShareWindow : Window {
        /// <summary>
        /// Pairs a label with a renderer enum value; the label is also reused in the preview's
        /// accessible name.
        /// </summary>
        private sealed record TemplateOption(string Label, StreakShareTemplate Value);
        private sealed record FormatOption(string Label, StreakShareFormat Value);

        private readonly StreakShareSnapshot _snapshot;
        /// <summary>
        /// While true, SelectionChanged ignores events, so changes made by code do not start a
        /// second rebuild or redraw.
        /// </summary>
        private bool _updating;

        internal StreakShareWindow(StreakShareSnapshot snapshot) {
            _snapshot = snapshot;
            InitializeComponent();
            // Setting SelectedIndex below would raise SelectionChanged before the format list
            // exists, so the flag is held until UpdateFormats is called directly once.
            _updating = true;
            TemplateSelector.Items.Add(new TemplateOption("My streak", StreakShareTemplate.MyStreak));
            // Time reclaimed is offered only when the snapshot carries a value, so the list holds
            // three or four options.
            if (snapshot.ReclaimedMinutesThisMonth.HasValue)
                TemplateSelector.Items.Add(new TemplateOption("Time reclaimed", StreakShareTemplate.TimeReclaimed));
            TemplateSelector.Items.Add(new TemplateOption("Monthly recap", StreakShareTemplate.MonthlyRecap));
            TemplateSelector.Items.Add(new TemplateOption("Desktop wallpaper", StreakShareTemplate.Wallpaper));
            TemplateSelector.SelectedIndex = 0;
            _updating = false;
            UpdateFormats();
        }

        /// <summary>
        /// Shared handler: a template change rebuilds the format list, while any other sender only
        /// redraws. The null checks cover events raised before the named elements are assigned.
        /// </summary>
        private void SelectionChanged(object sender, RoutedEventArgs e) {
            if (_updating || TemplateSelector?.SelectedItem == null) return;
            if (ReferenceEquals(sender, TemplateSelector)) UpdateFormats(); else RefreshPreview();
        }
        private void UpdateFormats() {
            if (TemplateSelector.SelectedItem is not TemplateOption template) return;
            // The finally clears the flag even if filling the list throws, so later selections are
            // not ignored.
            _updating = true;
            try {
                FormatSelector.Items.Clear();
                // Wallpaper gets two formats and every other template gets four. Index 0 is
                // selected, so a format is always chosen.
                if (template.Value == StreakShareTemplate.Wallpaper) {
                    FormatSelector.Items.Add(new FormatOption("1920 × 1080 wallpaper", StreakShareFormat.WallpaperHd));
                    FormatSelector.Items.Add(new FormatOption("2560 × 1440 wallpaper", StreakShareFormat.WallpaperQhd));
                } else {
                    FormatSelector.Items.Add(new FormatOption("1080 × 1080 square", StreakShareFormat.Square));
                    FormatSelector.Items.Add(new FormatOption("1080 × 1350 portrait", StreakShareFormat.Portrait));
                    FormatSelector.Items.Add(new FormatOption("1080 × 1920 story", StreakShareFormat.Story));
                    FormatSelector.Items.Add(new FormatOption("1200 × 630 landscape", StreakShareFormat.Landscape));
                }
                FormatSelector.SelectedIndex = 0;
            } finally { _updating = false; }
            // Runs after the flag is cleared, so the preview is drawn exactly once per template
            // change.
            RefreshPreview();
        }
        private void RefreshPreview() {
            if (TemplateSelector?.SelectedItem is not TemplateOption template || FormatSelector?.SelectedItem is not FormatOption format)
                return;
            try {
                // The preview passes an extra argument of 640 that the export render leaves out.
                PreviewImage.Source = StreakShareRenderer.Render(_snapshot, template.Value, format.Value,
                    IncludeStatistics.IsChecked == true, 640);
                // For example: "My streak, 1080 × 1080 square, usage statistics omitted".
                PreviewImage.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
                    $"{template.Label}, {format.Label}, usage statistics {(IncludeStatistics.IsChecked == true ? "included" : "omitted")}");
                FormatDescription.Text = template.Value == StreakShareTemplate.Wallpaper
                    ? "The left side stays open for desktop icons. The preview uses your unlocked flame."
                    : "The image uses your unlocked flame and locally recorded aggregate usage only.";
                // A successful redraw clears any earlier error message.
                StatusText.Text = string.Empty;
            } catch (Exception ex) { HandleFailure("preview", ex); }
        }
        private void Copy_Click(object sender, RoutedEventArgs e) { try { System.Windows.Clipboard.SetImage(RenderExport()); SetStatus("Streak image copied to the clipboard."); } catch (Exception ex) { HandleFailure("copy", ex); } }
        private void Save_Click(object sender, RoutedEventArgs e) {
            if (TemplateSelector.SelectedItem is not TemplateOption template || FormatSelector.SelectedItem is not FormatOption format) return;
            var dialog = new Microsoft.Win32.SaveFileDialog {
                Filter = "PNG image (*.png)|*.png", DefaultExt = ".png", AddExtension = true,
                FileName = $"lorsabex-{template.Value.ToString().ToLowerInvariant()}-{_snapshot.AsOf:yyyy-MM-dd}-{format.Value.ToString().ToLowerInvariant()}.png"
            };
            // If the dialog is cancelled, nothing is rendered and the status is left unchanged.
            if (dialog.ShowDialog(this) != true) return;
            try {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(RenderExport()));
                // FileMode.Create overwrites an existing file, and FileShare.None blocks other
                // access while the encoder writes.
                using var stream = new System.IO.FileStream(dialog.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                encoder.Save(stream); SetStatus("Streak image saved.");
            } catch (Exception ex) { HandleFailure("save", ex); }
        }
        /// <summary>
        /// The casts assume both selectors hold a selection; callers run this inside a try, so a
        /// failure is reported as a copy or save failure.
        /// </summary>
        private BitmapSource RenderExport() {
            var template = (TemplateOption)TemplateSelector.SelectedItem;
            var format = (FormatOption)FormatSelector.SelectedItem;
            return StreakShareRenderer.Render(_snapshot, template.Value, format.Value, IncludeStatistics.IsChecked == true);
        }
        private void HandleFailure(string action, Exception ex) {
            // Only the exception type and message are logged; the user sees a generic retry
            // message.
            DebugLog.Log($"[StreakShare] Image {action} failed: {ex.GetType().Name}: {ex.Message}", LogSeverity.Warning, LogCategory.UI);
            SetStatus($"Lorsabex couldn't {action} the image. Please try again.");
        }
        private void SetStatus(string message) {
            StatusText.Text = message;
            // The live-region event is raised only once the element is loaded, so screen readers
            // announce the new text.
            if (StatusText.IsLoaded) System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(StatusText)?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Escape closes the window, and the key is marked handled so it does not travel further.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key != Key.Escape) return; Close(); e.Handled = true; }
    }
}
