namespace PririVel.Domain.Platform;

// Mirrors the accounting_firm_verification_status Postgres enum. requested =
// submitted, awaiting a platform-admin decision; verified unlocks the firm's
// department-wide alert targets; rejected/revoked end the flow; a restored
// request goes back to requested. Only verified is trusted.
public enum AccountingFirmVerificationStatus
{
    /// <summary>
    /// Requested is 0, so a default-initialized status is Requested, never Verified.
    /// </summary>
    Requested,
    Verified,
    Rejected,
    Revoked,
}
