/*
 * Classifies transactions synchronously from two sources, bank-statement lines and invoice
 * documents, and returns the same classification result type for both.
 */
using PririVel.Application.BankMovements;

namespace PririVel.Abstractions.Application
{
    public interface ITransactionClassificationService
    {
        TransactionClassificationResult ClassifyBankStatementLine(
            BankStatementTransactionClassificationInput input);

        TransactionClassificationResult ClassifyInvoiceDocument(
            InvoiceTransactionClassificationInput input);
    }
}
