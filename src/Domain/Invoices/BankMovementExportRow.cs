/*
 * Flat row for exporting a bank movement. Every value except Description is nullable, so a row can
 * carry a movement that has no matched invoice, account or classification.
 */
using System;

namespace PririVel.Domain.Invoices;

public sealed class BankMovementExportRow
{
    public DateTime? MovDate { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal? Amount { get; set; }
    public DateTime? AmountDate { get; set; }
    public decimal? AccountBalance { get; set; }
    /// <summary>
    /// Left null when the row has no matched invoice file.
    /// </summary>
    public Guid? MatchedInvoiceFileId { get; set; }
    public string? MatchedInvoiceFileUrl { get; set; }
    public string? MatchedInvoicePreferredFileUrl { get; set; }
    public string? Direction { get; set; }
    public string? Nature { get; set; }
    public string? ClassificationCategory { get; set; }
    public string? AccountName { get; set; }
    public string? AccountType { get; set; }
}
