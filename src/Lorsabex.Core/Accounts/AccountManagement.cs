/*
 * Declares the enums and immutable records that describe accounts: memberships in organizations,
 * links to external identity providers, subscriptions, entitlement grants and provisioning
 * connections. The records carry data only and, being records, compare by value, so two instances
 * with equal fields are equal.
 */
namespace Lorsabex.Core.Accounts;

public enum UserKind { Human, ServiceAccount }
public enum AccountStatus { Active, Suspended, Disabled }
public enum OrganizationKind { Personal, Professional }
public enum IdentityProviderType
{
    LocalPassword,
    SessionAdapter,
    MicrosoftEntra,
    AppleSignIn,
    OpenIdConnect,
    Saml,
    Ldap,
    ActiveDirectory,
    GoogleWorkspace,
    Scim,
    GithubEnterprise,
    GoDaddy
}
public enum DirectoryProvisioningEvent
{
    UserCreated,
    UserUpdated,
    UserDisabled,
    GroupCreated,
    GroupUpdated,
    GroupMembershipChanged,
    ConnectorDegraded,
    ConnectorRecovered,
    ConnectorCertificateRotationRequired,
    ConnectorCertificateRotationOverdue,
    ConnectorCapabilityUpdated,
    ConnectorKeyCustodyUpdated
}

/// <summary>
/// Status defaults to Active, so a membership built without it counts as active.
/// </summary>
public sealed record Membership(
    string UserId,
    string OrganizationId,
    OrganizationRole Role,
    AccountStatus Status = AccountStatus.Active);

public sealed record IdentityLink(
    string UserId,
    IdentityProviderType ProviderType,
    string SubjectId,
    string? TenantId = null);

public sealed record Subscription(
    string OrganizationId,
    string Provider,
    string ProviderSubscriptionId,
    string PlanId,
    SubscriptionState State,
    DateTimeOffset EffectiveFromUtc,
    DateTimeOffset? EffectiveUntilUtc = null);

/// <summary>
/// Only the organization, kind and key are required; IsAllowed defaults to true, and Quantity and
/// both effective times default to null.
/// </summary>
public sealed record EntitlementGrant(
    string OrganizationId,
    EntitlementKind Kind,
    string Key,
    bool IsAllowed = true,
    int? Quantity = null,
    DateTimeOffset? EffectiveFromUtc = null,
    DateTimeOffset? EffectiveUntilUtc = null);

/// <summary>
/// IsEnabled must be given, while ExternalTenantId and ScimEndpoint default to null.
/// </summary>
public sealed record ProvisioningConnection(
    string OrganizationId,
    IdentityProviderType ProviderType,
    bool IsEnabled,
    string? ExternalTenantId = null,
    string? ScimEndpoint = null);
