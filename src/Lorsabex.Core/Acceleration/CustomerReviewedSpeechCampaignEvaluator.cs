/*
 * Decides whether a device may join a customer-reviewed speech campaign described in a policy, and
 * returns an eligibility flag with a short reason code. Evaluate runs a fixed sequence of gates
 * and returns a denial for the first one that fails: campaign presence and validity, expiry,
 * participation and privacy, power and idleness, free RAM, exact scope match, then a hashed
 * rollout bucket. IsValid checks the campaign's own fields against hard bounds before any context
 * value is consulted, so a malformed campaign reports invalid-campaign even if it has also
 * expired. The bucket depends only on campaign id and identity, so repeated calls give the same
 * rollout answer.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lorsabex.Core.Acceleration;

public sealed record CustomerReviewedSpeechCampaignContext
{
    public required DateTimeOffset NowUtc { get; init; }
    public required string AppVersion { get; init; }
    public required string ModelEngineId { get; init; }
    public required string ModelId { get; init; }
    public required string ModelArtifactVersion { get; init; }
    public required string ModelArtifactSha256 { get; init; }
    public required string GpuVendorId { get; init; }
    public required string GpuDeviceId { get; init; }
    public required string RolloutIdentity { get; init; }
    public required bool Participating { get; init; }
    public required bool PrivateMode { get; init; }
    public required bool OnAcPower { get; init; }
    public required bool BatterySaverEnabled { get; init; }
    public required bool Idle { get; init; }
    public required long AvailableRamBytes { get; init; }
}

public sealed record CustomerReviewedSpeechCampaignDecision(bool Eligible, string Reason);

public static class CustomerReviewedSpeechCampaignEvaluator
{
    /// <summary>
    /// IsValid checks provider ids against this list ordinally and case-sensitively, and rejects
    /// duplicates, so a valid campaign lists at most these three values.
    /// </summary>
    private static readonly string[] ProductionProviders = ["directml", "cuda", "vulkan"];

    public static CustomerReviewedSpeechCampaignDecision Evaluate(
        AccelerationCompatibilityPolicy trustedPolicy,
        CustomerReviewedSpeechCampaignContext context)
    {
        // The null-conditional access makes a null policy produce the same campaign-unavailable
        // denial as a policy with no campaign.
        var campaign = trustedPolicy?.CustomerReviewedSpeechCampaign;
        if (campaign is null)
        {
            return Deny("campaign-unavailable");
        }
        if (!IsValid(campaign))
        {
            return Deny("invalid-campaign");
        }
        if (context.NowUtc >= campaign.ExpiresAtUtc)
        {
            return Deny("campaign-expired");
        }
        if (!context.Participating)
        {
            return Deny("participation-required");
        }
        if (context.PrivateMode)
        {
            return Deny("private-mode");
        }
        if (!context.OnAcPower || context.BatterySaverEnabled)
        {
            return Deny("power-unavailable");
        }
        if (!context.Idle)
        {
            return Deny("app-busy");
        }
        if (context.AvailableRamBytes < campaign.MinimumAvailableRamBytes)
        {
            return Deny("memory-pressure");
        }
        // Each scope field must equal the campaign's value ignoring case, so an upper-case hex
        // artifact hash still matches a lower-case one.
        if (!Matches(campaign.AppVersion, context.AppVersion)
            || !Matches(campaign.ModelEngineId, context.ModelEngineId)
            || !Matches(campaign.ModelId, context.ModelId)
            || !Matches(campaign.ModelArtifactVersion, context.ModelArtifactVersion)
            || !Matches(campaign.ModelArtifactSha256, context.ModelArtifactSha256)
            || !Matches(campaign.GpuVendorId, context.GpuVendorId)
            || !Matches(campaign.GpuDeviceId, context.GpuDeviceId))
        {
            return Deny("scope-mismatch");
        }
        if (string.IsNullOrWhiteSpace(context.RolloutIdentity))
        {
            return Deny("rollout-identity-unavailable");
        }
        // Buckets run from 0 to 99, so RolloutPercentage 25 admits buckets 0 to 24, 0 admits
        // nobody and 100 admits everyone.
        if (CalculateBucket(campaign.CampaignId, context.RolloutIdentity) >= campaign.RolloutPercentage)
        {
            return Deny("outside-rollout");
        }
        return new CustomerReviewedSpeechCampaignDecision(true, "eligible");
    }

    public static bool IsValid(CustomerReviewedSpeechCampaignPolicy campaign)
    {
        // CampaignId must be 1 to 80 ASCII letters, digits, hyphens or underscores. The later
        // bounds cap the package at 16 MiB, duration at 60 to 1800 seconds, attempts at 1 to 3,
        // and the RAM floor at 1 to 64 GiB.
        return campaign.CampaignId is { Length: > 0 and <= 80 }
            && campaign.CampaignId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            && campaign.ExpiresAtUtc != default
            && IsSha256(campaign.CorpusSha256)
            && IsApprovedPackageUri(campaign.PackageUri)
            && IsSha256(campaign.PackageSha256)
            && campaign.PackageSizeBytes is >= 1 and <= 16L * 1024 * 1024
            && IsSha256(campaign.ModelArtifactSha256)
            && HasBoundedValue(campaign.AppVersion)
            && HasBoundedValue(campaign.ModelEngineId)
            && HasBoundedValue(campaign.ModelId)
            && HasBoundedValue(campaign.ModelArtifactVersion)
            && HasBoundedValue(campaign.GpuVendorId)
            && HasBoundedValue(campaign.GpuDeviceId)
            && campaign.ProviderIds is { Count: > 0 and <= 3 }
            && campaign.ProviderIds.All(provider => ProductionProviders.Contains(provider, StringComparer.Ordinal))
            && campaign.ProviderIds.Distinct(StringComparer.Ordinal).Count() == campaign.ProviderIds.Count
            && campaign.RolloutPercentage is >= 0 and <= 100
            && campaign.MaximumDurationSeconds is >= 60 and <= 1800
            && campaign.MaximumAttempts is >= 1 and <= 3
            && campaign.MinimumAvailableRamBytes is >= 1L * 1024 * 1024 * 1024 and <= 64L * 1024 * 1024 * 1024;
    }

    private static bool HasBoundedValue(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Length <= 128;
    }

    private static bool IsSha256(string value)
    {
        // Requires exactly 64 hex digits in either case, and a null value fails the pattern.
        return value is { Length: 64 } && value.All(static c =>
            c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');
    }

    private static bool IsApprovedPackageUri(Uri value)
    {
        return value is not null
            && value.IsAbsoluteUri
            && value.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(value.UserInfo)
            && string.IsNullOrEmpty(value.Fragment)
            && (value.Host.Equals("lorsabex.app", StringComparison.OrdinalIgnoreCase)
                || value.Host.EndsWith(".lorsabex.app", StringComparison.OrdinalIgnoreCase));
    }

    private static bool Matches(string expected, string actual)
    {
        return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    private static int CalculateBucket(string campaignId, string rolloutIdentity)
    {
        // The campaign id is part of the hashed input, so one identity falls into independent
        // buckets for different campaigns.
        var bytes = Encoding.UTF8.GetBytes(campaignId + ":" + rolloutIdentity);
        var hash = SHA256.HashData(bytes);
        // The first four hash bytes are read as a big-endian unsigned integer and reduced modulo
        // 100 to a value from 0 to 99, so the cast to int cannot overflow.
        return (int)(BinaryPrimitives.ReadUInt32BigEndian(hash) % 100);
    }

    private static CustomerReviewedSpeechCampaignDecision Deny(string reason)
    {
        return new CustomerReviewedSpeechCampaignDecision(false, reason);
    }
}
