/*
 * One invoice proposed for a bank movement, with its score, the reasons for it, and flags for
 * best, auto-match-eligible and NIF conflict.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.Invoices;

public sealed class BankMovementMatchCandidate
{
    public Guid InvoiceFileId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string? SupplierNif { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? PaymentDueDate { get; set; }
    public DateTime? ReconciliationReferenceDate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Currency falls back to EUR when it is not set.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public decimal Score { get; set; }
    /// <summary>
    /// Starts empty, so a new candidate has an empty reasons list rather than null.
    /// </summary>
    public List<string> Reasons { get; set; } = new();
    public bool IsBestCandidate { get; set; }
    public bool IsAutoMatchEligible { get; set; }
    public bool SupplierNifConflict { get; set; }
}
