/*
 * Declares organization kinds and the roles a member may hold in one.
 */
namespace Lorsabex.Core.Accounts;

public enum OrganizationType { Personal, Company }
public enum OrganizationRole { Owner, BillingAdmin, LicenseAdmin, ItAdmin, StandardUser }
