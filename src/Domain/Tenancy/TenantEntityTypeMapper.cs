/*
 * Converts the tenant's legal form to and from lowercase database strings, throwing on any value
 * without a mapping.
 */
namespace PririVel.Domain.Tenancy;

/// <summary>Maps the tenant's legal form to and from its database value.</summary>
public static class TenantEntityTypeMapper
{
    public static string ToDbValue(this TenantEntityType type) => type switch
    {
        TenantEntityType.Company => "company",
        TenantEntityType.SelfEmployed => "self_employed",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, $"TenantEntityType '{type}' has no defined database mapping.")
    };

    /// <summary>
    /// Input is trimmed and lowercased first, so " Company " reads as Company; null falls through
    /// to the throw.
    /// </summary>
    public static TenantEntityType FromDbValue(string value) => value?.Trim().ToLowerInvariant() switch
    {
        "company" => TenantEntityType.Company,
        "self_employed" => TenantEntityType.SelfEmployed,
        _ => throw new InvalidOperationException($"Unknown tenant entity type in database: '{value}'"),
    };
}
