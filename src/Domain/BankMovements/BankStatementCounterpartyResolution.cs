/*
 * Result of resolving a raw counterparty into display and canonical names, with a confidence, a
 * source string that defaults to "unknown" and an optional matched alias rule id.
 */
namespace PririVel.Domain.BankMovements;

public sealed class BankStatementCounterpartyResolution
{
    public string? CounterpartyRaw { get; set; }
    public string? CounterpartyDisplay { get; set; }
    public string? CounterpartyCanonical { get; set; }
    public decimal Confidence { get; set; }
    public string ResolutionSource { get; set; } = "unknown";
    public Guid? MatchedAliasRuleId { get; set; }
}
