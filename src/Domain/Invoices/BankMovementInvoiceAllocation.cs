/*
 * Ties part of a movement's amount to one invoice file, with a status, an origin and audit stamps.
 */
using System;

namespace PririVel.Domain.Invoices;

public sealed class BankMovementInvoiceAllocation
{
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Both line ids are nullable, and the type itself does not require either one to be set.
    /// </summary>
    public Guid? DocumentLineId { get; set; }
    public Guid? StatementLineId { get; set; }
    public Guid InvoiceFileId { get; set; }
    public decimal AllocatedAmount { get; set; }
    public BankMovementMatchStatus Status { get; set; }
    public BankMovementMatchOrigin AllocationOrigin { get; set; } = BankMovementMatchOrigin.manual;
    public string? CreatedByUserId { get; set; }
    public string? UpdatedByUserId { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
