/*
 * Request and result shapes for enriching statement lines. A request carries a tenant id and
 * lines, and the result returns lines of the same BankStatementSemanticEnrichmentLine type. Each
 * line holds description variants, counterparty names with a confidence, the movement type, the
 * amount and known aliases.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankStatementSemanticEnrichmentRequest
{
    public string TenantId { get; set; } = string.Empty;
    public IReadOnlyList<BankStatementSemanticEnrichmentLine> Lines { get; set; } = Array.Empty<BankStatementSemanticEnrichmentLine>();
}

public sealed class BankStatementSemanticEnrichmentLine
{
    public int LineNo { get; set; }
    public string? Description { get; set; }
    public string? RawDescription { get; set; }
    public string? OperationType { get; set; }
    public string? CounterpartyRaw { get; set; }
    public string? CounterpartyDisplay { get; set; }
    public string? CounterpartyCanonical { get; set; }
    /// <summary>
    /// Non-nullable, so it reads 0 when no value is set.
    /// </summary>
    public decimal CounterpartyConfidence { get; set; }
    public string? MovType { get; set; }
    public decimal? Amount { get; set; }
    /// <summary>
    /// Defaults to an empty array.
    /// </summary>
    public IReadOnlyList<string> KnownAliases { get; set; } = Array.Empty<string>();
}

public sealed class BankStatementSemanticEnrichmentResult
{
    public IReadOnlyList<BankStatementSemanticEnrichmentLine> Lines { get; set; } = Array.Empty<BankStatementSemanticEnrichmentLine>();
}
