/*
 * Immutable value bundling an account identity with its organizations, an optional active
 * organization id and an optional expiry time.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorsabex.Core.Accounts;

/// <summary>
/// Record equality compares Organizations by reference, so two sessions with equal-content lists
/// are unequal.
/// </summary>
public sealed record AccountSession(
    AccountIdentity Identity,
    IReadOnlyList<AccountOrganization> Organizations,
    string? ActiveOrganizationId = null,
    DateTimeOffset? ExpiresAtUtc = null);
