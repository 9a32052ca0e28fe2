/*
 * Seven states of an accounting sponsorship; values follow declaration order from zero.
 */
namespace PririVel.Domain.Tenancy;

public enum AccountingSponsorshipStatus
{
    Requested,
    Scheduled,
    Active,
    Ended,
    Rejected,
    Withdrawn,
    Expired,
}
