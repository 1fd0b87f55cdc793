/*
 * Turns a correction of dictated text into a personal dictionary entry. RememberAsync checks and
 * trims the heard phrase and its corrected spelling, then does one of three things: reports a
 * matching variant that already exists, appends a new variant to an enabled rule with the same
 * canonical replacement and language scope, or saves a new rule that holds the variant. A variant
 * is made automatic only when the request asks for it and no other enabled replacement already
 * corrects the same phrase automatically in an overlapping scope. The returned commit is what
 * UndoAsync and DisableAsync take later, and each of them re-reads a fresh rule snapshot before
 * acting.
 */
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

public sealed class TerminologyLearningService
{
    private readonly IPersonalDictionaryRepository _repository;

    public TerminologyLearningService(IPersonalDictionaryRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<TerminologyLearningCommit> RememberAsync(
        TerminologyLearningRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // NormalizeRequired trims the text and throws with the given message when nothing but
        // whitespace is left, so both texts reaching the matching logic are non-empty.
        var sourceText = NormalizeRequired(request.SourceText, "Select or enter the phrase Lorsabex heard.");
        var correctedText = NormalizeRequired(request.CorrectedText, "Enter how the phrase should be written.");
        // A phrase such as "!!" passes the required check but can yield an empty match key, and it
        // is rejected here instead of being stored as a variant that could never match.
        var sourceKey = PersonalDictionaryValidator.CreateRuntimeMatchKey(sourceText);
        if (sourceKey.Length == 0)
        {
            throw new ArgumentException("The phrase Lorsabex heard must contain at least one letter or number.", nameof(request));
        }

        // Blank values and any casing of "all" become null, so "ALL", "" and null all mean an
        // unrestricted scope; " en " becomes "en".
        var languageCode = NormalizeOptional(request.LanguageCode);
        var engineId = NormalizeOptional(request.EngineId);
        var modelId = NormalizeOptional(request.ModelId);
        // One snapshot serves the duplicate search and the conflict search, so both decisions are
        // made against the same set of rules.
        var rules = _repository.GetRuleSnapshot();

        // Only an enabled LegacyReplacement rule can receive the new variant. Its replacement must
        // match by canonical key and its language scope must be exactly equal, not merely
        // overlapping; the first such rule in snapshot order is used.
        var existingRule = rules.FirstOrDefault(rule =>
            rule.EntryKind == PersonalDictionaryEntryKind.LegacyReplacement &&
            rule.IsEnabled &&
            string.Equals(
                PersonalDictionaryCanonicalComparer.CreateKey(rule.ReplacementTemplate),
                PersonalDictionaryCanonicalComparer.CreateKey(correctedText),
                StringComparison.Ordinal) &&
            SameLanguageScope(rule.LanguageCode, languageCode));
        // A variant counts as present only when both the match key and the exact engine and model
        // scope agree, so the same phrase for another model is appended as a new variant.
        var existingVariant = existingRule?.Variants.FirstOrDefault(variant =>
            string.Equals(
                PersonalDictionaryValidator.CreateRuntimeMatchKey(variant.SpokenForm),
                sourceKey,
                StringComparison.Ordinal) &&
            SameModelScope(variant.EngineId, variant.ModelId, engineId, modelId));
        if (existingVariant is not null)
        {
            // Nothing is saved here, and the commit reports the stored policy of the existing
            // variant, which can differ from what the request asked for.
            return new TerminologyLearningCommit(
                existingRule!,
                existingVariant,
                CreatedRule: false,
                WasAlreadyPresent: true,
                existingVariant.CorrectionPolicy,
                "This correction is already in your dictionary.");
        }

        // A user can choose Allow even when Lorsabex previously classified a
        // phrase as ambiguous. Disable only that newer variant's automatic
        // policy; the existing conflicting rule remains untouched.
        var hasAutomaticConflict = rules.Any(rule =>
            rule.IsEnabled &&
            !string.Equals(
                PersonalDictionaryCanonicalComparer.CreateKey(rule.ReplacementTemplate),
                PersonalDictionaryCanonicalComparer.CreateKey(correctedText),
                StringComparison.Ordinal) &&
            PersonalDictionaryScopeComparer.LanguageOverlaps(rule.LanguageCode, languageCode) &&
            rule.Variants.Any(variant =>
                variant.IsEnabled &&
                variant.CorrectionPolicy == PersonalDictionaryCorrectionPolicy.Automatic &&
                string.Equals(
                    PersonalDictionaryValidator.CreateRuntimeMatchKey(variant.SpokenForm),
                    sourceKey,
                    StringComparison.Ordinal) &&
                PersonalDictionaryScopeComparer.ModelScopeOverlaps(
                    variant.EngineId,
                    variant.ModelId,
                    engineId,
                    modelId)));
        // Worked cases: ApplyAutomatically true with no conflict gives Automatic and a null
        // notice; true with a conflict gives Suggest with the conflict notice; false gives Suggest
        // with the approval notice.
        var policy = request.ApplyAutomatically && !hasAutomaticConflict
            ? PersonalDictionaryCorrectionPolicy.Automatic
            : PersonalDictionaryCorrectionPolicy.Suggest;
        var notice = policy == PersonalDictionaryCorrectionPolicy.Automatic
            ? null
            : hasAutomaticConflict
                ? "Conflicts with an automatic correction in an overlapping scope."
                : "Requires explicit approval before automatic replacement.";
        var now = DateTimeOffset.UtcNow;
        // HasExplicitPolicyOverride is true exactly when the automatic policy was granted, so it
        // matches the policy chosen above.
        var variant = new PersonalDictionaryVariant(
            Guid.NewGuid(),
            sourceText,
            PersonalDictionaryVariantOrigin.TranscriptCorrection,
            1,
            engineId,
            modelId,
            now,
            now,
            true,
            policy,
            HasExplicitPolicyOverride: request.ApplyAutomatically && !hasAutomaticConflict,
            notice);

        if (existingRule is not null)
        {
            // The new variant is appended after the existing ones and the rule is saved as a
            // whole. The commit then takes the variant from the rule the repository returned,
            // looked up by its new Id, and Single throws if that rule does not hold exactly one
            // such variant.
            var updatedRule = await _repository.SaveRuleAsync(
                existingRule with { Variants = existingRule.Variants.Append(variant).ToArray() },
                cancellationToken).ConfigureAwait(false);
            return new TerminologyLearningCommit(
                updatedRule,
                updatedRule.Variants.Single(item => item.Id == variant.Id),
                CreatedRule: false,
                WasAlreadyPresent: false,
                policy,
                notice);
        }

        // A new rule uses the corrected text as its replacement template and the normalized
        // language code as its scope, where null means every language.
        var createdRule = await _repository.SaveRuleAsync(
            new PersonalDictionaryRule(
                Guid.NewGuid(),
                correctedText,
                languageCode,
                IsEnabled: true,
                Variants: [variant],
                now,
                now,
                PersonalDictionaryEntryKind.LegacyReplacement),
            cancellationToken).ConfigureAwait(false);
        return new TerminologyLearningCommit(
            createdRule,
            createdRule.Variants.Single(item => item.Id == variant.Id),
            CreatedRule: true,
            WasAlreadyPresent: false,
            policy,
            notice);
    }

    /// <summary>
    /// Reverses a RememberAsync result, and does nothing when that call only found an existing
    /// variant, so undo never removes an entry the user already had.
    /// </summary>
    public async Task UndoAsync(
        TerminologyLearningCommit commit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commit);
        if (commit.WasAlreadyPresent)
        {
            return;
        }

        // The rule is looked up again by Id; if the rule or the variant has since been removed,
        // undo returns silently.
        var current = _repository.GetRuleSnapshot().SingleOrDefault(rule => rule.Id == commit.Rule.Id);
        if (current is null)
        {
            return;
        }

        if (!current.Variants.Any(variant => variant.Id == commit.Variant.Id))
        {
            return;
        }

        // The whole rule is deleted only when this commit created it and the variant is still its
        // only one. Otherwise only the variant goes, so variants added to the rule later survive.
        if (commit.CreatedRule && current.Variants.Count == 1)
        {
            await _repository.DeleteAsync(current.Id, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _repository.DeleteVariantAsync(commit.Variant.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the variant stored but switches it off by clearing IsEnabled and setting the policy to
    /// Disabled, leaving the rule's other variants unchanged. This also applies to commits that
    /// found an existing variant.
    /// </summary>
    public async Task DisableAsync(
        TerminologyLearningCommit commit,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commit);
        var current = _repository.GetRuleSnapshot().SingleOrDefault(rule => rule.Id == commit.Rule.Id);
        if (current is null)
        {
            return;
        }

        var variant = current.Variants.SingleOrDefault(item => item.Id == commit.Variant.Id);
        if (variant is null)
        {
            return;
        }

        await _repository.SaveRuleAsync(
            current with
            {
                Variants = current.Variants.Select(item =>
                    item.Id == variant.Id
                        ? item with
                        {
                            IsEnabled = false,
                            CorrectionPolicy = PersonalDictionaryCorrectionPolicy.Disabled
                        }
                        : item).ToArray()
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The ArgumentException carries only the user-facing message, with no parameter name.
    /// </summary>
    private static string NormalizeRequired(string? value, string message)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? throw new ArgumentException(message) : normalized;
    }

    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)
            ? null
            : value.Trim();

    /// <summary>
    /// Matches case-insensitively after normalization, so "EN" equals "en" and "all" equals null.
    /// It is stricter than the overlap check used for conflicts.
    /// </summary>
    private static bool SameLanguageScope(string? left, string? right)
        => string.Equals(NormalizeOptional(left), NormalizeOptional(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both the engine and the model must be equal after normalization; a null on one side matches
    /// only null or "all" on the other.
    /// </summary>
    private static bool SameModelScope(string? leftEngine, string? leftModel, string? rightEngine, string? rightModel)
        => string.Equals(NormalizeOptional(leftEngine), NormalizeOptional(rightEngine), StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeOptional(leftModel), NormalizeOptional(rightModel), StringComparison.OrdinalIgnoreCase);
}

public sealed record TerminologyLearningRequest(
    string SourceText,
    string CorrectedText,
    bool ApplyAutomatically = false,
    string? LanguageCode = null,
    string? EngineId = null,
    string? ModelId = null);

/// <summary>
/// EffectivePolicy is the policy actually stored, which is Suggest when automatic application was
/// refused, and Notice explains why.
/// </summary>
public sealed record TerminologyLearningCommit(
    PersonalDictionaryRule Rule,
    PersonalDictionaryVariant Variant,
    bool CreatedRule,
    bool WasAlreadyPresent,
    PersonalDictionaryCorrectionPolicy EffectivePolicy,
    string? Notice);
