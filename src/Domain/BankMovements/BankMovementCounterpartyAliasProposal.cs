/*
 * Mutable record of a suggested counterparty alias tied to the import and line it came from. It
 * holds the pattern, names, suggested category and tags, a confidence, and review fields.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankMovementCounterpartyAliasProposal
{
    public Guid? Id { get; set; }
    public string? TenantId { get; set; }
    public bool IsGlobal { get; set; }
    public Guid SourceImportId { get; set; }
    public int SourceLineNo { get; set; }
    public string Pattern { get; set; } = string.Empty;
    public string NormalizedPattern { get; set; } = string.Empty;
    public string DisplayCounterparty { get; set; } = string.Empty;
    public string CanonicalCounterparty { get; set; } = string.Empty;
    public string? OperationType { get; set; }
    public string? SuggestedCategory { get; set; }
    public string[]? SuggestedTags { get; set; }
    public decimal Confidence { get; set; }
    /// <summary>
    /// Review status is a free string that starts as "pending"; the reviewer, time, notes and
    /// resolved rule id stay null until they are set.
    /// </summary>
    public string ReviewStatus { get; set; } = "pending";
    public string? ReviewedByUserId { get; set; }
    public DateTimeOffset? ReviewedUtc { get; set; }
    public string? ReviewNotes { get; set; }
    public Guid? ResolvedAliasRuleId { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
