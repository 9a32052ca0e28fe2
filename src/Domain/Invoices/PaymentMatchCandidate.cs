/*
 * One statement line offered as a possible payment match, carrying the line's dates, description,
 * amount and pricing fields, plus a score, best and exact flags and reason texts explaining its
 * ranking.
 */
namespace PririVel.Domain.Invoices;

public sealed class PaymentMatchCandidate
{
    public Guid Id { get; set; }
    public Guid? LegacyDocumentLineId { get; set; }
    public Guid StatementFileId { get; set; }
    public int LineNo { get; set; }
    public string StatementName { get; set; } = string.Empty;
    public DateTime? MovDate { get; set; }
    public DateTime? AmountDate { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? Origin { get; set; }
    public string? MovType { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? VatRate { get; set; }
    public decimal Amount { get; set; }
    public decimal? AccountBalance { get; set; }
    /// <summary>
    /// Defaults to EUR when not set.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public decimal Score { get; set; }
    public bool IsBestCandidate { get; set; }
    public bool IsExactMatch { get; set; }
    /// <summary>
    /// Starts empty, so reasons can be appended without a null check.
    /// </summary>
    public List<string> Reasons { get; set; } = new();
}
