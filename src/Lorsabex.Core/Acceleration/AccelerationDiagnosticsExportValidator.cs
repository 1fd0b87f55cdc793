/*
 * Checks the shape of a parsed acceleration diagnostics JSON export and throws
 * InvalidDataException at the first missing property or wrong value kind. Validate walks a fixed
 * list of properties at the top level and inside "acceleration", "acceleration.stateSummary" and
 * "environment". Require does each lookup and kind test, then returns the element so nested
 * objects can be checked next. Properties not listed are ignored, and items inside arrays are not
 * inspected.
 */
using System.Text.Json;

namespace Lorsabex.Core.Acceleration;

public static class AccelerationDiagnosticsExportValidator
{
    public static void Validate(JsonElement root)
    {
        // The root check must come first because TryGetProperty throws on a non-object element, so
        // Require may only be given objects.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Acceleration diagnostics export must be a JSON object.");
        }

        Require(root, "generatedAt", JsonValueKind.String);
        // Require has already proven these elements are objects, so the later nested Require calls
        // on them can use TryGetProperty.
        var acceleration = Require(root, "acceleration", JsonValueKind.Object);
        var hardware = Require(root, "environment", JsonValueKind.Object);
        Require(root, "policy", JsonValueKind.Object);
        Require(root, "runtimeComponents", JsonValueKind.Object);
        Require(root, "capabilities", JsonValueKind.Array);
        Require(root, "backendCandidates", JsonValueKind.Array);
        Require(root, "validationResults", JsonValueKind.Array);
        Require(root, "recentFailures", JsonValueKind.Array);
        Require(root, "featureFlags", JsonValueKind.Object);
        // Only presence is checked for preference, so a value of any kind passes, including JSON
        // null.
        if (!root.TryGetProperty("preference", out _))
        {
            throw new InvalidDataException("Acceleration diagnostics export is missing required property 'preference'.");
        }

        Require(acceleration, "requestedBackend", JsonValueKind.String);
        Require(acceleration, "selectedBackend", JsonValueKind.String);
        Require(acceleration, "activeBackend", JsonValueKind.String);
        // JsonValueKind has separate True and False kinds, so both are listed to accept any
        // boolean.
        Require(acceleration, "usedFallback", JsonValueKind.False, JsonValueKind.True);
        var stateSummary = Require(acceleration, "stateSummary", JsonValueKind.Object);
        Require(stateSummary, "requestedBackend", JsonValueKind.String);
        Require(stateSummary, "selectedBackend", JsonValueKind.String);
        Require(stateSummary, "activeBackend", JsonValueKind.String);
        Require(stateSummary, "validationState", JsonValueKind.String);
        Require(stateSummary, "validationEvidenceState", JsonValueKind.String);
        Require(stateSummary, "benchmarkEvidenceState", JsonValueKind.String);
        Require(stateSummary, "cpuBaselineState", JsonValueKind.String);
        Require(stateSummary, "speedProofState", JsonValueKind.String);
        Require(stateSummary, "fallbackState", JsonValueKind.String);
        Require(stateSummary, "cooldownState", JsonValueKind.String);
        Require(stateSummary, "activeModelApplicability", JsonValueKind.String);
        Require(hardware, "npuInventoryState", JsonValueKind.String);
        Require(hardware, "npus", JsonValueKind.Array);
    }

    private static JsonElement Require(
        JsonElement parent,
        string propertyName,
        params JsonValueKind[] allowedKinds)
    {
        if (!parent.TryGetProperty(propertyName, out var value))
        {
            throw new InvalidDataException($"Acceleration diagnostics export is missing required property '{propertyName}'.");
        }

        // The first matching kind returns the value; an empty allowedKinds list would make every
        // present property fail.
        foreach (var allowedKind in allowedKinds)
        {
            if (value.ValueKind == allowedKind)
            {
                return value;
            }
        }

        throw new InvalidDataException(
            $"Acceleration diagnostics export property '{propertyName}' has invalid kind '{value.ValueKind}'.");
    }
}
