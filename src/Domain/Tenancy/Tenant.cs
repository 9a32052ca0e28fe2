/*
 * Mutable tenant profile holding identity, entity type, tax number, company and address details,
 * software certification data and timestamps; the id and name default to empty strings rather than
 * null.
 */
namespace PririVel.Domain.Tenancy;

public sealed class Tenant
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public TenantEntityType EntityType { get; set; }
    public string? Nif { get; set; }
    public string? CompanyName { get; set; }
    public string? BusinessName { get; set; }
    public string? Address { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? CountryCode { get; set; }
    public string? SoftwareCertificationNumber { get; set; }
    public string? SoftwareId { get; set; }
    public string? SoftwareVersion { get; set; }
    public DateTimeOffset? CreationCreditExpiresUtc { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
