/*
 * Lets the user edit a personal dictionary rule: its spoken-form variants, replacement template,
 * language and enabled flag. The constructor looks up the stored rule by the id of `original` or
 * `variantSource`. If the rule is found, the editor works in edit mode over all its variants;
 * otherwise it works in add mode with one variant. Template, language and enabled-flag setters,
 * variant add and remove, and each variant item's change callback all run UpdatePreview.
 * UpdatePreview revalidates everything, sets ValidationMessage and PreviewText, and refreshes
 * CanSave and HasUnsavedChanges. SaveAsync reruns UpdatePreview, then saves either the whole rule
 * or a single new entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class DictionaryEntryEditorViewModel : ViewModelBase
{
    private readonly PersonalDictionaryRepository _repository;
    private readonly IReplacementTemplateParser _parser;
    /// <summary>
    /// Rule found in the repository snapshot. Null means add mode, which drives the titles, variant
    /// management and the save path.
    /// </summary>
    private readonly PersonalDictionaryRule? _originalRule;
    /// <summary>
    /// Variant that SpokenForm reads and writes. It is replaced by the first remaining variant when
    /// it is removed.
    /// </summary>
    private DictionaryVariantEditorItemViewModel _primaryVariant;
    private string _replacementTemplate;
    private string? _languageCode;
    private bool _isEnabled;
    private string _sampleText;
    private string _previewText = string.Empty;
    private string _validationMessage = string.Empty;
    /// <summary>
    /// Set by UpdatePreview so that SaveAsync can choose the exception type for a failed save.
    /// </summary>
    private bool _hasDuplicateVariants;

    public DictionaryEntryEditorViewModel(
        PersonalDictionaryRepository repository,
        IReplacementTemplateParser parser,
        PersonalDictionaryEntry? original,
        string? sampleText,
        bool enableTranscriptWordPicker = false,
        PersonalDictionaryEntry? variantSource = null)
    {
        _repository = repository;
        _parser = parser;
        // The id of `original` takes precedence over `variantSource` for the rule lookup.
        var ruleId = original?.RuleId ?? variantSource?.RuleId;
        // If the id is not in the snapshot, the rule stays null and the editor falls back to add
        // mode.
        _originalRule = ruleId is null
            ? null
            : repository.GetRuleSnapshot().FirstOrDefault(rule => rule.Id == ruleId);
        // Precedence is the stored rule, then `original`, then `variantSource`, then an empty
        // template.
        _replacementTemplate = _originalRule?.ReplacementTemplate
            ?? original?.ReplacementTemplate
            ?? variantSource?.ReplacementTemplate
            ?? string.Empty;
        _languageCode = _originalRule?.LanguageCode ?? original?.LanguageCode ?? variantSource?.LanguageCode;
        // New entries start enabled when no source supplies a value.
        _isEnabled = _originalRule?.IsEnabled ?? original?.IsEnabled ?? variantSource?.IsEnabled ?? true;
        IsTranscriptWordPickerEnabled = enableTranscriptWordPicker
            && !string.IsNullOrWhiteSpace(sampleText);
        // The sample text is kept only when the picker is enabled, so SelectTranscriptPhrase
        // ignores input otherwise.
        _sampleText = IsTranscriptWordPickerEnabled ? sampleText! : string.Empty;
        // The null code comes first and stands for every language.
        var languageOptions = new List<DictionaryLanguageOption>
        {
            new(null, "All languages")
        };
        languageOptions.AddRange(
            WhisperLanguageCatalog.GetOptions("multilingual", false)
                .Select(o => new DictionaryLanguageOption(o.Code, o.DisplayName)));
        Languages = [.. languageOptions];
        Variants = [];
        if (_originalRule is not null)
        {
            foreach (var variant in _originalRule.Variants)
                Variants.Add(CreateVariantItem(variant));
            // The primary variant is the one matching the original's id, else the first variant,
            // else a blank manual variant for a rule that has none.
            _primaryVariant = Variants.FirstOrDefault(variant => variant.Id == original?.Id)
                ?? Variants.FirstOrDefault()
                ?? CreateVariantItem(NewManualVariant(string.Empty));
            // Opened only from `variantSource`, so a blank variant is appended and made primary;
            // spoken-form edits then go to the new variant.
            if (variantSource is not null && original is null)
                _primaryVariant = AddVariant();
        }
        else
        {
            // Without `original`, this starts a blank manual variant; otherwise it copies the
            // original's variant fields and keeps its id.
            _primaryVariant = CreateVariantItem(original is null ? NewManualVariant(original?.SpokenForm ?? string.Empty) : new PersonalDictionaryVariant(original.Id, original.SpokenForm, original.Origin, original.ObservationCount, original.EngineId, original.ModelId, original.CreatedAtUtc, original.UpdatedAtUtc, original.IsVariantEnabled, original.CorrectionPolicy, original.HasExplicitPolicyOverride, original.AmbiguityReason));
            Variants.Add(_primaryVariant);
        }

        // Adding is only offered in edit mode. Removing needs at least two variants, so the list
        // never drops to zero.
        AddVariantCommand = new RelayCommand(() => AddVariant(), () => IsVariantManagementAvailable);
        RemoveVariantCommand = new RelayCommand<DictionaryVariantEditorItemViewModel>(
            RemoveVariant,
            _ => Variants.Count > 1);
        // Initial validation so that CanSave and PreviewText reflect the loaded data.
        UpdatePreview();
    }

    public IReadOnlyList<DictionaryLanguageOption> Languages { get; }
    public ObservableCollection<DictionaryVariantEditorItemViewModel> Variants { get; }
    public ICommand AddVariantCommand { get; }
    public ICommand RemoveVariantCommand { get; }
    public bool IsTranscriptWordPickerEnabled { get; }
    public bool IsVariantManagementAvailable => _originalRule is not null;
    public string EditorTitle => _originalRule is null ? "Add dictionary entry" : "Edit dictionary entry";
    public string SaveButtonLabel => _originalRule is null ? "Add entry" : "Save changes";
    /// <summary>
    /// Formats the count with N0, so 1 gives "1 variant" and 3 gives "3 variants".
    /// </summary>
    public string VariantCountText => Variants.Count == 1 ? "1 variant" : $"{Variants.Count:N0} variants";
    public string SpokenForm
    {
        get => _primaryVariant.SpokenForm;
        set => _primaryVariant.SpokenForm = value;
    }
    public string ReplacementTemplate
    {
        get => _replacementTemplate;
        // TargetText mirrors the template, so it must be raised too.
        set { if (SetProperty(ref _replacementTemplate, value)) { OnPropertyChanged(nameof(TargetText)); UpdatePreview(); } }
    }
    public string TargetText => ReplacementTemplate;
    public string? LanguageCode { get => _languageCode; set { if (SetProperty(ref _languageCode, value)) UpdatePreview(); } }
    public bool IsEnabled { get => _isEnabled; set { if (SetProperty(ref _isEnabled, value)) { OnPropertyChanged(nameof(EntryEnabledStateLabel)); UpdatePreview(); } } }
    public string EntryEnabledStateLabel => IsEnabled ? "Entry enabled" : "Entry disabled";
    public string SampleText { get => _sampleText; set => SetProperty(ref _sampleText, value); }
    public string PreviewText { get => _previewText; private set => SetProperty(ref _previewText, value); }
    public string ValidationMessage { get => _validationMessage; private set => SetProperty(ref _validationMessage, value); }
    /// <summary>
    /// Depends only on the message last set by UpdatePreview.
    /// </summary>
    public bool CanSave => string.IsNullOrEmpty(ValidationMessage);
    public bool HasUnsavedChanges
    {
        get
        {
            // In add mode, any non-default value counts as unsaved: a nonblank spoken form or
            // template, a specific language, or a disabled entry.
            if (_originalRule is null)
                return !string.IsNullOrWhiteSpace(SpokenForm)
                    || !string.IsNullOrWhiteSpace(ReplacementTemplate)
                    || LanguageCode is not null
                    || !IsEnabled;
            // The template is compared case-sensitively and the language case-insensitively. A
            // changed variant count alone means a change.
            if (!string.Equals(ReplacementTemplate, _originalRule.ReplacementTemplate, StringComparison.Ordinal)
                || !string.Equals(LanguageCode, _originalRule.LanguageCode, StringComparison.OrdinalIgnoreCase)
                || IsEnabled != _originalRule.IsEnabled
                || Variants.Count != _originalRule.Variants.Count)
                return true;
            // With equal counts, each item must match some original variant; variant order is not
            // compared.
            return Variants.Any(item =>
                !_originalRule.Variants.Any(item.Matches));
        }
    }

    /// <summary>
    /// Appends at the end of the template. The setter then refreshes the preview.
    /// </summary>
    public void InsertToken(string token) => ReplacementTemplate += token;
    public void SelectTranscriptPhrase(string? phrase)
    {
        if (!IsTranscriptWordPickerEnabled || string.IsNullOrWhiteSpace(phrase))
            return;
        // Writes to the primary variant's spoken form.
        SpokenForm = phrase;
    }

    public async Task SaveAsync()
    {
        // Revalidates so that the save does not rely on a stale message.
        UpdatePreview();
        if (!CanSave)
        {
            // Duplicate variants raise PersonalDictionaryDuplicateException; any other error
            // raises InvalidOperationException, both carrying the message.
            if (_hasDuplicateVariants)
                throw new PersonalDictionaryDuplicateException(ValidationMessage);
            throw new InvalidOperationException(ValidationMessage);
        }
        var now = DateTimeOffset.UtcNow;
        if (_originalRule is not null)
        {
            // The `with` copy keeps the rule's id, creation time and entry kind, and replaces the
            // variants with each item's snapshot stamped `now`.
            await _repository.SaveRuleAsync(_originalRule with
            {
                ReplacementTemplate = ReplacementTemplate,
                LanguageCode = LanguageCode,
                IsEnabled = IsEnabled,
                Variants = Variants.Select(variant => variant.ToVariant(now)).ToArray()
            });
            return;
        }
        // In add mode, only the first variant is saved as a LegacyReplacement entry with no rule
        // id.
        var primary = Variants[0];
        await _repository.SaveAsync(new PersonalDictionaryEntry(
            primary.Id,
            primary.SpokenForm,
            ReplacementTemplate,
            LanguageCode,
            IsEnabled,
            primary.CreatedAtUtc == default ? now : primary.CreatedAtUtc,
            now,
            null,
            primary.Origin,
            primary.ObservationCount,
            primary.EngineId,
            primary.ModelId,
            primary.IsEnabled,
            PersonalDictionaryEntryKind.LegacyReplacement,
            primary.CorrectionPolicy,
            primary.HasExplicitPolicyOverride,
            primary.AmbiguityReason));
    }

    private void UpdatePreview()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds one candidate entry per variant that shares the current template, language and
        // flag, so each is validated as it would be stored.
        var entries = Variants.Select(variant => new PersonalDictionaryEntry(
            variant.Id,
            variant.SpokenForm,
            ReplacementTemplate,
            LanguageCode,
            IsEnabled,
            variant.CreatedAtUtc == default ? now : variant.CreatedAtUtc,
            now,
            _originalRule?.Id,
            variant.Origin,
            variant.ObservationCount,
            variant.EngineId,
            variant.ModelId,
            variant.IsEnabled,
            _originalRule?.EntryKind ?? PersonalDictionaryEntryKind.LegacyReplacement,
            variant.CorrectionPolicy,
            variant.HasExplicitPolicyOverride,
            variant.AmbiguityReason)).ToArray();
        // Finds the first variant with an error, keeping its index; languages are checked against
        // the "whisper" catalog.
        var variantResult = entries
            .Select((candidate, index) => new { Index = index, Error = PersonalDictionaryValidator.Validate(candidate, _parser, code => WhisperLanguageCatalog.IsKnownLanguage(code, "whisper")).FirstOrDefault() })
            .FirstOrDefault(result => result.Error is not null);
        // Duplicates are judged by VariantKey with ordinal comparison.
        var duplicate = Variants
            .GroupBy(VariantKey, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        _hasDuplicateVariants = duplicate is not null;
        // Whole-rule check over the same candidates. A new rule uses Guid.Empty and the current
        // time as its id and creation time.
        var error = PersonalDictionaryValidator.ValidateRule(new(
            _originalRule?.Id ?? Guid.Empty,
            ReplacementTemplate,
            LanguageCode,
            IsEnabled,
            entries.Select(candidate => new PersonalDictionaryVariant(
                candidate.Id,
                candidate.SpokenForm,
                candidate.Origin,
                candidate.ObservationCount,
                candidate.EngineId,
                candidate.ModelId,
                candidate.CreatedAtUtc,
                candidate.UpdatedAtUtc,
                candidate.IsVariantEnabled,
                candidate.CorrectionPolicy,
                candidate.HasExplicitPolicyOverride,
                candidate.AmbiguityReason)).ToArray(),
            _originalRule?.CreatedAtUtc ?? now,
            now,
            _originalRule?.EntryKind ?? PersonalDictionaryEntryKind.LegacyReplacement), _parser, code => WhisperLanguageCatalog.IsKnownLanguage(code, "whisper")).FirstOrDefault();
        // Priority is rule error, then variant error, then duplicate. A variant error gets a
        // 1-based prefix only when there are several variants; an error in the second of three
        // reads "Variant 2: …".
        ValidationMessage = error is not null
            ? error.Message
            : variantResult?.Error is null
                ? duplicate is null
                    ? string.Empty
                    : "Each recognition variant must be unique within this entry."
                : Variants.Count == 1
                    ? variantResult.Error.Message
                    : $"Variant {variantResult.Index + 1}: {variantResult.Error.Message}";
        // An invalid entry shows the raw template as its preview.
        if (!string.IsNullOrEmpty(ValidationMessage))
        {
            PreviewText = ReplacementTemplate;
        }
        else
        {
            var parsed = _parser.Parse(ReplacementTemplate);
            // Expands tokens with local time and the current culture, falling back to the raw
            // template if parsing fails.
            PreviewText = parsed.IsValid
                ? _parser.Expand(parsed.Segments, DateTimeOffset.Now, CultureInfo.CurrentCulture)
                : ReplacementTemplate;
        }
        // Both properties are computed, so they are raised explicitly after each revalidation.
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    private DictionaryVariantEditorItemViewModel AddVariant()
    {
        var variant = CreateVariantItem(NewManualVariant(string.Empty));
        Variants.Add(variant);
        OnVariantsChanged();
        return variant;
    }

    private void RemoveVariant(DictionaryVariantEditorItemViewModel? item)
    {
        // Ignores a request that would leave no variants, a null item, or an item not in the list.
        if (Variants.Count <= 1 || item is null || !Variants.Remove(item))
            return;
        // Keeps SpokenForm bound to a variant that is still in the list.
        if (ReferenceEquals(_primaryVariant, item))
            _primaryVariant = Variants[0];
        OnVariantsChanged();
    }

    private void OnVariantsChanged()
    {
        // The primary variant may have changed, so SpokenForm is raised.
        OnPropertyChanged(nameof(SpokenForm));
        OnPropertyChanged(nameof(VariantCountText));
        // Makes WPF re-query CanExecute, such as enabling remove when the count moves from one to
        // two.
        CommandManager.InvalidateRequerySuggested();
        UpdatePreview();
    }

    private DictionaryVariantEditorItemViewModel CreateVariantItem(PersonalDictionaryVariant variant)
    {
        var item = new DictionaryVariantEditorItemViewModel(variant, OnVariantChanged);
        return item;
    }

    private void OnVariantChanged()
    {
        OnPropertyChanged(nameof(SpokenForm));
        UpdatePreview();
    }

    /// <summary>
    /// Fresh id, observation count 1, no engine or model, enabled, automatic policy and no explicit
    /// override.
    /// </summary>
    private static PersonalDictionaryVariant NewManualVariant(string spokenForm)
    {
        var now = DateTimeOffset.UtcNow;
        return new(
            Guid.NewGuid(),
            spokenForm,
            PersonalDictionaryVariantOrigin.Manual,
            1,
            null,
            null,
            now,
            now,
            true,
            PersonalDictionaryCorrectionPolicy.Automatic,
            false,
            null);
    }

    private static string VariantKey(DictionaryVariantEditorItemViewModel variant)
        => $"{PersonalDictionaryValidator.CreateRuntimeMatchKey(variant.SpokenForm)}\u001F{variant.EngineId ?? string.Empty}\u001F{variant.ModelId ?? string.Empty}";
}
