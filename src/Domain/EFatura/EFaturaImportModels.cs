/*
 * Import and row parse outcomes. @partial declares the member named partial, so ToString yields
 * partial.
 */
namespace PririVel.Domain.EFatura;

public enum EFaturaImportStatus
{
    completed = 0,
    @partial = 1,
    failed = 2,
}

public enum EFaturaRowParseStatus
{
    accepted = 0,
    rejected = 1,
}
