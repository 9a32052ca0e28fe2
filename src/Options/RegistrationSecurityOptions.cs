/*
 * Registration email checks. Every flag starts false, DnsLookupTimeoutMs starts at zero and the
 * three domain lists stay null unless set.
 */
namespace PririVel.Options;

public sealed class RegistrationSecurityOptions
{
    public bool BlockDisposableEmails { get; set; }
    public bool ValidateMxRecords { get; set; }
    public bool BlockDomainsWithoutMx { get; set; }
    public int DnsLookupTimeoutMs { get; set; }
    public List<string>? BlockedEmailDomains { get; set; }
    public List<string>? AllowedEmailDomains { get; set; }
    public List<string>? FreeEmailDomains { get; set; }
}
