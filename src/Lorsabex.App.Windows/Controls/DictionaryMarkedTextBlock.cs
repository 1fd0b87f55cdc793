/*
 * Renders DisplayText as a WPF TextBlock in which the MarkedRanges spans become focusable,
 * highlighted Hyperlinks that open a dictionary correction. Any change to DisplayText,
 * MarkedRanges or MarkBackground rebuilds every inline: ranges are sorted and filtered, unmarked
 * gaps become plain Runs, and each link gets its own highlight brush recorded in _marks. Highlight
 * opacity has three levels: resting, while RowActivationSource is under the mouse, and while the
 * link itself is hovered or keyboard-focused. Clicking a link, or pressing Enter or Space on it,
 * passes a DictionaryCorrectionRequest to OpenCorrectionCommand when that command can execute.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Controls;

public sealed class DictionaryMarkedTextBlock : TextBlock
{
    /// <summary>
    /// Highlight opacities from weakest to strongest; UpdateMarkState picks the strongest level
    /// that applies, and CreateHighlightBrush starts new marks at the resting or row-hover level.
    /// </summary>
    private const double DefaultMarkOpacity = 0.08;
    private const double CardHoverMarkOpacity = 0.13;
    private const double DirectMarkOpacity = 0.19;
    private static readonly Duration MarkTransitionDuration = new(TimeSpan.FromMilliseconds(180));

    public static readonly DependencyProperty DisplayTextProperty =
        DependencyProperty.Register(nameof(DisplayText), typeof(string), typeof(DictionaryMarkedTextBlock),
            new FrameworkPropertyMetadata(string.Empty, OnPresentationChanged));

    public static readonly DependencyProperty MarkedRangesProperty =
        DependencyProperty.Register(nameof(MarkedRanges), typeof(IReadOnlyList<TranscriptTextRange>), typeof(DictionaryMarkedTextBlock),
            new FrameworkPropertyMetadata(null, OnPresentationChanged));

    public static readonly DependencyProperty MarkBackgroundProperty =
        DependencyProperty.Register(nameof(MarkBackground), typeof(Brush), typeof(DictionaryMarkedTextBlock),
            new FrameworkPropertyMetadata(Brushes.Transparent, OnPresentationChanged));

    public static readonly DependencyProperty RowActivationSourceProperty =
        DependencyProperty.Register(nameof(RowActivationSource), typeof(FrameworkElement), typeof(DictionaryMarkedTextBlock),
            new FrameworkPropertyMetadata(null, OnRowActivationSourceChanged));

    /// <summary>
    /// No change callback: OpenCorrection reads the command when a link is activated, so replacing
    /// it needs no rebuild.
    /// </summary>
    public static readonly DependencyProperty OpenCorrectionCommandProperty =
        DependencyProperty.Register(nameof(OpenCorrectionCommand), typeof(ICommand), typeof(DictionaryMarkedTextBlock));

    public string DisplayText
    {
        get => (string)GetValue(DisplayTextProperty);
        set => SetValue(DisplayTextProperty, value);
    }

    public IReadOnlyList<TranscriptTextRange>? MarkedRanges
    {
        get => (IReadOnlyList<TranscriptTextRange>?)GetValue(MarkedRangesProperty);
        set => SetValue(MarkedRangesProperty, value);
    }

    public Brush MarkBackground
    {
        get => (Brush)GetValue(MarkBackgroundProperty);
        set => SetValue(MarkBackgroundProperty, value);
    }

    public ICommand? OpenCorrectionCommand
    {
        get => (ICommand?)GetValue(OpenCorrectionCommandProperty);
        set => SetValue(OpenCorrectionCommandProperty, value);
    }

    public FrameworkElement? RowActivationSource
    {
        get => (FrameworkElement?)GetValue(RowActivationSourceProperty);
        set => SetValue(RowActivationSourceProperty, value);
    }

    /// <summary>
    /// Each link paired with its own brush, so SetCardHovered can restyle every mark; cleared on
    /// every rebuild along with the inlines.
    /// </summary>
    private readonly List<(Hyperlink Link, SolidColorBrush Background)> _marks = new();
    private FrameworkElement? _rowActivationSource;
    private bool _isCardHovered;

    /// <summary>
    /// Property callbacks fire only when a value actually changes, so this makes sure the inlines
    /// are built at least once.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        RebuildInlines();
    }

    private static void OnPresentationChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs _)
        => ((DictionaryMarkedTextBlock)dependencyObject).RebuildInlines();

    private static void OnRowActivationSourceChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        var block = (DictionaryMarkedTextBlock)dependencyObject;
        // Detaching before attaching keeps mouse handlers from staying on the previous row
        // element.
        block.DetachActivationSource(e.OldValue as FrameworkElement);
        block.AttachActivationSource(e.NewValue as FrameworkElement);
    }

    private void AttachActivationSource(FrameworkElement? source)
    {
        _rowActivationSource = source;
        if (source is null)
        {
            // Without a source the row can't count as hovered, so marks fall back to the resting
            // opacity.
            SetCardHovered(false);
            return;
        }

        source.MouseEnter += OnActivationSourceMouseStateChanged;
        source.MouseLeave += OnActivationSourceMouseStateChanged;
        // The mouse may already be over the new source, and no MouseEnter would report that.
        SetCardHovered(source.IsMouseOver);
    }

    private void DetachActivationSource(FrameworkElement? source)
    {
        if (source is null) return;
        source.MouseEnter -= OnActivationSourceMouseStateChanged;
        source.MouseLeave -= OnActivationSourceMouseStateChanged;
        // The field is cleared only if it still points at the element being detached.
        if (ReferenceEquals(_rowActivationSource, source))
            _rowActivationSource = null;
    }

    private void OnActivationSourceMouseStateChanged(object sender, MouseEventArgs e)
    {
        // Enter and Leave share this handler, so the state is read from IsMouseOver instead of the
        // event type.
        if (_rowActivationSource is not null)
            SetCardHovered(_rowActivationSource.IsMouseOver);
    }

    private void RebuildInlines()
    {
        string text = DisplayText ?? string.Empty;
        Inlines.Clear();
        _marks.Clear();

        IReadOnlyList<TranscriptTextRange> ranges = GetValidRanges(text);
        if (ranges.Count == 0)
        {
            Inlines.Add(new Run(text));
            return;
        }

        int position = 0;
        foreach (TranscriptTextRange range in ranges)
        {
            if (range.Start > position)
                Inlines.Add(new Run(text[position..range.Start]));

            Inlines.Add(CreateMarkedInline(text[range.Start..(range.Start + range.Length)], range));
            position = range.Start + range.Length;
        }

        if (position < text.Length)
            Inlines.Add(new Run(text[position..]));
    }

    /// <summary>
    /// Returns ranges ordered by Start, non-overlapping and inside the text. Example with text
    /// length 10: (0,4) is kept, (2,3) overlaps it and is dropped, and (8,5) ends at 13 and is
    /// dropped.
    /// </summary>
    private IReadOnlyList<TranscriptTextRange> GetValidRanges(string text)
    {
        int length = text.Length;
        if (MarkedRanges is null || MarkedRanges.Count == 0 || length == 0)
            return Array.Empty<TranscriptTextRange>();

        var validated = new List<TranscriptTextRange>(MarkedRanges.Count);
        int nextAllowedStart = 0;
        foreach (TranscriptTextRange range in MarkedRanges.OrderBy(range => range.Start))
        {
            // The sum is taken as long so a huge Length can't overflow into a value that passes
            // the bounds check.
            long end = (long)range.Start + range.Length;
            if (range.Start < nextAllowedStart || range.Start < 0 || range.Length <= 0 || end > length)
                continue;

            // A span whose text still equals its SourceText shows no change, so it stays unmarked,
            // yet it still claims its span and later overlapping ranges are dropped.
            if (!string.IsNullOrWhiteSpace(range.SourceText) &&
                string.Equals(text[range.Start..(range.Start + range.Length)], range.SourceText, StringComparison.Ordinal))
            {
                nextAllowedStart = (int)end;
                continue;
            }

            validated.Add(range);
            nextAllowedStart = (int)end;
        }

        return validated;
    }

    private Hyperlink CreateMarkedInline(string correctedText, TranscriptTextRange range)
    {
        string sourceText = range.SourceText;
        // A separate brush per link lets one mark animate without affecting the others.
        var highlight = CreateHighlightBrush();
        var correctionLink = new Hyperlink(new Run(correctedText))
        {
            Background = highlight,
            Foreground = Foreground,
            Focusable = true,
            Cursor = Cursors.Hand,
            // Dictionary-modified text is a standing affordance, not ornament that
            // appears only on pointer hover. Keep one consistent mark at rest.
            TextDecorations = null
        };
        _marks.Add((correctionLink, highlight));

        // The tooltip shows "source → corrected" when SourceText is present, otherwise only the
        // corrected text.
        var tooltip = new ToolTip
        {
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Open dictionary entry", FontWeight = FontWeights.SemiBold },
                    new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(sourceText)
                            ? $"Corrected text: {correctedText}"
                            : $"{sourceText} → {correctedText}",
                        Margin = new Thickness(0, 2, 0, 0),
                        TextWrapping = TextWrapping.WrapWithOverflow
                    }
                }
            }
        };

        ToolTipService.SetToolTip(correctionLink, tooltip);
        // Tooltip stays open for 30000 ms.
        ToolTipService.SetShowDuration(correctionLink, 30000);
        ToolTipService.SetShowsToolTipOnKeyboardFocus(correctionLink, true);
        KeyboardNavigation.SetIsTabStop(correctionLink, true);
        // The screen reader name follows the same source-present or source-absent choice as the
        // tooltip.
        AutomationProperties.SetName(correctionLink,
            string.IsNullOrWhiteSpace(sourceText)
                ? $"Dictionary correction: {correctedText}"
                : $"Dictionary correction: {sourceText} replaced with {correctedText}");
        AutomationProperties.SetHelpText(correctionLink, "Press Enter or click to open this dictionary entry for editing.");
        // All four handlers call UpdateMarkState, which reads the link's live hover and focus
        // state instead of trusting the event type.
        correctionLink.MouseEnter += (_, _) => UpdateMarkState(correctionLink, highlight);
        correctionLink.MouseLeave += (_, _) => UpdateMarkState(correctionLink, highlight);
        correctionLink.GotKeyboardFocus += (_, _) => UpdateMarkState(correctionLink, highlight);
        correctionLink.LostKeyboardFocus += (_, _) => UpdateMarkState(correctionLink, highlight);
        correctionLink.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Focusing first makes the link show its focused mark while the correction opens.
            correctionLink.Focus();
            OpenCorrection(range, correctedText);
            e.Handled = true;
        };
        correctionLink.PreviewKeyDown += (_, e) =>
        {
            // Only Enter and Space activate; every other key passes through unhandled.
            if (e.Key is not (Key.Enter or Key.Space)) return;
            OpenCorrection(range, correctedText);
            e.Handled = true;
        };

        return correctionLink;
    }

    private void OpenCorrection(TranscriptTextRange range, string correctedText)
    {
        var request = new DictionaryCorrectionRequest(range, correctedText);
        // Nothing happens when no command is set or when CanExecute rejects the request.
        if (OpenCorrectionCommand?.CanExecute(request) == true)
            OpenCorrectionCommand.Execute(request);
    }

    private SolidColorBrush CreateHighlightBrush()
    {
        // Only a SolidColorBrush lends its color; any other brush type gives a transparent mark.
        var source = MarkBackground as SolidColorBrush;
        var brush = new SolidColorBrush(source?.Color ?? Colors.Transparent);
        // New marks take the current row hover level, so a rebuild while the row is hovered
        // matches the existing state.
        brush.Opacity = _isCardHovered ? CardHoverMarkOpacity : DefaultMarkOpacity;
        return brush;
    }

    private void SetCardHovered(bool value)
    {
        // Returning early skips restyling every mark when the hover state hasn't changed.
        if (_isCardHovered == value) return;
        _isCardHovered = value;
        foreach ((Hyperlink link, SolidColorBrush background) in _marks)
            UpdateMarkState(link, background);
    }

    private void UpdateMarkState(Hyperlink link, SolidColorBrush background)
    {
        // Keyboard focus counts the same as pointer hover, so keyboard users get the underline and
        // strongest highlight.
        bool isDirectlyHovered = link.IsMouseOver || link.IsKeyboardFocused;
        link.TextDecorations = isDirectlyHovered ? System.Windows.TextDecorations.Underline : null;

        double opacity = isDirectlyHovered
            ? DirectMarkOpacity
            : _isCardHovered ? CardHoverMarkOpacity : DefaultMarkOpacity;
        // Follows the system client-area animation setting and fades only when it is enabled.
        if (SystemParameters.ClientAreaAnimation)
        {
            background.BeginAnimation(Brush.OpacityProperty,
                new DoubleAnimation(opacity, MarkTransitionDuration));
        }
        else
        {
            // An active animation would override a local value, so it is cleared before Opacity is
            // set directly.
            background.BeginAnimation(Brush.OpacityProperty, null);
            background.Opacity = opacity;
        }
    }
}
