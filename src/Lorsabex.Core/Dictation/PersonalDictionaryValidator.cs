/*
 * Checks dictionary rules and entries and returns every problem as a field-keyed error list
 * instead of throwing, so a caller can report all issues at once. Replacement templates are
 * checked by parsing them with the supplied parser and then expanding the result against the
 * current clock and culture. Term rules get extra literal-text checks, and other rule kinds must
 * carry variants. Two normalizers turn spoken text into comparison keys: NormalizeSpokenForm keeps
 * word spacing as single spaces, while CreateRuntimeMatchKey keeps only word runes separated by
 * U+001F.
 */
using System.Text;
using System.Globalization;

namespace Lorsabex.Core.Dictation;

public static class PersonalDictionaryValidator
{
    public static IReadOnlyList<PersonalDictionaryValidationError> ValidateRule(
        PersonalDictionaryRule rule,
        IReplacementTemplateParser parser,
        Func<string, bool>? isKnownLanguage = null)
    {
        var errors = new List<PersonalDictionaryValidationError>();
        var replacement = rule.ReplacementTemplate ?? string.Empty;
        // The template is parsed even when it is too long, so a long, malformed template reports
        // both too_long and invalid_template.
        var parse = parser.Parse(replacement);
        // Length counts Unicode scalar values, so a character stored as a surrogate pair counts
        // once toward the 4000 limit.
        if (replacement.EnumerateRunes().Count() > 4000)
            errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "too_long",
                $"Replacement cannot exceed {4000} characters."));
        // Only a valid template is expanded; an empty template "" parses to zero segments, expands
        // to "" and is reported as empty.
        if (!parse.IsValid)
            errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "invalid_template",
                parse.Error ?? "Replacement template is invalid."));
        else if (parser.Expand(parse.Segments, DateTimeOffset.Now, System.Globalization.CultureInfo.CurrentCulture).Length == 0)
            errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "empty", "Replacement cannot be empty."));

        // A term must be non-blank literal text with no outer whitespace, no control characters,
        // at most 200 runes and no tokens; several errors can fire together, e.g. "" yields both
        // empty and empty_term.
        if (rule.EntryKind == PersonalDictionaryEntryKind.Term)
        {
            if (string.IsNullOrWhiteSpace(replacement))
                errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "empty_term", "Enter how the term should be written."));
            else if (!string.Equals(replacement, replacement.Trim(), StringComparison.Ordinal))
                errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "term_outer_whitespace", "A term cannot begin or end with whitespace."));
            // The text "{newline}" contains no control character, so such a template passes here
            // and is rejected by the literal-only check below instead.
            if (replacement.Any(char.IsControl))
                errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "term_control_character", "A term cannot contain line breaks or control characters."));
            if (replacement.EnumerateRunes().Count() > 200)
                errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "term_too_long",
                    $"A term cannot exceed {200} characters."));
            if (parse.IsValid && parse.Segments.Any(segment => segment.IsToken))
                errors.Add(new PersonalDictionaryValidationError("ReplacementTemplate", "term_must_be_literal", "A term must be literal text. Use a text expansion for dynamic tokens."));
        }
        else if (rule.Variants.Count == 0)
        {
            // Any rule kind other than Term must carry at least one variant.
            errors.Add(new PersonalDictionaryValidationError("Variants", "required", "Add at least one spoken variant."));
        }

        // The language check runs only when a non-blank code and a predicate are both given; a
        // blank code or a null predicate skips it.
        if (!string.IsNullOrWhiteSpace(rule.LanguageCode) && isKnownLanguage is not null && !isKnownLanguage(rule.LanguageCode))
            errors.Add(new PersonalDictionaryValidationError("LanguageCode", "unsupported", "Choose a supported transcription language."));
        return errors;
    }

    public static IReadOnlyList<PersonalDictionaryValidationError> Validate(
        PersonalDictionaryEntry entry,
        IReplacementTemplateParser parser,
        Func<string, bool>? isKnownLanguage = null)
    {
        var errors = new List<PersonalDictionaryValidationError>();
        // Trimming first means surrounding whitespace neither counts toward the 200-rune limit nor
        // hides a blank entry.
        var spoken = entry.SpokenForm?.Trim() ?? string.Empty;
        if (spoken.Length == 0)
        {
            errors.Add(new PersonalDictionaryValidationError(
                "SpokenForm", "required", "Enter the phrase Lorsabex should recognize."));
        }
        else
        {
            if (spoken.EnumerateRunes().Count() > 200)
                errors.Add(new PersonalDictionaryValidationError(
                    "SpokenForm", "too_long",
                    $"Spoken form cannot exceed {200} characters."));
            if (spoken.Any(char.IsControl))
                errors.Add(new PersonalDictionaryValidationError(
                    "SpokenForm", "control_character",
                    "Spoken form cannot contain line breaks or control characters."));
            // Rejects phrases made only of punctuation, symbols or spaces, e.g. "?!".
            if (!spoken.EnumerateRunes().Any(rune => Rune.IsLetterOrDigit(rune)))
                errors.Add(new PersonalDictionaryValidationError(
                    "SpokenForm", "no_word", "Spoken form must contain at least one letter or number."));
        }

        var replacement = entry.ReplacementTemplate ?? string.Empty;
        // Unlike in ValidateRule, the length check here runs before parsing, so too_long precedes
        // any template error in the list.
        if (replacement.EnumerateRunes().Count() > 4000)
            errors.Add(new PersonalDictionaryValidationError(
                "ReplacementTemplate", "too_long",
                $"Replacement cannot exceed {4000} characters."));
        var parse = parser.Parse(replacement);
        if (!parse.IsValid)
        {
            errors.Add(new PersonalDictionaryValidationError(
                "ReplacementTemplate", "invalid_template", parse.Error ?? "Replacement template is invalid."));
        }
        else if (parser.Expand(parse.Segments, DateTimeOffset.Now, CultureInfo.CurrentCulture).Length == 0)
        {
            errors.Add(new PersonalDictionaryValidationError(
                "ReplacementTemplate", "empty", "Replacement cannot be empty."));
        }

        if (!string.IsNullOrWhiteSpace(entry.LanguageCode) && isKnownLanguage is not null && !isKnownLanguage(entry.LanguageCode))
            errors.Add(new PersonalDictionaryValidationError(
                "LanguageCode", "unsupported", "Choose a supported transcription language."));

        return errors;
    }

    /// <summary>
    /// Trims, applies NFKC compatibility normalization, collapses whitespace runs to single spaces
    /// and upper-cases invariantly; for example "  ﬁle   Name " becomes "FILE NAME".
    /// </summary>
    public static string NormalizeSpokenForm(string value)
    {
        var normalized = value.Trim().Normalize(NormalizationForm.FormKC);
        return CollapseWhitespace(normalized).ToUpperInvariant();
    }

    /// <summary>
    /// Keeps only word runes, upper-cased, and puts U+001F between separate runs of them,
    /// discarding everything else; "Hi, there!" gives HI, U+001F, THERE and "a--b" gives A, U+001F,
    /// B, so punctuation and spacing differences map to the same key.
    /// </summary>
    public static string CreateRuntimeMatchKey(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var normalized = value.Normalize(NormalizationForm.FormKC);
        var builder = new StringBuilder(value.Length);
        // pendingSeparator is true while inside a word; a word rune that follows non-word runes,
        // with text already built, starts a new word and gets a separator first.
        var pendingSeparator = false;

        foreach (var rune in normalized.EnumerateRunes())
        {
            if (IsRuntimeWordRune(rune))
            {
                if (!pendingSeparator && builder.Length > 0)
                    builder.Append('\u001F');
                // Upper-casing goes through a string per rune because one rune may be two UTF-16
                // chars.
                builder.Append(rune.ToString().ToUpperInvariant());
                pendingSeparator = true;
            }
            else
            {
                pendingSeparator = false;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Combining marks and connector punctuation such as '_' count as part of a word, so an accent
    /// left uncomposed after NFKC, or a snake_case name, stays one word.
    /// </summary>
    internal static bool IsRuntimeWordRune(Rune rune)
    {
        var category = Rune.GetUnicodeCategory(rune);
        return Rune.IsLetterOrDigit(rune)
            || category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark
                or UnicodeCategory.ConnectorPunctuation;
    }

    /// <summary>
    /// Leading whitespace is dropped because a space is queued only once text exists, and trailing
    /// whitespace is dropped because a queued space is written only before the next non-space rune;
    /// "a \t b" becomes "a b".
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        var builder = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var rune in value.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace) builder.Append(' ');
            pendingSpace = false;
            builder.Append(rune.ToString());
        }
        return builder.ToString();
    }
}
