/*
 * Kind of tenant entity: a company or a self-employed person.
 */
namespace PririVel.Domain.Tenancy;

public enum TenantEntityType
{
    Company,
    SelfEmployed,
}
