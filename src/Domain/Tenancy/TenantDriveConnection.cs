namespace PririVel.Domain.Tenancy;

/// <summary>
/// Represents the Google Drive root connection owner for one tenant.
/// </summary>
public sealed class TenantDriveConnection
{
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Null until the root folder has been created or linked.
    /// </summary>
    public string? RootFolderId { get; set; }
    public string RootFolderName { get; set; } = string.Empty;
    /// <summary>
    /// Tenant tax number used for the Drive folder.
    /// </summary>
    public string Nif { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
