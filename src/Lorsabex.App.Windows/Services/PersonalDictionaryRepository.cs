/*
 * Keeps a personal dictionary in a SQLite file as rules, each with a replacement template and a
 * list of spoken variants, and encrypts templates, spoken forms and ambiguity reasons for the
 * current Windows user. ReloadAsync checks and upgrades the schema, reads every rule, merges rules
 * that the canonical comparer treats as equivalent, and publishes two in-memory views: a rule list
 * and a flattened list with one entry per variant. Readers use these views without touching the
 * database. The save, merge, delete and import methods refuse to run while the store is
 * unavailable, check limits and duplicates against the views, write to the database, then update
 * the views and raise DictionaryChanged. A failed reload leaves the store unavailable until a
 * later reload or ResetDatabaseAsync succeeds.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// The two snapshot fields are always replaced with new arrays and never changed in place, so a
/// list a caller already holds stays internally consistent after later writes.
/// </summary>
public sealed class PersonalDictionaryRepository : IPersonalDictionaryRepository
{
    private const int SchemaVersion = 3;
    private readonly string _databasePath;
    private readonly string _connectionString;
    private readonly IReplacementTemplateParser _templateParser;
    /// <summary>
    /// Guards the pair of snapshot references so _snapshot and _ruleSnapshot are always swapped
    /// together. Readers hold it only long enough to copy a reference.
    /// </summary>
    private readonly object _snapshotLock = new();
    /// <summary>
    /// Single slot, so at most one ReloadAsync runs at a time. It does not serialize the save,
    /// merge, delete or import methods.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    /// <summary>
    /// Flattened view with one entry per variant, derived from _ruleSnapshot through
    /// FlattenForTransfer or filtered alongside it, always inside the same locked block.
    /// </summary>
    private IReadOnlyList<PersonalDictionaryEntry> _snapshot = [];
    /// <summary>
    /// Ordered newest UpdatedAtUtc first, then newest CreatedAtUtc, then Id. Publish, PublishUpsert
    /// and PublishDelete each keep this order.
    /// </summary>
    private IReadOnlyList<PersonalDictionaryRule> _ruleSnapshot = [];

    /// <summary>
    /// Starts true so writes are accepted before the first reload. A failed ReloadAsync sets it to
    /// false, which makes EnsureAvailable throw.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;
    public PersonalDictionaryRepository(IReplacementTemplateParser templateParser, string? databasePath = null)
    {
        _templateParser = templateParser;
        // With no path argument, the file goes under the roaming application data folder (see
        // DefaultPath).
        _databasePath = databasePath ?? DefaultPath();
        // With pooling off, disposing a connection closes it instead of returning it to a pool.
        // DefaultTimeout is the command timeout in seconds, separate from the busy_timeout that
        // OpenAsync sets on each connection.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = false,
            DefaultTimeout = 5,
        }.ToString();
    }

    /// <summary>
    /// Raised after every snapshot change, outside the lock, on whichever thread finished the
    /// write. After ConfigureAwait(false) that can be a thread-pool thread.
    /// </summary>
    public event EventHandler? DictionaryChanged;

    /// <summary>
    /// Holds a fixed user-facing text after a failed load and null after a successful one.
    /// EnsureAvailable uses it as its exception message.
    /// </summary>
    public string? AvailabilityMessage { get; private set; }

    /// <summary>
    /// Either the constructor argument or the DefaultPath result. ResetDatabaseAsync and
    /// InitializeAsync work on this file directly.
    /// </summary>
    internal string DatabasePath => _databasePath;

    /// <summary>
    /// Returns the current array without copying it. A write that publishes afterwards swaps in a
    /// new array and leaves this one untouched.
    /// </summary>
    public IReadOnlyList<PersonalDictionaryEntry> GetSnapshot()
    {
        lock (_snapshotLock) return _snapshot;
    }

    public IReadOnlyList<PersonalDictionaryRule> GetRuleSnapshot()
    {
        lock (_snapshotLock) return _ruleSnapshot;
    }

    /// <summary>
    /// Runs in a fixed order: schema check and migration, read, consolidation, publish.
    /// Consolidation can itself delete and rewrite rows, so the published list is its result and
    /// not the raw read. Any exception marks the store unavailable instead of propagating to the
    /// caller.
    /// </summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        // If cancellation happens while waiting, the throw occurs before the try, so Release is
        // never called for a slot that was not taken.
        await _reloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
                var loadedRules = await ReadRulesAsync(cancellationToken).ConfigureAwait(false);
                var rules = await ConsolidateSafeDuplicatesAsync(loadedRules, cancellationToken).ConfigureAwait(false);
                Publish(rules);
                IsAvailable = true;
                AvailabilityMessage = null;
                DebugLog.LogDiagnostic(
                    "dictionary_load_completed",
                    "Personal dictionary loaded.",
                    LogSeverity.Info,
                    LogCategory.System,
                    component: nameof(PersonalDictionaryRepository),
                    result: "success",
                    properties: new Dictionary<string, object?> { ["entryCount"] = rules.Count, ["durationMs"] = stopwatch.Elapsed.TotalMilliseconds });
            }
            catch (Exception ex)
            {
                IsAvailable = false;
                AvailabilityMessage = "The personal dictionary could not be opened. Your existing file was preserved.";
                // A non-empty snapshot from an earlier successful load is kept, so readers go on
                // seeing the last loaded rules. An empty one is published again, which still
                // raises DictionaryChanged for listeners.
                if (GetRuleSnapshot().Count == 0) Publish([]);
                // Only the exception type name is logged, never its message.
                DebugLog.LogDiagnostic(
                    "dictionary_load_failed",
                    "Personal dictionary load failed: " + ex.GetType().Name + ".",
                    LogSeverity.Error,
                    LogCategory.System,
                    component: nameof(PersonalDictionaryRepository),
                    result: "failure");
            }
        }
        finally
        {
            _reloadGate.Release();
        }
    }

    /// <summary>
    /// Saves one flattened entry as a variant and attaches it to a rule. The rule id comes from
    /// entry.RuleId, else from the RuleId of a snapshot entry with the same Id, else from the
    /// entry's own Id. When the caller gave no RuleId and no rule has the derived id, a rule that
    /// the canonical comparer calls equivalent is reused. For example, a new entry whose template,
    /// language and kind match an existing rule joins that rule as one more variant instead of
    /// creating a second rule.
    /// </summary>
    public async Task<PersonalDictionaryEntry> SaveAsync(PersonalDictionaryEntry entry, CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        // Trims the spoken form and normalizes the language ("all" or blank becomes null).
        // UpdatedAtUtc is always refreshed, while an existing CreatedAtUtc and a non-empty Id are
        // kept.
        var normalized = entry with
        {
            SpokenForm = entry.SpokenForm.Trim(),
            LanguageCode = NormalizeLanguage(entry.LanguageCode),
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            CreatedAtUtc = entry.CreatedAtUtc == default ? DateTimeOffset.UtcNow : entry.CreatedAtUtc,
            Id = entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id,
        };

        // An explicit RuleId naming a rule that is not in the snapshot creates a new rule with
        // that id.
        var ruleId = normalized.RuleId ?? GetSnapshot()
            .FirstOrDefault(item => item.Id == normalized.Id)?.RuleId ?? normalized.Id;
        var existingRule = GetRuleSnapshot().FirstOrDefault(rule => rule.Id == ruleId);
        // Looks for an equivalent rule only when the caller did not choose one and no rule exists
        // under the derived id.
        if (normalized.RuleId is null && existingRule is null)
        {
            var candidateRule = new PersonalDictionaryRule(
                ruleId,
                normalized.ReplacementTemplate,
                normalized.LanguageCode,
                normalized.IsEnabled,
                [],
                normalized.CreatedAtUtc,
                normalized.UpdatedAtUtc,
                normalized.EntryKind);
            // The candidate has no variants, so the comparison can only turn on the rule-level
            // fields.
            existingRule = GetRuleSnapshot().FirstOrDefault(rule =>
                    PersonalDictionaryCanonicalComparer.AreSafelyEquivalent(rule, candidateRule));
            if (existingRule is not null) ruleId = existingRule.Id;
        }
        // ObservationCount is clamped to at least 1, matching the CHECK constraint on
        // DictionaryVariants.
        var variant = new PersonalDictionaryVariant(
            normalized.Id,
            normalized.SpokenForm,
            normalized.Origin,
            Math.Max(1, normalized.ObservationCount),
            normalized.EngineId,
            normalized.ModelId,
            normalized.CreatedAtUtc,
            normalized.UpdatedAtUtc,
            normalized.IsVariantEnabled,
            normalized.CorrectionPolicy,
            normalized.HasExplicitPolicyOverride,
            normalized.AmbiguityReason);
        // Two variants are equal here when their runtime match key, engine and model agree (see
        // VariantKey). If an equal variant with a different Id already exists, nothing is written
        // and that stored entry is returned, so its Id can differ from the one passed in.
        var duplicateVariant = existingRule?.Variants.FirstOrDefault(item => item.Id != variant.Id && VariantKey(item) == VariantKey(variant));
        if (duplicateVariant is not null)
        {
            var existing = FlattenForTransfer(existingRule!).Single(item => item.Id == duplicateVariant.Id);
            return existing;
        }

        // A variant with the same Id is treated as an edit: the old copy is removed and the new
        // one appended after the others.
        var variants = existingRule is null
            ? [variant]
            : existingRule.Variants.Where(item => item.Id != variant.Id).Append(variant).ToArray();
        // When the rule already exists, its template, language, enabled flag, kind and creation
        // time are kept. The entry's own values for these are used only when a new rule is
        // created.
        var saved = await SaveRuleAsync(new PersonalDictionaryRule(
            ruleId,
            existingRule?.ReplacementTemplate ?? normalized.ReplacementTemplate,
            existingRule?.LanguageCode ?? normalized.LanguageCode,
            existingRule?.IsEnabled ?? normalized.IsEnabled,
            variants,
            existingRule?.CreatedAtUtc ?? normalized.CreatedAtUtc,
            normalized.UpdatedAtUtc,
            existingRule?.EntryKind ?? normalized.EntryKind), cancellationToken).ConfigureAwait(false);
        // SaveRuleCoreAsync replaces only empty variant Ids, and variant.Id is already non-empty
        // here, so Single finds it.
        return FlattenForTransfer(saved).Single(item => item.Id == variant.Id);
    }

    /// <summary>
    /// Refreshes UpdatedAtUtc on the rule and on every one of its variants, so a saved rule moves
    /// to the top of the ordered snapshot.
    /// </summary>
    public Task<PersonalDictionaryRule> SaveRuleAsync(PersonalDictionaryRule rule, CancellationToken cancellationToken = default) =>
        SaveRuleCoreAsync(rule, updateTimestamps: true, cancellationToken);

    public Task<PersonalDictionaryRule> SetRuleEnabledAsync(
        Guid ruleId,
        bool isEnabled,
        CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        // Reads from the snapshot, so a rule deleted by another write throws here even if its row
        // still exists.
        PersonalDictionaryRule current = GetRuleSnapshot().SingleOrDefault(item => item.Id == ruleId)
            ?? throw new InvalidOperationException("The dictionary entry no longer exists.");
        // An unchanged flag returns at once, with no database write and no DictionaryChanged
        // event. Otherwise the save keeps the timestamps, so toggling does not reorder the list.
        return current.IsEnabled == isEnabled
            ? Task.FromResult(current)
            : SaveRuleCoreAsync(current with { IsEnabled = isEnabled }, updateTimestamps: false, cancellationToken);
    }

    /// <summary>
    /// Checks everything against the snapshots before opening a connection: normalization, rule
    /// validation, validation of each flattened entry, rule and variant limits, duplicates against
    /// other rules, and duplicates inside the rule. A throw at any of these steps leaves both the
    /// database and the snapshots unchanged.
    /// </summary>
    private async Task<PersonalDictionaryRule> SaveRuleCoreAsync(
        PersonalDictionaryRule rule,
        bool updateTimestamps,
        CancellationToken cancellationToken)
    {
        EnsureAvailable();
        var now = DateTimeOffset.UtcNow;
        // With updateTimestamps false, a stored UpdatedAtUtc is kept and replaced only when it is
        // default. Empty Ids get new Guids, and blank engine, model and ambiguity values become
        // null.
        var normalized = rule with
        {
            Id = rule.Id == Guid.Empty ? Guid.NewGuid() : rule.Id,
            LanguageCode = NormalizeLanguage(rule.LanguageCode),
            CreatedAtUtc = rule.CreatedAtUtc == default ? now : rule.CreatedAtUtc,
            UpdatedAtUtc = updateTimestamps || rule.UpdatedAtUtc == default ? now : rule.UpdatedAtUtc,
            Variants = rule.Variants.Select(variant => variant with
            {
                Id = variant.Id == Guid.Empty ? Guid.NewGuid() : variant.Id,
                SpokenForm = variant.SpokenForm.Trim(),
                ObservationCount = Math.Max(1, variant.ObservationCount),
                EngineId = NormalizeOptional(variant.EngineId),
                ModelId = NormalizeOptional(variant.ModelId),
                AmbiguityReason = NormalizeOptional(variant.AmbiguityReason),
                CreatedAtUtc = variant.CreatedAtUtc == default ? now : variant.CreatedAtUtc,
                UpdatedAtUtc = updateTimestamps || variant.UpdatedAtUtc == default ? now : variant.UpdatedAtUtc,
            }).ToArray(),
        };
        // Language codes are checked against the whisper entries of WhisperLanguageCatalog.
        var validationErrors = PersonalDictionaryValidator.ValidateRule(normalized, _templateParser,
            code => WhisperLanguageCatalog.IsKnownLanguage(code, "whisper"));
        if (validationErrors.Count > 0) throw new PersonalDictionaryValidationException(validationErrors);

        // Runs the entry-level validator on each variant flattened with its rule's fields, in
        // addition to the rule-level validation.
        foreach (var entry in FlattenForTransfer(normalized))
            Validate(entry);

        // Counts the other rules plus this one. Saving an existing rule while at the limit gives
        // (MaxRules - 1) + 1 = MaxRules, which passes, while adding a new rule at the limit gives
        // MaxRules + 1, which throws.
        if (GetRuleSnapshot().Count(item => item.Id != normalized.Id) + 1 > PersonalDictionaryLimits.MaxRules)
            throw new InvalidOperationException($"Personal dictionary supports up to {PersonalDictionaryLimits.MaxRules:N0} terms and rules.");
        // This rule's current entries are left out, so its old variants are neither counted twice
        // nor reported as duplicates of themselves.
        var otherEntries = GetSnapshot().Where(entry => entry.RuleId != normalized.Id).ToArray();
        if (otherEntries.Length + normalized.Variants.Count > PersonalDictionaryLimits.MaxEntries)
            throw new InvalidOperationException($"Personal dictionary supports up to {PersonalDictionaryLimits.MaxEntries:N0} spoken variants.");
        // Only variants that would correct automatically are checked against other rules (see
        // EnsureNoDuplicate).
        foreach (var entry in FlattenForTransfer(normalized))
            EnsureNoDuplicate(otherEntries, entry);
        // Inside one rule, a repeated VariantKey is rejected whatever the enabled flags or policy
        // are.
        if (normalized.Variants
                .GroupBy(VariantKey, StringComparer.Ordinal)
                .FirstOrDefault(group => group.Count() > 1) is not null)
        {
            throw new PersonalDictionaryDuplicateException(
                "This rule contains the same spoken variant more than once.");
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // BeginTransactionAsync returns a DbTransaction, which UpsertRuleAsync needs as a
        // SqliteTransaction.
        await UpsertRuleAsync(connection, (SqliteTransaction)transaction, normalized, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Runs only after a successful commit. If the commit throws, the snapshots stay as they
        // were.
        PublishUpsert(normalized);
        return normalized;
    }

    /// <summary>
    /// Keeps the target's id, template, language, enabled flag, kind and creation time, and takes
    /// the union of both variant lists. The two rules must have the same normalized language,
    /// enabled flag and kind. Passing the same id twice returns that rule unchanged, and Single
    /// throws if it no longer exists.
    /// </summary>
    public async Task<PersonalDictionaryRule> MergeRulesAsync(
        Guid targetRuleId,
        Guid sourceRuleId,
        CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        if (targetRuleId == sourceRuleId) return GetRuleSnapshot().Single(rule => rule.Id == targetRuleId);
        var rules = GetRuleSnapshot();
        var target = rules.SingleOrDefault(rule => rule.Id == targetRuleId)
            ?? throw new InvalidOperationException("The dictionary entry to keep no longer exists.");
        var source = rules.SingleOrDefault(rule => rule.Id == sourceRuleId)
            ?? throw new InvalidOperationException("The dictionary entry to merge no longer exists.");
        if (!AreMergeMetadataCompatible(target, source))
        {
            throw new InvalidOperationException(
                "These entries have different language or enabled settings and cannot be merged automatically.");
        }

        var now = DateTimeOffset.UtcNow;
        // Variants with the same VariantKey collapse to the earliest created one. If both rules
        // hold a given spoken form for the same engine and model, the older copy survives with its
        // Id, policy and origin.
        var combined = target with
        {
            Variants = target.Variants.Concat(source.Variants)
                .GroupBy(VariantKey, StringComparer.Ordinal)
                .Select(group => group.OrderBy(variant => variant.CreatedAtUtc).First())
                .ToArray(),
            UpdatedAtUtc = now,
        };
        // Only the merged rule's own variant count is checked. The dictionary total cannot grow,
        // since every combined variant was already stored.
        if (combined.Variants.Count > PersonalDictionaryLimits.MaxEntries)
            throw new InvalidOperationException($"Personal dictionary supports up to {PersonalDictionaryLimits.MaxEntries:N0} spoken variants.");

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The source is deleted first: its variants go with it through ON DELETE CASCADE
        // (foreign_keys is enabled in OpenAsync). Variants moved from the source keep their Ids,
        // so inserting them before this delete would clash with their own primary keys.
        var delete = connection.CreateCommand();
        delete.Transaction = (SqliteTransaction)transaction;
        delete.CommandText = "DELETE FROM DictionaryRules WHERE Id=$id";
        delete.Parameters.AddWithValue("$id", source.Id.ToString("D"));
        await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await UpsertRuleAsync(connection, (SqliteTransaction)transaction, combined, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Drops the source, swaps in the combined rule, and lets Publish re-sort the list.
        Publish(GetRuleSnapshot()
            .Where(rule => rule.Id != source.Id)
            .Select(rule => rule.Id == combined.Id ? combined : rule)
            .ToArray());
        return combined;
    }

    /// <summary>
    /// Accepts either a variant id or a rule id. A variant id resolves to its whole rule, so every
    /// sibling variant is deleted too, through the cascade. An id that matches nothing deletes no
    /// rows but still publishes and raises DictionaryChanged.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        var ruleId = GetSnapshot().FirstOrDefault(entry => entry.Id == id)?.RuleId ?? id;
        command.CommandText = "DELETE FROM DictionaryRules WHERE Id = $id";
        command.Parameters.AddWithValue("$id", ruleId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        PublishDelete(ruleId);
    }

    /// <summary>
    /// An unknown variant id does nothing. Removing the last variant deletes the whole rule, except
    /// for Term rules, which are saved with no variants. Any other removal goes through
    /// SaveRuleAsync, so validation runs and every remaining variant's UpdatedAtUtc is refreshed.
    /// </summary>
    public async Task DeleteVariantAsync(Guid variantId, CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        var entry = GetSnapshot().FirstOrDefault(item => item.Id == variantId);
        if (entry is null) return;
        // Each flattened entry carries the RuleId of a rule that was published in the same locked
        // block, so Single finds it.
        var rule = GetRuleSnapshot().Single(item => item.Id == entry.RuleId);
        if (rule.Variants.Count == 1 && rule.EntryKind != PersonalDictionaryEntryKind.Term)
        {
            await DeleteAsync(rule.Id, cancellationToken).ConfigureAwait(false);
            return;
        }
        var remaining = rule.Variants.Where(item => item.Id != variantId).ToArray();
        await SaveRuleAsync(rule with { Variants = remaining }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Variant rows are removed by the cascade from DictionaryRules.
    /// </summary>
    public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction)transaction;
        command.CommandText = "DELETE FROM DictionaryRules";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        Publish([]);
    }

    /// <summary>
    /// Imports flattened entries. Each is compared with a running list that also holds entries
    /// accepted earlier in this batch. On a match, the entry is skipped unless the matched entry's
    /// Id is in replaceExistingIds; in that case it takes over that entry's Id, RuleId and
    /// CreatedAtUtc. Unlike EnsureNoDuplicate, FindDuplicate here ignores enabled flags and
    /// correction policy.
    /// </summary>
    public async Task<IReadOnlyList<PersonalDictionaryEntry>> ImportAsync(
        IReadOnlyList<PersonalDictionaryEntry> entries,
        IReadOnlySet<Guid> replaceExistingIds,
        CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        var current = GetSnapshot().ToList();
        var accepted = new List<PersonalDictionaryEntry>();
        foreach (var entry in entries)
        {
            var now = DateTimeOffset.UtcNow;
            // Imported creation and update times are discarded and set to now. Only a replaced
            // entry gets its stored CreatedAtUtc back.
            var normalized = entry with
            {
                Id = entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
                LanguageCode = NormalizeLanguage(entry.LanguageCode),
                SpokenForm = entry.SpokenForm.Trim(),
            };
            Validate(normalized);
            var duplicate = FindDuplicate(current, normalized);
            if (duplicate is not null)
            {
                // Skipped entries are left out of the returned list.
                if (!replaceExistingIds.Contains(duplicate.Id)) continue;
                normalized = normalized with { Id = duplicate.Id, RuleId = duplicate.RuleId, CreatedAtUtc = duplicate.CreatedAtUtc };
                current.Remove(duplicate);
            }
            current.Add(normalized);
            accepted.Add(normalized);
        }
        // The total is checked after the loop but before any write, so exceeding the limit leaves
        // the database untouched.
        if (current.Count > PersonalDictionaryLimits.MaxEntries)
            throw new InvalidOperationException($"Import would exceed the {PersonalDictionaryLimits.MaxEntries:N0}-entry limit.");

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Entries are grouped into rules by RuleId, or by their own Id when they have none. Rule
        // fields come from the group's first entry. The variants are the existing rule's variants
        // not overwritten by this group, followed by the group's own. For example, existing rule R
        // holding v1 and v2, imported with v2' (same Id as v2) and v3, is stored with v1, v2' and
        // v3.
        foreach (var group in accepted.GroupBy(entry => entry.RuleId ?? entry.Id))
        {
            var first = group.First();
            var rule = new PersonalDictionaryRule(
                group.Key,
                first.ReplacementTemplate,
                first.LanguageCode,
                first.IsEnabled,
                (GetRuleSnapshot().FirstOrDefault(existing => existing.Id == group.Key)?.Variants
                    .Where(variant => group.All(entry => entry.Id != variant.Id))
                    ?? Enumerable.Empty<PersonalDictionaryVariant>())
                    .Concat(group.Select(entry => new PersonalDictionaryVariant(
                    entry.Id,
                    entry.SpokenForm,
                    entry.Origin,
                    entry.ObservationCount,
                    entry.EngineId,
                    entry.ModelId,
                    entry.CreatedAtUtc,
                    entry.UpdatedAtUtc,
                    entry.IsVariantEnabled,
                    entry.CorrectionPolicy,
                    entry.HasExplicitPolicyOverride,
                    entry.AmbiguityReason))).ToArray(),
                group.Min(entry => entry.CreatedAtUtc),
                group.Max(entry => entry.UpdatedAtUtc),
                first.EntryKind);
            // Rewrites the rule row and replaces all of its variant rows.
            await UpsertRuleAsync(connection, (SqliteTransaction)transaction, rule, cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The snapshot is rebuilt from the database, then equivalent rules are merged and
        // published again, so listeners get DictionaryChanged twice for one import.
        await PublishFromDatabaseAsync(cancellationToken).ConfigureAwait(false);
        var recompacted = await ConsolidateSafeDuplicatesAsync(GetRuleSnapshot(), cancellationToken).ConfigureAwait(false);
        Publish(recompacted);
        return accepted;
    }

    /// <summary>
    /// Imports whole rules with no silent skipping: any id or duplicate conflict throws before
    /// anything is written. Rules named in replaceExistingRuleIds are left out of the comparison
    /// set and deleted before the upserts. Unlike ImportAsync, no consolidation runs afterwards.
    /// </summary>
    public async Task<IReadOnlyList<PersonalDictionaryRule>> ImportRulesAsync(
        IReadOnlyList<PersonalDictionaryRule> rules,
        IReadOnlySet<Guid> replaceExistingRuleIds,
        CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        // For example, a replace set of {A} with no imported rule whose Id is A throws here before
        // any other work.
        if (replaceExistingRuleIds.Any(ruleId => rules.All(rule => rule.Id != ruleId)))
            throw new ArgumentException("Every replaced rule must have a corresponding imported rule with the same identifier.", nameof(replaceExistingRuleIds));
        var now = DateTimeOffset.UtcNow;
        // Rules about to be replaced are left out, so their ids and spoken forms do not conflict
        // with their own replacements.
        var current = GetRuleSnapshot().Where(rule => !replaceExistingRuleIds.Contains(rule.Id)).ToList();
        var accepted = new List<PersonalDictionaryRule>(rules.Count);
        foreach (var rule in rules)
        {
            var normalized = rule with
            {
                Id = rule.Id == Guid.Empty ? Guid.NewGuid() : rule.Id,
                LanguageCode = NormalizeLanguage(rule.LanguageCode),
                CreatedAtUtc = rule.CreatedAtUtc == default ? now : rule.CreatedAtUtc,
                UpdatedAtUtc = now,
                Variants = rule.Variants.Select(variant => variant with
                {
                    Id = variant.Id == Guid.Empty ? Guid.NewGuid() : variant.Id,
                    SpokenForm = variant.SpokenForm.Trim(),
                    ObservationCount = Math.Max(1, variant.ObservationCount),
                    EngineId = NormalizeOptional(variant.EngineId),
                    ModelId = NormalizeOptional(variant.ModelId),
                    AmbiguityReason = NormalizeOptional(variant.AmbiguityReason),
                    CreatedAtUtc = variant.CreatedAtUtc == default ? now : variant.CreatedAtUtc,
                    UpdatedAtUtc = now,
                }).ToArray(),
            };
            var validationErrors = PersonalDictionaryValidator.ValidateRule(normalized, _templateParser,
                code => WhisperLanguageCatalog.IsKnownLanguage(code, "whisper"));
            if (validationErrors.Count > 0) throw new PersonalDictionaryValidationException(validationErrors);
            foreach (var entry in FlattenForTransfer(normalized)) Validate(entry);
            // An imported Id that matches a rule outside the replace set, or an earlier rule in
            // this batch, aborts the whole import.
            if (current.Any(item => item.Id == normalized.Id) || accepted.Any(item => item.Id == normalized.Id))
                throw new PersonalDictionaryDuplicateException("Import contains a rule identifier that is already in use.");
            // Rebuilt for each imported rule, so duplicate checks also cover rules accepted
            // earlier in this batch.
            var existing = current.SelectMany(FlattenForTransfer).Concat(accepted.SelectMany(FlattenForTransfer)).ToArray();
            foreach (var entry in FlattenForTransfer(normalized)) EnsureNoDuplicate(existing, entry);
            accepted.Add(normalized);
        }
        // Rule and variant totals are checked against the remaining rules plus the accepted ones,
        // after all validation and before any write.
        if (current.Count + accepted.Count > PersonalDictionaryLimits.MaxRules)
            throw new InvalidOperationException($"Import would exceed the {PersonalDictionaryLimits.MaxRules:N0}-rule limit.");
        if (current.Sum(rule => rule.Variants.Count) + accepted.Sum(rule => rule.Variants.Count) > PersonalDictionaryLimits.MaxEntries)
            throw new InvalidOperationException($"Import would exceed the {PersonalDictionaryLimits.MaxEntries:N0}-variant limit.");

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Each delete cascades to the replaced rule's variants. All deletes and upserts share one
        // transaction; if any command throws, the transaction is disposed uncommitted and every
        // change is rolled back.
        foreach (var ruleId in replaceExistingRuleIds)
        {
            var delete = connection.CreateCommand();
            delete.Transaction = (SqliteTransaction)transaction;
            delete.CommandText = "DELETE FROM DictionaryRules WHERE Id=$id";
            delete.Parameters.AddWithValue("$id", ruleId.ToString("D"));
            await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        foreach (var rule in accepted)
            await UpsertRuleAsync(connection, (SqliteTransaction)transaction, rule, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Republished from the database, so the returned list holds the normalized rules while
        // listeners see the re-read state.
        await PublishFromDatabaseAsync(cancellationToken).ConfigureAwait(false);
        return accepted;
    }

    /// <summary>
    /// Works even when the store is unavailable, because it never calls EnsureAvailable. An
    /// existing file is renamed with a UTC timestamp suffix, and ReloadAsync then creates an empty
    /// database at the original path. If that reload fails, the store becomes unavailable again.
    /// </summary>
    public async Task ResetDatabaseAsync(CancellationToken cancellationToken = default)
    {
        SqliteConnection.ClearAllPools();
        if (File.Exists(_databasePath))
        {
            // The suffix uses the yyyyMMddHHmmss pattern, so the renamed file keeps the reset time
            // in its name.
            var backupPath = _databasePath + $".unreadable-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_databasePath, backupPath);
        }
        IsAvailable = true;
        AvailabilityMessage = null;
        await ReloadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the folder, runs an integrity check, reads the schema version, refuses newer files,
    /// backs up older non-empty ones, then creates any missing tables, migrates and stamps the
    /// version in a single transaction.
    /// </summary>
    private async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_databasePath);
        // GetDirectoryName gives an empty or null result for a bare file name, and then no folder
        // is created.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var integrityCommand = connection.CreateCommand();
        integrityCommand.CommandText = "PRAGMA quick_check";
        var integrity = Convert.ToString(await integrityCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture);
        // SQLite's quick_check returns the single value "ok" when it finds no problems. Anything
        // else throws, and ReloadAsync turns that into the unavailable state.
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Dictionary database integrity check failed.");
        var versionCommand = connection.CreateCommand();
        versionCommand.CommandText = "PRAGMA user_version";
        // A brand-new or empty file reports 0.
        var version = Convert.ToInt32(await versionCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            System.Globalization.CultureInfo.InvariantCulture);
        if (version > SchemaVersion)
            throw new InvalidDataException("Dictionary database was created by a newer Lorsabex version.");
        // Preserve a non-empty older-schema database before the forward-only upgrade.
        if (version is > 0 and < SchemaVersion && File.Exists(_databasePath)
            && new FileInfo(_databasePath).Length > 0)
        {
            // Overwrites any earlier .bak copy and runs before the migration transaction begins.
            // Version 0 is skipped because a new file has nothing to keep.
            File.Copy(_databasePath, _databasePath + ".bak", overwrite: true);
        }
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction)transaction;
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS DictionaryRules (
                Id TEXT PRIMARY KEY,
                EncryptedReplacementTemplate TEXT NOT NULL,
                LanguageCode TEXT NULL,
                IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)),
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                EntryKind TEXT NOT NULL DEFAULT 'legacy-replacement' CHECK (EntryKind IN ('legacy-replacement', 'term', 'text-expansion'))
            );
            CREATE TABLE IF NOT EXISTS DictionaryVariants (
                Id TEXT PRIMARY KEY,
                RuleId TEXT NOT NULL REFERENCES DictionaryRules(Id) ON DELETE CASCADE,
                EncryptedSpokenForm TEXT NOT NULL,
                Origin TEXT NOT NULL CHECK (Origin IN ('manual', 'voice-calibration', 'transcript-correction')),
                ObservationCount INTEGER NOT NULL CHECK (ObservationCount >= 1),
                EngineId TEXT NULL,
                ModelId TEXT NULL,
                IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)),
                CreatedAtUtc TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                CorrectionPolicy TEXT NOT NULL DEFAULT 'automatic' CHECK (CorrectionPolicy IN ('automatic', 'suggest', 'disabled')),
                HasExplicitPolicyOverride INTEGER NOT NULL DEFAULT 0 CHECK (HasExplicitPolicyOverride IN (0, 1)),
                EncryptedAmbiguityReason TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_DictionaryVariants_RuleId ON DictionaryVariants(RuleId);
            CREATE TABLE IF NOT EXISTS DictionaryMetadata (Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
            """;
        // CREATE IF NOT EXISTS runs for every version. A version 1 file gets new v3-shaped rule
        // and variant tables here. In a version 2 file, both tables already exist in the older
        // shape and are left alone, so the version 2 block below must add EntryKind and rebuild
        // the variants table.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Version 1 kept one DictionaryEntries table. Each row becomes a rule plus one variant
        // with the same Id, origin manual, count 1 and enabled, while the old enabled flag stays
        // on the rule. EntryKind takes its legacy-replacement default.
        if (version == 1)
        {
            var migration = connection.CreateCommand();
            migration.Transaction = (SqliteTransaction)transaction;
            migration.CommandText =
                """
                INSERT INTO DictionaryRules(Id, EncryptedReplacementTemplate, LanguageCode, IsEnabled, CreatedAtUtc, UpdatedAtUtc)
                    SELECT Id, EncryptedReplacementTemplate, LanguageCode, IsEnabled, CreatedAtUtc, UpdatedAtUtc FROM DictionaryEntries;
                INSERT INTO DictionaryVariants(Id, RuleId, EncryptedSpokenForm, Origin, ObservationCount, EngineId, ModelId, IsEnabled, CreatedAtUtc, UpdatedAtUtc)
                    SELECT Id, Id, EncryptedSpokenForm, 'manual', 1, NULL, NULL, 1, CreatedAtUtc, UpdatedAtUtc FROM DictionaryEntries;
                DROP TABLE DictionaryEntries;
                """;
            await migration.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // Rules gain EntryKind with its legacy-replacement default. Variants are copied into a new
        // table where CorrectionPolicy, HasExplicitPolicyOverride and EncryptedAmbiguityReason
        // take their defaults. The index is created again because dropping the old table also
        // dropped its index.
        if (version == 2)
        {
            var migration = connection.CreateCommand();
            migration.Transaction = (SqliteTransaction)transaction;
            migration.CommandText =
                """
                ALTER TABLE DictionaryRules ADD COLUMN EntryKind TEXT NOT NULL DEFAULT 'legacy-replacement';
                CREATE TABLE DictionaryVariants_v3 (
                    Id TEXT PRIMARY KEY,
                    RuleId TEXT NOT NULL REFERENCES DictionaryRules(Id) ON DELETE CASCADE,
                    EncryptedSpokenForm TEXT NOT NULL,
                    Origin TEXT NOT NULL CHECK (Origin IN ('manual', 'voice-calibration', 'transcript-correction')),
                    ObservationCount INTEGER NOT NULL CHECK (ObservationCount >= 1),
                    EngineId TEXT NULL,
                    ModelId TEXT NULL,
                    IsEnabled INTEGER NOT NULL CHECK (IsEnabled IN (0, 1)),
                    CreatedAtUtc TEXT NOT NULL,
                    UpdatedAtUtc TEXT NOT NULL,
                    CorrectionPolicy TEXT NOT NULL DEFAULT 'automatic' CHECK (CorrectionPolicy IN ('automatic', 'suggest', 'disabled')),
                    HasExplicitPolicyOverride INTEGER NOT NULL DEFAULT 0 CHECK (HasExplicitPolicyOverride IN (0, 1)),
                    EncryptedAmbiguityReason TEXT NULL
                );
                INSERT INTO DictionaryVariants_v3(
                    Id, RuleId, EncryptedSpokenForm, Origin, ObservationCount, EngineId, ModelId, IsEnabled, CreatedAtUtc, UpdatedAtUtc)
                    SELECT Id, RuleId, EncryptedSpokenForm, Origin, ObservationCount, EngineId, ModelId, IsEnabled, CreatedAtUtc, UpdatedAtUtc
                    FROM DictionaryVariants;
                DROP TABLE DictionaryVariants;
                ALTER TABLE DictionaryVariants_v3 RENAME TO DictionaryVariants;
                CREATE INDEX IX_DictionaryVariants_RuleId ON DictionaryVariants(RuleId);
                """;
            await migration.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        var versionCommand2 = connection.CreateCommand();
        versionCommand2.Transaction = (SqliteTransaction)transaction;
        // Interpolates only the integer constant. The metadata row and user_version are both
        // written before the commit.
        versionCommand2.CommandText = $"""
            INSERT INTO DictionaryMetadata(Key, Value) VALUES ('schemaVersion', '{SchemaVersion}')
                ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value;
            PRAGMA user_version = {SchemaVersion};
            """;
        await versionCommand2.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The LEFT JOIN returns a rule with no variants as one row whose variant columns are NULL.
    /// Rows are gathered per rule id, and the final order is set later by the publishing methods.
    /// </summary>
    private async Task<IReadOnlyList<PersonalDictionaryRule>> ReadRulesAsync(CancellationToken cancellationToken)
    {
        var rules = new List<PersonalDictionaryRule>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT r.Id, r.EncryptedReplacementTemplate, r.LanguageCode, r.IsEnabled, r.CreatedAtUtc, r.UpdatedAtUtc, r.EntryKind,
                   v.Id, v.EncryptedSpokenForm, v.Origin, v.ObservationCount, v.EngineId, v.ModelId, v.IsEnabled, v.CreatedAtUtc, v.UpdatedAtUtc,
                   v.CorrectionPolicy, v.HasExplicitPolicyOverride, v.EncryptedAmbiguityReason
            FROM DictionaryRules r
            LEFT JOIN DictionaryVariants v ON v.RuleId = r.Id
            ORDER BY r.UpdatedAtUtc DESC, v.UpdatedAtUtc DESC
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var builders = new Dictionary<Guid, (string Replacement, string? Language, bool Enabled, DateTimeOffset Created, DateTimeOffset Updated, PersonalDictionaryEntryKind EntryKind, List<PersonalDictionaryVariant> Variants)>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = Guid.Parse(reader.GetString(0));
            // The tuple is copied out of the dictionary, but its Variants list is a shared
            // reference, so variants added through the copy reach the stored entry.
            if (!builders.TryGetValue(id, out var builder))
            {
                // Unprotect throws for a value that is not Base64 or that cannot be decrypted for
                // the current user. Any such row fails the whole reload.
                builder = (Unprotect(reader.GetString(1)), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetInt32(3) != 0,
                    DateTimeOffset.Parse(reader.GetString(4), System.Globalization.CultureInfo.InvariantCulture),
                    DateTimeOffset.Parse(reader.GetString(5), System.Globalization.CultureInfo.InvariantCulture),
                    ParseEntryKind(reader.GetString(6)), []);
                builders.Add(id, builder);
            }
            // A NULL variant id means the rule has no variants.
            if (!reader.IsDBNull(7))
                builder.Variants.Add(new PersonalDictionaryVariant(
                    Guid.Parse(reader.GetString(7)), Unprotect(reader.GetString(8)), ParseVariantOrigin(reader.GetString(9)),
                    reader.GetInt32(10), reader.IsDBNull(11) ? null : reader.GetString(11), reader.IsDBNull(12) ? null : reader.GetString(12),
                    DateTimeOffset.Parse(reader.GetString(14), System.Globalization.CultureInfo.InvariantCulture),
                    DateTimeOffset.Parse(reader.GetString(15), System.Globalization.CultureInfo.InvariantCulture), reader.GetInt32(13) != 0,
                    ParseCorrectionPolicy(reader.GetString(16)), reader.GetInt32(17) != 0,
                    reader.IsDBNull(18) ? null : Unprotect(reader.GetString(18))));
        }
        foreach (var row in builders)
            rules.Add(new PersonalDictionaryRule(row.Key, row.Value.Replacement, row.Value.Language, row.Value.Enabled,
                row.Value.Variants.AsReadOnly(), row.Value.Created, row.Value.Updated, row.Value.EntryKind));
        return new ReadOnlyCollection<PersonalDictionaryRule>(rules);
    }

    /// <summary>
    /// Every call returns a new open connection that the caller must dispose. foreign_keys has to
    /// be enabled on each SQLite connection, and every delete in this class depends on it to
    /// cascade to variants. busy_timeout makes statements wait up to 5000 ms for locks held by
    /// other connections.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = "PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private async Task PublishFromDatabaseAsync(CancellationToken cancellationToken)
        => Publish(await ReadRulesAsync(cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Replaces or adds one rule and sorts in the same order as OrderRules. The flattened list is
    /// rebuilt in full from the sorted rules.
    /// </summary>
    private void PublishUpsert(PersonalDictionaryRule rule)
    {
        lock (_snapshotLock)
        {
            _ruleSnapshot = _ruleSnapshot.Where(item => item.Id != rule.Id).Append(rule)
                .OrderByDescending(item => item.UpdatedAtUtc).ThenByDescending(item => item.CreatedAtUtc).ThenBy(item => item.Id).ToArray();
            _snapshot = _ruleSnapshot.SelectMany(FlattenForTransfer).ToArray();
        }
        DictionaryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Filters both lists in place of a rebuild, which keeps the existing order.
    /// </summary>
    private void PublishDelete(Guid ruleId)
    {
        lock (_snapshotLock)
        {
            _ruleSnapshot = _ruleSnapshot.Where(item => item.Id != ruleId).ToArray();
            _snapshot = _snapshot.Where(item => item.RuleId != ruleId).ToArray();
        }
        DictionaryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sorts the given rules and derives the flattened list from them.
    /// </summary>
    private void Publish(IReadOnlyList<PersonalDictionaryRule> rules)
    {
        lock (_snapshotLock)
        {
            _ruleSnapshot = OrderRules(rules);
            _snapshot = _ruleSnapshot.SelectMany(FlattenForTransfer).ToArray();
        }
        DictionaryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The Id tie-break makes the order fixed when two rules share both timestamps.
    /// </summary>
    private static IReadOnlyList<PersonalDictionaryRule> OrderRules(
        IEnumerable<PersonalDictionaryRule> rules) => rules
            .OrderByDescending(rule => rule.UpdatedAtUtc)
            .ThenByDescending(rule => rule.CreatedAtUtc)
            .ThenBy(rule => rule.Id)
            .ToArray();

    /// <summary>
    /// Groups rules by the canonical key of their template. In each group the oldest rule (by
    /// CreatedAtUtc, then Id) is the target, and each later rule merges into it if metadata matches
    /// and AreSafelyEquivalent agrees. For example, three matching rules A, B and C collapse into
    /// one rule with id A: B is merged first, then C. Each merge commits separately, so merges done
    /// before a failure stay in the database.
    /// </summary>
    private async Task<IReadOnlyList<PersonalDictionaryRule>> ConsolidateSafeDuplicatesAsync(
        IReadOnlyList<PersonalDictionaryRule> rules,
        CancellationToken cancellationToken)
    {
        var remaining = rules.ToList();
        foreach (var group in rules.GroupBy(rule =>
                     PersonalDictionaryCanonicalComparer.CreateKey(rule.ReplacementTemplate),
                 StringComparer.Ordinal))
        {
            var sourcesSnapshot = group.OrderBy(rule => rule.CreatedAtUtc).ThenBy(rule => rule.Id).ToList();
            var target = sourcesSnapshot[0];
            var remainingSources = sourcesSnapshot.Skip(1).ToArray();
            foreach (var source in remainingSources)
            {
                if (AreMergeMetadataCompatible(target, source)
                    && PersonalDictionaryCanonicalComparer.AreSafelyEquivalent(target, source))
                {
                    // The target is replaced by the merged result, so later sources are compared
                    // with the combined variants. Its UpdatedAtUtc becomes now, which moves the
                    // merged rule to the top.
                    var merged = await MergeRulesInDatabaseAsync(target, source, cancellationToken).ConfigureAwait(false);
                    target = merged;
                    // The merged rule keeps the target's id, so this removes both the old target
                    // and the source before the merged rule is added back.
                    remaining.RemoveAll(rule => rule.Id == source.Id || rule.Id == target.Id);
                    remaining.Add(target);
                }
            }
        }

        // Sorted by UpdatedAtUtc only. Publish applies the full ordering.
        return remaining.OrderByDescending(rule => rule.UpdatedAtUtc).ToArray();
    }

    /// <summary>
    /// Does the same database work as MergeRulesAsync, including the source-first delete, but runs
    /// no limit check and publishes nothing. The caller owns the snapshot update.
    /// </summary>
    private async Task<PersonalDictionaryRule> MergeRulesInDatabaseAsync(
        PersonalDictionaryRule target,
        PersonalDictionaryRule source,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var combined = target with
        {
            Variants = target.Variants
                .Concat(source.Variants)
                .GroupBy(VariantKey, StringComparer.Ordinal)
                .Select(group => group.OrderBy(variant => variant.CreatedAtUtc).First())
                .ToArray(),
            UpdatedAtUtc = now,
        };
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var delete = connection.CreateCommand();
        delete.Transaction = (SqliteTransaction)transaction;
        delete.CommandText = "DELETE FROM DictionaryRules WHERE Id=$id";
        delete.Parameters.AddWithValue("$id", source.Id.ToString("D"));
        await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await UpsertRuleAsync(connection, (SqliteTransaction)transaction, combined, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return combined;
    }

    /// <summary>
    /// Languages are compared after NormalizeLanguage, so " EN " matches "en", and "all" matches
    /// null. The enabled flag and EntryKind must be equal.
    /// </summary>
    private static bool AreMergeMetadataCompatible(
        PersonalDictionaryRule left,
        PersonalDictionaryRule right) => string.Equals(
            NormalizeLanguage(left.LanguageCode),
            NormalizeLanguage(right.LanguageCode),
            StringComparison.OrdinalIgnoreCase) && left.IsEnabled == right.IsEnabled && left.EntryKind == right.EntryKind;

    /// <summary>
    /// Joins the runtime match key, engine and model with U+001F so the parts cannot run together.
    /// Null and blank engine or model values give the same key.
    /// </summary>
    private static string VariantKey(PersonalDictionaryVariant variant) =>
        $"{PersonalDictionaryValidator.CreateRuntimeMatchKey(variant.SpokenForm)}\u001F{NormalizeOptional(variant.EngineId) ?? string.Empty}\u001F{NormalizeOptional(variant.ModelId) ?? string.Empty}";

    /// <summary>
    /// Validates a single flattened entry and throws all validator errors together.
    /// </summary>
    private void Validate(PersonalDictionaryEntry entry)
    {
        var errors = PersonalDictionaryValidator.Validate(entry, _templateParser,
            code => WhisperLanguageCatalog.IsKnownLanguage(code, "whisper"));
        if (errors.Count > 0) throw new PersonalDictionaryValidationException(errors);
    }

    /// <summary>
    /// Checks only a candidate that would correct automatically, and compares it only with other
    /// automatic, enabled entries. A disabled or suggest-only variant may share a spoken form and
    /// scope with an automatic one.
    /// </summary>
    private static void EnsureNoDuplicate(
        IEnumerable<PersonalDictionaryEntry> entries,
        PersonalDictionaryEntry candidate)
    {
        if (candidate.IsEnabled && candidate.IsVariantEnabled
            && candidate.CorrectionPolicy == PersonalDictionaryCorrectionPolicy.Automatic
            && FindDuplicate(entries.Where(entry => entry.IsEnabled && entry.IsVariantEnabled
                    && entry.CorrectionPolicy == PersonalDictionaryCorrectionPolicy.Automatic), candidate) is not null)
            throw new PersonalDictionaryDuplicateException("An entry with this spoken form and language already exists.");
    }

    /// <summary>
    /// Returns the first entry with a different Id, the same runtime match key and a scope that
    /// PersonalDictionaryScopeComparer reports as overlapping, or null if there is none.
    /// </summary>
    private static PersonalDictionaryEntry? FindDuplicate(
        IEnumerable<PersonalDictionaryEntry> entries,
        PersonalDictionaryEntry candidate) => entries.FirstOrDefault(existing =>
        existing.Id != candidate.Id
        && string.Equals(
            PersonalDictionaryValidator.CreateRuntimeMatchKey(existing.SpokenForm),
            PersonalDictionaryValidator.CreateRuntimeMatchKey(candidate.SpokenForm),
            StringComparison.Ordinal)
        && PersonalDictionaryScopeComparer.Overlaps(existing, candidate));

    /// <summary>
    /// Examples: " EN " becomes "en", while "All", blank and null all become null, so "all" is
    /// stored the same as no language.
    /// </summary>
    private static string? NormalizeLanguage(string? value) =>
        !string.IsNullOrWhiteSpace(value) && !string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)
            ? value.Trim().ToLowerInvariant() : null;

    private void EnsureAvailable()
    {
        // Called first by every save, merge, delete and import method, so no write starts while
        // the last reload failed.
        if (!IsAvailable) throw new InvalidOperationException(AvailabilityMessage ?? "Personal dictionary is unavailable.");
    }

    /// <summary>
    /// Produces one entry per variant, copying the rule's template, language, enabled flag, id and
    /// kind onto each. A rule with no variants produces no entries, so a Term rule without variants
    /// appears only in the rule snapshot.
    /// </summary>
    internal static IReadOnlyList<PersonalDictionaryEntry> FlattenForTransfer(
        PersonalDictionaryRule rule) => rule.Variants
            .Select(variant => new PersonalDictionaryEntry(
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
                variant.IsEnabled,
                rule.EntryKind,
                variant.CorrectionPolicy,
                variant.HasExplicitPolicyOverride,
                variant.AmbiguityReason))
            .ToArray();

    /// <summary>
    /// Must run inside the caller's transaction. It inserts or updates the rule row, then deletes
    /// and reinserts every variant, so stored variants missing from rule.Variants are removed.
    /// </summary>
    private static async Task UpsertRuleAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PersonalDictionaryRule rule,
        CancellationToken cancellationToken)
    {
        var ruleCommand = connection.CreateCommand();
        ruleCommand.Transaction = transaction;
        // CreatedAtUtc is not in the update set, so an existing rule keeps its stored creation
        // time whatever the object holds.
        ruleCommand.CommandText =
            """
            INSERT INTO DictionaryRules(Id, EncryptedReplacementTemplate, LanguageCode, IsEnabled, CreatedAtUtc, UpdatedAtUtc, EntryKind)
            VALUES ($id, $replacement, $language, $enabled, $created, $updated, $entryKind)
            ON CONFLICT(Id) DO UPDATE SET EncryptedReplacementTemplate=excluded.EncryptedReplacementTemplate,
                LanguageCode=excluded.LanguageCode, IsEnabled=excluded.IsEnabled, UpdatedAtUtc=excluded.UpdatedAtUtc,
                EntryKind=excluded.EntryKind;
            """;
        ruleCommand.Parameters.AddWithValue("$id", rule.Id.ToString("D"));
        ruleCommand.Parameters.AddWithValue("$replacement", Protect(rule.ReplacementTemplate));
        ruleCommand.Parameters.AddWithValue("$language", rule.LanguageCode ?? (object)DBNull.Value);
        ruleCommand.Parameters.AddWithValue("$enabled", rule.IsEnabled ? 1 : 0);
        // The round-trip "O" format keeps the offset and full precision, and ReadRulesAsync parses
        // it back with the invariant culture.
        ruleCommand.Parameters.AddWithValue("$created", rule.CreatedAtUtc.ToString("O"));
        ruleCommand.Parameters.AddWithValue("$updated", rule.UpdatedAtUtc.ToString("O"));
        ruleCommand.Parameters.AddWithValue("$entryKind", SerializeEntryKind(rule.EntryKind));
        await ruleCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM DictionaryVariants WHERE RuleId=$ruleId";
        delete.Parameters.AddWithValue("$ruleId", rule.Id.ToString("D"));
        await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        foreach (var variant in rule.Variants)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO DictionaryVariants(Id, RuleId, EncryptedSpokenForm, Origin, ObservationCount, EngineId, ModelId, IsEnabled, CreatedAtUtc, UpdatedAtUtc,
                    CorrectionPolicy, HasExplicitPolicyOverride, EncryptedAmbiguityReason)
                VALUES ($id, $ruleId, $spoken, $origin, $count, $engine, $model, $enabled, $created, $updated, $policy, $override, $ambiguity);
                """;
            command.Parameters.AddWithValue("$id", variant.Id.ToString("D"));
            command.Parameters.AddWithValue("$ruleId", rule.Id.ToString("D"));
            command.Parameters.AddWithValue("$spoken", Protect(variant.SpokenForm));
            command.Parameters.AddWithValue("$origin", SerializeVariantOrigin(variant.Origin));
            // Clamped again so the insert satisfies the CHECK constraint even for rules that did
            // not come through normalization.
            command.Parameters.AddWithValue("$count", Math.Max(1, variant.ObservationCount));
            command.Parameters.AddWithValue("$engine", variant.EngineId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$model", variant.ModelId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$enabled", variant.IsEnabled ? 1 : 0);
            command.Parameters.AddWithValue("$created", variant.CreatedAtUtc.ToString("O"));
            command.Parameters.AddWithValue("$updated", variant.UpdatedAtUtc.ToString("O"));
            command.Parameters.AddWithValue("$policy", SerializeCorrectionPolicy(variant.CorrectionPolicy));
            command.Parameters.AddWithValue("$override", variant.HasExplicitPolicyOverride ? 1 : 0);
            // A blank reason is stored as NULL. Otherwise it is trimmed and encrypted.
            command.Parameters.AddWithValue("$ambiguity", string.IsNullOrWhiteSpace(variant.AmbiguityReason) ? DBNull.Value : Protect(variant.AmbiguityReason.Trim()));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The strings must stay within the EntryKind CHECK list. Enum values not listed fall back to
    /// legacy-replacement.
    /// </summary>
    private static string SerializeEntryKind(PersonalDictionaryEntryKind kind) => kind switch
    {
        PersonalDictionaryEntryKind.Term => "term",
        PersonalDictionaryEntryKind.TextExpansion => "text-expansion",
        _ => "legacy-replacement",
    };

    /// <summary>
    /// Unknown stored strings are read as LegacyReplacement instead of throwing.
    /// </summary>
    private static PersonalDictionaryEntryKind ParseEntryKind(string value) => value switch
    {
        "term" => PersonalDictionaryEntryKind.Term,
        "text-expansion" => PersonalDictionaryEntryKind.TextExpansion,
        _ => PersonalDictionaryEntryKind.LegacyReplacement,
    };

    /// <summary>
    /// Must match the Origin CHECK list. Enum values not listed are stored as manual.
    /// </summary>
    private static string SerializeVariantOrigin(PersonalDictionaryVariantOrigin origin) => origin switch
    {
        PersonalDictionaryVariantOrigin.VoiceCalibration => "voice-calibration",
        PersonalDictionaryVariantOrigin.TranscriptCorrection => "transcript-correction",
        _ => "manual",
    };

    /// <summary>
    /// Unknown stored strings are read as Manual.
    /// </summary>
    private static PersonalDictionaryVariantOrigin ParseVariantOrigin(string value) => value switch
    {
        "voice-calibration" => PersonalDictionaryVariantOrigin.VoiceCalibration,
        "transcript-correction" => PersonalDictionaryVariantOrigin.TranscriptCorrection,
        _ => PersonalDictionaryVariantOrigin.Manual,
    };

    /// <summary>
    /// Must match the CorrectionPolicy CHECK list. Enum values not listed are stored as automatic.
    /// </summary>
    private static string SerializeCorrectionPolicy(PersonalDictionaryCorrectionPolicy policy) => policy switch
    {
        PersonalDictionaryCorrectionPolicy.Suggest => "suggest",
        PersonalDictionaryCorrectionPolicy.Disabled => "disabled",
        _ => "automatic",
    };

    /// <summary>
    /// Unknown stored strings are read as Automatic.
    /// </summary>
    private static PersonalDictionaryCorrectionPolicy ParseCorrectionPolicy(string value) => value switch
    {
        "suggest" => PersonalDictionaryCorrectionPolicy.Suggest,
        "disabled" => PersonalDictionaryCorrectionPolicy.Disabled,
        _ => PersonalDictionaryCorrectionPolicy.Automatic,
    };

    /// <summary>
    /// Maps null, empty and whitespace to null, and trims everything else.
    /// </summary>
    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Encrypts the UTF-8 bytes with Windows data protection in CurrentUser scope and no extra
    /// entropy, then stores the result as Base64 text. Only the same Windows user account can
    /// decrypt it.
    /// </summary>
    private static string Protect(string value) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Reverses Protect. It throws on invalid Base64 or failed decryption, and ReloadAsync reports
    /// either as a load failure.
    /// </summary>
    private static string Unprotect(string value) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null,
            DataProtectionScope.CurrentUser));

    /// <summary>
    /// Resolves to dictionary.db inside an application folder under the roaming application data
    /// directory.
    /// </summary>
    private static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorsabex", "dictionary.db");
}
