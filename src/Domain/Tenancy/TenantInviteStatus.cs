/*
 * Invite states with lowercase member names: pending, accepted, expired, or revoked.
 */
namespace PririVel.Domain.Tenancy;

public enum TenantInviteStatus
{
    pending,
    accepted,
    expired,
    revoked,
}
