/*
 * Converts personal dictionary data between in-memory rules and a versioned JSON document, and
 * classifies incoming rules for import. Export groups stored entries into rules, then writes
 * portable rules that keep spoken forms and settings but not ids or timestamps. Import checks the
 * size, format and version, turns older entry-based documents into rules, and enforces the rule
 * and variant caps. It then builds each rule with fresh ids, validates it, and compares it with
 * the existing rules. Each rule is marked Rejected, New, Unchanged or Conflict.
 */
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Dictation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorsabex.App.Windows.Services;

public sealed class PersonalDictionaryTransferService
{
    /// <summary>
    /// Compared ordinally on import, so any difference in case is refused.
    /// </summary>
    public const string Format = "lorsabex-personal-dictionary";
    /// <summary>
    /// Export always writes version 3. On import, only version 3 reads the rules collection;
    /// versions 1 and 2 read the entries collection instead.
    /// </summary>
    public const int SchemaVersion = 3;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760, compared against the UTF-8 byte count of the text rather than
    /// its character count.
    /// </summary>
    public const int MaxPortableDocumentBytes = 10 * 1024 * 1024;
    private const int MaxImportRules = 5000;
    /// <summary>
    /// The variant cap applies to the total across all rules, not per rule.
    /// </summary>
    private const int MaxImportVariants = 5000;
    /// <summary>
    /// Used only to validate replacement templates during planning.
    /// </summary>
    private readonly IReplacementTemplateParser _parser;

    public PersonalDictionaryTransferService(IReplacementTemplateParser parser) => _parser = parser;

    /// <summary>
    /// Entries are grouped by RuleId, falling back to the entry's own Id, so an entry without a
    /// rule becomes a one-variant rule. Rule-level fields come from the group's first entry. The
    /// timestamps are the earliest creation and latest update, so entries created at 10:00 and
    /// 11:00 give a rule created at 10:00.
    /// </summary>
    public string Export(IReadOnlyList<PersonalDictionaryEntry> entries)
    {
        var rules = entries.GroupBy(entry => entry.RuleId ?? entry.Id).Select(group =>
        {
            var first = group.First();
            return new PersonalDictionaryRule(group.Key, first.ReplacementTemplate, first.LanguageCode, first.IsEnabled,
                group.Select(entry => new PersonalDictionaryVariant(entry.Id, entry.SpokenForm, entry.Origin,
                    entry.ObservationCount, entry.EngineId, entry.ModelId, entry.CreatedAtUtc, entry.UpdatedAtUtc,
                    entry.IsVariantEnabled, entry.CorrectionPolicy, entry.HasExplicitPolicyOverride,
                    entry.AmbiguityReason)).ToArray(),
                group.Min(entry => entry.CreatedAtUtc), group.Max(entry => entry.UpdatedAtUtc), first.EntryKind);
        }).ToArray();
        return Export(rules);
    }

    /// <summary>
    /// Rule keys are positional, giving "rule-1", "rule-2" and so on in list order. Rule ids,
    /// variant ids and timestamps are dropped, so an import always builds new ones.
    /// </summary>
    public string Export(IReadOnlyList<PersonalDictionaryRule> rules)
    {
        var document = new PersonalDictionaryPortableDocument(Format, SchemaVersion, DateTimeOffset.UtcNow, null,
            rules.Select((rule, index) => new PersonalDictionaryPortableRule($"rule-{index + 1}", rule.EntryKind,
                rule.ReplacementTemplate, rule.LanguageCode, rule.IsEnabled,
                rule.Variants.Select(variant => new PersonalDictionaryPortableVariant(variant.SpokenForm, variant.Origin,
                    variant.ObservationCount, variant.EngineId, variant.ModelId, variant.IsEnabled,
                    variant.CorrectionPolicy, variant.HasExplicitPolicyOverride,
                    variant.AmbiguityReason)).ToArray())).ToArray());
        // Enums are written as camelCase strings; the same converter is used on import, so the
        // names round-trip.
        return JsonSerializer.Serialize(document, new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        });
    }

    /// <summary>
    /// Existing entries are grouped by the same RuleId-or-Id key as Export before matching.
    /// </summary>
    public PersonalDictionaryImportPlan Plan(string json, IReadOnlyList<PersonalDictionaryEntry> existing) =>
        PlanRules(json, existing.GroupBy(entry => entry.RuleId ?? entry.Id).Select(MaterializeExisting).ToArray());

    public PersonalDictionaryImportPlan PlanRules(string json, IReadOnlyList<PersonalDictionaryRule> existingRules)
    {
        // The size check runs before parsing, so oversized text is never deserialized.
        if (Encoding.UTF8.GetByteCount(json) > MaxPortableDocumentBytes) throw new InvalidDataException("Dictionary file exceeds the 10 MB safety limit.");
        // Property names match case-insensitively. A document that is the JSON literal null
        // deserializes to null and is reported as empty.
        var document = JsonSerializer.Deserialize<PersonalDictionaryPortableDocument>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        }) ?? throw new InvalidDataException("Dictionary file is empty.");
        // Accepts versions 1 through 3 inclusive; 0, negative and newer versions are refused.
        if (!string.Equals(document.Format, Format, StringComparison.Ordinal) || document.SchemaVersion is < 1 or > SchemaVersion)
            throw new InvalidDataException("This dictionary file format or version is not supported.");
        var sources = document.SchemaVersion == 3
            ? document.Rules ?? throw new InvalidDataException("Dictionary file does not contain a rules collection.")
            : ConvertLegacyEntries(document.Entries ?? throw new InvalidDataException("Dictionary file does not contain an entries collection."));
        if (sources.Count > MaxImportRules) throw new InvalidDataException("Dictionary file contains too many rules.");
        // A rule with no variants collection counts as zero variants.
        if (sources.Sum(rule => rule.Variants?.Count ?? 0) > MaxImportVariants) throw new InvalidDataException("Dictionary file contains too many variants.");
        var items = new List<PersonalDictionaryImportItem>();
        foreach (var source in sources)
        {
            // A new Guid is made on every pass. The plan keeps the source, so this rule is used
            // only for validation and matching.
            var rule = Materialize(source, Guid.NewGuid());
            // Rule-level errors are gathered first, then per-entry errors for every flattened
            // variant. Language codes are checked against the catalog for "whisper".
            var errors = PersonalDictionaryValidator.ValidateRule(rule, _parser, code => WhisperLanguageCatalog.IsKnownLanguage(code, "whisper")).ToList();
            foreach (var entry in PersonalDictionaryRepository.FlattenForTransfer(rule))
                errors.AddRange(PersonalDictionaryValidator.Validate(entry, _parser, code => WhisperLanguageCatalog.IsKnownLanguage(code, "whisper")));
            // Only the first error's message is kept. Later rules still get planned after a
            // rejection.
            if (errors.Count > 0) { items.Add(new PersonalDictionaryImportItem(source, PersonalDictionaryImportDisposition.Rejected, null, errors[0].Message, false)); continue; }
            // Only New items carry true in the last argument. Unchanged and Conflict items carry
            // the matched existing rule.
            var match = FindExistingRule(existingRules, rule);
            if (match is null) items.Add(new PersonalDictionaryImportItem(source, PersonalDictionaryImportDisposition.New, null, null, true));
            else if (RulesEquivalent(match, rule)) items.Add(new PersonalDictionaryImportItem(source, PersonalDictionaryImportDisposition.Unchanged, match, null, false));
            else items.Add(new PersonalDictionaryImportItem(source, PersonalDictionaryImportDisposition.Conflict, match, null, false));
        }
        return new PersonalDictionaryImportPlan(items);
    }

    /// <summary>
    /// Missing template, spoken form and variant list become empty values, and observation counts
    /// below 1 are raised to 1. Every timestamp uses the same single UtcNow reading, and each
    /// variant gets a new id.
    /// </summary>
    public PersonalDictionaryRule Materialize(PersonalDictionaryPortableRule source, Guid ruleId)
    {
        var now = DateTimeOffset.UtcNow;
        return new PersonalDictionaryRule(ruleId, source.ReplacementTemplate ?? string.Empty, source.LanguageCode,
            source.IsEnabled, (source.Variants ?? Array.Empty<PersonalDictionaryPortableVariant>()).Select(variant =>
                new PersonalDictionaryVariant(Guid.NewGuid(), variant.SpokenForm ?? string.Empty, variant.Origin,
                    Math.Max(1, variant.ObservationCount), variant.EngineId, variant.ModelId, now, now, variant.IsEnabled,
                    variant.CorrectionPolicy, variant.HasExplicitPolicyOverride, variant.AmbiguityReason)).ToArray(),
            now, now, source.EntryKind);
    }

    /// <summary>
    /// Entries that share a non-blank RuleKey, compared ordinally, merge into one rule. Blank keys
    /// get "legacy-N" from their 1-based position, so each stays separate. For example, A keyed
    /// "x", B blank and C keyed "x" give rule "x" with A and C, and rule "legacy-2" with B. Each
    /// result is forced to LegacyReplacement, and its rule fields come from the group's first
    /// entry.
    /// </summary>
    private static IReadOnlyList<PersonalDictionaryPortableRule> ConvertLegacyEntries(
        IReadOnlyList<PersonalDictionaryPortableEntry> entries) =>
        entries.Select((entry, index) => (entry, index))
            .GroupBy(item => string.IsNullOrWhiteSpace(item.entry.RuleKey) ? $"legacy-{item.index + 1}" : item.entry.RuleKey, StringComparer.Ordinal)
            .Select(group =>
            {
                var first = group.First().entry;
                return new PersonalDictionaryPortableRule(group.Key, PersonalDictionaryEntryKind.LegacyReplacement,
                    first.ReplacementTemplate ?? string.Empty, first.LanguageCode, first.IsEnabled,
                    group.Select(item => new PersonalDictionaryPortableVariant(item.entry.SpokenForm ?? string.Empty,
                        item.entry.Origin, item.entry.ObservationCount, item.entry.EngineId, item.entry.ModelId,
                        item.entry.IsVariantEnabled, item.entry.CorrectionPolicy,
                        item.entry.HasExplicitPolicyOverride, item.entry.AmbiguityReason)).ToArray());
            }).ToArray();

    /// <summary>
    /// Builds the rule the same way as Export, keeping stored ids and timestamps.
    /// </summary>
    private static PersonalDictionaryRule MaterializeExisting(IGrouping<Guid, PersonalDictionaryEntry> group)
    {
        var first = group.First();
        return new PersonalDictionaryRule(group.Key, first.ReplacementTemplate, first.LanguageCode, first.IsEnabled,
            group.Select(entry => new PersonalDictionaryVariant(entry.Id, entry.SpokenForm, entry.Origin,
                entry.ObservationCount, entry.EngineId, entry.ModelId, entry.CreatedAtUtc, entry.UpdatedAtUtc,
                entry.IsVariantEnabled, entry.CorrectionPolicy, entry.HasExplicitPolicyOverride,
                entry.AmbiguityReason)).ToArray(), group.Min(entry => entry.CreatedAtUtc),
            group.Max(entry => entry.UpdatedAtUtc), first.EntryKind);
    }

    /// <summary>
    /// Returns the first match in list order. A rule without variants is matched on kind, canonical
    /// template key and overlapping language. Otherwise, a rule matches if any existing variant and
    /// any candidate variant share a runtime match key, and both their language and their engine
    /// and model scopes overlap.
    /// </summary>
    private static PersonalDictionaryRule? FindExistingRule(IReadOnlyList<PersonalDictionaryRule> existing, PersonalDictionaryRule candidate)
    {
        if (candidate.Variants.Count == 0)
            return existing.FirstOrDefault(rule =>
                rule.EntryKind == candidate.EntryKind &&
                string.Equals(PersonalDictionaryCanonicalComparer.CreateKey(rule.ReplacementTemplate),
                    PersonalDictionaryCanonicalComparer.CreateKey(candidate.ReplacementTemplate), StringComparison.Ordinal) &&
                PersonalDictionaryScopeComparer.LanguageOverlaps(rule.LanguageCode, candidate.LanguageCode));
        return existing.FirstOrDefault(rule => rule.Variants.Any(existingVariant => candidate.Variants.Any(candidateVariant =>
            string.Equals(PersonalDictionaryValidator.CreateRuntimeMatchKey(existingVariant.SpokenForm),
                PersonalDictionaryValidator.CreateRuntimeMatchKey(candidateVariant.SpokenForm), StringComparison.Ordinal) &&
            PersonalDictionaryScopeComparer.LanguageOverlaps(rule.LanguageCode, candidate.LanguageCode) &&
            PersonalDictionaryScopeComparer.ModelScopeOverlaps(existingVariant.EngineId, existingVariant.ModelId,
                candidateVariant.EngineId, candidateVariant.ModelId))));
    }

    /// <summary>
    /// Compares kind, enabled flag and template ordinally, and language case-insensitively with
    /// null treated as empty. The variant counts must match, and each left variant needs some right
    /// variant equal in match key, origin, flags, policy, ambiguity reason, engine and model.
    /// Observation counts, ids and timestamps are ignored.
    /// </summary>
    private static bool RulesEquivalent(PersonalDictionaryRule left, PersonalDictionaryRule right) =>
        left.EntryKind == right.EntryKind &&
        left.IsEnabled == right.IsEnabled &&
        string.Equals(left.ReplacementTemplate, right.ReplacementTemplate, StringComparison.Ordinal) &&
        string.Equals(left.LanguageCode ?? string.Empty, right.LanguageCode ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
        left.Variants.Count == right.Variants.Count &&
        left.Variants.All(leftVariant => right.Variants.Any(rightVariant =>
            string.Equals(PersonalDictionaryValidator.CreateRuntimeMatchKey(leftVariant.SpokenForm),
                PersonalDictionaryValidator.CreateRuntimeMatchKey(rightVariant.SpokenForm), StringComparison.Ordinal) &&
            leftVariant.Origin == rightVariant.Origin &&
            leftVariant.IsEnabled == rightVariant.IsEnabled &&
            leftVariant.CorrectionPolicy == rightVariant.CorrectionPolicy &&
            leftVariant.HasExplicitPolicyOverride == rightVariant.HasExplicitPolicyOverride &&
            string.Equals(leftVariant.AmbiguityReason ?? string.Empty, rightVariant.AmbiguityReason ?? string.Empty, StringComparison.Ordinal) &&
            string.Equals(leftVariant.EngineId ?? string.Empty, rightVariant.EngineId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(leftVariant.ModelId ?? string.Empty, rightVariant.ModelId ?? string.Empty, StringComparison.OrdinalIgnoreCase)));
}
