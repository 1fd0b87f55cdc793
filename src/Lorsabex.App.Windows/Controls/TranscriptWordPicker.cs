/*
 * Splits transcript text into word spans and the gaps between them. It shows each word as a
 * clickable Hyperlink inside a wrapping TextBlock and lets the user pick one word, or a phrase
 * running from an anchor word to an active word. Setting Transcript rebuilds everything: the
 * segmenter produces the spans, the range selection keeps only the word spans, and one link is
 * created per word. Clicks and keys then go through SelectWord, which updates the range and
 * restyles the links. PublishSelection then reports the result through an automation status, a
 * notification and the SelectionChanged event. The picker's active index, hovered index and
 * selection object are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Lorsabex.App.Windows.Controls;

/// <summary>An immutable source-backed segment of a transcript.</summary>
internal sealed record TranscriptTextSpan(
    string Text,
    string? SelectableValue,
    int Start,
    int Length,
    int WordIndex)
{
    /// <summary>
    /// Only spans matched as words carry a value, so gap spans of spaces and punctuation are never
    /// selectable.
    /// </summary>
    public bool IsSelectable => SelectableValue is not null;
}

/// <summary>Segments machine/source transcript text into punctuation-aware word spans.</summary>
internal static partial class TranscriptWordSegmenter
{
    /// <summary>
    /// One word character: any letter, number, combining mark or connector punctuation such as the
    /// underscore.
    /// </summary>
    private const string WordCore = @"[\p{L}\p{N}\p{M}\p{Pc}]";

    /// <summary>
    /// Apostrophes and dashes stay inside a word only when word characters follow them. So "don't"
    /// and "well-known" each stay one word, while in "end-" the trailing dash becomes a gap.
    /// </summary>
    [GeneratedRegex(WordCore + @"+(?:['’\p{Pd}]" + WordCore + @"+)*", RegexOptions.CultureInvariant)]
    private static partial Regex WordRegex();

    /// <summary>
    /// Builds spans that cover the transcript exactly, in order, so joining their Text gives back
    /// the input. For "Hi, there!" it returns "Hi" (start 0, word 0), ", " (2, gap), "there" (4,
    /// word 1) and "!" (9, gap).
    /// </summary>
    public static IReadOnlyList<TranscriptTextSpan> Segment(string? transcript)
    {
        if (string.IsNullOrEmpty(transcript))
        {
            // Null and empty input both yield no spans, so the picker ends up with no words.
            return Array.Empty<TranscriptTextSpan>();
        }

        var spans = new List<TranscriptTextSpan>();
        var cursor = 0;
        var wordIndex = 0;

        foreach (Match match in WordRegex().Matches(transcript))
        {
            // Any text between the previous match and this one becomes a gap span with word index
            // -1.
            if (match.Index > cursor)
            {
                spans.Add(new TranscriptTextSpan(
                    transcript[cursor..match.Index],
                    SelectableValue: null,
                    cursor,
                    match.Index - cursor,
                    WordIndex: -1));
            }

            spans.Add(new TranscriptTextSpan(
                match.Value,
                match.Value,
                match.Index,
                match.Length,
                wordIndex++));

            cursor = match.Index + match.Length;
        }

        // Text after the last word, or the whole input when nothing matches, becomes a trailing
        // gap.
        if (cursor < transcript.Length)
        {
            spans.Add(new TranscriptTextSpan(
                transcript[cursor..],
                SelectableValue: null,
                cursor,
                transcript.Length - cursor,
                WordIndex: -1));
        }

        return spans;
    }
}

/// <summary>Immutable source range produced by a transcript selection action.</summary>
internal sealed record TranscriptRangeSelectionResult(
    string Text,
    int SourceStart,
    int SourceLength,
    int FirstWordIndex,
    int LastWordIndex)
{
    /// <summary>
    /// Both ends are inclusive, so a range over words 2 to 4 counts 3 words.
    /// </summary>
    public int WordCount => LastWordIndex - FirstWordIndex + 1;
}

/// <summary>
/// Tracks an anchor/active word range over the selectable transcript words.
/// Indexes are transcript positions, not acoustic timestamps.
/// </summary>
internal sealed class TranscriptRangeSelection
{
    private readonly string _transcript;
    /// <summary>
    /// Holds only selectable spans, so a span's WordIndex is also its position in this list.
    /// </summary>
    private readonly IReadOnlyList<TranscriptTextSpan> _words;

    /// <summary>
    /// -1 until the first Select; the anchor is the fixed end of a range.
    /// </summary>
    public int AnchorWordIndex { get; private set; } = -1;
    public int ActiveWordIndex { get; private set; } = -1;

    public TranscriptRangeSelection(string transcript, IReadOnlyList<TranscriptTextSpan> words)
    {
        _transcript = transcript;
        _words = words;
    }

    /// <summary>
    /// Null until the first Select; afterwards it always holds the latest result.
    /// </summary>
    public TranscriptRangeSelectionResult? Current { get; private set; }

    public TranscriptRangeSelectionResult Select(int wordIndex, bool extend)
    {
        if (wordIndex < 0 || wordIndex >= _words.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(wordIndex));
        }

        // A plain selection, or a first extension with no anchor yet, makes this word the anchor.
        if (!extend || AnchorWordIndex < 0)
        {
            AnchorWordIndex = wordIndex;
        }

        ActiveWordIndex = wordIndex;
        // Anchor and active word may be in either order. With anchor 3 and active 1, the range
        // runs from word 1 to word 3.
        var firstIndex = Math.Min(AnchorWordIndex, ActiveWordIndex);
        var lastIndex = Math.Max(AnchorWordIndex, ActiveWordIndex);
        var first = _words[firstIndex];
        var last = _words[lastIndex];
        var start = first.Start;
        // The range runs from the first word's start to the last word's end, so the text and gaps
        // between the words are included.
        var length = last.Start + last.Length - start;

        Current = new TranscriptRangeSelectionResult(
            _transcript[start..(start + length)],
            start,
            length,
            firstIndex,
            lastIndex);

        return Current;
    }
}

/// <summary>
/// Selection details raised by the transcript word picker. Pointer selection is raised on click,
/// keyboard selection as soon as the active word or range changes.
/// </summary>
public sealed class TranscriptSelectionChangedEventArgs(
    string selectionText,
    int sourceStart,
    int sourceLength,
    int firstWordIndex,
    int lastWordIndex) : RoutedEventArgs
{
    public string SelectionText { get; } = selectionText;
    public int SourceStart { get; } = sourceStart;
    public int SourceLength { get; } = sourceLength;
    public int FirstWordIndex { get; } = firstWordIndex;
    public int LastWordIndex { get; } = lastWordIndex;
}

public sealed class TranscriptWordPicker : Border
{
    /// <summary>
    /// Defaults to empty and triggers a new measure pass. The change callback rebuilds the word
    /// links, but it does not run for the default value itself.
    /// </summary>
    public static readonly DependencyProperty TranscriptProperty =
        DependencyProperty.Register(
            nameof(Transcript),
            typeof(string),
            typeof(TranscriptWordPicker),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, OnTranscriptChanged));

    private readonly TextBlock _textBlock;
    /// <summary>
    /// Kept in WordIndex order, so the list's count is the number of words and its positions match
    /// the indexes.
    /// </summary>
    private readonly List<(TranscriptTextSpan Span, Hyperlink Link)> _wordLinks = [];
    private TranscriptRangeSelection? _selection;
    /// <summary>
    /// -1 means no word is active; keyboard navigation then starts from word 0.
    /// </summary>
    private int _activeWordIndex = -1;
    /// <summary>
    /// Set while the pointer is over a word link, -1 otherwise.
    /// </summary>
    private int _hoveredWordIndex = -1;

    public TranscriptWordPicker()
    {
        // The picker itself is the single tab stop; the word links are made unfocusable, so the
        // arrow keys move between words instead of Tab.
        Focusable = true;
        KeyboardNavigation.SetIsTabStop(this, true);
        SnapsToDevicePixels = true;

        _textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22
        };
        TextOptions.SetTextFormattingMode(_textBlock, TextFormattingMode.Display);
        Child = _textBlock;

        AutomationProperties.SetName(this, "Choose a word or phrase from the transcript");
        AutomationProperties.SetHelpText(this, "Click a word to select it. Hold Shift while clicking or using the arrow keys to select a phrase.");
        // The polite live setting lets screen readers announce selection changes without cutting
        // off current speech.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
    }

    public string Transcript
    {
        get => (string)GetValue(TranscriptProperty);
        set => SetValue(TranscriptProperty, value);
    }

    public event EventHandler<TranscriptSelectionChangedEventArgs>? SelectionChanged;

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (_activeWordIndex < 0 && _wordLinks.Count > 0)
        {
            // On first focus, resume at the selection's active word if one exists, otherwise at
            // word 0.
            _activeWordIndex = _selection?.ActiveWordIndex is >= 0 and var active ? active : 0;
            RefreshWordStates();
        }
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // Restyle so the focus-only underline and active-word shading reflect the new focus state.
        RefreshWordStates();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_wordLinks.Count == 0)
        {
            base.OnKeyDown(e);
            return;
        }

        // Shift turns every navigation key into a range extension from the existing anchor.
        var extend = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        var handled = true;
        switch (e.Key)
        {
            // The words form one flat sequence, so Up and Down act the same as Left and Right.
            case Key.Left or Key.Up:
                MoveActiveWord(-1, extend);
                break;
            case Key.Right or Key.Down:
                MoveActiveWord(1, extend);
                break;
            case Key.Home:
                SetActiveWord(0, extend);
                break;
            case Key.End:
                SetActiveWord(_wordLinks.Count - 1, extend);
                break;
            case Key.Enter or Key.Space:
                // Enter and Space republish the current range, or select the active word when
                // nothing has been selected yet.
                var result = _selection?.Current ?? SelectWord(_activeWordIndex < 0 ? 0 : _activeWordIndex, extend: false);
                PublishSelection(result);
                break;
            default:
                handled = false;
                break;
        }

        if (handled)
        {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private static void OnTranscriptChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        => ((TranscriptWordPicker)dependencyObject).RebuildInlines();

    private void RebuildInlines()
    {
        _textBlock.Inlines.Clear();
        _wordLinks.Clear();
        _selection = null;
        _activeWordIndex = -1;
        _hoveredWordIndex = -1;

        var spans = TranscriptWordSegmenter.Segment(Transcript);
        // The selection is built only over word spans, so a word's index can be used directly as
        // its position in the list.
        var selectable = spans.Where(span => span.IsSelectable).ToArray();
        _selection = new TranscriptRangeSelection(Transcript, selectable);

        foreach (var span in spans)
        {
            if (!span.IsSelectable)
            {
                _textBlock.Inlines.Add(new Run(span.Text));
                continue;
            }

            var link = new Hyperlink(new Run(span.Text))
            {
                Cursor = Cursors.Hand,
                Focusable = false,
                TextDecorations = null
            };
            ToolTipService.SetToolTip(link, "Select " + span.SelectableValue + "; hold Shift to extend the phrase");
            link.SetResourceReference(TextElement.ForegroundProperty, "BrushText");
            // Each handler captures its own span, so it knows which word it belongs to.
            link.MouseEnter += (_, _) =>
            {
                _hoveredWordIndex = span.WordIndex;
                RefreshWordStates();
            };
            link.MouseLeave += (_, _) =>
            {
                // Clears the hover only if it still points at this word; if the pointer has
                // already entered the next word, that hover is kept.
                if (_hoveredWordIndex == span.WordIndex)
                {
                    _hoveredWordIndex = -1;
                    RefreshWordStates();
                }
            };
            link.Click += (_, _) =>
            {
                // Focus is taken first, so the styling refresh sees keyboard focus within the
                // picker and can show the active word.
                Focus();
                var extend = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                PublishSelection(SelectWord(span.WordIndex, extend));
            };

            _wordLinks.Add((span, link));
            _textBlock.Inlines.Add(link);
        }

        // A transcript with no words disables the control.
        IsEnabled = _wordLinks.Count != 0;
    }

    private void MoveActiveWord(int delta, bool extend)
    {
        var origin = _activeWordIndex < 0 ? 0 : _activeWordIndex;
        // Clamped to the ends without wrapping: with 5 words and word 4 active, moving right stays
        // on word 4.
        var destination = Math.Clamp(origin + delta, 0, _wordLinks.Count - 1);

        // First extension from a pointer/keyboard word retains that word as the anchor.
        if (extend && _selection?.Current is null)
        {
            // Selects the starting word without extending, which makes it the anchor before the
            // move.
            _selection?.Select(origin, extend: false);
        }

        SetActiveWord(destination, extend);
    }

    private void SetActiveWord(int wordIndex, bool extend)
    {
        // Home and End use the same anchoring; if no word is active, extending simply anchors at
        // the target.
        if (extend && _selection?.Current is null && _activeWordIndex >= 0)
        {
            _selection?.Select(_activeWordIndex, extend: false);
        }

        PublishSelection(SelectWord(wordIndex, extend));
    }

    private TranscriptRangeSelectionResult SelectWord(int wordIndex, bool extend)
    {
        // The selection stays null until the first Transcript change; key handling reaches here
        // only when words exist.
        if (_selection is null)
        {
            throw new InvalidOperationException("Transcript selection is unavailable.");
        }

        // The active index is updated before the restyle, so the underline follows the new word.
        _activeWordIndex = wordIndex;
        var result = _selection.Select(wordIndex, extend);
        RefreshWordStates();
        return result;
    }

    private void PublishSelection(TranscriptRangeSelectionResult result)
    {
        // One word gives "Selected well"; a three-word range gives "Selected all is well, 3
        // words".
        var message = result.WordCount == 1
            ? $"Selected {result.Text}"
            : $"Selected {result.Text}, {result.WordCount} words";

        AutomationProperties.SetItemStatus(this, message);
        RaiseAutomationNotification(message);
        SelectionChanged?.Invoke(this, new TranscriptSelectionChangedEventArgs(
            result.Text,
            result.SourceStart,
            result.SourceLength,
            result.FirstWordIndex,
            result.LastWordIndex));
    }

    private void RefreshWordStates()
    {
        foreach (var (span, link) in _wordLinks)
        {
            // Only the active word gets an underline, and only while the picker has keyboard
            // focus.
            link.TextDecorations = IsKeyboardFocusWithin && span.WordIndex == _activeWordIndex
                ? TextDecorations.Underline
                : null;
            var result = _selection?.Current;
            var selected = result is { } value &&
                           span.WordIndex >= value.FirstWordIndex &&
                           span.WordIndex <= value.LastWordIndex;

            // Priority order: a word in the selected range is highlighted, a hovered or
            // focused-active word is shaded, and any other word has its background cleared.
            if (selected)
            {
                link.SetResourceReference(TextElement.BackgroundProperty, "BrushHighlight");
                link.SetResourceReference(TextElement.ForegroundProperty, "BrushText");
            }
            else if (span.WordIndex == _hoveredWordIndex ||
                     (IsKeyboardFocusWithin && span.WordIndex == _activeWordIndex))
            {
                link.SetResourceReference(TextElement.BackgroundProperty, "BrushSurfaceSelected");
                link.SetResourceReference(TextElement.ForegroundProperty, "BrushText");
            }
            else
            {
                link.ClearValue(TextElement.BackgroundProperty);
                link.SetResourceReference(TextElement.ForegroundProperty, "BrushText");
            }
        }
    }

    private void RaiseAutomationNotification(string message)
    {
        // FromElement returns an existing automation peer only, so the notification is skipped
        // when no peer has been created.
        if (UIElementAutomationPeer.FromElement(this) is { } peer)
        {
            peer.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.MostRecent,
                message,
                nameof(TranscriptWordPicker));
        }
    }
}
