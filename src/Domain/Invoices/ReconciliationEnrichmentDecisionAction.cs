namespace PririVel.Domain.Invoices;

/// <summary>What the enrichment recorded for one source.</summary>
public enum ReconciliationEnrichmentDecisionAction
{
    applied = 0,

    suggested = 1,

    skipped = 2,

    blocked = 3,

    removed = 4,
}
