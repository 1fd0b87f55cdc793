namespace Lorsabex.Core.Accounts;

public enum OrganizationType { Personal, Company }
public enum AccountStatus { Active, Suspended, Closed }
public enum IdentityProviderType { Password, Passwordless, Oidc, Saml, MicrosoftEntraId }
public enum OrganizationRole { Owner, BillingAdmin, LicenseAdmin, ItAdmin, StandardUser }
