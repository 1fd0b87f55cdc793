namespace Lorsabex.Core.Dictation;

/// <summary>Durable local authority for dictionary entries exposed through <c>@</c> autocomplete.</summary>
public interface IPersonalDictionaryRepository
{
    /// <summary>
    /// The event carries no payload, so handlers must read a fresh snapshot to learn what changed.
    /// </summary>
    event EventHandler DictionaryChanged;

    bool IsAvailable { get; }

    string AvailabilityMessage { get; }

    /// <summary>
    /// The snapshot getters are synchronous, while ReloadAsync and every write are asynchronous.
    /// </summary>
    IReadOnlyList<PersonalDictionaryEntry> GetSnapshot();

    /// <summary>Returns all canonical dictionary rules in priority order.</summary>
    IReadOnlyList<PersonalDictionaryRule> GetRuleSnapshot();

    /// <summary>
    /// Cancellation defaults to none, as it does on every async member of this interface.
    /// </summary>
    Task ReloadAsync(CancellationToken cancellationToken = default);

    Task<PersonalDictionaryEntry> SaveAsync(
        PersonalDictionaryEntry entry,
        CancellationToken cancellationToken = default);

    /// <summary>Inserts or updates a canonical dictionary rule and its spoken-form variants.</summary>
    Task<PersonalDictionaryRule> SaveRuleAsync(
        PersonalDictionaryRule rule,
        CancellationToken cancellationToken = default);

    /// <summary>Enables or disables an existing canonical dictionary rule.</summary>
    Task<PersonalDictionaryRule> SetRuleEnabledAsync(
        Guid ruleId,
        bool isEnabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Merges source-rule variants and exclusions into the target rule.
    /// The source rule is deleted only after the target save succeeds.
    /// </summary>
    Task<PersonalDictionaryRule> MergeRulesAsync(
        Guid targetRuleId,
        Guid sourceRuleId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a variant id, a Guid distinct from the rule and entry ids the other delete methods
    /// take.
    /// </summary>
    Task DeleteVariantAsync(Guid variantId, CancellationToken cancellationToken = default);

    Task DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task DeleteAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ImportRulesAsync, no atomicity is stated for this import. replaceExistingIds is a
    /// set, so it cannot contain duplicate ids.
    /// </summary>
    Task<IReadOnlyList<PersonalDictionaryEntry>> ImportAsync(
        IReadOnlyList<PersonalDictionaryEntry> entries,
        IReadOnlySet<Guid> replaceExistingIds,
        CancellationToken cancellationToken = default);

    /// <summary>Atomically imports canonical rules and returns the saved rules.</summary>
    Task<IReadOnlyList<PersonalDictionaryRule>> ImportRulesAsync(
        IReadOnlyList<PersonalDictionaryRule> rules,
        IReadOnlySet<Guid> replaceExistingRuleIds,
        CancellationToken cancellationToken = default);
}
