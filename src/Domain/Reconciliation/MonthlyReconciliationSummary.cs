/*
 * Carries the input and output shapes of a monthly reconciliation summary. A request names the
 * tenant, the requesting user, the year and month, and an optional account filter. The summary
 * returns the tenant, a cutoff, account names, movements with their document allocations, and
 * documents that have no movement. The narrative holds free text placed before and after that
 * data.
 */
using System.Collections.Generic;

namespace PririVel.Domain.Reconciliation;

public sealed class MonthlyReconciliationSummaryRequest
{
    public required string TenantId { get; init; }
    public required string RequestedByUserId { get; init; }
    public required int Year { get; init; }
    public required int Month { get; init; }
    public IReadOnlyList<Guid> FinancialAccountIds { get; init; } = Array.Empty<Guid>();
}

public sealed class MonthlyReconciliationSummary
{
    public required string TenantName { get; init; }
    public string? TenantNif { get; init; }
    public required int Year { get; init; }
    public required int Month { get; init; }
    public required DateTimeOffset CutoffUtc { get; init; }
    public IReadOnlyList<string> Accounts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MonthlyReconciliationMovement> Movements { get; init; } = Array.Empty<MonthlyReconciliationMovement>();
    public IReadOnlyList<MonthlyReconciliationDocument> DocumentsWithoutMovement { get; init; } = Array.Empty<MonthlyReconciliationDocument>();
}

public sealed class MonthlyReconciliationNarrative
{
    public string ExecutiveIntro { get; init; } = string.Empty;
    public string Closing { get; init; } = string.Empty;
}

/// <summary>
/// One money movement in the month, linked to its transaction and, when present, a statement line,
/// together with how much of it documents cover.
/// </summary>
public sealed class MonthlyReconciliationMovement
{
    public required Guid FinancialTransactionId { get; init; }
    public Guid? StatementLineId { get; init; }
    public required DateTime OccurredAtUtc { get; init; }
    public required string Direction { get; init; }
    public required decimal Amount { get; init; }
    public required string Currency { get; init; }
    public required string AccountName { get; init; }
    public string? SourceFileName { get; init; }
    public MonthlyReconciliationStatus Status { get; init; }
    /// <summary>
    /// Both totals are stored as given; the type computes nothing from Allocations, so whoever
    /// builds it must keep them consistent with Amount.
    /// </summary>
    public decimal AllocatedAmount { get; init; }
    public decimal RemainingAmount { get; init; }
    public int Priority { get; init; }
    public IReadOnlyList<MonthlyReconciliationAllocation> Allocations { get; init; } = Array.Empty<MonthlyReconciliationAllocation>();
    public string SuggestedAction { get; init; } = string.Empty;
}

/// <summary>
/// Links one document file to a movement with the amount counted against it; the e-Fatura flags are
/// plain values carried on each allocation.
/// </summary>
public sealed class MonthlyReconciliationAllocation
{
    public required Guid DocumentFileId { get; init; }
    public required decimal AllocatedAmount { get; init; }
    public string? OriginalFileName { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? Atcud { get; init; }
    public decimal? DocumentTotal { get; init; }
    public bool HasActiveEFaturaMatch { get; init; }
    public bool HasValidEFaturaExemption { get; init; }
}

/// <summary>
/// A document issued in the period that has no movement, keyed by its file id, with an optional
/// total and currency.
/// </summary>
public sealed class MonthlyReconciliationDocument
{
    public required Guid DocumentFileId { get; init; }
    public required DateTime IssueDate { get; init; }
    public string? OriginalFileName { get; init; }
    public string? InvoiceNumber { get; init; }
    public string? Atcud { get; init; }
    public decimal? TotalAmount { get; init; }
    public string? Currency { get; init; }
    public bool HasActiveEFaturaMatch { get; init; }
    public bool HasValidEFaturaExemption { get; init; }
    public MonthlyReconciliationStatus Status { get; init; }
}
