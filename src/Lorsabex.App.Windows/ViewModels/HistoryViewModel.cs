/*
 * Shows the saved dictation history as a list of cards that can be copied, deleted, cleared and
 * corrected. HistoryViewModel pulls entries from IHistoryService into the Entries collection and
 * wraps each HistoryEntry in a HistoryEntryViewModel, which works out its preview text, highlight
 * ranges and speed metrics once, in its constructor. Entries added later arrive through the
 * service's EntryAdded event. They are moved onto the dispatcher that was captured at
 * construction, put at the top of the list and trimmed to the history limit. Copy feedback on
 * single cards and on Copy All uses version counters, so only the most recent delayed reset clears
 * the indicator. Dictionary and correction commands call handlers that are set after construction,
 * and they do nothing until those handlers are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Lorsabex.App.Windows.Controls;
using Lorsabex.Core.Dictation;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Views;

using Threading = System.Windows.Threading;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class HistoryEntryViewModel : ViewModelBase
{
    /// <summary>
    /// The limit is counted in UTF-16 chars, not in words or visible characters.
    /// </summary>
    private const int TranscriptPreviewLength = 600;
    private readonly HistoryEntry _entry;

    public HistoryEntryViewModel(HistoryEntry entry)
    {
        _entry = entry ?? throw new ArgumentNullException(nameof(entry));

        // If the cut would fall between the two halves of a surrogate pair, it moves back one
        // char. For example, a 700-char transcript with a high surrogate at index 599 gets a
        // 599-char preview and an ellipsis.
        var previewLength = Math.Min(_entry.Transcript.Length, TranscriptPreviewLength);
        if (previewLength < _entry.Transcript.Length
            && previewLength > 0
            && char.IsHighSurrogate(_entry.Transcript[previewLength - 1]))
        {
            previewLength--;
        }

        // A transcript of exactly 600 chars is shown whole, with no ellipsis.
        TranscriptPreview = previewLength < _entry.Transcript.Length
            ? string.Concat(_entry.Transcript.AsSpan(0, previewLength), "…")
            : _entry.Transcript;

        // Only ranges that lie wholly inside the preview are kept. With a 600-char preview, a
        // range starting at 590 with length 20 is dropped. The long cast keeps Start + Length from
        // overflowing int.
        PreviewDictionaryAppliedRanges = DictionaryAppliedRanges
            .Where(range => range.Start >= 0
                && range.Start + (long)range.Length <= previewLength)
            .ToArray();

        // A stored word count is used when present, otherwise it is counted from the transcript.
        // The words-per-minute figure is then derived from that count.
        WordCount = _entry.WordCount ?? TranscriptMetricsCalculator.CountWords(_entry.Transcript);
        AverageWordsPerMinute = TranscriptMetricsCalculator.CalculateWordsPerMinute(
            WordCount,
            _entry.SpeechDurationSeconds);
    }

    /// <summary>
    /// Raised on every show or cancel, so a delayed reset can tell whether it has been superseded.
    /// </summary>
    private int _copyFeedbackVersion;

    private bool _isCopied;

    /// <summary>
    /// Set only immediately after a successful copy. Callers must pair this with
    /// a coordinated delayed reset (see <see cref="HistoryViewModel.CopyCommand"/>);
    /// setting it without scheduling a reset leaves the check icon visible indefinitely.
    /// </summary>
    public bool IsCopied
    {
        get => _isCopied;
        private set => SetProperty(ref _isCopied, value);
    }

    /// <summary>
    /// If the card is copied at 0 ms and again at 1000 ms, the first call wakes at 1800 ms, sees
    /// version 2 instead of 1 and returns. The second call clears the check at 2800 ms.
    /// </summary>
    public async Task ShowCopyFeedbackAsync(int delayMs = 1800)
    {
        var version = Interlocked.Increment(ref _copyFeedbackVersion);
        IsCopied = true;
        await Task.Delay(delayMs);
        if (version != Volatile.Read(ref _copyFeedbackVersion))
        {
            return;
        }

        IsCopied = false;
    }

    /// <summary>
    /// Raising the version stops any reset that is still pending from acting later over newer
    /// feedback.
    /// </summary>
    public void CancelCopyFeedback()
    {
        Interlocked.Increment(ref _copyFeedbackVersion);
        IsCopied = false;
    }

    public string Id => _entry.Id;

    public DateTimeOffset Timestamp => _entry.Timestamp;

    public DateTimeOffset LocalTimestamp => _entry.Timestamp.ToLocalTime();

    public DateTime LocalDate => LocalTimestamp.Date;

    /// <summary>
    /// Uses an invariant format so the grouping key does not depend on the user's culture.
    /// </summary>
    public string DateGroupKey => LocalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Compared against DateTime.Today each time it is read, so a label can change from "Today" to
    /// "Yesterday" after midnight.
    /// </summary>
    public string DateGroupLabel
    {
        get
        {
            var today = DateTime.Today;
            if (LocalDate == today)
            {
                return "Today";
            }

            if (LocalDate == today.AddDays(-1))
            {
                return "Yesterday";
            }

            return LocalDate.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture);
        }
    }

    public string TimeLabel => LocalTimestamp.ToString("h:mm tt", CultureInfo.CurrentCulture);

    public string Transcript => _entry.Transcript;

    public string TranscriptPreview { get; }

    public bool IsTranscriptPreviewTruncated => _entry.Transcript.Length > TranscriptPreviewLength;

    public IReadOnlyList<TranscriptTextRange> PreviewDictionaryAppliedRanges { get; }

    public string TranscriptPreviewHelpText
    {
        get
        {
            if (!IsTranscriptPreviewTruncated)
            {
                return DictionaryAppliedHelpText;
            }

            return "Transcript preview. Click the card to copy the complete transcription. "
                + DictionaryAppliedHelpText;
        }
    }

    /// <summary>
    /// A null range list from the stored entry is treated as empty.
    /// </summary>
    public IReadOnlyList<TranscriptTextRange> DictionaryAppliedRanges => _entry.DictionaryAppliedRanges
        ?? [];

    public bool WasDictionaryApplied => DictionaryAppliedRanges.Count > 0;

    public string DictionaryAppliedHelpText
    {
        get
        {
            if (!WasDictionaryApplied)
            {
                return string.Empty;
            }

            // Uses a singular message for one replacement and, otherwise, a plural message with
            // the count.
            return DictionaryAppliedRanges.Count == 1
                ? "Highlighted text was replaced by your personal dictionary. Click the corrected text to edit its entry."
                : $"Highlighted text was produced by {DictionaryAppliedRanges.Count:N0} personal dictionary replacements. Click corrected text to edit its entry.";
        }
    }

    public string AppContext => _entry.AppContext;

    public string EngineId => _entry.EngineId;

    public string ModelName => _entry.ModelName;

    public double? SpeechDurationSeconds => _entry.SpeechDurationSeconds;

    public double? TimeSavedSeconds => _entry.TimeSavedSeconds;

    public bool HasTimeSavedMetric => _entry.TimeSavedSeconds.HasValue;

    public string TimeSavedLabel => TimeSavedFormatter.FormatPerEntry(_entry.TimeSavedSeconds);

    public int WordCount { get; }

    public string WordCountLabel => $"{WordCount:N0} {(WordCount == 1 ? "word" : "words")} dictated";

    public int? AverageWordsPerMinute { get; }

    public bool HasAverageSpeedMetric => AverageWordsPerMinute.HasValue;

    public string AverageSpeedLabel => AverageWordsPerMinute is { } wordsPerMinute
        ? $"{wordsPerMinute:N0} WPM average"
        : string.Empty;
}

/// <summary>
/// Owns the history list and its commands, and keeps the list in step with the history service.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class HistoryViewModel : ViewModelBase
{
    private readonly IHistoryService _historyService;
    private readonly AppSettings _settings;
    private readonly Threading.Dispatcher _dispatcher;
    private readonly Func<bool> _confirmClearHistory;
    private bool _isLoading;
    private int _copyFeedbackVersion;
    private bool _isAllCopied;
    private string _copyAllHintText = "Copy All";
    private Action<string, bool>? _addToDictionary;
    private Func<HistoryEntryViewModel, Task>? _openTerminologyCorrection;
    private Func<DictionaryCorrectionRequest, Task>? _openDictionaryCorrection;

    public HistoryViewModel(IHistoryService historyService, AppSettings settings, Func<bool>? confirmClearHistory = null)
    {
        _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Captures the dispatcher of the constructing thread. EntryAdded handlers are moved onto
        // it.
        _dispatcher = Threading.Dispatcher.CurrentDispatcher;
        // Falls back to the modal confirmation dialog when no confirmation delegate is injected.
        _confirmClearHistory = confirmClearHistory ?? ShowClearHistoryConfirmation;

        _historyService.EntryAdded += OnHistoryEntryAdded;

        CopyAllCommand = new RelayCommand(CopyAllHistory);
        CopyCommand = new RelayCommand<HistoryEntryViewModel>(async entry =>
        {
            if (entry is null)
            {
                return;
            }

            try
            {
                // Clears the check mark on every other card, so at most one card shows copy
                // feedback.
                foreach (var historyEntry in Entries)
                {
                    if (!ReferenceEquals(historyEntry, entry) && historyEntry.IsCopied)
                    {
                        historyEntry.CancelCopyFeedback();
                    }
                }

                // Any exception from the clipboard or from the feedback await is swallowed here.
                System.Windows.Clipboard.SetText(entry.Transcript);
                await entry.ShowCopyFeedbackAsync();
            }
            catch
            {
                // Clipboard access can fail while another process is using it.
            }
        });
        DeleteCommand = new RelayCommand<HistoryEntryViewModel>(async entry =>
        {
            if (entry is not null)
            {
                // The list item is removed only after the service deletion completes. If the
                // deletion throws, the card stays in the list.
                await _historyService.DeleteEntryAsync(entry.Id);
                Entries.Remove(entry);
            }
        });
        ClearAllCommand = new RelayCommand(ClearHistory);
        RefreshCommand = new RelayCommand(async () => await LoadHistoryAsync());
        AddToDictionaryCommand = new RelayCommand<HistoryEntryViewModel>(entry =>
        {
            if (entry is not null)
            {
                _addToDictionary?.Invoke(entry.Transcript, true);
            }
        });
        CorrectAndRememberCommand = new RelayCommand<HistoryEntryViewModel>(async entry =>
        {
            if (entry is not null && _openTerminologyCorrection is not null)
            {
                await _openTerminologyCorrection(entry);
            }
        });
        OpenDictionaryCorrectionCommand = new RelayCommand<DictionaryCorrectionRequest>(async request =>
        {
            if (request is not null && _openDictionaryCorrection is not null)
            {
                await _openDictionaryCorrection(request);
            }
        });
    }

    public ObservableCollection<HistoryEntryViewModel> Entries { get; } = [];

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public bool IsAllCopied
    {
        get => _isAllCopied;
        private set => SetProperty(ref _isAllCopied, value);
    }

    public string CopyAllHintText
    {
        get => _copyAllHintText;
        private set => SetProperty(ref _copyAllHintText, value);
    }

    public ICommand CopyAllCommand { get; }

    public ICommand CopyCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand ClearAllCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand AddToDictionaryCommand { get; }

    public ICommand CorrectAndRememberCommand { get; }

    public ICommand OpenDictionaryCorrectionCommand { get; }

    public void SetAddToDictionaryHandler(Action<string, bool> handler)
    {
        _addToDictionary = handler;
    }

    public void SetCorrectAndRememberHandler(Func<HistoryEntryViewModel, Task> handler)
    {
        _openTerminologyCorrection = handler;
    }

    public void SetOpenDictionaryCorrectionHandler(Func<DictionaryCorrectionRequest, Task> handler)
    {
        _openDictionaryCorrection = handler;
    }

    /// <summary>
    /// Asks for confirmation first. If the user declines, both the stored history and the list are
    /// left as they are.
    /// </summary>
    internal async Task ClearHistoryAsync()
    {
        if (!_confirmClearHistory())
        {
            return;
        }

        await _historyService.ClearHistoryAsync();
        Entries.Clear();
    }

    public async Task LoadHistoryAsync()
    {
        IsLoading = true;
        try
        {
            // The old items stay visible until the fetch completes. An exception leaves the list
            // unchanged, and the finally block still resets IsLoading.
            var entries = await _historyService.GetEntriesAsync(_settings.HistoryLimit);
            Entries.Clear();
            foreach (var entry in entries)
            {
                Entries.Add(new HistoryEntryViewModel(entry));
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Declared async void because the command takes a plain action. With no entries, the clipboard
    /// is not touched.
    /// </summary>
    private async void CopyAllHistory()
    {
        if (Entries.Count == 0)
        {
            return;
        }

        try
        {
            // Joins transcripts in list order with a blank line between them.
            System.Windows.Clipboard.SetText(string.Join(
                Environment.NewLine + Environment.NewLine,
                Entries.Select(e => e.Transcript)));
            await ShowCopyFeedbackAsync(copied: true, hint: "Copied!", delayMs: 1800);
        }
        catch
        {
            // Failure feedback stays up longer than success feedback (2200 ms against 1800 ms).
            await ShowCopyFeedbackAsync(copied: false, hint: "Failed", delayMs: 2200);
        }
    }

    private async void ClearHistory()
    {
        await ClearHistoryAsync();
    }

    private static bool ShowClearHistoryConfirmation()
    {
        var dialog = new HistoryClearConfirmationWindow();
        // The dialog gets an owner only when the main window exists and is visible.
        var mainWindow = System.Windows.Application.Current?.MainWindow;
        if (mainWindow is not null && mainWindow.IsVisible)
        {
            dialog.Owner = mainWindow;
        }

        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Uses the same versioning as the per-card feedback, so only the latest Copy All result resets
    /// the button to "Copy All".
    /// </summary>
    private async Task ShowCopyFeedbackAsync(bool copied, string hint, int delayMs)
    {
        var version = Interlocked.Increment(ref _copyFeedbackVersion);
        IsAllCopied = copied;
        CopyAllHintText = hint;
        await Task.Delay(delayMs);
        if (version != Volatile.Read(ref _copyFeedbackVersion))
        {
            return;
        }
        IsAllCopied = false;
        CopyAllHintText = "Copy All";
    }

    private void OnHistoryEntryAdded(object? sender, HistoryEntry entry)
    {
        // When called off the UI thread, the handler re-runs itself through the dispatcher, so
        // Entries is only changed on that thread.
        if (!_dispatcher.CheckAccess())
        {
            _ = _dispatcher.InvokeAsync(() => OnHistoryEntryAdded(sender, entry));
            return;
        }

        // Skips entries whose Id is already listed, such as one that a reload has already picked
        // up.
        if (Entries.Any(e => e.Id == entry.Id))
        {
            return;
        }

        Entries.Insert(0, new HistoryEntryViewModel(entry));
        TrimToHistoryLimit();
    }

    /// <summary>
    /// A limit of zero or less turns trimming off. Otherwise entries are removed from the end of
    /// the list, which holds the oldest ones. With a limit of 50 and 51 entries, the last entry is
    /// removed.
    /// </summary>
    private void TrimToHistoryLimit()
    {
        var limit = _settings.HistoryLimit;
        if (limit <= 0)
        {
            return;
        }

        while (Entries.Count > limit)
        {
            Entries.RemoveAt(Entries.Count - 1);
        }
    }
}
