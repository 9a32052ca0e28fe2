/*
 * Plain data shapes for a statement ingestion: one request with tenant, user, source and statement
 * metadata plus a list of lines. Each line carries its raw values and optional AI classification
 * hints.
 */
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

/// <summary>
/// Currency defaults to "EUR" and Lines to an empty array, so neither is null on a new instance.
/// </summary>
public sealed class BankStatementIngestionRequest
{
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string? OriginalFileName { get; set; }
    public string Currency { get; set; } = "EUR";
    public string? StatementKind { get; set; }
    public decimal? StatementConfidence { get; set; }
    public string? AiModel { get; set; }
    public string? PromptVersion { get; set; }
    public string? AccountExternalRefHint { get; set; }
    public string? RawJson { get; set; }
    public IReadOnlyList<BankStatementIngestionLine> Lines { get; set; } = Array.Empty<BankStatementIngestionLine>();
}

/// <summary>
/// Every value except LineNo is nullable, so a partially read line can still be carried;
/// ReviewStatus stays null unless set.
/// </summary>
public sealed class BankStatementIngestionLine
{
    public int LineNo { get; set; }
    public string? Description { get; set; }
    public string? Origin { get; set; }
    public string? FinancialAccountExternalRef { get; set; }
    public string? MovType { get; set; }
    public DateTime? MovDate { get; set; }
    public DateTime? AmountDate { get; set; }
    public decimal? Amount { get; set; }
    public decimal? AccountBalance { get; set; }
    public string? RawJson { get; set; }
    public BankStatementLineReviewStatus? ReviewStatus { get; set; }
    public string? AiTagsJson { get; set; }
    public string? AiCategory { get; set; }
    public string? AiNature { get; set; }
    public decimal? AiConfidence { get; set; }
    public string? ClassificationSource { get; set; }
    public string? ClassificationVersion { get; set; }
}
