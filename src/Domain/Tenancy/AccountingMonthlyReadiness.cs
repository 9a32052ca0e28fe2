/*
 * Holds one client's monthly readiness: an overall state and a list of typed signals. Each signal
 * records whether it was evaluated, a count and whether it needs attention. An optional overview
 * breaks out document, EFatura and reconciliation counts.
 */
using System.Collections.Generic;

namespace PririVel.Domain.Tenancy;

public sealed record AccountingMonthlyReadinessSignal(
    AccountingMonthlyReadinessSignalType Type,
    bool Evaluated,
    int Count,
    bool RequiresAttention);

/// <summary>
/// Overview defaults to null, so a readiness can be built from state and signals alone.
/// </summary>
public sealed record AccountingMonthlyReadiness(
    string ClientTenantId,
    string ClientName,
    int Year,
    int Month,
    AccountingMonthlyReadinessState State,
    IReadOnlyList<AccountingMonthlyReadinessSignal> Signals,
    AccountingMonthlyReadinessOverview? Overview = null);

public sealed record AccountingMonthlyReadinessOverview(
    int DocumentsCompleted,
    AccountingReadinessEFaturaOverview EFatura,
    AccountingReadinessReconciliationOverview Reconciliation);

public sealed record AccountingReadinessEFaturaOverview(
    int Total,
    int Matched,
    int DocumentExempt,
    int RequestOpen,
    int Pending);

public sealed record AccountingReadinessReconciliationOverview(
    int MovementsTotal,
    int MovementsReconciled,
    int MovementsWithoutDocument,
    int MovementsToReview,
    int MovementsNeedClassification,
    int DocumentsWithoutMovement,
    int DocumentsWithoutEFatura);
