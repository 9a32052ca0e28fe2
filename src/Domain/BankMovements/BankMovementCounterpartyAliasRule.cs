/*
 * Mutable counterparty alias rule: a pattern and its normalized form mapped to display and
 * canonical names, with an optional supplier tax id, an operation type and suggestions.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankMovementCounterpartyAliasRule
{
    public Guid? Id { get; set; }
    public string? TenantId { get; set; }
    public string Pattern { get; set; } = string.Empty;
    public string NormalizedPattern { get; set; } = string.Empty;
    public string DisplayCounterparty { get; set; } = string.Empty;
    public string CanonicalCounterparty { get; set; } = string.Empty;
    public string? SupplierNif { get; set; }
    public string? SupplierNifNormalized { get; set; }
    public string? OperationType { get; set; }
    public string? SuggestedCategory { get; set; }
    public string[]? SuggestedTags { get; set; }
    /// <summary>
    /// Defaults are match type "exact", priority 100, confidence 1 and active.
    /// </summary>
    public string MatchType { get; set; } = "exact";
    public int Priority { get; set; } = 100;
    public decimal Confidence { get; set; } = 1.0000m;
    public bool IsActive { get; set; } = true;
    public bool IsGlobal { get; set; }
    public DateTimeOffset? CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
}
