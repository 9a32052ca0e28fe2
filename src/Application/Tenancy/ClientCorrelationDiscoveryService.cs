/*
 * Immutable records for correlation discovery on one client tenant: scan limits, per-run counters,
 * and the correlations found, with a flag marking truncated results.
 */
using PririVel.Domain.Assistant;

namespace PririVel.Application.Tenancy;

public sealed record CorrelationLimits(int MaxSubjects, int MaxCorrelations, int MaxCandidates, int MaxScan);

public sealed record CorrelationStats(
    int SubjectsTotal,
    int SubjectsConsidered,
    int CandidatesBeforeFilter,
    int CandidatesAfterFilter,
    int SkippedSubjects,
    int QueryCount);

public sealed record ClientCorrelationResult(
    string ClientTenantId,
    string? ClientName,
    IReadOnlyList<AssistantCorrelation> Correlations,
    bool Truncated,
    CorrelationStats Stats);
