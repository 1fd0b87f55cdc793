/*
 * Shows a paged recap of dictation usage and exports a shareable image of it. UsageRecapWindow
 * drives page navigation and renders the "ShareCardTemplate" resource into a PNG, which it copies
 * to the clipboard, saves, or hands to the Windows share verb. Each export first passes through a
 * one-time privacy prompt that is persisted through the settings callback. UsageRecapPresentation
 * turns a UsageRecap into bindable text, metric groups and heatmap cells.
 * UsageRecapMetricPresentation instances share a counter closure that caps how many metrics can be
 * included at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.Views.Windows;

public partial class UsageRecapWindow : Window
{
    private readonly AppSettings _settings;
    private readonly Action _saveSettings;
    /// <summary>
    /// Chosen by the format radio buttons; it sets both the on-screen preview size and the rendered
    /// pixel size.
    /// </summary>
    private ShareImageFormat _shareImageFormat = ShareImageFormat.Square;

    public UsageRecapWindow(UsageRecap recap, AppSettings settings, Action saveSettings)
    {
        InitializeComponent();
        _settings = settings;
        _saveSettings = saveSettings;
        DataContext = new UsageRecapPresentation(recap);
        // Runs once at construction so the status text, dots and buttons match the initially
        // selected page.
        UpdatePageStatus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Previous_Click(object sender, RoutedEventArgs e)
        => Pages.SelectedIndex = Math.Max(0, Pages.SelectedIndex - 1);

    /// <summary>
    /// Clamps to the last page, so Next on the final page leaves the selection unchanged.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
        => Pages.SelectedIndex = Math.Min(Pages.Items.Count - 1, Pages.SelectedIndex + 1);

    private void Pages_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePageStatus();

    private void Section_Click(object sender, RoutedEventArgs e)
    {
        // A section button's Tag holds its zero-based page index as text; a button without a
        // numeric tag does nothing.
        if (sender is RadioButton { Tag: string tag } && int.TryParse(tag, out int page))
            Pages.SelectedIndex = page;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Previous_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Right && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Next_Click(sender, e);
            e.Handled = true;
        }
    }

    private void UpdatePageStatus()
    {
        // Selection and checked events can fire while InitializeComponent is still building the
        // tree, before PageStatus exists, so this guard skips those early calls.
        if (PageStatus == null || Pages.Items.Count == 0) return;
        // SelectedIndex is -1 when nothing is selected; that case is shown as the first page.
        int page = Math.Max(0, Pages.SelectedIndex);
        PageStatus.Text = $"Page {page + 1} of {Pages.Items.Count}";
        ProgressDots.Text = string.Join("  ", Enumerable.Range(0, Pages.Items.Count).Select(i => i == page ? "●" : "○"));
        PreviousButton.IsEnabled = page > 0;
        // On the last page Next is collapsed rather than disabled, so the share page shows no
        // forward button.
        NextButton.Visibility = page == Pages.Items.Count - 1 ? Visibility.Collapsed : Visibility.Visible;
        if (ActivityNav != null)
            (new[] { ActivityNav, ProductivityNav, HabitsNav, ShareNav })[page].IsChecked = true;
    }

    private void ExportFormat_Checked(object sender, RoutedEventArgs e)
    {
        // Skipped while SharePreview is not yet built, since a default-checked radio button can
        // raise Checked during InitializeComponent.
        if (SharePreview == null) return;
        _shareImageFormat = (sender as RadioButton)?.Tag as string switch
        {
            "Story" => ShareImageFormat.Story,
            "Landscape" => ShareImageFormat.Landscape,
            _ => ShareImageFormat.Square
        };
        // The preview keeps each format's aspect ratio at 432 units on the long side: Story
        // 243×432, Landscape 432×243, Square 432×432.
        SharePreview.Width = _shareImageFormat == ShareImageFormat.Story ? 243 : 432;
        SharePreview.Height = _shareImageFormat == ShareImageFormat.Landscape ? 243 : 432;
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmPrivacy()) return;
        try
        {
            // Any exception from rendering or clipboard access lands in the catch, so the
            // confirmation is shown only on success.
            Clipboard.SetImage(RenderShareCard());
            await ShowConfirmationAsync("Recap image copied to the clipboard.");
        }
        catch (Exception exception)
        {
            HandleExportFailure("copy", exception);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmPrivacy()) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = SuggestedFileName()
        };
        // Returns when the dialog is cancelled, so no image is rendered.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            SavePng(RenderShareCard(), dialog.FileName);
            await ShowConfirmationAsync("Recap image saved.");
        }
        catch (Exception exception)
        {
            HandleExportFailure("save", exception);
        }
    }

    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmPrivacy()) return;
        try
        {
            // The temporary file name comes from SuggestedFileName, so a repeat share of the same
            // recap overwrites the earlier file.
            string path = Path.Combine(Path.GetTempPath(), SuggestedFileName());
            SavePng(RenderShareCard(), path);
            // A successful share launch shows no confirmation; the shell's own share UI takes
            // over.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "share" });
        }
        catch (Exception exception)
        {
            DebugLog.Log("[UsageRecapWindow] Windows share action failed: " + exception.GetType().Name + ": " + exception.Message,
                LogSeverity.Warning, LogCategory.UI);
            try
            {
                string path = Path.Combine(Path.GetTempPath(), SuggestedFileName());
                // The first attempt may have written the file before Process.Start failed, so the
                // image is rendered again only when it is missing.
                if (!File.Exists(path)) SavePng(RenderShareCard(), path);
                // The fallback selects the file in File Explorer so the user can share it from
                // there; only a failure here is reported as an export failure.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                await ShowConfirmationAsync("The image is selected in File Explorer. Use Windows Share from its context menu.");
            }
            catch (Exception fallbackException)
            {
                HandleExportFailure("share", fallbackException);
            }
        }
    }

    private void HandleExportFailure(string operation, Exception exception)
    {
        DebugLog.Log($"[UsageRecapWindow] Recap image {operation} failed: {exception.GetType().Name}: {exception.Message}",
            LogSeverity.Error, LogCategory.UI);
        // The error replaces the page status and stays until something calls UpdatePageStatus
        // again, such as a page change.
        PageStatus.Text = "Lorsabex couldn't create the recap image. Please try again.";
    }

    private bool ConfirmPrivacy()
    {
        // Once the notice has been accepted, the flag is stored through _saveSettings and later
        // exports skip the prompt.
        if (_settings.RecapSharePrivacyNoticeAcknowledged) return true;
        var result = LorsabexMessageBox.Show(
            this,
            "This image contains your personal usage statistics.\n\nNo transcription text, application names, or document names are included.",
            "Share your recap",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information,
            false);
        // Cancelling leaves the flag false, so the prompt appears again on the next export.
        if (result != MessageBoxResult.OK) return false;
        _settings.RecapSharePrivacyNoticeAcknowledged = true;
        _saveSettings();
        return true;
    }

    private BitmapSource RenderShareCard()
    {
        // The pixel size is double the logical layout size, so the card is laid out small and
        // scaled 2× by the brush. Square gives 1080×1080 from 540×540, Story 1080×1920 from
        // 540×960, and Landscape 1920×1080 from 960×540.
        int width = _shareImageFormat == ShareImageFormat.Landscape ? 1920 : 1080;
        int height = _shareImageFormat == ShareImageFormat.Story ? 1920 : 1080;
        double logicalWidth = _shareImageFormat == ShareImageFormat.Landscape ? 960 : 540;
        double logicalHeight = _shareImageFormat == ShareImageFormat.Story ? 960 : 540;

        var content = new ContentControl
        {
            Content = DataContext,
            ContentTemplate = (DataTemplate)FindResource("ShareCardTemplate"),
            Width = logicalWidth,
            Height = logicalHeight
        };
        // The ContentControl is never added to a visual tree, so Measure, Arrange and UpdateLayout
        // are required; without them it has no layout size and renders blank.
        content.Measure(new Size(logicalWidth, logicalHeight));
        content.Arrange(new Rect(0, 0, logicalWidth, logicalHeight));
        content.UpdateLayout();

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(new VisualBrush(content) { Stretch = Stretch.Fill }, null,
                new Rect(0, 0, width, height));
        // At 96 DPI one device-independent unit is one pixel, so the stretched rectangle fills the
        // bitmap exactly.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable, so it can be handed to the clipboard or an encoder
        // without further change.
        bitmap.Freeze();
        return bitmap;
    }

    private static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // FileMode.Create overwrites an existing file, and FileShare.None blocks other access
        // while the PNG is written.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }

    private string SuggestedFileName()
    {
        var presentation = (UsageRecapPresentation)DataContext;
        // Produces a name of the form lorsabex-<type>-recap-yyyy-MM-dd.png; for a type named
        // Weekly this starts lorsabex-weekly-recap-.
        return $"lorsabex-{presentation.TypeName.ToLowerInvariant()}-recap-{presentation.PeriodStart:yyyy-MM-dd}.png";
    }

    private async Task ShowConfirmationAsync(string message)
    {
        PageStatus.Text = message;
        // After 2.5 seconds the normal "Page X of Y" text is restored.
        await Task.Delay(2500);
        UpdatePageStatus();
    }
}

public sealed class UsageRecapPresentation
{
    public UsageRecapPresentation(UsageRecap recap)
    {
        Title = recap.Title;
        PeriodLabel = recap.PeriodLabel;
        PeriodStart = recap.Period.Start;
        TypeName = recap.Period.Type.ToString();
        // With no activity the type name is lowercased and every "ly" is removed, so "Weekly"
        // becomes "this week" and "Monthly" becomes "this month".
        IntroMessage = !recap.HasActivity
            ? "No dictation activity this " + TypeName.ToLowerInvariant().Replace("ly", string.Empty) + ". Your next recap will appear after you begin dictating."
            : recap.IsFirstRecap ? "Your first " + TypeName.ToLowerInvariant() + " recap" : "A private, local look at your dictation activity.";

        var metrics = new List<UsageRecapMetricPresentation>();
        // Every metric gets the same closure over the list, so each one's include limit counts the
        // whole set, including metrics added later.
        foreach (UsageRecapMetric metric in recap.Metrics)
            metrics.Add(new UsageRecapMetricPresentation(
                metric,
                () => metrics.Count(item => item.IsIncluded),
                recap.IsFirstRecap ? "First " + TypeName.ToLowerInvariant() + " recap" : "Comparison unavailable"));
        // Indexing 0, 2, 4 and 5 requires at least six metrics. Setting these four in turn reaches
        // the cap of four enforced by IsIncluded, so they become the share card's default
        // selection.
        metrics[0].IsIncluded = true;
        metrics[2].IsIncluded = true;
        metrics[4].IsIncluded = true;
        metrics[5].IsIncluded = true;
        // Both groups keep the order of the names given here and share the same instances as
        // AllMetrics, so inclusion changes show in every group.
        ActivityMetrics = Select(metrics, "Words dictated", "Dictation sessions", "Active days", "Longest streak");
        ProductivityMetrics = Select(metrics, "Estimated time saved", "Average dictation speed", "Total dictation time", "Average session length");
        AllMetrics = metrics;
        MostActiveWeekday = recap.MostActiveWeekday;
        MostActiveTime = recap.MostActiveTime;
        BestDayWordsDisplay = recap.BestDay.HasValue
            ? recap.BestDayWords.ToString("N0", CultureInfo.CurrentCulture)
            : "Not available";
        BestDayLabel = recap.BestDay.HasValue
            ? $"words · best day · {recap.BestDay.Value.ToString("d MMMM", CultureInfo.CurrentCulture)}"
            : "personal best day";
        // DailyActivity must be non-empty because Max throws on an empty sequence. The floor of 1
        // prevents division by zero in the heatmap when every day has zero words.
        int maximumWords = Math.Max(1, recap.DailyActivity.Max(day => day.Words));
        HeatmapDays = recap.DailyActivity
            .Select(day => new UsageRecapHeatmapDay(day, maximumWords))
            .ToArray();
    }

    private static IReadOnlyList<UsageRecapMetricPresentation> Select(
        IEnumerable<UsageRecapMetricPresentation> metrics,
        params string[] names)
        => names.Select(name => metrics.Single(metric => metric.Name == name)).ToArray();

    public string Eyebrow => TypeName.ToUpperInvariant() + " RECAP";
    public string ShareEyebrow => "MY " + TypeName.ToUpperInvariant() + " RECAP";
    public string Title { get; }
    public string ShareTitle => "My " + TypeName.ToLowerInvariant() + " dictation recap";
    public string PeriodLabel { get; }
    public DateTime PeriodStart { get; }
    public string TypeName { get; }
    public string IntroMessage { get; }
    public IReadOnlyList<UsageRecapMetricPresentation> ActivityMetrics { get; }
    public IReadOnlyList<UsageRecapMetricPresentation> ProductivityMetrics { get; }
    public IReadOnlyList<UsageRecapMetricPresentation> AllMetrics { get; }
    public string MostActiveWeekday { get; }
    public string MostActiveTime { get; }
    public string BestDayWordsDisplay { get; }
    public string BestDayLabel { get; }
    public IReadOnlyList<UsageRecapHeatmapDay> HeatmapDays { get; }
}

public sealed class UsageRecapHeatmapDay
{
    public UsageRecapHeatmapDay(UsageRecapDay day, int maximumWords)
    {
        AccessibleLabel = $"{day.Date:d MMMM}: {day.Words:N0} words";
        // Zero words gives level 0; any other day gets a level of 1 to 5 scaled to the busiest
        // day. With a maximum of 1000, 150 words gives ceil(0.75) = 1, 610 gives ceil(3.05) = 4,
        // and 1000 gives 5.
        Level = day.Words == 0
            ? 0
            : Math.Max(1, (int)Math.Ceiling(day.Words / (double)maximumWords * 5));
    }

    public int Level { get; }
    public string AccessibleLabel { get; }
}

public sealed class UsageRecapMetricPresentation : ViewModelBase
{
    /// <summary>
    /// Returns how many metrics in the shared list are currently included; the owning presentation
    /// supplies it.
    /// </summary>
    private readonly Func<int> _includedCount;
    private bool _isIncluded;

    public UsageRecapMetricPresentation(UsageRecapMetric metric, Func<int> includedCount, string fallbackDelta)
    {
        Name = metric.Name;
        Value = metric.Value;
        Unit = metric.Unit;
        DeltaText = metric.DeltaText;
        IsPositiveDelta = metric.IsImprovement;
        // When the recap has no comparison, the fallback text from the owner is displayed instead
        // of a delta.
        DeltaPresentation = metric.DeltaText ?? fallbackDelta;
        _includedCount = includedCount;
    }

    public string Name { get; }
    public string Value { get; }
    public string Unit { get; }
    public string? DeltaText { get; }
    public string DeltaPresentation { get; }
    public bool IsPositiveDelta { get; }
    public string ShareLabel => Name.ToLower(CultureInfo.CurrentCulture);
    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            // Switching a metric on is ignored while four are already included, but switching one
            // off is always accepted. A metric that is already on may be set on again.
            if (value && !_isIncluded && _includedCount() >= 4) return;
            SetProperty(ref _isIncluded, value);
        }
    }
    /// <summary>
    /// Blank parts are dropped, so a metric with no delta reads as just its name and value with
    /// unit. The value-and-unit part is never null because of the concatenation.
    /// </summary>
    public string AccessibleLabel => string.Join(", ", new[] { Name, Value + " " + Unit, DeltaText }
        .Where(value => !string.IsNullOrWhiteSpace(value)));
}
