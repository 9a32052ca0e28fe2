/*
 * Links an accounting tenant to a client tenant, with a status that starts as Active unless set,
 * plus the capabilities the client granted.
 */
namespace PririVel.Domain.Tenancy;

public sealed class AccountingRelationship
{
    public required string Id { get; init; }
    public required string AccountingTenantId { get; init; }
    public required string ClientTenantId { get; init; }
    public AccountingRelationshipStatus Status { get; init; } = AccountingRelationshipStatus.Active;
    public DateTimeOffset CreatedUtc { get; init; }
    public AccountingCapability ClientGrantedCapabilities { get; init; }
}
