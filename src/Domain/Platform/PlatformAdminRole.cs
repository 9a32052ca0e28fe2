namespace PririVel.Domain.Platform;

// Mirrors the platform_admin_role Postgres enum (migration 045). Column order
// defines privilege: support (read-only) < administrator (management).
public enum PlatformAdminRole
{
    /// <summary>
    /// Support is 0, so an unset role defaults to the lesser privilege.
    /// </summary>
    Support,
    Administrator,
}
