/*
 * Wraps a live evidence store: saves pass straight through, while loads first ask a
 * reviewed-speech campaign index about the scope. With no index selection, loads come from the
 * live store, with reviewed-speech-corpus benchmarks hidden. With a selection, results are read
 * from the selected campaign's run directory only when its corpus hash is approved and the index
 * still names that campaign after the read; otherwise null is returned rather than live data.
 * Selections are cached per campaign scope and rechecked against the index on every load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Resolves the reviewed-speech campaign selected for the evidence scope.
/// </summary>
public sealed class IndexedReviewedSpeechProviderEvidenceStore : IProviderEvidenceStore
{
    private readonly IProviderEvidenceStore _live;
    private readonly JsonReviewedSpeechCampaignIndex _index;
    private readonly IReadOnlyList<string> _approvedCorpusSha256;
    /// <summary>
    /// One Lazy per key makes concurrent first loads share a single index read; entries are never
    /// removed, so staleness is handled by the recheck in SelectAsync.
    /// </summary>
    private readonly ConcurrentDictionary<
        ReviewedSpeechCampaignScope, Lazy<Task<CampaignSelection>>> _selections = new();

    public IndexedReviewedSpeechProviderEvidenceStore(
        IProviderEvidenceStore live,
        JsonReviewedSpeechCampaignIndex index,
        IReadOnlyList<string> approvedCorpusSha256)
    {
        _live = live;
        _index = index;
        _approvedCorpusSha256 = approvedCorpusSha256;
    }

    public Task SaveValidationAsync(
        ProviderEvidenceScope scope,
        ProviderValidationResult result,
        CancellationToken ct = default)
        => _live.SaveValidationAsync(scope, result, ct);

    public Task SaveBenchmarkAsync(
        ProviderBenchmarkResult result,
        CancellationToken ct = default)
        => _live.SaveBenchmarkAsync(result, ct);

    public async Task<ProviderValidationResult?> LoadValidationAsync(
        ProviderEvidenceScope scope,
        CancellationToken ct = default)
    {
        CampaignSelection selection = await SelectAsync(scope, ct).ConfigureAwait(false);
        // No index selection for this scope, so the live store answers unchanged.
        if (!selection.HadIndex)
        {
            return await _live.LoadValidationAsync(scope, ct).ConfigureAwait(false);
        }

        if (selection.Campaign is { } campaign &&
            IsApproved(campaign.CorpusSha256))
        {
            // Reads come from an archive store rooted at the campaign's run directory, not from
            // the live store.
            JsonProviderEvidenceStore archive = new(
                _index.GetRunDirectory(campaign.RunId));
            ProviderValidationResult? result = await archive
                .LoadValidationAsync(scope, ct)
                .ConfigureAwait(false);
            // Rechecking after the read drops a result whose campaign was replaced in the index
            // while the archive was being read.
            return await IsSelectionCurrentAsync(scope, campaign, ct).ConfigureAwait(false)
                ? result
                : null;
        }

        // An indexed scope whose campaign is missing or whose corpus is unapproved yields null; it
        // does not fall back to live evidence.
        return null;
    }

    public async Task<ProviderBenchmarkResult?> LoadBenchmarkAsync(
        ProviderEvidenceScope scope,
        CancellationToken ct = default)
    {
        CampaignSelection selection = await SelectAsync(scope, ct).ConfigureAwait(false);
        if (!selection.HadIndex)
        {
            ProviderBenchmarkResult? result = await _live.LoadBenchmarkAsync(
                scope,
                ct).ConfigureAwait(false);
            // Live benchmarks tagged reviewed-speech-corpus are hidden, so that kind of evidence
            // is served only through an approved, indexed campaign.
            return string.Equals(
                result?.CorrectnessEvidenceKind,
                "reviewed-speech-corpus",
                StringComparison.Ordinal)
                ? null
                : result;
        }

        if (selection.Campaign is { } campaign &&
            IsApproved(campaign.CorpusSha256))
        {
            JsonProviderEvidenceStore archive = new(
                _index.GetRunDirectory(campaign.RunId));
            ProviderBenchmarkResult? result = await archive
                .LoadBenchmarkAsync(scope, ct)
                .ConfigureAwait(false);
            // All four checks must hold: the selection is still current, a result exists, it is
            // reviewed-speech evidence, and its corpus hash equals the campaign's, compared
            // case-insensitively.
            return await IsSelectionCurrentAsync(scope, campaign, ct).ConfigureAwait(false)
                && result is not null
                && string.Equals(
                    result.CorrectnessEvidenceKind,
                    "reviewed-speech-corpus",
                    StringComparison.Ordinal)
                && string.Equals(
                    result.ReferenceCorpusSha256,
                    campaign.CorpusSha256,
                    StringComparison.OrdinalIgnoreCase)
                ? result
                : null;
        }

        return null;
    }

    /// <summary>
    /// Linear, case-insensitive scan; an empty approved list approves nothing.
    /// </summary>
    private bool IsApproved(string corpusHash)
        => _approvedCorpusSha256.Any(approved =>
            string.Equals(approved, corpusHash, StringComparison.OrdinalIgnoreCase));

    private async Task<CampaignSelection> SelectAsync(
        ProviderEvidenceScope scope,
        CancellationToken ct)
    {
        // Cancellation is checked before any cache entry is created.
        ct.ThrowIfCancellationRequested();
        ReviewedSpeechCampaignScope key =
            ReviewedSpeechCampaignScope.FromProvider(scope);
        // The shared load runs with CancellationToken.None; WaitAsync lets this caller stop
        // waiting without cancelling the load other callers depend on.
        CampaignSelection pinned = await _selections.GetOrAdd(
            key,
            _ => new Lazy<Task<CampaignSelection>>(
                () => LoadSelectionAsync(scope)))
            .Value
            .WaitAsync(ct)
            .ConfigureAwait(false);

        // If the index gained or lost a selection since caching, or the pinned campaign is no
        // longer current, this call sees an indexed scope with no campaign, so loads return null;
        // the cached entry itself is left unchanged.
        if (pinned.HadIndex !=
            _index.HasSelection(scope)
            || (pinned.Campaign is not null && !await IsSelectionCurrentAsync(
                scope,
                pinned.Campaign,
                ct).ConfigureAwait(false)))
        {
            return new CampaignSelection(
                HadIndex: true,
                Campaign: null);
        }

        return pinned;
    }

    /// <summary>
    /// Runs at most once per campaign scope, through the Lazy in SelectAsync.
    /// </summary>
    private async Task<CampaignSelection> LoadSelectionAsync(
        ProviderEvidenceScope scope)
    {
        if (!_index.HasSelection(scope))
        {
            return new CampaignSelection(
                HadIndex: false,
                Campaign: null);
        }

        // A null reference from the index still counts as indexed, giving HadIndex true with no
        // campaign.
        ReviewedSpeechCampaignReference? selected = await _index
            .LoadAsync(scope, CancellationToken.None)
            .ConfigureAwait(false);
        return new( HadIndex: true, Campaign: selected);
    }

    /// <summary>
    /// The index is loaded only when it reports a selection, and the loaded reference is compared
    /// with == against the pinned one.
    /// </summary>
    private async Task<bool> IsSelectionCurrentAsync(
        ProviderEvidenceScope scope,
        ReviewedSpeechCampaignReference selected,
        CancellationToken ct)
        => _index.HasSelection(scope)
            && await _index.LoadAsync(scope, ct).ConfigureAwait(false) == selected;

    /// <summary>
    /// HadIndex tells whether the index had a selection for the scope; Campaign is the reference it
    /// resolved to, possibly null.
    /// </summary>
    private sealed record CampaignSelection(
        bool HadIndex,
        ReviewedSpeechCampaignReference? Campaign);
}
