/*
 * Possible states of an accounting relationship; values follow declaration order from zero.
 */
namespace PririVel.Domain.Tenancy;

public enum AccountingRelationshipStatus
{
    Pending,
    Active,
    Suspended,
    Revoked,
    Rejected,
}
