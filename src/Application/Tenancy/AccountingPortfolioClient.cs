using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>One client listed in an accounting firm's portfolio (#55): the relationship plus the
/// client tenant's identity, enriched from the tenant record.</summary>
public sealed record AccountingPortfolioClient(
    string RelationshipId,
    AccountingRelationshipStatus Status,
    string ClientTenantId,
    string Name,
    string? Nif);
