/*
 * Tenant closure state: active, closing, or closed, numbered zero to two.
 */
namespace PririVel.Domain.Tenancy;

public enum TenantClosureState
{
    Active,
    Closing,
    Closed,
}
