/*
 * Adapts the shared MainViewModel into the bindable state of a model and spoken-language settings
 * page. It reads the model list, selection, download and delete status, hardware profile and
 * language settings from the main view model and turns them into display strings, ratings, grouped
 * lists and per-model row records. Almost every property is computed on each read rather than
 * stored, so the page only refreshes when a PropertyChanged notification names it.
 * OnMainViewModelPropertyChanged and the two language helpers fan main-view-model changes out to
 * the dependent names. User actions go the other way: setters and relay commands call
 * MainViewModel methods and then raise the affected names, and the only view state kept here is
 * the set of expanded row ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Hardware;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class ModelsViewModel : ViewModelBase
{
    /// <summary>
    /// Opened through the shell by OpenAiModelNotices; being internal, other code in the assembly
    /// can refer to the same address.
    /// </summary>
    internal const string AiModelNoticesUrl = "https://speech-vendor.example/legal/ai-model-notices";

    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Ids of dictation rows whose details are expanded, compared ignoring case. DictationModels
    /// rebuilds every row on each read, so this set is what keeps a row open across rebuilds;
    /// ToggleDictationModelDetails is the only writer.
    /// </summary>
    private readonly HashSet<string> _expandedDictationModelIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back to an empty array rather than null, so the LINQ builders below never see a null
    /// sequence.
    /// </summary>
    public IEnumerable<ModelMetadata> AvailableModels => _mainViewModel?.AvailableModels ?? Array.Empty<ModelMetadata>();

    /// <summary>
    /// Both lists are rebuilt from AvailableModels on every read, producing a new array each time;
    /// bindings pick up changes only when the matching name is raised.
    /// </summary>
    public IReadOnlyList<ModelFamilySelectionGroup> ModelFamilyGroups => BuildModelFamilyGroups(AvailableModels);

    public IReadOnlyList<DictationModelOption> DictationModels => BuildDictationModels(AvailableModels);

    public ModelMetadata SelectedModel
    {
        get => _mainViewModel?.SelectedModel;
        set
        {
            // A null value is ignored, so the UI cannot clear the selection through this setter.
            // SelectModelFromUser makes the actual change; the names raised below cover the detail
            // panel, and the other model-dependent properties refresh when the main view model
            // reports SelectedModel through OnMainViewModelPropertyChanged.
            if (_mainViewModel != null && value != null)
            {
                _mainViewModel.SelectModelFromUser(value);
                OnPropertyChanged(nameof(SelectedModel));
                OnPropertyChanged(nameof(SelectedModelSuitability));
                OnPropertyChanged(nameof(SelectedModelAccuracy));
                OnPropertyChanged(nameof(SelectedModelFamilyName));
                OnPropertyChanged(nameof(SelectedModelVariantName));
                OnPropertyChanged(nameof(SelectedModelLanguageSupportTag));
                OnPropertyChanged(nameof(SelectedRecognitionProfileId));
                OnPropertyChanged(nameof(SelectedTechnicalModelName));
                OnPropertyChanged(nameof(SelectedTechnicalModelId));
            }
        }
    }

    public string SelectedModelSuitability => SelectedModel != null ? GetSuitabilityDescription(SelectedModel) : "";

    /// <summary>
    /// 0 means no model is selected; otherwise the value is 1 to 5 from GetAccuracyRating.
    /// </summary>
    public int SelectedModelAccuracy => SelectedModel != null ? GetAccuracyRating(SelectedModel) : 0;

    public string SelectedModelQualityProfile => FormatQualityProfile(SelectedModel?.SpeedTier);

    public string SelectedModelProvider => "Lorsabex";

    /// <summary>
    /// Uses the family name, then PerformanceTier, and "-" when no model is selected;
    /// FormatFallback also yields "-" when both names are blank.
    /// </summary>
    public string SelectedModelFamilyName => SelectedModel is { } model
        ? FormatFallback(model.ModelFamilyName, model.PerformanceTier)
        : "-";

    public string SelectedModelVariantName => SelectedModel is { } model
        ? FormatFallback(model.VariantDisplayName, model.LanguageScope)
        : "-";

    public string SelectedModelLanguageSupportTag => SelectedModel is { } model
        ? FormatLanguageSupportTag(model)
        : "-";

    public string SelectedRecognitionProfileId => SelectedModel is { } model
        ? ModelTaxonomy.GetRecognitionProfileId(model)
        : "-";

    public string SelectedTechnicalModelName => SelectedModel is { } model
        ? ModelTaxonomy.GetLegalModelName(model)
        : "-";

    public string SelectedTechnicalModelId => SelectedModel is { } model
        ? ModelTaxonomy.GetTechnicalModelId(model)
        : "-";

    /// <summary>
    /// No null check is needed on _mainViewModel here because the constructor rejects null.
    /// </summary>
    public bool IsSelectedModelMachineWide => _mainViewModel.SelectedModelPathSource == ModelPathSource.MachineWide;

    public string SelectedModelLocalStatusTitle
    {
        get
        {
            // A machine-wide model overrides whatever ModelStatus says, since it is shared and
            // read-only and cannot be removed from this page.
            if (IsSelectedModelMachineWide)
            {
                return "Managed by your organization";
            }

            // ModelStatus is matched as an exact, case-sensitive string, including the trailing
            // "..." of in-progress states. "Update available" still reads as installed, and any
            // other text, including the "Unknown" default of ModelStatus, falls to "Model
            // selected".
            return ModelStatus switch
            {
                "Installed" => "Installed locally",
                "Downloading..." => "Downloading",
                "Deleting..." => "Removing local copy",
                "Update available" => "Installed locally",
                "Not installed" => "Ready to install",
                "Download cancelled" => "Download cancelled",
                "Delete failed" => "Remove failed",
                "Importing..." => "Importing",
                "Import verification failed" => "Import verification failed",
                "Import failed" => "Import failed",
                "Missing file" => "Needs attention",
                _ => "Model selected"
            };
        }
    }

    public string SelectedModelLocalStatusDescription
    {
        get
        {
            if (IsSelectedModelMachineWide)
            {
                return "Provided by your organization. This shared, read-only model is ready to use and cannot be removed from Lorsabex.";
            }

            // Uses the same status strings as SelectedModelLocalStatusTitle; a status added to one
            // switch needs a matching entry in the other, or it falls to the default text.
            return ModelStatus switch
            {
                "Installed" => "Ready to transcribe on this device.",
                "Downloading..." => "Preparing this model for local transcription.",
                "Deleting..." => "Removing the local model files. You can keep using Lorsabex while this finishes.",
                "Update available" => "Ready to transcribe. A newer download is available.",
                "Not installed" => "Download once to transcribe locally on this device.",
                "Download cancelled" => "The model download was cancelled. You can start it again.",
                "Delete failed" => "Lorsabex could not remove the model because it may still be in use. Close active transcription and try again.",
                "Importing..." => "Verifying and installing the selected local model file.",
                "Import verification failed" => "The selected file does not match this model version. Ask IT for the verified artifact.",
                "Import failed" => "Lorsabex could not import the selected model file. Verify access to the file and try again.",
                "Missing file" => "Lorsabex cannot find the local model file.",
                _ => "Choose a model to see local availability."
            };
        }
    }

    public bool HasRecommendedModel => RecommendedModel is not null;

    /// <summary>
    /// Compares by Id; when both models are null the comparison is null == null and yields true.
    /// </summary>
    public bool IsSelectedModelRecommended => SelectedModel?.Id == RecommendedModel?.Id;

    public bool IsAutomaticModelSelection
    {
        get => _mainViewModel.IsAutomaticModelSelection;
        set
        {
            // Skipping equal values keeps a two-way binding from calling
            // SetAutomaticModelSelectionEnabled and re-raising notifications when nothing changed.
            if (value == _mainViewModel.IsAutomaticModelSelection)
            {
                return;
            }

            _mainViewModel.SetAutomaticModelSelectionEnabled(value);
            OnModelSelectionModePropertiesChanged();
        }
    }

    public string ModelSelectionModeLabel => IsAutomaticModelSelection ? "Automatic" : "Manual";

    public string ModelSelectionModeDescription => IsAutomaticModelSelection
        ? "Lorsabex chooses and maintains the best compatible local model for this device and spoken language."
        : "Your selected model stays in use until you choose another model or turn Automatic back on.";

    public string AutomaticModelSelectionReason => _mainViewModel.AutomaticModelSelectionReason;

    public bool HasModelPerformanceWarning => _mainViewModel.HasModelPerformanceWarning;

    public string ModelPerformanceWarningText => _mainViewModel.ModelPerformanceWarningText;

    public string RecommendedModelHeadline
    {
        get
        {
            if (RecommendedModel is null)
            {
                return string.Empty;
            }

            // The wording depends on whether the selected model already is the recommended one.
            return IsSelectedModelRecommended
                ? $"Recommended for this device: {RecommendedModel.DisplayName}"
                : $"Best fit for this device: {RecommendedModel.DisplayName}";
        }
    }

    public string RecommendedModelDescription
    {
        get
        {
            if (RecommendedModel is null)
            {
                return string.Empty;
            }

            return IsSelectedModelRecommended
                ? "Recommended default for this hardware profile."
                : "Suggested default only. Stronger models can still be used if they perform well on your machine.";
        }
    }

    /// <summary>
    /// Options come from resolving the stored preference against the selected model, so they change
    /// whenever the model changes.
    /// </summary>
    public IReadOnlyList<TranscriptionLanguageOption> SpokenLanguageOptions => CurrentLanguageResolution.AvailableOptions;
    /// <summary>
    /// ToArray hands bindings a snapshot, so later changes to the favorites are only seen after
    /// OnFavoriteLanguagePropertiesChanged raises this name.
    /// </summary>
    public IReadOnlyList<string> FavoriteTranscriptionLanguageCodes => _mainViewModel.FavoriteTranscriptionLanguageCodes.ToArray();

    public IReadOnlyList<TranscriptionLanguageOption> QuickSpokenLanguageChoices
    {
        get
        {
            // Models without language selection get no quick choices at all.
            if (!IsSpokenLanguageSelectionEnabled)
            {
                return Array.Empty<TranscriptionLanguageOption>();
            }

            // ToDictionary throws if two options share a code ignoring case, so option codes must
            // be unique for this lookup.
            var optionsByCode = SpokenLanguageOptions.ToDictionary(option => option.Code, StringComparer.OrdinalIgnoreCase);
            // Favorites come first in their stored order, then the system UI language; each code
            // is normalized, dropped if the current model does not offer it, deduplicated and
            // capped at five. Example: favorites de and fr with a French UI, if Normalize leaves
            // these codes unchanged, give de, fr, with the second fr dropped by Distinct.
            return _mainViewModel.FavoriteTranscriptionLanguageCodes
                .Concat(new[] { GetSystemLanguageCode() })
                .Select(TranscriptionLanguagePreference.Normalize)
                .Where(optionsByCode.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .Select(code => optionsByCode[code])
                .ToArray();
        }
    }

    public IReadOnlyList<TranscriptionLanguageOption> FavoriteSpokenLanguages
    {
        get
        {
            if (!IsSpokenLanguageSelectionEnabled)
            {
                return Array.Empty<TranscriptionLanguageOption>();
            }

            var optionsByCode = SpokenLanguageOptions.ToDictionary(option => option.Code, StringComparer.OrdinalIgnoreCase);
            // Unlike QuickSpokenLanguageChoices, codes are looked up as stored without
            // normalizing, and favorites the current model does not offer are left out of the
            // result; this code does not change the stored list.
            return _mainViewModel.FavoriteTranscriptionLanguageCodes
                .Select(code => optionsByCode.TryGetValue(code, out var option) ? option : null)
                .Where(option => option is not null)
                .Cast<TranscriptionLanguageOption>()
                .ToArray();
        }
    }

    public bool HasFavoriteSpokenLanguages => FavoriteSpokenLanguages.Count > 0;

    public TranscriptionLanguageOption SelectedSpokenLanguage
    {
        get
        {
            var resolution = CurrentLanguageResolution;
            // When the model does not allow choosing, the resolver's effective language is shown
            // regardless of the stored preference.
            if (!resolution.IsSelectionEnabled)
            {
                return SpokenLanguageOptions.FirstOrDefault(o => o.Code == resolution.EffectiveLanguageCode) ?? SpokenLanguageOptions.FirstOrDefault();
            }

            // With selection enabled, the stored preference wins, then the effective language,
            // then the first option; null comes back only when there are no options.
            var code = _mainViewModel.Settings.PreferredTranscriptionLanguageCode;
            return SpokenLanguageOptions.FirstOrDefault(o => o.Code == TranscriptionLanguagePreference.Normalize(code))
                ?? SpokenLanguageOptions.FirstOrDefault(o => o.Code == resolution.EffectiveLanguageCode)
                ?? SpokenLanguageOptions.FirstOrDefault();
        }
        set
        {
            // Null is ignored, so the stored preference is never cleared through this setter.
            if (value == null)
            {
                return;
            }

            var normalizedCode = TranscriptionLanguagePreference.Normalize(value.Code);
            // Comparing the normalized code avoids writing the same preference again and raising a
            // burst of notifications for no change.
            if (_mainViewModel.Settings.PreferredTranscriptionLanguageCode == normalizedCode)
            {
                return;
            }

            // The setting is written before OnLanguagePropertiesChanged so the recomputed
            // properties read the new code.
            _mainViewModel.SetPreferredTranscriptionLanguage(normalizedCode);
            OnLanguagePropertiesChanged();
        }
    }

    public bool IsSpokenLanguageSelectionEnabled => CurrentLanguageResolution.IsSelectionEnabled;

    public string SpokenLanguageDisplayText => CurrentLanguageResolution.DisplayText;

    public string SpokenLanguageHelperText => CurrentLanguageResolution.HelperText;

    public string PreferredSpokenLanguageDisplayText =>
        WhisperLanguageCatalog.GetDisplayName(CurrentLanguageResolution.PreferredLanguageCode);

    /// <summary>
    /// Same text as SpokenLanguageDisplayText; both names are raised together in
    /// OnLanguagePropertiesChanged.
    /// </summary>
    public string EffectiveSpokenLanguageDisplayText => CurrentLanguageResolution.DisplayText;

    public string SpokenLanguageFallbackNoticeText
    {
        get
        {
            var resolution = CurrentLanguageResolution;
            var model = SelectedModel;
            // No notice when nothing is selected or when the resolver kept the preferred language,
            // compared ignoring case.
            if (model == null
                || string.Equals(resolution.PreferredLanguageCode, resolution.EffectiveLanguageCode, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var requestedLanguage = WhisperLanguageCatalog.GetDisplayName(resolution.PreferredLanguageCode);
            var effectiveLanguage = WhisperLanguageCatalog.GetDisplayName(resolution.EffectiveLanguageCode);
            return $"{requestedLanguage} is not available for {model.DisplayName}. Switched to {effectiveLanguage}.";
        }
    }

    public bool HasSpokenLanguageFallbackNotice => !string.IsNullOrWhiteSpace(SpokenLanguageFallbackNoticeText);

    public bool HasLanguageCompatibilityWarning => !string.IsNullOrWhiteSpace(LanguageCompatibilityWarningText);

    public string LanguageCompatibilityWarningText
    {
        get
        {
            var model = SelectedModel;
            // Only a fixed-language model whose language normalizes to "en" can warn; the code
            // comes from FixedLanguageCode, else the first listed language. Every other model
            // returns empty.
            if (model is null
                || model.LanguageBehavior != ModelLanguageBehavior.FixedLanguage
                || !string.Equals(
                    TranscriptionLanguagePreference.Normalize(model.FixedLanguageCode ?? model.Languages.FirstOrDefault()),
                    "en",
                    StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var preferredLanguage = TranscriptionLanguagePreference
                .Normalize(_mainViewModel.Settings.PreferredTranscriptionLanguageCode);
            // An "auto" preference is replaced by the system UI language so the warning can name
            // the language the user is likely to speak.
            var primaryLanguage = preferredLanguage == "auto"
                ? GetSystemLanguageCode()
                : preferredLanguage;
            // A code that is still "auto", English, or not known to the catalog set named here
            // leaves nothing to warn about.
            if (primaryLanguage == "auto" ||
                string.Equals(primaryLanguage, "en", StringComparison.OrdinalIgnoreCase) ||
                !WhisperLanguageCatalog.IsKnownLanguage(primaryLanguage, "whisper"))
            {
                return string.Empty;
            }

            var primaryLanguageName = WhisperLanguageCatalog.GetDisplayName(primaryLanguage);
            var suggestedModel = FindSuggestedMultilingualModel(primaryLanguage);
            // Example: an English-only model, preference auto, UI language fr: the first message
            // is used, with the catalog's display name for fr and the model
            // FindSuggestedMultilingualModel picks.
            return preferredLanguage == "auto"
                ? $"This model only supports English. Your Windows language is {primaryLanguageName}; use {suggestedModel} for {primaryLanguageName} speech."
                : $"This model only supports English. {primaryLanguageName} speech may be transcribed incorrectly. Switch to {suggestedModel} for {primaryLanguageName}.";
        }
    }

    public bool IsSelectedSpokenLanguageFavorite =>
        SelectedSpokenLanguage is not null && _mainViewModel.IsFavoriteTranscriptionLanguage(SelectedSpokenLanguage.Code);

    /// <summary>
    /// Requires a selected language, a model that allows language selection, and
    /// CanAddFavoriteTranscriptionLanguage to accept the code.
    /// </summary>
    public bool CanToggleSelectedSpokenLanguageFavorite =>
        SelectedSpokenLanguage is not null &&
        IsSpokenLanguageSelectionEnabled &&
        _mainViewModel.CanAddFavoriteTranscriptionLanguage(SelectedSpokenLanguage.Code);

    public string FavoriteLanguageToggleToolTip
    {
        get
        {
            // Checks run in order and the first match picks the text; a language already in
            // favorites gets the remove text before the limit check, so the limit message only
            // appears for languages not yet in favorites.
            if (!IsSpokenLanguageSelectionEnabled)
            {
                return "Favorite languages are available for models that support language selection.";
            }

            var language = SelectedSpokenLanguage;
            if (language is null)
            {
                return "Select a spoken language before adding it to favorites.";
            }

            if (IsSelectedSpokenLanguageFavorite)
            {
                return $"Remove {language.DisplayName} from favorite languages.";
            }

            if (!CanToggleSelectedSpokenLanguageFavorite)
            {
                return $"Favorite limit reached. Remove a favorite before adding {language.DisplayName}.";
            }

            return $"Add {language.DisplayName} to favorite languages.";
        }
    }

    public string FavoriteLanguageToggleAutomationName =>
        IsSelectedSpokenLanguageFavorite
            ? "Remove spoken language from favorites"
            : "Add spoken language to favorites";

    /// <summary>
    /// Pass-throughs to the main view model; each is re-raised under the same name from
    /// OnMainViewModelPropertyChanged.
    /// </summary>
    public double DownloadProgress => _mainViewModel?.DownloadProgress ?? 0;
    public string ModelStatus => _mainViewModel?.ModelStatus ?? "Unknown";
    public bool IsDownloading => _mainViewModel?.IsDownloading ?? false;
    public bool IsDeletingModel => _mainViewModel?.IsDeletingModel ?? false;
    public bool IsSelectedModelDownloading => _mainViewModel?.IsSelectedModelDownloading ?? false;
    public bool IsSelectedModelDeleting => _mainViewModel?.IsSelectedModelDeleting ?? false;
    public HardwareInfo HardwareInfo => _mainViewModel?.HardwareInfo;
    public ModelMetadata RecommendedModel => _mainViewModel?.RecommendedModel;

    /// <summary>
    /// Download, delete and recommendation commands belong to the main view model and are exposed
    /// unchanged; the other commands are created in the constructor.
    /// </summary>
    public ICommand DownloadModelCommand => _mainViewModel?.DownloadModelCommand;
    public ICommand CancelModelDownloadCommand => _mainViewModel?.CancelModelDownloadCommand;
    public ICommand DeleteModelCommand => _mainViewModel?.DeleteModelCommand;
    public ICommand OpenModelsFolderCommand => _mainViewModel?.OpenModelsFolderCommand;
    public ICommand OpenAiModelNoticesCommand { get; }
    public ICommand SwitchToRecommendedModelCommand => _mainViewModel?.SwitchToRecommendedModelCommand;
    public ICommand KeepCurrentModelCommand => _mainViewModel?.KeepCurrentModelCommand;
    public ICommand SelectFavoriteSpokenLanguageCommand { get; }
    public ICommand ToggleSelectedSpokenLanguageFavoriteCommand { get; }
    public ICommand ToggleSpokenLanguageFavoriteCommand { get; }
    public ICommand SelectModelCommand { get; }
    public ICommand SelectDictationModelLanguageCommand { get; }
    public ICommand ToggleDictationModelDetailsCommand { get; }
    public ICommand TestDictationModelCommand { get; }

    public ModelsViewModel(MainViewModel mainViewModel)
    {
        // Nothing in this class removes the handlers attached below, so the main view model keeps
        // a reference to this instance for as long as it holds them.
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        // Preference and favorite changes made elsewhere arrive through these events rather than
        // through PropertyChanged.
        _mainViewModel.PreferredTranscriptionLanguageChanged += (_, _) => OnLanguagePropertiesChanged();
        _mainViewModel.FavoriteTranscriptionLanguagesChanged += (_, _) => OnFavoriteLanguagePropertiesChanged();

        // The CanExecute lambdas read current state on each query; they are re-evaluated when
        // CommandManager.InvalidateRequerySuggested runs, as in
        // OnFavoriteLanguagePropertiesChanged, provided RelayCommand listens for it.
        SelectFavoriteSpokenLanguageCommand = new RelayCommand<TranscriptionLanguageOption>(
            option => SelectedSpokenLanguage = option,
            option => option is not null && IsSpokenLanguageSelectionEnabled);
        ToggleSelectedSpokenLanguageFavoriteCommand = new RelayCommand(
            ToggleSelectedSpokenLanguageFavorite,
            () => CanToggleSelectedSpokenLanguageFavorite);
        // Accepts any non-null option the main view model allows, not only the currently selected
        // language.
        ToggleSpokenLanguageFavoriteCommand = new RelayCommand<TranscriptionLanguageOption>(
            ToggleSpokenLanguageFavorite,
            option => option is not null && _mainViewModel.CanAddFavoriteTranscriptionLanguage(option.Code));
        SelectModelCommand = new RelayCommand<ModelMetadata>(
            model => SelectedModel = model,
            model => model != null);
        // The parameter carries the chosen language and, in Context, the row it came from; both
        // must be present.
        SelectDictationModelLanguageCommand = new RelayCommand<TranscriptionLanguageSelection>(
            SelectDictationModelLanguage,
            selection => selection?.Context is DictationModelOption && selection.Language != null);
        ToggleDictationModelDetailsCommand = new RelayCommand<DictationModelOption>(
            ToggleDictationModelDetails,
            option => option != null);
        // Testing a model only selects it, in the same way as SelectModelCommand.
        TestDictationModelCommand = new RelayCommand<ModelMetadata>(
            model => SelectedModel = model,
            model => model != null);
        OpenAiModelNoticesCommand = new RelayCommand(OpenAiModelNotices);
    }

    /// <summary>
    /// Resolved anew on every read, not cached; a property that needs it several times, such as
    /// SpokenLanguageFallbackNoticeText, stores it in a local first.
    /// </summary>
    private ModelLanguageResolution CurrentLanguageResolution =>
        ModelLanguageResolver.Resolve(
            SelectedModel,
            new TranscriptionLanguagePreference(_mainViewModel.Settings.PreferredTranscriptionLanguageCode));

    /// <summary>
    /// Maps each main-view-model property to the names here derived from it. Because the derived
    /// properties are computed, a new property that depends on main-view-model state must be listed
    /// under the matching case, or the view keeps a stale value.
    /// </summary>
    private void OnMainViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.AvailableModels):
                OnPropertyChanged(nameof(AvailableModels));
                OnPropertyChanged(nameof(ModelFamilyGroups));
                OnPropertyChanged(nameof(DictationModels));
                OnPropertyChanged(nameof(HasLanguageCompatibilityWarning));
                OnPropertyChanged(nameof(LanguageCompatibilityWarningText));
                break;
            // A model change touches the detail panel, the recommendation texts and the row list,
            // and ends with the language group because language resolution depends on the selected
            // model.
            case nameof(MainViewModel.SelectedModel):
                OnPropertyChanged(nameof(SelectedModel));
                OnPropertyChanged(nameof(DictationModels));
                OnPropertyChanged(nameof(IsSelectedModelRecommended));
                OnPropertyChanged(nameof(RecommendedModelHeadline));
                OnPropertyChanged(nameof(RecommendedModelDescription));
                OnPropertyChanged(nameof(HasModelPerformanceWarning));
                OnPropertyChanged(nameof(ModelPerformanceWarningText));
                OnPropertyChanged(nameof(SelectedModelSuitability));
                OnPropertyChanged(nameof(SelectedModelAccuracy));
                OnPropertyChanged(nameof(SelectedModelQualityProfile));
                OnPropertyChanged(nameof(SelectedModelProvider));
                OnPropertyChanged(nameof(SelectedModelFamilyName));
                OnPropertyChanged(nameof(SelectedModelVariantName));
                OnPropertyChanged(nameof(SelectedModelLanguageSupportTag));
                OnPropertyChanged(nameof(SelectedRecognitionProfileId));
                OnPropertyChanged(nameof(SelectedTechnicalModelName));
                OnPropertyChanged(nameof(SelectedTechnicalModelId));
                OnPropertyChanged(nameof(SelectedModelLocalStatusTitle));
                OnPropertyChanged(nameof(SelectedModelLocalStatusDescription));
                OnPropertyChanged(nameof(IsSelectedModelMachineWide));
                OnLanguagePropertiesChanged();
                break;
            case nameof(MainViewModel.DownloadProgress):
                OnPropertyChanged(nameof(DownloadProgress));
                break;
            // Both status texts switch on ModelStatus, so they refresh with it.
            case nameof(MainViewModel.ModelStatus):
                OnPropertyChanged(nameof(ModelStatus));
                OnPropertyChanged(nameof(SelectedModelLocalStatusTitle));
                OnPropertyChanged(nameof(SelectedModelLocalStatusDescription));
                break;
            case nameof(MainViewModel.SelectedModelPathSource):
                OnPropertyChanged(nameof(IsSelectedModelMachineWide));
                OnPropertyChanged(nameof(SelectedModelLocalStatusTitle));
                OnPropertyChanged(nameof(SelectedModelLocalStatusDescription));
                break;
            case nameof(MainViewModel.IsDownloading):
                OnPropertyChanged(nameof(IsDownloading));
                OnPropertyChanged(nameof(IsSelectedModelDownloading));
                break;
            case nameof(MainViewModel.IsSelectedModelDownloading):
                OnPropertyChanged(nameof(IsSelectedModelDownloading));
                break;
            case nameof(MainViewModel.IsDeletingModel):
                OnPropertyChanged(nameof(IsDeletingModel));
                OnPropertyChanged(nameof(IsSelectedModelDeleting));
                break;
            case nameof(MainViewModel.IsSelectedModelDeleting):
                OnPropertyChanged(nameof(IsSelectedModelDeleting));
                break;
            case nameof(MainViewModel.HardwareInfo):
                OnPropertyChanged(nameof(HardwareInfo));
                break;
            // The recommended id feeds row badges, the headline texts and
            // GetSuitabilityDescription, so all of those are raised together.
            case nameof(MainViewModel.RecommendedModel):
                OnPropertyChanged(nameof(RecommendedModel));
                OnPropertyChanged(nameof(DictationModels));
                OnPropertyChanged(nameof(HasRecommendedModel));
                OnPropertyChanged(nameof(IsSelectedModelRecommended));
                OnPropertyChanged(nameof(RecommendedModelHeadline));
                OnPropertyChanged(nameof(RecommendedModelDescription));
                OnPropertyChanged(nameof(HasModelPerformanceWarning));
                OnPropertyChanged(nameof(ModelPerformanceWarningText));
                OnPropertyChanged(nameof(SelectedModelSuitability));
                break;
            case nameof(MainViewModel.ModelSelectionMode):
            case nameof(MainViewModel.IsAutomaticModelSelection):
            case nameof(MainViewModel.AutomaticModelSelectionReason):
                OnModelSelectionModePropertiesChanged();
                break;
            case nameof(MainViewModel.HasModelPerformanceWarning):
            case nameof(MainViewModel.ModelPerformanceWarningText):
            // An override-lock change shares the performance-warning refresh.
            case nameof(MainViewModel.ModelOverrideLocked):
                OnPropertyChanged(nameof(HasModelPerformanceWarning));
                OnPropertyChanged(nameof(ModelPerformanceWarningText));
                break;
        }
    }

    /// <summary>
    /// Raises the selection and recommendation names along with the mode texts, so the page
    /// re-reads the model and recommendation after any mode change.
    /// </summary>
    private void OnModelSelectionModePropertiesChanged()
    {
        OnPropertyChanged(nameof(IsAutomaticModelSelection));
        OnPropertyChanged(nameof(ModelSelectionModeLabel));
        OnPropertyChanged(nameof(ModelSelectionModeDescription));
        OnPropertyChanged(nameof(AutomaticModelSelectionReason));
        OnPropertyChanged(nameof(SelectedModel));
        OnPropertyChanged(nameof(RecommendedModel));
        OnPropertyChanged(nameof(DictationModels));
        OnPropertyChanged(nameof(IsSelectedModelRecommended));
        OnPropertyChanged(nameof(RecommendedModelHeadline));
        OnPropertyChanged(nameof(RecommendedModelDescription));
    }

    /// <summary>
    /// Maps SpeedTier to 1 to 5 with studio highest; the match is exact and case-sensitive, and any
    /// other tier, including null, rates 1.
    /// </summary>
    public int GetAccuracyRating(ModelMetadata model)
    {
        return model.SpeedTier switch
        {
            "studio" => 5,
            "accurate" => 4,
            "balanced" => 3,
            "fast" => 2,
            _ => 1
        };
    }

    /// <summary>
    /// Reverse order of GetAccuracyRating with fast highest; unknown tiers get the middle value 3
    /// here, not the bottom. Example: balanced gives accuracy 3 and speed 4.
    /// </summary>
    public int GetSpeedRating(ModelMetadata model)
    {
        return model.SpeedTier switch
        {
            "fast" => 5,
            "balanced" => 4,
            "accurate" => 3,
            "studio" => 2,
            _ => 3
        };
    }

    /// <summary>
    /// Checks run in order and the first match wins, so the recommended model always gets the top
    /// text whatever the hardware.
    /// </summary>
    public string GetSuitabilityDescription(ModelMetadata model)
    {
        if (model.Id == RecommendedModel?.Id)
        {
            return "Highly Recommended: Optimal balance of speed and accuracy for your hardware.";
        }

        // Needs a recommendation to exist, a studio model, CUDA, and either the RAM threshold or
        // at least 4 GiB of GPU memory.
        if (RecommendedModel is not null
            && model.SpeedTier == "studio"
            && HardwareInfo?.HasCuda == true
            && (HardwareInfo.TotalRamBytes >= 25769803776L || HardwareInfo.GpuVramBytes >= 4L * 1024 * 1024 * 1024))
        {
            return "Ambitious but viable: More demanding than the default pick, but your CUDA system should still handle it.";
        }
        
        // Missing hardware info counts as zero cores and no CUDA or Vulkan, so with no
        // HardwareInfo a studio model is rated heavy. Example: 6 cores, no GPU acceleration, a
        // studio model that is not recommended: heavy.
        if (model.SpeedTier == "studio" && (HardwareInfo?.CpuCores ?? 0) < 8 && HardwareInfo?.HasCuda != true && HardwareInfo?.HasVulkan != true)
        {
            return "Heavy: May be sluggish on your system. Expect higher latency.";
        }

        // A fast model on a machine with 8 or more cores or with acceleration is flagged as
        // under-using it.
        if (model.SpeedTier == "fast" && ((HardwareInfo?.CpuCores ?? 0) >= 8 || HardwareInfo?.HasCuda == true || HardwareInfo?.HasVulkan == true))
        {
            return "Lightweight: Super fast, but your system can easily handle more accurate models.";
        }

        // Check for battery saver
        var batterySaver = HardwareInfo?.BatterySaverEnabled ?? false;
        // Only reached when no earlier case matched; accurate and studio models under battery
        // saver get the power warning.
        if (batterySaver && (model.SpeedTier == "accurate" || model.SpeedTier == "studio"))
        {
             return "Power heavy: Battery saver is active, so this model may cost more latency and battery life.";
        }

        // Default for everything else, including balanced models and unknown tiers.
        return "Good: Will run smoothly on your system.";
    }

    /// <summary>
    /// DictationModels is included because each row's language options and helper text come from
    /// the stored preference.
    /// </summary>
    private void OnLanguagePropertiesChanged()
    {
        OnPropertyChanged(nameof(DictationModels));
        OnPropertyChanged(nameof(SpokenLanguageOptions));
        OnFavoriteLanguagePropertiesChanged();
        OnPropertyChanged(nameof(SelectedSpokenLanguage));
        OnPropertyChanged(nameof(IsSpokenLanguageSelectionEnabled));
        OnPropertyChanged(nameof(SpokenLanguageDisplayText));
        OnPropertyChanged(nameof(SpokenLanguageHelperText));
        OnPropertyChanged(nameof(PreferredSpokenLanguageDisplayText));
        OnPropertyChanged(nameof(EffectiveSpokenLanguageDisplayText));
        OnPropertyChanged(nameof(SpokenLanguageFallbackNoticeText));
        OnPropertyChanged(nameof(HasSpokenLanguageFallbackNotice));
        OnPropertyChanged(nameof(HasLanguageCompatibilityWarning));
        OnPropertyChanged(nameof(LanguageCompatibilityWarningText));
    }

    private void OnFavoriteLanguagePropertiesChanged()
    {
        OnPropertyChanged(nameof(FavoriteTranscriptionLanguageCodes));
        OnPropertyChanged(nameof(QuickSpokenLanguageChoices));
        OnPropertyChanged(nameof(FavoriteSpokenLanguages));
        OnPropertyChanged(nameof(HasFavoriteSpokenLanguages));
        OnPropertyChanged(nameof(IsSelectedSpokenLanguageFavorite));
        OnPropertyChanged(nameof(CanToggleSelectedSpokenLanguageFavorite));
        OnPropertyChanged(nameof(FavoriteLanguageToggleToolTip));
        OnPropertyChanged(nameof(FavoriteLanguageToggleAutomationName));
        // Command availability depends on the favorites, so WPF is asked to re-query CanExecute.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ToggleSelectedSpokenLanguageFavorite()
    {
        // The selected language is read at call time, so the toggle acts on whatever
        // SelectedSpokenLanguage resolves to now.
        var language = SelectedSpokenLanguage;
        if (language is null)
        {
            return;
        }

        _mainViewModel.ToggleFavoriteTranscriptionLanguage(language.Code);
        OnFavoriteLanguagePropertiesChanged();
    }

    private void ToggleSpokenLanguageFavorite(TranscriptionLanguageOption option)
    {
        _mainViewModel.ToggleFavoriteTranscriptionLanguage(option.Code);
        OnFavoriteLanguagePropertiesChanged();
    }

    private void SelectDictationModelLanguage(TranscriptionLanguageSelection selection)
    {
        // Guards again because Execute can be called without CanExecute having been checked.
        if (selection.Context is not DictationModelOption option || selection.Language is null)
        {
            return;
        }

        // The model is selected first, so notifications raised by the language setter resolve
        // against the row's model; fixed-language models are only selected and keep their
        // language.
        SelectedModel = option.Model;
        if (option.Model.LanguageBehavior != ModelLanguageBehavior.FixedLanguage)
        {
            SelectedSpokenLanguage = selection.Language;
        }
    }

    private void ToggleDictationModelDetails(DictationModelOption option)
    {
        var modelId = option.Model.Id;
        // HashSet.Add returns false when the id is already present, which turns the add into a
        // remove: one call opens a row, the next closes it.
        if (!_expandedDictationModelIds.Add(modelId))
        {
            _expandedDictationModelIds.Remove(modelId);
        }

        // Rows store their expanded state as data, so the whole list has to be rebuilt for the
        // change to show.
        OnPropertyChanged(nameof(DictationModels));
    }

    private string FindSuggestedMultilingualModel(string languageCode)
    {
        // Prefers one specific model id when it can handle the language, then any qualifying model
        // in list order; with none, a generic phrase is returned so the warning still reads as a
        // sentence.
        var models = AvailableModels.ToList();
        var suggested = models.FirstOrDefault(model =>
            string.Equals(model.Id, "whisper-small-multilingual-q5_1", StringComparison.OrdinalIgnoreCase)
            && SupportsSelectableWhisperLanguage(model, languageCode));
        suggested ??= models.FirstOrDefault(model => SupportsSelectableWhisperLanguage(model, languageCode));
        return suggested?.DisplayName ?? "a Global recognition mode";
    }

    private static bool SupportsSelectableWhisperLanguage(ModelMetadata model, string languageCode)
    {
        // A model qualifies only if its engine id matches, it allows both auto-detect and an
        // explicit language, and the catalog knows the code in the model's own language set.
        return string.Equals(model.EngineId, "whisper-cpp", StringComparison.OrdinalIgnoreCase)
            && model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOrExplicit
            && WhisperLanguageCatalog.IsKnownLanguage(languageCode, model.SupportedLanguageSet);
    }

    private static string FormatQualityProfile(string speedTier)
    {
        // Blank tiers show as Standard. Otherwise hyphens become spaces and each word is
        // title-cased with invariant rules, so "high-accuracy" becomes "High Accuracy".
        if (string.IsNullOrWhiteSpace(speedTier))
        {
            return "Standard";
        }

        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(speedTier.Replace('-', ' '));
    }

    private static string FormatLanguageSupportTag(ModelMetadata model)
    {
        // An explicit tag on the metadata wins over anything derived from the language behavior.
        if (!string.IsNullOrWhiteSpace(model.LanguageSupportTag))
        {
            return model.LanguageSupportTag;
        }

        // For fixed-language models the code falls back from FixedLanguageCode to the first listed
        // language to "en". The special auto-detect-only text applies only when
        // SupportedLanguageSet matches the one set named here, ignoring case.
        return model.LanguageBehavior switch
        {
            ModelLanguageBehavior.FixedLanguage => $"{WhisperLanguageCatalog.GetDisplayName(model.FixedLanguageCode ?? model.Languages.FirstOrDefault() ?? "en")} only",
            ModelLanguageBehavior.AutoDetectOrExplicit => "Whisper languages",
            ModelLanguageBehavior.AutoDetectOnly when string.Equals(model.SupportedLanguageSet, "parakeet-tdt-v3", StringComparison.OrdinalIgnoreCase) => "25 European languages, auto-detect",
            ModelLanguageBehavior.AutoDetectOnly => "Auto-detect languages",
            _ => "Language support varies"
        };
    }

    private static string FormatFallback(string value, string fallback)
    {
        // A blank value uses the fallback; if that is blank too the result is "-". Example: (null,
        // "entry-level") gives "Entry Level".
        var raw = string.IsNullOrWhiteSpace(value) ? fallback : value;
        return string.IsNullOrWhiteSpace(raw)
            ? "-"
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(raw.Replace('-', ' '));
    }

    private static IReadOnlyList<ModelFamilySelectionGroup> BuildModelFamilyGroups(IEnumerable<ModelMetadata> models)
    {
        // Models group by family id, or by PerformanceTier when the id is blank, ignoring case, so
        // ids differing only in case share one group.
        return models
            .GroupBy(model => string.IsNullOrWhiteSpace(model.ModelFamilyId)
                ? model.PerformanceTier
                : model.ModelFamilyId,
                StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // A DisplayOrder of zero or less sorts last by mapping to int.MaxValue; ties break
                // on display name. The group's heading, description and order all come from the
                // first model after this sort.
                var orderedModels = group
                    .OrderBy(model => model.DisplayOrder <= 0 ? int.MaxValue : model.DisplayOrder)
                    .ThenBy(model => model.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var first = orderedModels.First();
                // When the first model has no family name the tier is title-cased instead; a
                // family DisplayOrder of zero or less also sorts the group last.
                return new ModelFamilySelectionGroup(
                    string.IsNullOrWhiteSpace(first.ModelFamilyName) ? FormatFallback(first.PerformanceTier, first.PerformanceTier) : first.ModelFamilyName,
                    first.ModelFamilyDescription,
                    first.ModelFamilyDisplayOrder <= 0 ? int.MaxValue : first.ModelFamilyDisplayOrder,
                    orderedModels);
            })
            .OrderBy(group => group.DisplayOrder)
            .ThenBy(group => group.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private IReadOnlyList<DictationModelOption> BuildDictationModels(IEnumerable<ModelMetadata> models)
    {
        // Rows use the same ordering rule as family groups: positive DisplayOrder first, then
        // display name.
        return models
            .OrderBy(model => model.DisplayOrder <= 0 ? int.MaxValue : model.DisplayOrder)
            .ThenBy(model => model.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(model =>
            {
                // Both ratings are computed once and reused for the row, its rating text and the
                // information list, so all three agree.
                var accuracy = GetAccuracyRating(model);
                var speed = GetSpeedRating(model);
                var badge = BuildModelBadge(model);
                var isExpanded = _expandedDictationModelIds.Contains(model.Id);
                // Each row calls ResolveRowLanguage three times through the language helpers. The
                // rating strings use the current culture, so 4 shows as "4.0" or "4,0" depending
                // on the decimal separator.
                return new DictationModelOption(
                    model,
                    model.Id == SelectedModel?.Id,
                    model.Id == RecommendedModel?.Id,
                    badge,
                    !string.IsNullOrWhiteSpace(badge),
                    accuracy,
                    speed,
                    $"{accuracy:0.0}",
                    $"{speed:0.0}",
                    BuildFeatureLabels(model),
                    BuildRowLanguageOptions(model),
                    BuildRowSelectedLanguage(model),
                    BuildRowLanguageSelectionEnabled(model),
                    BuildRowLanguageHelperText(model),
                    isExpanded,
                    isExpanded ? "Collapse model details" : "Show model details",
                    BuildBestForItems(model),
                    BuildTradeOffItems(model),
                    BuildModelInformationItems(model, accuracy));
            })
            .ToArray();
    }

    private TranscriptionLanguageOption BuildRowSelectedLanguage(ModelMetadata model)
    {
        // Falls back from the effective language to the first option, and builds an auto-detect
        // option when the resolver offers none, so a row never gets null.
        var resolution = ResolveRowLanguage(model);
        return resolution.AvailableOptions.FirstOrDefault(option =>
                   string.Equals(option.Code, resolution.EffectiveLanguageCode, StringComparison.OrdinalIgnoreCase))
               ?? resolution.AvailableOptions.FirstOrDefault()
               ?? new TranscriptionLanguageOption("auto", "Auto-detect", true);
    }

    private IReadOnlyList<TranscriptionLanguageOption> BuildRowLanguageOptions(ModelMetadata model)
    {
        var resolution = ResolveRowLanguage(model);
        // Auto-detect-only models are limited to the auto-detect entries, so their rows offer no
        // explicit languages.
        if (model.LanguageBehavior != ModelLanguageBehavior.AutoDetectOnly)
        {
            return resolution.AvailableOptions;
        }

        var autoDetectOnly = resolution.AvailableOptions.Where(option => option.IsAutoDetect).ToArray();
        return autoDetectOnly;
    }

    private bool BuildRowLanguageSelectionEnabled(ModelMetadata model)
    {
        // Returns true for every model; what a row can actually pick is limited by the list from
        // BuildRowLanguageOptions.
        return true;
    }

    private string BuildRowLanguageHelperText(ModelMetadata model)
    {
        var resolution = ResolveRowLanguage(model);
        // Fixed-language rows get a fixed sentence; all others take the resolver's helper text.
        return model.LanguageBehavior == ModelLanguageBehavior.FixedLanguage
            ? "This model only supports English."
            : resolution.HelperText;
    }

    private ModelLanguageResolution ResolveRowLanguage(ModelMetadata model)
    {
        // Uses the same stored preference as CurrentLanguageResolution but against the row's
        // model, so each row shows what that preference would become if the model were selected.
        return ModelLanguageResolver.Resolve(
            model,
            new TranscriptionLanguagePreference(_mainViewModel.Settings.PreferredTranscriptionLanguageCode));
    }

    private string BuildModelBadge(ModelMetadata model)
    {
        // The recommended model's badge replaces its tier badge; balanced and unknown tiers get an
        // empty badge, which makes the row's badge flag false.
        if (model.Id == RecommendedModel?.Id)
        {
            return "Recommended";
        }

        return model.SpeedTier switch
        {
            "fast" => "Fastest",
            "studio" => "Best Accuracy",
            "accurate" => "High Accuracy",
            _ => string.Empty
        };
    }

    private static IReadOnlyList<string> BuildFeatureLabels(ModelMetadata model)
    {
        // Up to seven labels are collected in priority order; after removing blanks and
        // case-insensitive duplicates only the first four stay. Example: a fast multilingual model
        // with a tag and auto-detect keeps the tag, Auto-detect, Multilingual and Real-time, and
        // drops Low latency and the install label.
        var labels = new List<string>();
        var languageLabel = FormatLanguageSupportTag(model);
        if (!string.IsNullOrWhiteSpace(languageLabel))
        {
            labels.Add(languageLabel);
        }

        if (model.SupportsAutoDetect)
        {
            labels.Add("Auto-detect");
        }

        if (model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOrExplicit)
        {
            labels.Add("Multilingual");
        }

        if (model.SpeedTier is "fast" or "balanced")
        {
            labels.Add("Real-time");
        }

        if (model.SpeedTier == "fast")
        {
            labels.Add("Low latency");
        }

        if (model.Acceleration?.SuitableForLongAudio == true
            || model.SpeedTier is "accurate" or "studio")
        {
            labels.Add("Long audio");
        }

        // Every model gets one install label: built-in when flagged or when File.PackagedPath is
        // set, otherwise on-device.
        labels.Add(model.IsBuiltIn || !string.IsNullOrWhiteSpace(model.File.PackagedPath) ? "Built in" : "On-device");

        return labels
            .Where(feature => !string.IsNullOrWhiteSpace(feature))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();
    }

    private static IReadOnlyList<string> BuildBestForItems(ModelMetadata model)
    {
        var items = new List<string>();
        // Three tier items plus at most one language item, so the cap of four never cuts anything
        // from the current lists.
        if (model.SpeedTier == "fast")
        {
            items.Add("Fast dictation"); items.Add("Short commands"); items.Add("Low-resource usage");
        }
        else if (model.SpeedTier == "balanced")
        {
            items.Add("Everyday dictation"); items.Add("Mixed-length notes"); items.Add("Balanced speed and accuracy");
        }
        else if (model.SpeedTier == "accurate")
        {
            items.Add("Long-form dictation"); items.Add("Higher-accuracy transcripts"); items.Add("Meeting notes on capable PCs");
        }
        else if (model.SpeedTier == "studio")
        {
            items.Add("Maximum accuracy reviews"); items.Add("Complex recordings"); items.Add("High-resource workstations");
        }
        else
        {
            items.Add("General speech-to-text"); items.Add("Local transcription"); items.Add("Daily note capture");
        }

        if (model.LanguageBehavior == ModelLanguageBehavior.FixedLanguage)
        {
            items.Add($"{WhisperLanguageCatalog.GetDisplayName(model.FixedLanguageCode ?? model.Languages.FirstOrDefault() ?? "en")} speech");
        }
        else if (model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOrExplicit)
        {
            items.Add("Multilingual dictation");
        }

        return items.Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray();
    }

    private static IReadOnlyList<string> BuildTradeOffItems(ModelMetadata model)
    {
        var items = new List<string>();
        // Unknown tiers add nothing here; if the language behavior adds nothing either, the single
        // generic trade-off is returned instead of an empty list.
        if (model.SpeedTier == "fast")
        {
            items.Add("Lower accuracy for long-form dictation");
            items.Add("Less robust with background noise");
        }
        else if (model.SpeedTier == "balanced")
        {
            items.Add("Not the fastest low-resource option");
            items.Add("Not the highest-accuracy option for difficult audio");
        }
        else if (model.SpeedTier == "accurate")
        {
            items.Add("Higher latency than lighter modes");
            items.Add("Uses more memory and CPU");
        }
        else if (model.SpeedTier == "studio")
        {
            items.Add("Highest resource usage");
            items.Add("Can feel slow without strong acceleration");
        }

        if (model.LanguageBehavior == ModelLanguageBehavior.FixedLanguage)
        {
            items.Add($"{WhisperLanguageCatalog.GetDisplayName(model.FixedLanguageCode ?? model.Languages.FirstOrDefault() ?? "en")} only");
        }
        else if (model.LanguageBehavior == ModelLanguageBehavior.AutoDetectOnly)
        {
            items.Add("Language is auto-detected rather than manually selected");
        }

        return items.Count == 0
            ? ["Performance depends on recording quality and hardware"]
            : items.Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray();
    }

    private static IReadOnlyList<ModelInformationItem> BuildModelInformationItems(ModelMetadata model, int accuracy)
    {
        // Nine fixed rows; the accuracy passed in is the row's own rating, so both places show the
        // same value.
        return
        [
            new ModelInformationItem("Family", FormatFallback(model.ModelFamilyName, model.PerformanceTier)),
            new ModelInformationItem("Variant", FormatFallback(model.VariantDisplayName, model.LanguageScope)),
            new ModelInformationItem("Language support", FormatLanguageSupportTag(model)),
            new ModelInformationItem("Recognition profile", ModelTaxonomy.GetRecognitionProfileId(model)),
            new ModelInformationItem("Underlying AI model", ModelTaxonomy.GetLegalModelName(model)),
            new ModelInformationItem("Technical model ID", ModelTaxonomy.GetTechnicalModelId(model)),
            new ModelInformationItem("Size", FormatModelSize(model.SizeBytes)),
            new ModelInformationItem("Accuracy", $"{accuracy}/5"),
            new ModelInformationItem("Provided by", "Lorsabex")
        ];
    }

    private static string FormatModelSize(long sizeBytes)
    {
        // Zero or negative sizes are treated as absent from the metadata.
        if (sizeBytes <= 0)
        {
            return "Not listed";
        }

        string[] units = ["B", "KB", "MB", "GB"];
        double size = sizeBytes;
        var unitIndex = 0;
        // Divides by 1024 until the value is under 1024 or the unit reaches GB, so very large
        // sizes stay in GB. Example: 1,572,864,000 bytes becomes 1,536,000 KB, then 1,500 MB, then
        // about 1.46 GB, shown as "1.5 GB".
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        // Bytes are shown as whole numbers; larger units keep at most one decimal, with the
        // current culture's separator.
        return unitIndex == 0
            ? $"{size:0} {units[unitIndex]}"
            : $"{size:0.#} {units[unitIndex]}";
    }

    private static void OpenAiModelNotices()
    {
        try
        {
            // UseShellExecute hands the address to the shell so it opens in the default browser;
            // on .NET Core, Process.Start cannot launch an address without it.
            Process.Start(new ProcessStartInfo
            {
                FileName = AiModelNoticesUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so the command never throws into the UI.
            DebugLog.Log($"[ModelsViewModel] Failed to open AI model notices page: {ex.Message}");
        }
    }

    private static string GetSystemLanguageCode()
    {
        // Uses the UI culture rather than the formatting culture, normalized the same way as
        // stored preferences so it compares equal to option codes.
        return TranscriptionLanguagePreference.Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    }
}
