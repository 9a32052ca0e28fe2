using Dapper;
using Microsoft.Extensions.Logging;
#pragma warning disable CA1031
using PririVel.Domain.BankMovements;
using PririVel.Domain.Exports;
#pragma warning restore CA1031

namespace PririVel.Domain.Invoices;

/// <summary>
/// An allocation that blocks reconciliation of an invoice, with the allocated amount taken as an
/// absolute value.
/// </summary>
public sealed record InvoiceReconciliationBlockingAllocation(Guid InvoiceFileId, decimal AllocatedAmountAbs);
