/*
 * Describes one document considered as a match for an e-Fatura row: its extracted invoice fields,
 * a decimal score and flags for ranking.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentMatchCandidate
{
    public required Guid DocumentFileId { get; init; }
    public string? DocumentNumber { get; init; }
    public string? SupplierName { get; init; }
    public string? SupplierNif { get; init; }
    public string? Atcud { get; init; }
    public DateTime? IssueDate { get; init; }
    public decimal? TotalAmount { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// Score and both flags are required, so the builder of a candidate must decide all three;
    /// Reasons carries the text that backs them.
    /// </summary>
    public required decimal Score { get; init; }
    public required bool IsBestCandidate { get; init; }
    public required bool IsAutoMatchEligible { get; init; }
    public required IReadOnlyList<string> Reasons { get; init; }
}
