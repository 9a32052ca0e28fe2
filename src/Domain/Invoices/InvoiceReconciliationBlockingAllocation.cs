/*
 * Pairs a document id with an absolute allocated amount.
 */
namespace PririVel.Domain.Invoices;

public sealed record InvoiceReconciliationBlockingAllocation(Guid InvoiceFileId, decimal AllocatedAmountAbs);
