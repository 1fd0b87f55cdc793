/*
 * Wraps one personal dictionary variant for editing. The constructor copies every field, and only
 * SpokenForm and IsEnabled can change afterwards. Each real change raises the notification for the
 * label that depends on it and calls the owner's callback. ToVariant builds a new variant from the
 * current state, and Matches compares against a stored variant to tell whether anything differs.
 */
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

public sealed class DictionaryVariantEditorItemViewModel : ViewModelBase
{
    /// <summary>
    /// Owner's callback, called only after SpokenForm or IsEnabled actually changes value.
    /// </summary>
    private readonly Action _changed;
    private string _spokenForm;
    private bool _isEnabled;

    public DictionaryVariantEditorItemViewModel(PersonalDictionaryVariant variant, Action changed)
    {
        Id = variant.Id;
        _spokenForm = variant.SpokenForm;
        Origin = variant.Origin;
        ObservationCount = variant.ObservationCount;
        EngineId = variant.EngineId;
        ModelId = variant.ModelId;
        CreatedAtUtc = variant.CreatedAtUtc;
        UpdatedAtUtc = variant.UpdatedAtUtc;
        _isEnabled = variant.IsEnabled;
        CorrectionPolicy = variant.CorrectionPolicy;
        HasExplicitPolicyOverride = variant.HasExplicitPolicyOverride;
        AmbiguityReason = variant.AmbiguityReason;
        _changed = changed;
    }

    public Guid Id { get; }
    public PersonalDictionaryVariantOrigin Origin { get; }
    public int ObservationCount { get; }
    public string? EngineId { get; }
    public string? ModelId { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public DateTimeOffset UpdatedAtUtc { get; }
    public PersonalDictionaryCorrectionPolicy CorrectionPolicy { get; }
    public bool HasExplicitPolicyOverride { get; }
    public string? AmbiguityReason { get; }

    public string SpokenForm
    {
        get => _spokenForm;
        set
        {
            // When SetProperty reports no change, skip the extra notification and the callback, so
            // assigning the same text does not count as an edit.
            if (!SetProperty(ref _spokenForm, value))
            {
                return;
            }

            // AutomationName is computed from SpokenForm, so bindings need their own notification
            // for it.
            OnPropertyChanged(nameof(AutomationName));
            _changed();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (!SetProperty(ref _isEnabled, value))
            {
                return;
            }

            OnPropertyChanged(nameof(EnabledStateLabel));
            _changed();
        }
    }

    public string EnabledStateLabel => IsEnabled ? "Enabled for recognition" : "Disabled for recognition";

    /// <summary>
    /// Every origin other than Manual gets the calibration label, and null IDs fall back to generic
    /// text; for example, EngineId "x" with ModelId null gives "Voice calibration · x / specific
    /// model".
    /// </summary>
    public string ScopeLabel => Origin != PersonalDictionaryVariantOrigin.Manual
        ? "Voice calibration · " + (EngineId ?? "specific engine") + " / " + (ModelId ?? "specific model")
        : "Manual · all models";

    public string AutomationName => "Recognition variant: " + SpokenForm;

    /// <summary>
    /// A default CreatedAtUtc is replaced by now. UpdatedAtUtc is always set to now, so each call
    /// stamps the variant as updated.
    /// </summary>
    internal PersonalDictionaryVariant ToVariant(DateTimeOffset now)
    {
        return new PersonalDictionaryVariant(
            Id,
            SpokenForm,
            Origin,
            ObservationCount,
            EngineId,
            ModelId,
            CreatedAtUtc == default ? now : CreatedAtUtc,
            now,
            IsEnabled,
            CorrectionPolicy,
            HasExplicitPolicyOverride,
            AmbiguityReason);
    }

    /// <summary>
    /// ObservationCount and the timestamps are not compared. Strings use ordinal comparison, so a
    /// case-only edit counts as a difference.
    /// </summary>
    internal bool Matches(PersonalDictionaryVariant variant)
    {
        return Id == variant.Id &&
            string.Equals(SpokenForm, variant.SpokenForm, StringComparison.Ordinal) &&
            IsEnabled == variant.IsEnabled &&
            CorrectionPolicy == variant.CorrectionPolicy &&
            HasExplicitPolicyOverride == variant.HasExplicitPolicyOverride &&
            string.Equals(AmbiguityReason, variant.AmbiguityReason, StringComparison.Ordinal) &&
            Origin == variant.Origin &&
            string.Equals(EngineId, variant.EngineId, StringComparison.Ordinal) &&
            string.Equals(ModelId, variant.ModelId, StringComparison.Ordinal);
    }
}
