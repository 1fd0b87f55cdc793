/*
 * Backs the personal dictionary page. It mirrors the repository's rules into Entries and exposes
 * commands that confirm with the user and then call the repository. It also hosts at most one
 * embedded workflow window (entry editor, correction, or voice calibration) through
 * ActiveWorkflowContent. Data flows one way: commands write to the repository, and the
 * repository's DictionaryChanged event rebuilds Entries on the UI dispatcher, so no command
 * handler adds or removes entries itself. Failures from repository, file and dialog steps are
 * caught and reported through StatusMessage. ActivateAsync reloads storage when the page is shown,
 * and Deactivate closes any open workflow when the page is left.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Views.Windows;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// View model for the dictionary page; it receives activation and deactivation calls so it can
/// reload storage on entry and tear down an embedded workflow on exit.
/// </summary>
public sealed class DictionaryViewModel : ViewModelBase, IViewActivationAware, IViewDeactivationAware
{
    private readonly PersonalDictionaryRepository _repository;
    private readonly PersonalDictionaryTransferService _transfer;
    private readonly IReplacementTemplateParser _parser;
    /// <summary>
    /// Optional; when null, every calibration request stops with a status message instead of
    /// opening a window.
    /// </summary>
    private readonly IDictionaryCalibrationCoordinator? _calibrationCoordinator;
    /// <summary>
    /// Built over the same repository as this view model, so terminology corrections learned
    /// through it raise DictionaryChanged and refresh this list.
    /// </summary>
    private readonly TerminologyLearningService _learningService;
    private bool _isBusy;
    /// <summary>
    /// Holds the single embedded workflow window shown in place of the list; null means the list is
    /// shown.
    /// </summary>
    private object? _activeWorkflowContent;
    /// <summary>
    /// Initial text shown before the first RefreshEntries replaces it.
    /// </summary>
    private string _statusMessage = "Your dictionary stays encrypted on this device.";

    public ObservableCollection<PersonalDictionaryEntryViewModel> Entries { get; } = new();

    public DictionaryViewModel(
        PersonalDictionaryRepository repository,
        IReplacementTemplateParser parser,
        IDictionaryCalibrationCoordinator? calibrationCoordinator = null)
    {
        _repository = repository;
        _parser = parser;
        // The transfer service shares the template parser so imported and exported templates are
        // read the same way the editor reads them.
        _transfer = new PersonalDictionaryTransferService(parser);
        _calibrationCoordinator = calibrationCoordinator;
        _learningService = new TerminologyLearningService(repository);
        AddCommand = new RelayCommand(() => OpenEditor());
        // Command lambdas ignore a null parameter, which the bound view can pass while templates
        // are still loading.
        EditCommand = new RelayCommand<PersonalDictionaryEntryViewModel>(item => { if (item is not null) OpenEditor(item.Entry); });
        AddVariantCommand = new RelayCommand<PersonalDictionaryEntryViewModel>(item => { if (item is not null) OpenEditor(variantSource: item.Entry); });
        TeachByVoiceCommand = new RelayCommand(() => OpenCalibration());
        ImproveRecognitionCommand = new RelayCommand<PersonalDictionaryEntryViewModel>(item => { if (item is not null) OpenCalibration(item.Rule); });
        // Async lambdas are passed as the command action, so exceptions not caught inside the
        // awaited methods would escape on the UI thread; each awaited method therefore catches its
        // own failures.
        DeleteVariantCommand = new RelayCommand<PersonalDictionaryVariant>(async variant => { if (variant is not null) await DeleteVariantAsync(variant); });
        ToggleVariantCommand = new RelayCommand<PersonalDictionaryVariant>(async variant => { if (variant is not null) await ToggleVariantAsync(variant); });
        EditVariantCommand = new RelayCommand<PersonalDictionaryVariant>(variant => { if (variant is not null) EditVariant(variant); });
        DeleteCommand = new RelayCommand<PersonalDictionaryEntryViewModel>(async item => { if (item is not null) await DeleteAsync(item); });
        ToggleCommand = new RelayCommand<PersonalDictionaryEntryViewModel>(async item => { if (item is not null) await ToggleAsync(item); });
        ImportCommand = new RelayCommand(async () => await ImportAsync());
        ExportCommand = new RelayCommand(async () => await ExportAsync());
        DeleteAllCommand = new RelayCommand(async () => await DeleteAllAsync());
        // Retry repeats the full activation path: close any workflow, reload from storage, rebuild
        // the list.
        RetryCommand = new RelayCommand(async () => await ActivateAsync());
        ResetRecoveryCommand = new RelayCommand(async () => await ResetRecoveryAsync());
        ToggleDetailsCommand = new RelayCommand<PersonalDictionaryEntryViewModel>(ToggleDetails);
        MergeCommand = new RelayCommand<PersonalDictionaryEntryViewModel>(OpenMerge);
        // Repository changes can be raised off the UI thread, so the rebuild is marshalled with
        // Dispatcher.Invoke because Entries is bound to the view. When Application.Current is
        // null, no refresh happens.
        _repository.DictionaryChanged += (_, _) => Application.Current?.Dispatcher.Invoke(RefreshEntries);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public object? ActiveWorkflowContent
    {
        get => _activeWorkflowContent;
        private set
        {
            // SetProperty returns false when the value is unchanged, so IsWorkflowOpen is only
            // re-announced on a real open or close.
            if (!SetProperty(ref _activeWorkflowContent, value)) return;
            OnPropertyChanged(nameof(IsWorkflowOpen));
        }
    }

    public bool IsWorkflowOpen => ActiveWorkflowContent is not null;

    /// <summary>
    /// These computed values have no backing field; RefreshEntries raises their change
    /// notifications after each rebuild.
    /// </summary>
    public bool IsAvailable => _repository.IsAvailable;
    public bool IsEmpty => Entries.Count == 0;
    public string CountSummary => $"{Entries.Count:N0} entries";
    /// <summary>
    /// The limit is counted in variants, not rules, so one rule with many spoken variants uses
    /// several slots.
    /// </summary>
    public string DictionaryLimitSummary => $"Dictionary limit: {PersonalDictionaryLimits.MaxEntries:N0} variants";

    public System.Windows.Input.ICommand AddCommand { get; }
    public System.Windows.Input.ICommand EditCommand { get; }
    public System.Windows.Input.ICommand AddVariantCommand { get; }
    public System.Windows.Input.ICommand TeachByVoiceCommand { get; }
    public System.Windows.Input.ICommand ImproveRecognitionCommand { get; }
    public System.Windows.Input.ICommand DeleteVariantCommand { get; }
    public System.Windows.Input.ICommand ToggleVariantCommand { get; }
    public System.Windows.Input.ICommand EditVariantCommand { get; }
    public System.Windows.Input.ICommand DeleteCommand { get; }
    public System.Windows.Input.ICommand ToggleCommand { get; }
    public System.Windows.Input.ICommand ImportCommand { get; }
    public System.Windows.Input.ICommand ExportCommand { get; }
    public System.Windows.Input.ICommand DeleteAllCommand { get; }
    public System.Windows.Input.ICommand RetryCommand { get; }
    public System.Windows.Input.ICommand ResetRecoveryCommand { get; }
    public System.Windows.Input.ICommand ToggleDetailsCommand { get; }
    public System.Windows.Input.ICommand MergeCommand { get; }

    public async Task ActivateAsync()
    {
        // Any open workflow is closed first so a stale editor cannot save over freshly reloaded
        // data.
        CloseWorkflow();
        IsBusy = true;
        await _repository.ReloadAsync();
        RefreshEntries();
        IsBusy = false;
    }

    public void Deactivate() => CloseWorkflow();

    private void CloseWorkflow()
    {
        // A calibration window is told to cancel before it is dropped so its capture work stops;
        // other workflow windows are simply discarded.
        if (ActiveWorkflowContent is DictionaryCalibrationWindow calibration) calibration.CancelForNavigation();
        ActiveWorkflowContent = null;
    }

    public void OpenEditor(PersonalDictionaryEntry? entry = null, string? transcript = null, bool enableTranscriptWordPicker = false, PersonalDictionaryEntry? variantSource = null)
    {
        // Covers add (all null), edit (entry set) and add-variant (variantSource set); the editor
        // view model receives the repository and saves on its own, and the list then updates
        // through DictionaryChanged.
        var window = new DictionaryEntryEditorWindow(new DictionaryEntryEditorViewModel(_repository, _parser, original: entry, sampleText: transcript, enableTranscriptWordPicker: enableTranscriptWordPicker, variantSource: variantSource));
        // Closing the editor clears the hosted content, which flips IsWorkflowOpen back to false
        // and shows the list again.
        window.CloseRequested += (_, _) => ActiveWorkflowContent = null;
        ActiveWorkflowContent = window;
    }

    public void OpenCorrection(TranscriptTextRange range, string correctedText)
    {
        // Resolution runs against a fresh snapshot because the transcript may refer to a rule that
        // was edited or deleted since dictation.
        var rule = ResolveCorrectionRule(_repository.GetRuleSnapshot(), range, correctedText);
        if (rule is null)
        {
            StatusMessage = "This correction's dictionary entry is no longer available. Review your current entries below.";
            return;
        }

        // The source text is normalized with the same runtime match key used for variants, so
        // differences that normalization removes do not stop a match.
        var sourceKey = string.IsNullOrWhiteSpace(range.SourceText)
            ? null
            : PersonalDictionaryValidator.CreateRuntimeMatchKey(range.SourceText);
        // Prefers the variant whose spoken form produced this transcript range and falls back to
        // the rule's first variant when none matches or no source text was recorded.
        var variant = rule.Variants.FirstOrDefault(item =>
                          sourceKey is not null && PersonalDictionaryValidator.CreateRuntimeMatchKey(item.SpokenForm) == sourceKey) ??
                      rule.Variants.First();
        // Flattens the rule and the chosen variant into one entry, keeping the variant's id and
        // metadata and the rule's replacement, language and enabled state, so the editor updates
        // that exact variant.
        OpenEditor(new PersonalDictionaryEntry(
            variant.Id,
            variant.SpokenForm,
            rule.ReplacementTemplate,
            rule.LanguageCode,
            rule.IsEnabled,
            variant.CreatedAtUtc,
            variant.UpdatedAtUtc,
            rule.Id,
            variant.Origin,
            variant.ObservationCount,
            variant.EngineId,
            variant.ModelId,
            variant.IsEnabled));
    }

    public void OpenTerminologyCorrection(string? sampleText, string? sourceText = null, string? correctedText = null)
    {
        // Terminology corrections go through the learning service rather than the plain editor;
        // the window hosting reuses the same close-to-list behaviour.
        var window = new DictionaryCorrectionWindow(
            new TerminologyCorrectionViewModel(_learningService, sampleText, sourceText, correctedText));
        window.CloseRequested += (_, _) => ActiveWorkflowContent = null;
        ActiveWorkflowContent = window;
    }

    /// <summary>
    /// Resolves prepared transcript metadata to exactly one current rule.
    /// Unavailable or ambiguous metadata deliberately returns <see langword="null"/>.
    /// </summary>
    internal static PersonalDictionaryRule? ResolveCorrectionRule(
        IReadOnlyList<PersonalDictionaryRule> rules,
        TranscriptTextRange range,
        string correctedText)
    {
        // An explicit rule id wins: the rule with that id is returned, or null when it no longer
        // exists, without looking at the text.
        if (range.RuleId is { } ruleId) return rules.SingleOrDefault(item => item.Id == ruleId);

        var sourceText = range.SourceText;
        // Without a rule id, blank source text gives nothing to match, so the correction is
        // treated as unavailable.
        if (string.IsNullOrWhiteSpace(sourceText)) return null;
        var sourceKey = PersonalDictionaryValidator.CreateRuntimeMatchKey(sourceText);
        // A rule matches only when its replacement equals the corrected text exactly (ordinal,
        // case-sensitive) and one of its variants normalizes to the same key as the source.
        // Take(2) stops after a second match, since that alone proves ambiguity. Example: two
        // rules both replacing "sequel" with "SQL" give two matches, so null is returned.
        var matches = rules.Where(rule =>
            string.Equals(rule.ReplacementTemplate, correctedText, StringComparison.Ordinal) &&
            rule.Variants.Any(variant => PersonalDictionaryValidator.CreateRuntimeMatchKey(variant.SpokenForm) == sourceKey)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    private void OpenCalibration(PersonalDictionaryRule? rule = null)
    {
        if (_calibrationCoordinator is null)
        {
            StatusMessage = "Voice calibration becomes available after the local speech model is ready.";
            return;
        }
        // A rule whose template is not a plain literal (for example one using macros) cannot be
        // calibrated by voice; requests without a rule start a new teach-by-voice flow and skip
        // this check.
        if (rule is not null && !PersonalDictionaryCalibrationAnalyzer.IsLiteralReplacement(rule.ReplacementTemplate, _parser))
        {
            StatusMessage = "Voice calibration supports literal replacements. Add macro variants manually.";
            return;
        }
        // Declared outside the try so the catch can dispose a workflow that was built before the
        // window constructor failed.
        DictionaryCalibrationViewModel? workflow = null;
        try
        {
            workflow = new DictionaryCalibrationViewModel(_repository, _calibrationCoordinator, rule);
            var window = new DictionaryCalibrationWindow(workflow);
            window.CloseRequested += (_, _) => ActiveWorkflowContent = null;
            ActiveWorkflowContent = window;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so no dictionary text ends up in
            // diagnostics.
            workflow?.Dispose();
            StatusMessage = "Voice calibration could not be opened. Dictation and your dictionary were not changed.";
            Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
                "dictionary_calibration_workflow_open_failed",
                $"Voice calibration workflow failed to open: {ex.GetType().Name}.",
                Lorsabex.Core.Diagnostics.LogSeverity.Error,
                Lorsabex.Core.Diagnostics.LogCategory.UI,
                "DictionaryViewModel",
                "failure");
            DictionaryDialogWindow.Alert(
                Application.Current?.MainWindow,
                "Voice calibration unavailable",
                "Voice calibration could not be opened. Restart Lorsabex and try again. Your dictionary was not changed.");
        }
    }

    private void RefreshEntries()
    {
        // The list is rebuilt from scratch on each change, so per-row state such as IsExpanded is
        // lost on every refresh.
        Entries.Clear();
        var rules = _repository.GetRuleSnapshot();
        foreach (var rule in rules)
            Entries.Add(new PersonalDictionaryEntryViewModel(rule, rules.Count(other => other.Id != rule.Id && PersonalDictionaryCanonicalComparer.AreLikelySimilar(rule, other))));
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountSummary));
        // When storage is unavailable, the repository's own reason is shown, with a generic
        // fallback when it gives none.
        StatusMessage = _repository.IsAvailable
            ? "Changes apply to the next finalized dictation."
            : _repository.AvailabilityMessage ?? "Dictionary unavailable.";
    }

    private void ToggleDetails(PersonalDictionaryEntryViewModel? item)
    {
        if (item is null) return;
        // Works like an accordion: all rows collapse, then the clicked row takes the opposite of
        // its previous state, so clicking an open row leaves every row closed.
        var expand = !item.IsExpanded;
        foreach (var entry in Entries) entry.IsExpanded = false;
        item.IsExpanded = expand;
    }

    private async void OpenMerge(PersonalDictionaryEntryViewModel? source)
    {
        if (source is null) return;
        // Only rules with the same language (case-insensitive) and the same enabled state can be
        // merged, and a rule is never offered against itself.
        var candidates = Entries.Where(candidate =>
            candidate.Rule.Id != source.Rule.Id &&
            string.Equals(candidate.Rule.LanguageCode, source.Rule.LanguageCode, StringComparison.OrdinalIgnoreCase) &&
            candidate.Rule.IsEnabled == source.Rule.IsEnabled).ToArray();
        if (candidates.Length == 0)
        {
            StatusMessage = "There are no entries with compatible language and enabled settings to merge.";
            return;
        }
        var window = new DictionaryMergeWindow(source, candidates) { Owner = Application.Current?.MainWindow };
        // Cancelling the dialog or confirming without a pick leaves the dictionary untouched.
        if (window.ShowDialog() != true || window.SelectedCandidate is null) return;
        // KeepSource decides which rule survives. Example: merging A with selected B and
        // KeepSource true keeps A and folds B into it; with false, A is folded into B.
        var target = window.KeepSource ? source : window.SelectedCandidate;
        var obsolete = window.KeepSource ? window.SelectedCandidate : source;
        try
        {
            // The merge runs only after the modal dialog returns, and any repository error becomes
            // the status text instead of escaping the async void handler.
            await _repository.MergeRulesAsync(target.Rule.Id, obsolete.Rule.Id);
            StatusMessage = $"Entries merged into “{target.ReplacementPreview}”.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    private async Task ToggleAsync(PersonalDictionaryEntryViewModel item)
    {
        // Flips the whole rule's enabled flag; individual variants keep their own flags.
        try { await _repository.SetRuleEnabledAsync(item.Rule.Id, !item.Rule.IsEnabled); }
        catch (Exception exception) { StatusMessage = exception.Message; }
    }

    private async Task DeleteAsync(PersonalDictionaryEntryViewModel item)
    {
        // The prompt states the variant count so the user sees that every spoken form of the rule
        // goes with it.
        var confirmed = DictionaryDialogWindow.Confirm(
            Application.Current?.MainWindow,
            "Delete dictionary rule",
            $"Delete the rule for “{item.ReplacementPreview}” and all {item.Rule.Variants.Count:N0} variants?",
            "Delete rule",
            destructive: true);
        if (!confirmed) return;
        // The success message is set only after the delete completes; on failure the exception
        // message replaces it.
        try { await _repository.DeleteAsync(item.Rule.Id); StatusMessage = "Dictionary rule deleted."; }
        catch (Exception exception) { StatusMessage = exception.Message; }
    }

    private async Task DeleteVariantAsync(PersonalDictionaryVariant variant)
    {
        var confirmed = DictionaryDialogWindow.Confirm(
            Application.Current?.MainWindow,
            "Delete spoken variant",
            $"Delete the spoken variant “{variant.SpokenForm}”?",
            "Delete variant",
            destructive: true);
        if (!confirmed) return;
        try { await _repository.DeleteVariantAsync(variant.Id); StatusMessage = "Spoken variant deleted."; }
        catch (Exception exception) { StatusMessage = exception.Message; }
    }

    private async Task ToggleVariantAsync(PersonalDictionaryVariant variant)
    {
        // The owning rule is looked up in a fresh snapshot by variant id; if the variant has since
        // vanished, nothing is done.
        var rule = _repository.GetRuleSnapshot().FirstOrDefault(item => item.Variants.Any(candidate => candidate.Id == variant.Id));
        if (rule is null) return;
        try
        {
            // Saves a copy of the whole rule in which only the matching variant's IsEnabled is
            // flipped; every other variant is passed through unchanged.
            await _repository.SaveRuleAsync(rule with
            {
                Variants = rule.Variants.Select(candidate => candidate.Id == variant.Id
                    ? candidate with { IsEnabled = !candidate.IsEnabled }
                    : candidate).ToArray()
            });
        }
        catch (Exception exception) { StatusMessage = exception.Message; }
    }

    private void EditVariant(PersonalDictionaryVariant variant)
    {
        // Same owner lookup as the toggle; a variant removed in the meantime is ignored silently.
        var rule = _repository.GetRuleSnapshot().FirstOrDefault(item => item.Variants.Any(candidate => candidate.Id == variant.Id));
        if (rule is null) return;
        // Preserve stable identity and metadata; editing the entry updates the
        // exact variant while the parent rule supplies its replacement and scope.
        var entry = new PersonalDictionaryEntry(
            variant.Id,
            variant.SpokenForm,
            rule.ReplacementTemplate,
            rule.LanguageCode,
            rule.IsEnabled,
            variant.CreatedAtUtc,
            variant.UpdatedAtUtc,
            rule.Id,
            variant.Origin,
            variant.ObservationCount,
            variant.EngineId,
            variant.ModelId,
            variant.IsEnabled);
        OpenEditor(entry);
    }

    private async Task DeleteAllAsync()
    {
        // With no entries the confirmation is never shown, because the || short-circuits before
        // the dialog is created.
        if (Entries.Count == 0 || !DictionaryDialogWindow.Confirm(
                Application.Current?.MainWindow,
                "Delete personal dictionary",
                "Permanently delete every personal dictionary entry? History and usage data are not affected.",
                "Delete all",
                destructive: true)) return;
        try { await _repository.DeleteAllAsync(); StatusMessage = "Personal dictionary deleted."; }
        catch (Exception exception) { StatusMessage = exception.Message; }
    }

    private async Task ResetRecoveryAsync()
    {
        // Reset is only offered while storage is unavailable; a working dictionary returns before
        // any dialog appears.
        if (_repository.IsAvailable || !DictionaryDialogWindow.Confirm(
                Application.Current?.MainWindow,
                "Reset dictionary storage",
                "Delete the unreadable dictionary database and create a new empty one? The preserved entries cannot be recovered after this action.",
                "Reset storage",
                destructive: true)) return;
        // The reset's outcome reaches the list through DictionaryChanged, and failures keep a
        // "Reset failed" prefix so they stand apart from ordinary errors.
        try { await _repository.ResetDatabaseAsync(); StatusMessage = "Dictionary storage was reset."; }
        catch (Exception exception) { StatusMessage = $"Reset failed: {exception.Message}"; }
    }

    private async Task ExportAsync()
    {
        // Export needs an explicit acknowledgement first, because the file leaves the encrypted
        // store as plain JSON.
        if (!DictionaryDialogWindow.Confirm(
                Application.Current?.MainWindow,
                "Export privacy notice",
                "The exported JSON is not encrypted and may contain private names, addresses, or phrases. Continue?",
                "Continue",
                destructive: false)) return;
        // The suggested file name carries the local date, for example a name ending in the current
        // year-month-day followed by .json.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Lorsabex dictionary (*.json)|*.json",
            FileName = $"lorsabex-dictionary-{DateTime.Now:yyyy-MM-dd}.json",
        };
        if (dialog.ShowDialog() != true) return;
        // A write failure returns early, so neither the success status nor the completion log
        // entry is produced.
        try { await File.WriteAllTextAsync(dialog.FileName, _transfer.Export(_repository.GetRuleSnapshot())); }
        catch (Exception exception) { StatusMessage = $"Export failed: {exception.Message}"; return; }
        // The count is read from a new snapshot, which matches the export unless the dictionary
        // changed during the write.
        StatusMessage = $"Exported {_repository.GetRuleSnapshot().Count:N0} rules.";
        Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
            "dictionary_export_completed",
            "Personal dictionary export completed.",
            Lorsabex.Core.Diagnostics.LogSeverity.Info,
            Lorsabex.Core.Diagnostics.LogCategory.System,
            "DictionaryViewModel",
            "success",
            properties: new Dictionary<string, object?> { ["ruleCount"] = _repository.GetRuleSnapshot().Count });
    }

    private async Task ImportAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Lorsabex dictionary (*.json)|*.json", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The size check runs before reading, so files over 10 × 1024 × 1024 = 10,485,760
            // bytes are never loaded; the thrown exception lands in the catch below and shows as
            // "Import failed: …".
            if (new FileInfo(dialog.FileName).Length > 10L * 1024 * 1024)
            {
                throw new InvalidDataException("Dictionary file exceeds the 10 MB safety limit.");
            }
            var json = await File.ReadAllTextAsync(dialog.FileName);
            // Planning compares the file against the current rules without writing anything; the
            // user reviews the plan before any change is made.
            var plan = _transfer.PlanRules(json, _repository.GetRuleSnapshot());
            var review = new DictionaryImportReviewWindow(plan) { Owner = Application.Current?.MainWindow };
            // Closing the review without confirming abandons the import, leaving storage
            // unchanged.
            if (review.ShowDialog() != true) return;
            // New items are always taken, conflicts only when the user chose the imported version,
            // and every other disposition is dropped. Example: 3 new, 2 conflicts with one set to
            // UseImported, and 4 unchanged give 4 selected rules.
            var selected = plan.Items.Where(item =>
                item.Disposition == PersonalDictionaryImportDisposition.New ||
                (item.Disposition == PersonalDictionaryImportDisposition.Conflict && item.UseImported)).ToArray();
            // A conflict reuses the existing rule's id so the imported rule replaces it in place,
            // while new rules get a fresh Guid to avoid colliding with stored ids.
            var rules = selected.Select(item => _transfer.Materialize(item.SourceRule, item.Disposition == PersonalDictionaryImportDisposition.Conflict && item.ExistingRule is not null ? item.ExistingRule.Id : Guid.NewGuid())).ToArray();
            // These are the ids the repository must replace rather than add; it matches the ids
            // given to conflict rules on the line above.
            var replaceRuleIds = selected.Where(item => item.Disposition == PersonalDictionaryImportDisposition.Conflict && item.ExistingRule is not null).Select(item => item.ExistingRule!.Id).ToHashSet();
            await _repository.ImportRulesAsync(rules, replaceRuleIds);
            // The imported figure counts what was actually written, so it can be lower than the
            // plan's total when conflicts were kept as they are.
            StatusMessage = $"Imported {rules.Length:N0}; skipped {plan.UnchangedCount:N0}; rejected {plan.RejectedCount:N0}.";
            Lorsabex.Core.Diagnostics.DebugLog.LogDiagnostic(
                "dictionary_import_completed",
                "Personal dictionary import completed.",
                Lorsabex.Core.Diagnostics.LogSeverity.Info,
                Lorsabex.Core.Diagnostics.LogCategory.System,
                "DictionaryViewModel",
                "success",
                properties: new Dictionary<string, object?>
                {
                    ["importedCount"] = rules.Length,
                    ["conflictCount"] = plan.ConflictCount,
                    ["unchangedCount"] = plan.UnchangedCount,
                    ["rejectedCount"] = plan.RejectedCount,
                });
        }
        catch (Exception exception) { StatusMessage = $"Import failed: {exception.Message}"; }
    }
}
