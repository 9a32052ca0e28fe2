/*
 * Read model for one row of the bank movement list, plus the page that wraps it. Each item
 * combines the source line (number, dates, amount, balance), AI classification fields, the source
 * file, any match to an invoice, and the linked financial account. BankMovementListPage pairs a
 * set of items with a separate Total.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.Invoices;

public sealed class BankMovementListItem
{
    public Guid Id { get; set; }
    public Guid InvoiceFileId { get; set; }
    public int LineNo { get; set; }
    /// <summary>
    /// Declared non-nullable but initialised with null!, so it stays null until the code that
    /// builds the item assigns it.
    /// </summary>
    public string Origin { get; set; } = null!;
    public string? MovType { get; set; }
    public DateTime? MovDate { get; set; }
    public DateTime? AmountDate { get; set; }
    public decimal? Amount { get; set; }
    public decimal? AccountBalance { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? AiTagsJson { get; set; }
    public string? AiCategory { get; set; }
    public string? AiNature { get; set; }
    public decimal? AiConfidence { get; set; }
    public string? ClassificationSource { get; set; }
    public string? ClassificationVersion { get; set; }
    public string SourceFileName { get; set; } = string.Empty;
    public string? SourceFileUrl { get; set; }
    public Guid? MatchId { get; set; }
    public Guid? MatchedInvoiceFileId { get; set; }
    public string? MatchedInvoiceNumber { get; set; }
    public decimal? AmountDifference { get; set; }
    public Guid? FinancialTransactionId { get; set; }
    public string? Direction { get; set; }
    public string? Nature { get; set; }
    public Guid? FinancialAccountId { get; set; }
    public string? FinancialAccountName { get; set; }
    public string? FinancialAccountType { get; set; }
    public bool SupportsReconciliation { get; set; } = true;
}

public sealed class BankMovementListPage
{
    public int Total { get; set; }
    /// <summary>
    /// Starts as an empty array, so an unfilled page exposes no items rather than a null list.
    /// </summary>
    public IReadOnlyList<BankMovementListItem> Items { get; set; } = Array.Empty<BankMovementListItem>();
}
