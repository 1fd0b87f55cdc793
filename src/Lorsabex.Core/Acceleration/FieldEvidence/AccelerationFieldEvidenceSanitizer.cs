/*
 * Redacts privacy-sensitive content from field-evidence JSON or plain text and produces a report
 * of what was found. SanitizeJson walks the parsed tree: it blanks forbidden property names and
 * runs every string value through a fixed chain of regex replacements. It then scans the
 * serialized output again with the same patterns. Each replacement adds a redacted "warning"
 * finding. Each leftover match adds an unredacted "critical" finding, and the report passes only
 * when no unredacted finding exists. Merge combines several reports under the same pass rule.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Lorsabex.Core.Acceleration.FieldEvidence;

public sealed partial class AccelerationFieldEvidenceSanitizer
{
    /// <summary>
    /// Web defaults give camelCase names; indentation puts the serialized output on multiple lines,
    /// which the start-of-line environment pattern relies on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public AccelerationFieldSanitizationResult SanitizeJson(string json)
    {
        // Null, empty or whitespace input throws before parsing; a literal "null" document parses
        // to no root and throws the JsonException below.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        var root = JsonNode.Parse(json)
            ?? throw new JsonException("Evidence JSON has no root value.");
        var findings = new List<AccelerationFieldSanitizerFinding>();
        var redactions = 0;
        // Mutates the parsed tree in place, so the serialized tree on the next line already holds
        // every replacement.
        Sanitize(root, "$", findings, ref redactions);
        var sanitized = root.ToJsonString(JsonOptions);
        // The residual scan runs over the whole serialized document, so all residual findings
        // carry the root path "$" rather than the path of the offending value.
        AddResidualFindings(sanitized, "$", findings);
        return new AccelerationFieldSanitizationResult(sanitized, BuildReport(findings, redactions));
    }

    public AccelerationFieldSanitizationResult SanitizeText(string text, string path = "$.log")
    {
        var findings = new List<AccelerationFieldSanitizerFinding>();
        var redactions = 0;
        // A null text is treated as empty, which matches nothing and yields a passing report with
        // zero redactions.
        var sanitized = SanitizeValue(text ?? string.Empty, path, findings, ref redactions);
        AddResidualFindings(sanitized, path, findings);
        return new AccelerationFieldSanitizationResult(sanitized, BuildReport(findings, redactions));
    }

    /// <summary>
    /// Findings are concatenated in argument order and counts summed; Passed is recomputed, so one
    /// unredacted finding in any input fails the merged report, and an empty argument list passes
    /// with zero redactions.
    /// </summary>
    public static AccelerationFieldSanitizerReport Merge(
        params AccelerationFieldSanitizerReport[] reports)
    {
        var findings = new List<AccelerationFieldSanitizerFinding>();
        var redactions = 0;
        foreach (var report in reports)
        {
            findings.AddRange(report.Findings);
            redactions += report.RedactionCount;
        }

        return BuildReport(findings, redactions);
    }

    private static void Sanitize(
        JsonNode node,
        string path,
        ICollection<AccelerationFieldSanitizerFinding> findings,
        ref int redactions)
    {
        switch (node)
        {
            case JsonObject obj:
                // Iterates a snapshot because a forbidden key's value is reassigned while looping.
                foreach (var property in obj.ToList())
                {
                    var valuePath = $"{path}.{property.Key}";
                    if (IsForbiddenProperty(property.Key))
                    {
                        // The whole value is replaced, even an object or array, and is not
                        // descended into; for example, "transcript": {"a": "x"} becomes
                        // "transcript": "[redacted]".
                        obj[property.Key] = "[redacted]";
                        redactions++;
                        findings.Add(Finding(
                            "FIELD-PRIVACY-FORBIDDEN-PROPERTY",
                            "warning",
                            valuePath,
                            $"Potentially sensitive property '{property.Key}' was redacted.",
                            true));
                        continue;
                    }

                    if (property.Value is not null)
                    {
                        Sanitize(property.Value, valuePath, findings, ref redactions);
                    }
                }
                break;
            case JsonArray array:
                for (var index = 0; index < array.Count; index++)
                {
                    if (array[index] is not null)
                    {
                        Sanitize(array[index]!, $"{path}[{index}]", findings, ref redactions);
                    }
                }
                break;
            // Only string values are rewritten; numbers, booleans and nulls pass through
            // unchanged.
            case JsonValue value when value.TryGetValue<string>(out var text):
                value.ReplaceWith(SanitizeValue(text, path, findings, ref redactions));
                break;
        }
    }

    /// <summary>
    /// Order matters: the user-profile pattern runs before the general absolute-path pattern, so
    /// "C:\Users\ann\x.log" becomes "[user-profile-path]" rather than "[local-path]". The
    /// absolute-path pattern consumes to the end of the line or quote, so later patterns never see
    /// that text.
    /// </summary>
    private static string SanitizeValue(
        string value,
        string path,
        ICollection<AccelerationFieldSanitizerFinding> findings,
        ref int redactions)
    {
        var sanitized = value;
        sanitized = Replace(
            sanitized, UserProfilePathRegex(), "[user-profile-path]",
            "FIELD-PRIVACY-USER-PATH", "A user profile path was redacted.",
            path, findings, ref redactions);
        sanitized = Replace(
            sanitized, AbsolutePathRegex(), "[local-path]",
            "FIELD-PRIVACY-LOCAL-PATH", "A local absolute path was redacted.",
            path, findings, ref redactions);
        sanitized = Replace(
            sanitized, TokenRegex(), "$1[redacted]",
            "FIELD-PRIVACY-SECRET", "A potential access token or secret was redacted.",
            path, findings, ref redactions);
        sanitized = Replace(
            sanitized, AudioPathRegex(), "[audio-reference-redacted]",
            "FIELD-PRIVACY-AUDIO", "An audio-file reference was redacted.",
            path, findings, ref redactions);
        sanitized = Replace(
            sanitized, TranscriptPayloadRegex(), "$1[transcript-redacted]",
            "FIELD-PRIVACY-TRANSCRIPT", "A transcript payload was redacted.",
            path, findings, ref redactions);
        sanitized = Replace(
            sanitized, MachineNameRegex(), "$1[machine-name-redacted]",
            "FIELD-PRIVACY-MACHINE-NAME", "A machine-name value was redacted.",
            path, findings, ref redactions);
        sanitized = Replace(
            sanitized, EmailRegex(), "[email-redacted]",
            "FIELD-PRIVACY-EMAIL", "An email address was redacted.",
            path, findings, ref redactions);
        sanitized = Replace(
            sanitized, EnvironmentVariableRegex(), "$1=[environment-value-redacted]",
            "FIELD-PRIVACY-ENVIRONMENT", "An environment-variable value was redacted.",
            path, findings, ref redactions);
        return sanitized;
    }

    /// <summary>
    /// Re-running the redaction patterns on their own output checks that nothing slipped through.
    /// Matches containing a placeholder such as "[redacted]" or "-redacted]" are ignored, and each
    /// pattern adds at most one finding.
    /// </summary>
    private static void AddResidualFindings(
        string value,
        string path,
        ICollection<AccelerationFieldSanitizerFinding> findings)
    {
        foreach (var (regex, id, message) in SensitivePatterns())
        {
            if (regex.Matches(value).Cast<Match>().Any(match =>
                !match.Value.Contains("[redacted]", StringComparison.OrdinalIgnoreCase) &&
                !match.Value.Contains("-redacted]", StringComparison.OrdinalIgnoreCase)))
            {
                findings.Add(Finding(
                    id,
                    "critical",
                    path,
                    message,
                    false));
            }
        }
    }

    private static IEnumerable<(Regex Regex, string Id, string Message)> SensitivePatterns()
    {
        yield return (UserProfilePathRegex(), "FIELD-PRIVACY-RESIDUAL-USER-PATH", "An unredacted user profile path remains.");
        yield return (AbsolutePathRegex(), "FIELD-PRIVACY-RESIDUAL-LOCAL-PATH", "An unredacted local path remains.");
        yield return (TokenRegex(), "FIELD-PRIVACY-RESIDUAL-SECRET", "An unredacted secret remains.");
        yield return (AudioPathRegex(), "FIELD-PRIVACY-RESIDUAL-AUDIO", "An unredacted audio reference remains.");
        yield return (TranscriptPayloadRegex(), "FIELD-PRIVACY-RESIDUAL-TRANSCRIPT", "An unredacted transcript payload remains.");
        yield return (MachineNameRegex(), "FIELD-PRIVACY-RESIDUAL-MACHINE-NAME", "An unredacted machine name remains.");
        yield return (EmailRegex(), "FIELD-PRIVACY-RESIDUAL-EMAIL", "An unredacted email address remains.");
        yield return (EnvironmentVariableRegex(), "FIELD-PRIVACY-RESIDUAL-ENVIRONMENT", "An unredacted environment-variable value remains.");
    }

    /// <summary>
    /// Separators are written as one or more backslashes so the pattern also matches the doubled
    /// backslashes of JSON-escaped output in the residual scan.
    /// </summary>
    [GeneratedRegex(@"(?i)\b[A-Z]:(?:\\)+Users(?:\\)+[^\\\s""']+(?:(?:\\)+[^\s""']*)?")]
    private static partial Regex UserProfilePathRegex();

    /// <summary>
    /// Paths under C:\Windows\System32 are exempt only when System32 is followed by a backslash or
    /// the end of the input.
    /// </summary>
    [GeneratedRegex(@"(?i)\b[A-Z]:(?!(?:\\)+Windows(?:\\)+System32(?:\\|$))(?:\\)+[^\r\n""']+")]
    private static partial Regex AbsolutePathRegex();

    /// <summary>
    /// Group 1 keeps the key prefix in the replacement; the value must be at least 12 characters,
    /// so "api_key=abcdefghijkl" becomes "api_key=[redacted]" while "api_key=short" is left alone.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(authorization\s*[:=]\s*(?:bearer\s+)?|api[_-]?key\s*[:=]\s*|access[_-]?token\s*[:=]\s*)[A-Za-z0-9._~+/=-]{12,}")]
    private static partial Regex TokenRegex();

    [GeneratedRegex(@"(?i)\b[^\s""']+\.(?:wav|mp3|m4a|flac|ogg|aac)\b")]
    private static partial Regex AudioPathRegex();

    /// <summary>
    /// The negative lookahead stops an existing placeholder from matching again; a value needs at
    /// least three characters, so "transcript: hi" is kept.
    /// </summary>
    [GeneratedRegex(@"(?im)\b((?:final[_ -]?transcript|transcript(?:text|payload)?|recognized[_ -]?text)\s*[:=]\s*[""']?)(?!\[transcript-redacted\])[^""'\r\n]{3,}")]
    private static partial Regex TranscriptPayloadRegex();

    /// <summary>
    /// The value must start alphanumeric and be at least three characters long: "hostname=ab" is
    /// kept, but "hostname=box01" becomes "hostname=[machine-name-redacted]".
    /// </summary>
    [GeneratedRegex(@"(?im)\b((?:machine[_ -]?name|computername|host(?:name)?)\s*[:=]\s*[""']?)(?!\[machine-name-redacted\])[A-Za-z0-9][A-Za-z0-9._-]{2,}")]
    private static partial Regex MachineNameRegex();

    [GeneratedRegex(@"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b")]
    private static partial Regex EmailRegex();

    /// <summary>
    /// The match covers the whole line, including leading spaces: "  TEMP = [local-path]" becomes
    /// "TEMP=[environment-value-redacted]".
    /// </summary>
    [GeneratedRegex(@"(?im)^\s*(PATH|USERPROFILE|USERNAME|COMPUTERNAME|TEMP|TMP|APPDATA|LOCALAPPDATA|ONEDRIVE|HOMEDRIVE|HOMEPATH)\s*=(?!\[environment-value-redacted\]).+$")]
    private static partial Regex EnvironmentVariableRegex();

    private static string Replace(
        string value,
        Regex regex,
        string replacement,
        string id,
        string message,
        string path,
        ICollection<AccelerationFieldSanitizerFinding> findings,
        ref int redactions)
    {
        // The early return skips adding a finding for patterns that do not match.
        if (!regex.IsMatch(value))
        {
            return value;
        }

        // Redactions count individual matches, but only one finding is recorded per pattern per
        // string; for example, two emails in one value add 2 redactions and 1 finding.
        redactions += regex.Matches(value).Count;
        findings.Add(Finding(id, "warning", path, message, true));
        return regex.Replace(value, replacement);
    }

    /// <summary>
    /// Keys match case-insensitively and exactly, so "USERNAME" is forbidden but "userNameHint" is
    /// not.
    /// </summary>
    private static bool IsForbiddenProperty(string propertyName) =>
        propertyName.Equals("transcript", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("transcriptText", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("audioData", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("audioPayload", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("environmentVariables", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("accessToken", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("refreshToken", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("machineName", StringComparison.OrdinalIgnoreCase) ||
        propertyName.Equals("userName", StringComparison.OrdinalIgnoreCase);

    private static AccelerationFieldSanitizerReport BuildReport(
        IReadOnlyCollection<AccelerationFieldSanitizerFinding> findings,
        int redactions) =>
        new()
        {
            SanitizerVersion = "2",
            Passed = findings.All(finding => finding.Redacted),
            ScannedAtUtc = DateTimeOffset.UtcNow,
            RedactionCount = redactions,
            AudioIncluded = false,
            TranscriptsIncluded = false,
            Findings = [.. findings]
        };

    private static AccelerationFieldSanitizerFinding Finding(
        string id,
        string severity,
        string path,
        string message,
        bool redacted) =>
        new()
        {
            Id = id,
            Severity = severity,
            Path = path,
            Message = message,
            Redacted = redacted
        };
}
