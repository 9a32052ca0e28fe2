/*
 * Client activity kinds: document uploads, imports, matches and allocations, with their removals.
 */
namespace PririVel.Domain.Tenancy;

public enum AccountingClientActivityType
{
    DocumentUploaded,
    EFaturaImported,
    EFaturaDocumentMatched,
    EFaturaDocumentMatchRemoved,
    BankMovementAllocated,
    BankMovementAllocationRemoved,
}
