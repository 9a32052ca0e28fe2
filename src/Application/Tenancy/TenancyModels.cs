using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>A tenant the user belongs to, as listed by <see cref="TenantService.ListForUserAsync"/>.</summary>
public sealed class TenantDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public TenantEntityType EntityType { get; set; }
    public DateTimeOffset? CreationCreditExpiresUtc { get; set; }
}

/// <summary>A tenant of the Companies screen with the current user's role in it.</summary>
public sealed class TenantMembershipDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public TenantEntityType EntityType { get; set; }
    public string? Nif { get; set; }
    public TenantUserRole Role { get; set; }
}

/// <summary>Tenant detail for the management view: the tenant's fields, its members and all its invites.</summary>
public sealed class TenantDetailView
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Nif { get; set; }
    public string? CompanyName { get; set; }
    public string? BusinessName { get; set; }
    public string? Address { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string CountryCode { get; set; } = "PT";
    public string? SoftwareCertificationNumber { get; set; }
    public string? SoftwareId { get; set; }
    public string? SoftwareVersion { get; set; }
    public IReadOnlyList<TenantUserItem> Users { get; set; } = Array.Empty<TenantUserItem>();
    public IReadOnlyList<TenantInviteItem> Invites { get; set; } = Array.Empty<TenantInviteItem>();
    public bool CanEdit { get; set; }
}

/// <summary>
/// Internal to this assembly and separate from EFaturaRecordState. Matched is 0 in both, but
/// Requested is 1 here while RequestOpen is 2 there.
/// </summary>
internal enum EFaturaPendingState
{
    Matched = 0,
    Requested = 1,
    Exempt = 2,
    Missing = 3,
}
