/*
 * Collects a phrase the dictation heard and its corrected spelling, then passes both to
 * TerminologyLearningService.RememberAsync. The returned commit is the shared state: Undo and
 * Disable act on it, and CanRemember is blocked while it exists. Editing any input drops the
 * commit, which re-enables Remember. Every path that sets or clears the commit raises the same
 * derived-property notifications and asks WPF to re-query command availability.
 */
using System.Windows.Input;
using Lorsabex.App.Windows.Services;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class TerminologyCorrectionViewModel : ViewModelBase
{
    private readonly TerminologyLearningService _learningService;
    private string _sourceText;
    private string _correctedText;
    private bool _applyAutomatically;
    private string _statusMessage = "Choose the phrase Lorsabex heard, then enter its correct spelling.";
    /// <summary>
    /// Null until RememberAsync succeeds. Cleared again by undo, by disable, or by any edit to the
    /// inputs.
    /// </summary>
    private TerminologyLearningCommit? _commit;

    public TerminologyCorrectionViewModel(
        TerminologyLearningService learningService,
        string sampleText,
        string? sourceText = null,
        string? correctedText = null)
    {
        _learningService = learningService ?? throw new ArgumentNullException(nameof(learningService));
        SampleText = sampleText ?? string.Empty;
        // Only the constructor trims. Text typed through the setters stays untrimmed, which is why
        // CorrectionPreview trims at display time.
        _sourceText = sourceText?.Trim() ?? string.Empty;
        _correctedText = correctedText?.Trim() ?? string.Empty;
        UndoCommand = new RelayCommand(
            async () => await UndoAsync(),
            () => CanUndo);
        DisableCommand = new RelayCommand(
            async () => await DisableAsync(),
            () => CanDisable);
    }

    public string SampleText { get; }

    public bool HasSampleText => !string.IsNullOrWhiteSpace(SampleText);

    public ICommand UndoCommand { get; }

    public ICommand DisableCommand { get; }

    public string SourceText
    {
        get => _sourceText;
        set
        {
            // When SetProperty reports no change, the existing commit is kept. Re-entering the
            // same text therefore does not discard the user's ability to undo.
            if (!SetProperty(ref _sourceText, value))
            {
                return;
            }

            InvalidateCommit();
            OnPropertyChanged(nameof(CanRemember));
            OnPropertyChanged(nameof(CorrectionPreview));
        }
    }

    public string CorrectedText
    {
        get => _correctedText;
        set
        {
            if (!SetProperty(ref _correctedText, value))
            {
                return;
            }

            InvalidateCommit();
            OnPropertyChanged(nameof(CanRemember));
            OnPropertyChanged(nameof(CorrectionPreview));
        }
    }

    public bool ApplyAutomatically
    {
        get => _applyAutomatically;
        set
        {
            if (!SetProperty(ref _applyAutomatically, value))
            {
                return;
            }

            InvalidateCommit();
            OnPropertyChanged(nameof(PolicyDescription));
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool HasCompletedLearning => _commit is not null;

    /// <summary>
    /// Undo and disable need a commit that created a new entry. If the correction was already in
    /// the dictionary, this commit did not add it, so neither action is offered.
    /// </summary>
    public bool CanUndo => _commit is { WasAlreadyPresent: false };

    public bool CanDisable => _commit is { WasAlreadyPresent: false };

    public bool CanRemember =>
        !HasCompletedLearning &&
        !string.IsNullOrWhiteSpace(SourceText) &&
        !string.IsNullOrWhiteSpace(CorrectedText);

    /// <summary>
    /// For example, SourceText " teh " and CorrectedText "the" preview as "teh → the".
    /// </summary>
    public string CorrectionPreview =>
        CanRemember
            ? $"{SourceText.Trim()} → {CorrectedText.Trim()}"
            : "Choose a phrase and enter its spelling.";

    public string PolicyDescription =>
        ApplyAutomatically
            ? "Lorsabex will automatically correct this exact phrase unless it conflicts with another rule."
            : "Saved safely for review. It will not automatically change future dictation.";

    public void SelectSourcePhrase(string phrase)
    {
        SourceText = phrase;
    }

    public async Task RememberAsync()
    {
        // RememberAsync is public, so it repeats the CanRemember check. The check also rejects a
        // second save while a commit is still held.
        if (!CanRemember)
        {
            throw new InvalidOperationException("Choose the phrase Lorsabex heard and enter its correct spelling.");
        }

        // ConfigureAwait(true) resumes on the captured context, so the notifications and
        // CommandManager calls below run where they were started. If the service throws, _commit
        // keeps its previous value.
        _commit = await _learningService.RememberAsync(new TerminologyLearningRequest(
            SourceText,
            CorrectedText,
            ApplyAutomatically)).ConfigureAwait(true);

        // A duplicate prefers the service's notice. Otherwise the message follows the policy the
        // service actually applied, not the checkbox value.
        StatusMessage = _commit.WasAlreadyPresent
            ? _commit.Notice ?? "This correction is already in your dictionary."
            : _commit.EffectivePolicy == Core.Dictation.PersonalDictionaryCorrectionPolicy.Automatic
                ? "Saved. Lorsabex will apply this correction to future dictation."
                : "Saved for review. It will not automatically change future dictation.";
        OnPropertyChanged(nameof(HasCompletedLearning));
        OnPropertyChanged(nameof(CanRemember));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanDisable));
        // The relay commands' CanExecute reads _commit, so WPF is told to re-evaluate them.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task UndoAsync()
    {
        if (_commit is null)
        {
            return;
        }

        await _learningService.UndoAsync(_commit).ConfigureAwait(true);
        StatusMessage = "The correction was removed. The History transcription was not changed.";
        // The commit is cleared only after the service call returns. If the call throws, the
        // commit is kept and Undo stays available.
        _commit = null;
        OnPropertyChanged(nameof(HasCompletedLearning));
        OnPropertyChanged(nameof(CanRemember));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanDisable));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task DisableAsync()
    {
        if (_commit is null)
        {
            return;
        }

        // Unlike undo, the status text says only that automatic correction stops for the phrase.
        // It does not say the entry is removed.
        await _learningService.DisableAsync(_commit).ConfigureAwait(true);
        StatusMessage = "Automatic correction is stopped for this phrase. The History transcription was not changed.";
        _commit = null;
        OnPropertyChanged(nameof(HasCompletedLearning));
        OnPropertyChanged(nameof(CanRemember));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanDisable));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Only forgets the commit locally; the service is not called. An already saved correction
    /// stays stored, but it can no longer be undone from this view.
    /// </summary>
    private void InvalidateCommit()
    {
        if (_commit is null)
        {
            return;
        }

        _commit = null;
        OnPropertyChanged(nameof(HasCompletedLearning));
        OnPropertyChanged(nameof(CanRemember));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanDisable));
        CommandManager.InvalidateRequerySuggested();
    }
}
