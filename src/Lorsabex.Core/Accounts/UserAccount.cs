namespace Lorsabex.Core.Accounts;

public sealed record UserAccount(
    string Id,
    string Email,
    string? DisplayName = null,
    UserKind Kind = UserKind.Human,
    AccountStatus Status = AccountStatus.Active);

public sealed record OrganizationAccount(
    string Id,
    string Name,
    OrganizationKind Kind,
    AccountStatus Status = AccountStatus.Active);
