namespace PririVel.Domain.Security;

// Closed vocabulary for the email risk reason code, shared by all three
// classification paths and the registration_attempts audit log. Never
// reorder or remove members: new reasons are appended at the end.
public enum RegistrationRiskReason
{
    // Email matched no policy rule (`is_email_allowed` validity path).
    InvalidEmailFormat = 0,
    /// <summary>
    /// The explicit numbers are the persisted codes, and the next reason takes 8.
    /// </summary>
    DisposableDomain = 1,
    BlockedDomain = 2,
    DomainWithoutMx = 3,
    UnknownDnsFailure = 4,
    AllowedFreeProvider = 5,
    AllowedBusinessDomain = 6,
    AllowedConfiguredDomain = 7,
}
