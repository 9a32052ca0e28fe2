/*
 * Outcome enums for importing an e-Fatura file and for matching its records.
 */
namespace PririVel.Application.EFatura;

public enum EFaturaImportOutcomeStatus
{
    Imported = 0,
    PartiallyImported = 1,
    DuplicateFile = 2,
    InvalidFile = 3,
    Rejected = 4,
}

public enum EFaturaMatchImportOutcomeStatus
{
    Completed = 0,
    Failed = 1,
}
