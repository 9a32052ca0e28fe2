/*
 * Links one movement line to one invoice file, with match status, origin, amount difference and
 * creation or update stamps.
 */
using System;

namespace PririVel.Domain.Invoices;

public sealed class BankMovementMatch
{
    /// <summary>
    /// Id is nullable, so an instance can exist before it has an identifier.
    /// </summary>
    public Guid? Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public Guid DocumentLineId { get; set; }
    public Guid InvoiceFileId { get; set; }
    public BankMovementMatchStatus Status { get; set; }
    public BankMovementMatchOrigin MatchOrigin { get; set; } = BankMovementMatchOrigin.manual;
    public decimal AmountDifference { get; set; }
    public string? CreatedByUserId { get; set; }
    public string? UpdatedByUserId { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
