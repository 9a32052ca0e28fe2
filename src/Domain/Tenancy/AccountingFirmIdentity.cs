namespace PririVel.Domain.Tenancy
{
    /// <summary>Identidad mínima de una asesoría para mostrar en el contexto del cliente
    /// (nombre, titularidad y localización).</summary>
    public sealed record AccountingFirmIdentity(string Name, string? LegalName, string Nif,
        TenantEntityType EntityType, string? City, string? CountryCode, bool Verified);

    /// <summary>Una vinculación de asesoría DESDE EL LADO DEL CLIENTE: identidad de la firma
    /// + relación.</summary>
    public sealed record AccountingRelationshipDetail(AccountingRelationship Relationship, AccountingFirmIdentity Firm);
}
