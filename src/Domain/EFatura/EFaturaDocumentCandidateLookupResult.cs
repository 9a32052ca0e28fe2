/*
 * Bundles the scored match candidates and the reconciliation conflicts from one document lookup.
 * EmptyReason is required, so whoever builds a result must set it even when the lists are
 * populated.
 */
namespace PririVel.Domain.EFatura;

public sealed class EFaturaDocumentCandidateLookupResult
{
    public required IReadOnlyList<EFaturaDocumentMatchCandidate> Candidates { get; init; }
    public required IReadOnlyList<EFaturaDocumentReconciliationConflict> Conflicts { get; init; }
    public required EFaturaDocumentCandidateLookupEmptyReason EmptyReason { get; init; }
}
