/*
 * View-model state for dictionary calibration: one object per recorded sample and one per proposed
 * spoken variant. The sample type holds settable fields whose setters go through SetProperty from
 * ViewModelBase. The candidate type wraps a DictionaryCalibrationCandidate and takes its covered
 * and conflict flags once, at construction. All status text and selection rules follow from those
 * two flags and from the candidate's counts.
 */
using System.Collections.Generic;
using System.Linq;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

internal sealed class DictionaryCalibrationSampleViewModel : ViewModelBase
{
    private bool _needsPhraseSelection;
    private string _transcript = string.Empty;
    private string _selectedPhrase = string.Empty;
    private string _status = "Not recorded";
    private string _expectedText = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null, so a binding has something to read before any
    /// boundary transcripts are assigned.
    /// </summary>
    private IReadOnlyList<CalibrationBoundaryTranscript> _boundaryTranscripts = [];

    public DictionaryCalibrationSampleViewModel(
        DictionaryCalibrationSampleKind kind,
        int number)
    {
        Kind = kind;
        Number = number;
    }

    public DictionaryCalibrationSampleKind Kind { get; }
    public int Number { get; }
    /// <summary>
    /// Isolated samples read "Phrase N". Any other kind subtracts 3, so a non-isolated sample with
    /// Number 5 reads "Sentence 2".
    /// </summary>
    public string Label =>
        $"{(Kind == DictionaryCalibrationSampleKind.Isolated ? "Phrase" : "Sentence")} {Number - (Kind == DictionaryCalibrationSampleKind.Isolated ? 0 : 3)}";

    public string Transcript
    {
        get => _transcript;
        set => SetProperty(ref _transcript, value);
    }

    public string SelectedPhrase
    {
        get => _selectedPhrase;
        set => SetProperty(ref _selectedPhrase, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string ExpectedText
    {
        get => _expectedText;
        set => SetProperty(ref _expectedText, value);
    }

    public bool NeedsPhraseSelection
    {
        get => _needsPhraseSelection;
        set => SetProperty(ref _needsPhraseSelection, value);
    }

    public IReadOnlyList<CalibrationBoundaryTranscript> BoundaryTranscripts
    {
        get => _boundaryTranscripts;
        set => SetProperty(ref _boundaryTranscripts, value);
    }
}

internal sealed class DictionaryCalibrationCandidateViewModel : ViewModelBase
{
    private bool _isSelected;

    public DictionaryCalibrationCandidateViewModel(
        DictionaryCalibrationCandidate candidate,
        bool selected,
        bool covered,
        bool conflict)
    {
        Candidate = candidate;
        IsCovered = covered;
        HasConflict = conflict;
        // Covered wins over everything. With covered and conflict both true, the item starts
        // checked. With only conflict true, it starts unchecked even if selected was true.
        _isSelected = covered || (!conflict && selected);
    }

    public DictionaryCalibrationCandidate Candidate { get; }
    public string SpokenForm => Candidate.SpokenForm;
    public int ObservationCount => Candidate.ObservationCount;
    public int IndependentCaptureCount => Candidate.IndependentCaptureCount;
    public int BoundaryObservationCount => Candidate.BoundaryObservationCount;
    /// <summary>
    /// Only "recording" is made singular for a count of 1. N0 formats both counts with the current
    /// culture's group separators.
    /// </summary>
    public string EvidenceLabel =>
        $"{IndependentCaptureCount:N0} recording{(IndependentCaptureCount == 1 ? string.Empty : "s")} · {BoundaryObservationCount:N0} boundary tests · {string.Join(" + ", Candidate.Sources)}";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Writes are dropped for covered or conflicting items, so their starting check state
            // can't change and no change notification is raised.
            if (IsCovered || HasConflict) return;
            SetProperty(ref _isSelected, value);
        }
    }

    public bool IsCovered { get; }
    public bool HasConflict { get; }
    public bool CanSelect => !HasConflict && !IsCovered;
    /// <summary>
    /// Conflict is tested before coverage, so an item with both flags shows the conflict message.
    /// The "repeated" wording needs at least 2 independent captures.
    /// </summary>
    public string ReviewStatus =>
        HasConflict
            ? "Already belongs to another rule; excluded."
            : IsCovered
                ? "Already learned for this rule and remains active; no duplicate will be saved."
                : IndependentCaptureCount >= 2 ? "Repeated across independent recordings" : "One recording — review carefully";
    public string SelectionHelpText =>
        HasConflict
            ? "This exact spoken variant belongs to another dictionary rule and cannot be added here."
            : IsCovered
                ? "This exact spoken variant is already part of this dictionary rule and is shown checked for confirmation."
                : "Select this exact recognized variant to add it to the dictionary rule.";
}
