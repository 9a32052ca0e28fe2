/*
 * Outcome of a payment-match lookup: a status, the matched line or payment reference, who created
 * the match and when, and the candidate lines.
 */
namespace PririVel.Domain.Invoices;

public sealed class PaymentMatchResultDto
{
    /// <summary>
    /// Defaults are status "none" and scope "window" until assigned.
    /// </summary>
    public string Status { get; set; } = "none";
    public Guid? MatchedLineId { get; set; }
    public string? PaymentReference { get; set; }
    public string MatchScope { get; set; } = "window";
    public string? MatchOrigin { get; set; }
    public string? MatchCreatedByUserId { get; set; }
    public string? MatchCreatedByName { get; set; }
    public DateTimeOffset? MatchCreatedUtc { get; set; }
    public List<PaymentMatchCandidate> Candidates { get; set; } = new();
}
