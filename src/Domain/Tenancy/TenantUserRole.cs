/*
 * Tenant user roles with lowercase names, numbered zero to five in declaration order.
 */
namespace PririVel.Domain.Tenancy;

public enum TenantUserRole
{
    superowner,
    owner,
    admin,
    user,
    manager,
    none,
}
