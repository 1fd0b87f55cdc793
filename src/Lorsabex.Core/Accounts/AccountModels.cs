/*
 * Immutable records that carry account data: a directory of users, organizations and the records
 * linking them, entitlement evaluation results, and per-user identity, organization and access
 * snapshots.
 */
using System.Collections.Generic;

namespace Lorsabex.Core.Accounts;

public sealed record AccountDirectory(
    IReadOnlyList<UserAccount> Users,
    IReadOnlyList<OrganizationAccount> Organizations,
    IReadOnlyList<Membership> Memberships,
    IReadOnlyList<IdentityLink> IdentityLinks,
    IReadOnlyList<Subscription> Subscriptions,
    IReadOnlyList<EntitlementGrant> Entitlements,
    IReadOnlyList<ProvisioningConnection> ProvisioningConnections);

/// <summary>
/// Result for one organization; SubscriptionState and MembershipRole default to null when a caller
/// omits them.
/// </summary>
public sealed record EntitlementEvaluation(
    string OrganizationId,
    EntitlementDecision Decision,
    string Reason,
    IReadOnlyCollection<string> EffectiveEntitlements,
    SubscriptionState? SubscriptionState = null,
    OrganizationRole? MembershipRole = null);

public sealed record AccountAccessSnapshot(
    string UserId,
    string OrganizationId,
    bool IsSignedIn,
    EntitlementEvaluation EntitlementEvaluation);

/// <summary>
/// Only UserId is required; every other identity field defaults to null.
/// </summary>
public sealed record AccountIdentity(
    string UserId,
    string? Email = null,
    string? DisplayName = null,
    string? SubjectId = null,
    IdentityProviderType? ProviderType = null,
    string? TenantId = null);

/// <summary>
/// IsActive defaults to true and Role to null when not given.
/// </summary>
public sealed record AccountOrganization(
    string Id,
    string Name,
    OrganizationType Type,
    OrganizationRole? Role = null,
    bool IsActive = true);
