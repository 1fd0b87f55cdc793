namespace Lorsabex.Core.Accounts;

/// <summary>
/// Load and Save are synchronous and exchange the whole directory at once.
/// </summary>
public interface IAccountDirectoryStore { AccountDirectory Load(); void Save(AccountDirectory directory); }
public interface IAccountSessionProvider { AccountSession GetSession(); }
/// <summary>
/// The directory is passed in explicitly rather than loaded inside the resolver.
/// </summary>
public interface IEntitlementResolver { EntitlementEvaluation Resolve(AccountDirectory directory, string organizationId, string userId); }
// Reads the subscription/license snapshot for the current organization and user.
// Returns null when no snapshot is available.
public interface IEntitlementClient { AccountAccessSnapshot? GetAccessSnapshot(); }
