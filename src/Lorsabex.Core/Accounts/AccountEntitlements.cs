/*
 * Enumerations for subscription state, entitlement kinds, and the allowed, sign-in or denied
 * outcome of an entitlement check.
 */
namespace Lorsabex.Core.Accounts;

public enum SubscriptionState { Trialing, Active, PastDue, GracePeriod, Suspended, Canceled }
public enum EntitlementKind { Feature, Seat, Usage, Plan }
public enum EntitlementDecision { Allowed, RequiresSignIn, Denied }
