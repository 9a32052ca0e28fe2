/*
 * The result of taking in one uploaded bank statement: either accepted or one rejection reason.
 * The members and numbering match InvoiceUploadIngestionStatus.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Common.Files;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

public enum BankStatementUploadIntakeStatus
{
    Accepted = 0,
    RejectedInvalidFormat = 1,
    RejectedEmptyFile = 2,
    RejectedFileTooLarge = 3,
    RejectedQuotaExceeded = 4,
    RejectedDuplicateContent = 5,
}
