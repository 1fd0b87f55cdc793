/*
 * Replaces spoken phrases in dictated text with the replacements from personal dictionary entries.
 * Compile keeps only enabled entries with automatic correction, tokenizes each spoken form into a
 * word trie, freezes the trie and publishes it with a volatile write. Apply reads that trie once
 * and tokenizes the input with the same Tokenize, so both sides normalize words the same way. It
 * then scores matches from the last token backward to pick non-overlapping phrases that cover the
 * most tokens. Finally it rebuilds the text left to right, expanding each template through the
 * parser and recording the ranges that changed.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace Lorsabex.Core.Dictation;

public sealed class PersonalDictionaryMatcher : IPersonalDictionaryMatcher
{
    private readonly IReplacementTemplateParser _parser;
    /// <summary>
    /// Compile replaces this whole; until the first Compile the empty node makes Apply return the
    /// text unchanged.
    /// </summary>
    private TrieNode _root = new();

    public PersonalDictionaryMatcher(IReplacementTemplateParser parser) => _parser = parser;

    public void Compile(IReadOnlyList<PersonalDictionaryEntry> entries)
    {
        var root = new TrieNode();

        foreach (var compiled in entries
                     .Where(static e => e.IsEnabled && e.IsVariantEnabled && e.CorrectionPolicy == PersonalDictionaryCorrectionPolicy.Automatic)
                     .Select(CompileEntry)
                     .Where(static e => e is not null)
                     .Cast<CompiledEntry>())
        {
            var node = root;
            foreach (var token in compiled.Tokens)
            {
                node = node.GetOrAdd(token);
            }

            // Several entries can end at the same node; the choice is left to Apply because
            // eligibility depends on the session's language, engine and model.
            node.Terminals.Add(compiled);
        }

        // The trie is frozen before it is published, so readers of _root only see immutable
        // children; this write pairs with the Volatile.Read in Apply.
        root.Freeze();
        Volatile.Write(ref _root, root);
    }

    public PersonalDictionaryMatchResult Apply(string text, string? languageCode, DateTimeOffset localNow, CultureInfo culture) => Apply(text, languageCode, engineId: null, modelId: null, localNow, culture);

    public PersonalDictionaryMatchResult Apply(string text, string? languageCode, string? engineId, string? modelId, DateTimeOffset localNow, CultureInfo culture)
    {
        // Read once so a concurrent Compile cannot swap tries partway through this call.
        var root = Volatile.Read(ref _root);
        if (string.IsNullOrEmpty(text) || root.Children.Count == 0)
        {
            return new(text, 0);
        }

        var tokens = Tokenize(text);
        if (tokens.Count == 0)
        {
            return new(text, 0);
        }

        // score[i] is the most tokens that matches can cover from token i to the end, with
        // score[Count] = 0 as the base; best[i] is the match that starts at i, or null when token
        // i is left unmatched.
        var score = new int[tokens.Count + 1];
        var best = new Match?[tokens.Count];
        for (var index = tokens.Count - 1; index >= 0; index--)
        {
            var node = root;
            // Default is to skip token i, which any eligible match beats because it adds at least
            // one token.
            score[index] = score[index + 1];

            for (var end = index; end < tokens.Count; end++)
            {
                // No child for this token means no longer phrase can start at index either.
                if (!node.Children.TryGetValue(tokens[end].Normalized, out var next))
                {
                    break;
                }

                node = next;
                var selected = SelectTerminal(node.Terminals, languageCode, engineId, modelId);
                if (selected is null)
                {
                    // This node is only a prefix or has no eligible entry, but a longer phrase may
                    // still match.
                    continue;
                }

                var length = end - index + 1;
                var candidateScore = length + score[end + 1];
                if (candidateScore < score[index])
                {
                    continue;
                }

                // On equal scores the longer match wins. Example: entries "A", "B" and "A B" over
                // tokens A B give 1+1 and 2+0; "A" is recorded first, then "A B" replaces it as
                // longer.
                if (candidateScore == score[index] && best[index] is { } existing && existing.TokenLength >= length)
                {
                    continue;
                }

                score[index] = candidateScore;
                best[index] = new Match(tokens[index].Start, tokens[end].Start + tokens[end].Length, selected, length);
            }
        }

        // Jumping by each match's token length keeps the chosen matches from overlapping.
        var selectedMatches = new List<Match>();
        for (var index = 0; index < tokens.Count;)
        {
            if (best[index] is not { } match)
            {
                index++;
                continue;
            }

            selectedMatches.Add(match);
            index += match.TokenLength;
        }

        if (selectedMatches.Count == 0)
        {
            return new(text, 0);
        }

        var result = new StringBuilder(text.Length);
        var ranges = new List<TranscriptTextRange>(selectedMatches.Count);
        var replacementCount = 0;
        var cursor = 0;
        foreach (var match in selectedMatches)
        {
            // Copies the untouched text before the match, including spaces and punctuation between
            // tokens.
            result.Append(text, cursor, match.Start - cursor);
            var oldText = text[match.Start..match.End];
            var replacement = _parser.Expand(match.Entry.TemplateSegments, localNow, culture);
            var start = result.Length;
            result.Append(replacement);
            // An empty replacement still removes the old text but is not counted; range starts are
            // offsets into the output string.
            if (replacement.Length > 0 && !string.Equals(oldText, replacement, StringComparison.Ordinal))
            {
                ranges.Add(new(start, replacement.Length, oldText, match.Entry.Entry.RuleId ?? match.Entry.Entry.Id, match.Entry.Entry.Id));
                replacementCount++;
            }

            cursor = match.End;
        }

        result.Append(text, cursor, text.Length - cursor);
        return new(result.ToString(), replacementCount, ranges);
    }

    private CompiledEntry? CompileEntry(PersonalDictionaryEntry entry)
    {
        var tokens = Tokenize(entry.SpokenForm).Select(static t => t.Normalized).ToArray();
        var template = _parser.Parse(entry.ReplacementTemplate);
        // Returns null when the spoken form has no word tokens or the template does not parse.
        return tokens.Length == 0 || !template.IsValid ? null : new(entry, tokens, template.Segments);
    }

    private static bool IsEligible(PersonalDictionaryEntry entry, string? sessionLanguage, string? engineId, string? modelId)
    {
        // An entry with a language only applies when the session names that same language; a blank
        // or "auto" session language excludes it, while entries without a language apply to any
        // session.
        if (entry.LanguageCode is not null && (string.IsNullOrWhiteSpace(sessionLanguage) || string.Equals(sessionLanguage, "auto", StringComparison.OrdinalIgnoreCase) || !string.Equals(entry.LanguageCode, sessionLanguage, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(entry.EngineId) && string.IsNullOrWhiteSpace(entry.ModelId))
        {
            return true;
        }

        // Engine and model must both be set and both match; an entry with only one of them set
        // never applies.
        return !string.IsNullOrWhiteSpace(entry.EngineId)
               && !string.IsNullOrWhiteSpace(entry.ModelId)
               && string.Equals(entry.EngineId, engineId, StringComparison.OrdinalIgnoreCase)
               && string.Equals(entry.ModelId, modelId, StringComparison.OrdinalIgnoreCase);
    }

    private static CompiledEntry? SelectTerminal(IReadOnlyList<CompiledEntry> terminals, string? sessionLanguage, string? engineId, string? modelId)
    {
        CompiledEntry? selected = null;
        foreach (var candidate in terminals)
        {
            if (!IsEligible(candidate.Entry, sessionLanguage, engineId, modelId))
            {
                continue;
            }

            // Prefers language-specific entries over neutral ones, then the latest UpdatedAtUtc,
            // then the smaller Id.
            if (selected is null
                || (candidate.Entry.LanguageCode is not null && selected.Entry.LanguageCode is null)
                || (candidate.Entry.LanguageCode is null == (selected.Entry.LanguageCode is null)
                    && (candidate.Entry.UpdatedAtUtc > selected.Entry.UpdatedAtUtc
                        || (candidate.Entry.UpdatedAtUtc == selected.Entry.UpdatedAtUtc && candidate.Entry.Id.CompareTo(selected.Entry.Id) < 0))))
            {
                selected = candidate;
            }
        }

        return selected;
    }

    private static List<TextToken> Tokenize(string text)
    {
        var result = new List<TextToken>();
        void AddToken(int start, int end)
        {
            // NFKC plus invariant uppercasing lets compatibility forms and casing match, while
            // Start and Length stay in the original UTF-16 offsets.
            result.Add(new(start, end - start, text[start..end].Normalize(NormalizationForm.FormKC).ToUpperInvariant()));
        }

        var tokenStart = -1;
        var offset = 0;
        // Iterating runes keeps surrogate pairs whole; offset advances by each rune's UTF-16
        // length so token bounds index the string.
        foreach (var rune in text.EnumerateRunes())
        {
            var wordRune = PersonalDictionaryValidator.IsRuntimeWordRune(rune);
            if (wordRune && tokenStart < 0)
            {
                tokenStart = offset;
            }

            if (!wordRune && tokenStart >= 0)
            {
                AddToken(tokenStart, offset);
                tokenStart = -1;
            }

            offset += rune.Utf16SequenceLength;
        }

        // Flushes a token that runs to the end of the text.
        if (tokenStart >= 0)
        {
            AddToken(tokenStart, text.Length);
        }

        return result;
    }

    private sealed record CompiledEntry(PersonalDictionaryEntry Entry, string[] Tokens, IReadOnlyList<ReplacementTemplateSegment> TemplateSegments);

    private sealed record TextToken(int Start, int Length, string Normalized);

    private sealed record Match(int Start, int End, CompiledEntry Entry, int TokenLength);

    private sealed class TrieNode
    {
        /// <summary>
        /// Set to null by Freeze, after which GetOrAdd throws.
        /// </summary>
        private Dictionary<string, TrieNode> _mutableChildren = new(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, TrieNode> Children { get; private set; } = ImmutableDictionary<string, TrieNode>.Empty;
        public List<CompiledEntry> Terminals { get; } = new();

        public TrieNode GetOrAdd(string token)
        {
            var children = _mutableChildren ?? throw new InvalidOperationException("Trie is immutable.");
            if (!children.TryGetValue(token, out var node))
            {
                children[token] = node = new();
            }

            return node;
        }

        public void Freeze()
        {
            // Already frozen, so a second Freeze does nothing.
            if (_mutableChildren is null)
            {
                return;
            }

            foreach (var child in _mutableChildren.Values)
            {
                child.Freeze();
            }

            Children = _mutableChildren.ToImmutableDictionary(StringComparer.Ordinal);
            // Orders terminals newest first, with ties broken by ascending Id.
            Terminals.Sort((left, right) => right.Entry.UpdatedAtUtc.CompareTo(left.Entry.UpdatedAtUtc) is var time && time == 0 ? left.Entry.Id.CompareTo(right.Entry.Id) : time);
            _mutableChildren = null;
        }
    }
}
