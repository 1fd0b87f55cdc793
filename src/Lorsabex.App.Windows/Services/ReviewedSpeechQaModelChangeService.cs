/*
 * Turns a model change into a single outcome. RefineAsync first checks the model hash and the
 * installed path, then filters the approved corpus hashes. It then asks the orchestrator for a
 * family refinement for each corpus in turn. The outcome record carries a state of "skipped",
 * "failed", "passed" or "not-qualified", an optional provider id and a reason.
 */
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Qualifies a newly selected model against the approved reviewed-speech
/// corpora by running a family model refinement for each corpus and reporting
/// the first exact match. If no corpus is approved, nothing runs.
/// </summary>
internal static class ReviewedSpeechQaModelChangeService
 {
    /// <summary>
    /// A null approvedCorpusSha256 is treated as empty, and a cancelled token is thrown rather than
    /// turned into an outcome.
    /// </summary>
    internal static async Task<ReviewedSpeechQaModelChangeOutcome> RefineAsync(
        IAccelerationOrchestrator orchestrator,
        ModelMetadata model,
        string? modelPath,
        IReadOnlyList<string> approvedCorpusSha256,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(model);
        ct.ThrowIfCancellationRequested();
        // The file-level hash is preferred, and the metadata-level hash is used only when the
        // file-level one is null.
        var modelHash = model.File.Sha256 ?? model.Sha256;
        // The path may name either a file or a directory.
        if (!IsSha256(modelHash) || string.IsNullOrWhiteSpace(modelPath)
            || (!File.Exists(modelPath) && !Directory.Exists(modelPath)))
        {
            // Without the exact installed model there is nothing to refine.
            return new ReviewedSpeechQaModelChangeOutcome(
                "skipped", null, "The exact installed model artifact is unavailable.");
        }

        // Drops malformed hashes and merges duplicates that differ only in case, keeping the first
        // spelling and the original order. For example, one 64-hex hash given in both upper and
        // lower case, plus "xyz", leaves a single entry.
        var corpora = (approvedCorpusSha256 ?? Array.Empty<string>())
            .Where(IsSha256).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (corpora.Length == 0)
        {
            return new ReviewedSpeechQaModelChangeOutcome(
                "skipped", null, "Signed policy has no approved reviewed-speech corpus.");
        }

        // The first corpus that passes every check returns at once, and the remaining corpora are
        // never run.
        foreach (var corpusHash in corpora)
        {
            ct.ThrowIfCancellationRequested();
            ProviderFamilyModelRefinementResult attempt;
            try
            {
                attempt = await orchestrator.RunFamilyModelRefinementAsync(modelPath!, corpusHash, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of ct propagates. An OperationCanceledException raised while
                // ct is not cancelled goes to the next catch and yields "failed".
                throw;
            }
            catch (Exception exception)
            {
                // A refusal at any boundary is an honest, unqualified outcome.
                return new ReviewedSpeechQaModelChangeOutcome(
                    "failed", null, $"Family refinement could not run ({exception.GetType().Name}).");
            }

            // Checked again after the await, so a cancellation that arrives during refinement is
            // thrown instead of being judged.
            ct.ThrowIfCancellationRequested();
            // Only the exact requested corpus, exact engine/model/version, and
            // originally loaded model artifact are publishable refinement state.
            if (attempt.Passed
                && string.Equals(attempt.EngineId, model.EngineId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(attempt.ModelId, model.Id, StringComparison.OrdinalIgnoreCase)
                && string.Equals(attempt.ModelArtifactVersion, model.Version, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    attempt.SourceQualification?.ReferenceCorpusSha256,
                    corpusHash,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    attempt.ModelValidation?.ModelLoadProbe?.CacheKey?.ModelArtifactSha256,
                    modelHash,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new ReviewedSpeechQaModelChangeOutcome(
                    "passed",
                    attempt.SelectedProviderId,
                    "Bounded model refinement passed; exact-model reviewed-speech confirmation is still required.");
            }
        }
        // Reached only when every corpus ran without throwing and none matched. A single throwing
        // corpus ends the loop with "failed" instead.
        return new ReviewedSpeechQaModelChangeOutcome(
            "not-qualified",
            null,
            "No provider qualified for this model from the approved execution-family evidence.");
    }

    /// <summary>
    /// A null value fails the pattern. The result is true only for exactly 64 ASCII hex characters
    /// in either case, so 63 characters or a "g" give false.
    /// </summary>
    private static bool IsSha256(string value)
        => value is { Length: 64 } && value.All(ch => char.IsAsciiHexDigit(ch));
}

internal sealed record ReviewedSpeechQaModelChangeOutcome(string State, string? ProviderId, string Reason);
