/*
 * Raised for a duplicate NIF, which is kept in Nif, not in the message.
 */
namespace PririVel.Domain.Tenancy;

public sealed class TenantNifConflictException : InvalidOperationException
{
    public TenantNifConflictException(string nif)
        : base("NIF already exists.")
    {
        Nif = nif;
    }

    public string Nif { get; }
}
