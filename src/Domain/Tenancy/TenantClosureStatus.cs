/*
 * Status of a closure: open, reactivated, or finalized, numbered zero to two.
 */
namespace PririVel.Domain.Tenancy;

public enum TenantClosureStatus
{
    Open,
    Reactivated,
    Finalized,
}
