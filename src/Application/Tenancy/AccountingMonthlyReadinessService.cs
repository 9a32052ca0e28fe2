/*
 * Builds a one-month readiness verdict for a client tenant that an accounting tenant manages, and
 * does so only after the portfolio confirms the client is active for the acting user. LoadAsync
 * gathers signals in a fixed sequence: failed documents, two e-Fatura signals, bank movements and
 * reconciliation. Each signal carries a count plus Evaluated and RequiresAttention flags, and
 * ComposeState folds them into one state. Alongside the signals it builds an overview from a
 * completed-document count, e-Fatura state counts and reconciliation tallies. Every read is a
 * count-only page except e-Fatura, which loads up to 500 rows so it can classify each one.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Application.Reconciliation;
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;
using PririVel.Domain.Reconciliation;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Stateless apart from its injected repositories; each LoadAsync call queries everything afresh,
/// one await at a time.
/// </summary>
public class AccountingMonthlyReadinessService
{
    /// <summary>
    /// Access gate: LoadAsync returns null unless this service yields an active client with both a
    /// tenant id and a name.
    /// </summary>
    private readonly AccountingPortfolioService _portfolio;
    private readonly IInvoiceManagementRepository _invoices;
    private readonly IEFaturaRepository _efaturaRecords;
    private readonly IEFaturaDocumentMatchRepository _efaturaMatches;
    private readonly IEFaturaSupplierExemptionRepository _efaturaExemptions;
    private readonly IEFaturaDocumentRequestRepository _documentRequests;
    private readonly IBankMovementRepository _bankMovements;
    /// <summary>
    /// Its per-movement and per-document statuses drive both the reconciliation signal and the
    /// reconciliation overview.
    /// </summary>
    private readonly IMonthlyReconciliationSummaryRepository _reconciliation;

    public AccountingMonthlyReadinessService(
        AccountingPortfolioService portfolio,
        IInvoiceManagementRepository invoices,
        IEFaturaRepository efaturaRecords,
        IEFaturaDocumentMatchRepository efaturaMatches,
        IEFaturaSupplierExemptionRepository efaturaExemptions,
        IEFaturaDocumentRequestRepository documentRequests,
        IBankMovementRepository bankMovements,
        IMonthlyReconciliationSummaryRepository reconciliation)
    {
        _portfolio = portfolio;
        _invoices = invoices;
        _efaturaRecords = efaturaRecords;
        _efaturaMatches = efaturaMatches;
        _efaturaExemptions = efaturaExemptions;
        _documentRequests = documentRequests;
        _bankMovements = bankMovements;
        _reconciliation = reconciliation;
    }

    /// <summary>
    /// Loads monthly readiness for a managed client without replacing the existing month detail architecture.
    /// </summary>
    public virtual async Task<AccountingMonthlyReadiness?> LoadAsync(
        string accountingTenantId,
        string actorUserId,
        string clientTenantId,
        int year,
        int month,
        CancellationToken ct)
    {
        // The lookup is scoped by accounting tenant, client and actor. When it fails, nothing else
        // is queried and the caller receives null instead of a readiness result.
        var client = await _portfolio
            .GetActiveClientAsync(accountingTenantId, clientTenantId, actorUserId, ct)
            .ConfigureAwait(false);
        if (client?.ClientTenantId == null || client.Name == null)
            return null;

        // The year is padded to four digits and the month to two, so month 3 becomes "03". Invoice
        // and e-Fatura filters match this string, while the bank and reconciliation reads take
        // year and month separately.
        var period = $"{year:D4}-{month:D2}";
        var signals = new List<AccountingMonthlyReadinessSignal>();
        // Five signals are always added: one here, two from e-Fatura, one for bank movements and
        // one for reconciliation. The list is therefore never empty when ComposeState runs.
        signals.Add(await LoadFailedDocumentsSignalAsync(clientTenantId, period, ct).ConfigureAwait(false));
        var eFatura = await LoadEFaturaSignalsAsync(clientTenantId, period, year, month, ct)
            .ConfigureAwait(false);
        signals.AddRange(eFatura.Signals);
        signals.Add(await LoadBankMovementsSignalAsync(clientTenantId, year, month, ct)
            .ConfigureAwait(false));
        var reconciliation = await LoadReconciliationSignalAsync(
                clientTenantId, actorUserId, year, month, ct)
            .ConfigureAwait(false);
        signals.Add(reconciliation.Signal);

        // The state depends only on the signals. The completed-document count queried next feeds
        // the overview alone and cannot change the state.
        var state = ComposeState(signals);
        // PageSize 1 because only Total is read; the single returned item is ignored.
        var documents = await _invoices.ListPagedAsync(new InvoiceListFilter
        {
            TenantId = clientTenantId,
            Page = 1,
            PageSize = 1,
            Periods = new[] { period },
            Statuses = InvoiceFileLifecycle.CompletedStatuses,
            // Bank statements are source records, not supplier documents expected
            // from the client. Keeping them outside this operational count prevents a statement
            // import from making monthly readiness ask the accountant for a supplier invoice.
            ExcludeDocTypes = new[] { InvoiceDocType.extrato }
        }, ct).ConfigureAwait(false);

        return new AccountingMonthlyReadiness(
            clientTenantId,
            client.Name,
            year,
            month,
            state,
            signals,
            new AccountingMonthlyReadinessOverview(
                documents.Total,
                eFatura.Overview,
                reconciliation.Overview));
    }

    /// <summary>
    /// Unevaluated data takes precedence over attention. Suppose e-Fatura is truncated (Evaluated
    /// false) while three documents failed: the result is InsufficientData, not AttentionRequired.
    /// Ready requires every signal to be evaluated and none to need attention.
    /// </summary>
    private static AccountingMonthlyReadinessState ComposeState(
        IReadOnlyList<AccountingMonthlyReadinessSignal> signals)
    {
        if (signals.Any(signal => !signal.Evaluated))
            return AccountingMonthlyReadinessState.InsufficientData;
        return signals.Any(signal => signal.RequiresAttention)
            ? AccountingMonthlyReadinessState.AttentionRequired
            : AccountingMonthlyReadinessState.Ready;
    }

    /// <summary>
    /// Counts the period's documents whose stored status is in RequiresAttentionStatuses. The
    /// signal is always evaluated, and any count above zero raises attention.
    /// </summary>
    private async Task<AccountingMonthlyReadinessSignal> LoadFailedDocumentsSignalAsync(
        string clientTenantId,
        string period,
        CancellationToken ct)
    {
        var page = await _invoices.ListPagedAsync(new InvoiceListFilter
        {
            TenantId = clientTenantId,
            Page = 1,
            PageSize = 1,
            Periods = new[] { period },
            // Use the persisted lifecycle. Do not recompute monthly readiness from arbitrary
            // issuer/date/amount shape: anything beyond the top-level portal fields is metadata.
            Statuses = InvoiceFileLifecycle.RequiresAttentionStatuses
        }, ct).ConfigureAwait(false);

        return new AccountingMonthlyReadinessSignal(
            AccountingMonthlyReadinessSignalType.DocumentProcessingFailed,
            Evaluated: true,
            Count: page.Total,
            RequiresAttention: page.Total > 0);
    }

    private async Task<(IReadOnlyList<AccountingMonthlyReadinessSignal> Signals, AccountingReadinessEFaturaOverview Overview)> LoadEFaturaSignalsAsync(
        string clientTenantId,
        string period,
        int year,
        int month,
        CancellationToken ct)
    {
        // At most 500 rows are fetched. The check below decides whether that is enough to classify
        // the whole period.
        var records = await _efaturaRecords.ListRecordsAsync(new EFaturaRecordListFilter
        {
            TenantId = clientTenantId,
            Page = 1,
            PageSize = 500,
            Periods = new[] { period }
        }, ct).ConfigureAwait(false);
        var stateCounts = records.StateCounts;
        // StateCounts may be null, and absent states read as zero, so the overview still builds
        // when the repository returns no breakdown.
        int Count(EFaturaRecordState state) => stateCounts?.GetValueOrDefault(state) ?? 0;
        var overview = new AccountingReadinessEFaturaOverview(
            Total: records.Total,
            Matched: Count(EFaturaRecordState.Matched),
            DocumentExempt: Count(EFaturaRecordState.DocumentExempt),
            RequestOpen: Count(EFaturaRecordState.RequestOpen),
            Pending: Count(EFaturaRecordState.Pending));
        // If more records exist than were loaded (say 620 against 500), per-row classification
        // would undercount. Both e-Fatura signals are then marked unevaluated, which forces
        // InsufficientData, while the overview still reports the full totals.
        if (records.Total > records.Items.Count)
        {
            return (new[]
            {
                new AccountingMonthlyReadinessSignal(AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing, Evaluated: false, Count: 0, RequiresAttention: false),
                new AccountingMonthlyReadinessSignal(AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested, Evaluated: false, Count: 0, RequiresAttention: false)
            }, overview);
        }
        // An empty period yields evaluated zero signals and skips the match, request and exemption
        // reads.
        if (records.Items.Count == 0)
        {
            return (new[]
            {
                new AccountingMonthlyReadinessSignal(AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing, Evaluated: true, Count: 0, RequiresAttention: false),
                new AccountingMonthlyReadinessSignal(AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested, Evaluated: true, Count: 0, RequiresAttention: false)
            }, overview);
        }

        // Rows without an Id are left out of matching and classification, so they never count as
        // missing or requested.
        var rowIds = records.Items.Where(record => record.Id.HasValue).Select(record => record.Id!.Value).ToList();
        var matches = await _efaturaMatches.GetActiveByRowsAsync(clientTenantId, rowIds, ct).ConfigureAwait(false);
        var openRequests = await _documentRequests.ListOpenAsync(clientTenantId, ct).ConfigureAwait(false);
        // Assumes at most one in-period open request per import row; a duplicate
        // EFaturaImportRowId makes ToDictionary throw. Requests without an issue date are dropped.
        var openRequestByRecordId = openRequests
            // EFaturaRecordListPage filters its total to requests whose issue date belongs to
            // the selected period. Apply the same definition here, otherwise an old open request
            // from another month would silently reclassify this month's Pending rows as Requested.
            .Where(request => request.IssueDate is { } issueDate && issueDate.Year == year && issueDate.Month == month)
            .ToDictionary(
            request => request.EFaturaImportRowId,
            request => request);
        // Only active, non-revoked exemptions of the no_document kind excuse a supplier here.
        var exemptions = await _efaturaExemptions.ListAsync(
            clientTenantId,
            includeRevoked: false,
            kind: EFaturaSupplierExemptionKind.no_document,
            ct).ConfigureAwait(false);
        // Ordinal comparison, so NIFs must match exactly. Each row's IssuerNif is passed to the
        // classifier as it stands.
        var exemptNifs = exemptions.Select(exemption => exemption.SupplierNifNormalized).ToHashSet(StringComparer.Ordinal);

        var missing = 0;
        var requested = 0;
        foreach (var row in records.Items.Where(record => record.Id.HasValue))
        {
            // The classifier gets four inputs: whether the row has an active match, whether it has
            // an in-period open request, its issuer NIF and the exempt set. Only the Requested and
            // Missing outcomes are tallied; every other outcome is ignored.
            switch (EFaturaPendingClassifier.Classify(
                        matches.ContainsKey(row.Id!.Value),
                        openRequestByRecordId.ContainsKey(row.Id.Value),
                        row.IssuerNif,
                        exemptNifs))
            {
                case EFaturaPendingState.Requested:
                    requested++;
                    break;
                case EFaturaPendingState.Missing:
                    missing++;
                    break;
            }
        }

        // Requested rows are reported but never raise attention, so a month whose only gaps are
        // already requested can still be Ready. Missing rows above zero make it AttentionRequired.
        var signals = new[]
        {
            new AccountingMonthlyReadinessSignal(AccountingMonthlyReadinessSignalType.EFaturaDocumentMissing, Evaluated: true, Count: missing, RequiresAttention: missing > 0),
            new AccountingMonthlyReadinessSignal(AccountingMonthlyReadinessSignalType.EFaturaDocumentRequested, Evaluated: true, Count: requested, RequiresAttention: false)
        };
        return (signals, overview);
    }

    /// <summary>
    /// Always evaluated and never raises attention, so this signal cannot move the state away from
    /// Ready.
    /// </summary>
    private async Task<AccountingMonthlyReadinessSignal> LoadBankMovementsSignalAsync(
        string clientTenantId,
        int year,
        int month,
        CancellationToken ct)
    {
        // Bank-statement evidence lives in reconciliation_movement_evidence, not invoice_files.
        // Reuse the same source the reconciliation screen uses so the accountant cannot see
        // unreconciled march movements under a month where the ledger reports no bank movements.
        var page = await _bankMovements.ListPagedFromLedgerAsync(new BankMovementListFilter
        {
            TenantId = clientTenantId,
            Year = year,
            Month = month,
            Page = 1,
            PageSize = 1
        }, ct).ConfigureAwait(false);

        // Count-only read; this signal is informational and should not by itself imply an
        // accountant action.
        return new AccountingMonthlyReadinessSignal(
            AccountingMonthlyReadinessSignalType.BankMovementsEvaluated,
            Evaluated: true,
            Count: page.Total,
            RequiresAttention: false);
    }

    private async Task<(AccountingMonthlyReadinessSignal Signal, AccountingReadinessReconciliationOverview Overview)> LoadReconciliationSignalAsync(
        string clientTenantId,
        string actorUserId,
        int year,
        int month,
        CancellationToken ct)
    {
        // The actor is passed as the requester so the summary is loaded on that user's behalf.
        var summary = await _reconciliation.LoadAsync(new MonthlyReconciliationSummaryRequest
        {
            TenantId = clientTenantId,
            RequestedByUserId = actorUserId,
            Year = year,
            Month = month
        }, ct).ConfigureAwait(false);

        // Movements and unmatched documents share one attention rule. For example, movements
        // Complete, MovementWithoutDocument and NotApplicableOrNeedsClassification, plus one
        // document DocumentWithoutEFatura, give 0 + 1 + 0 + 1 = 2.
        var count = summary.Movements.Count(movement => RequiresReconciliationAttention(movement.Status)) +
            summary.DocumentsWithoutMovement.Count(document => RequiresReconciliationAttention(document.Status));
        var movements = summary.Movements;
        // MovementsToReview excludes MovementWithoutDocument so the two tallies never overlap.
        // Needs-classification movements are counted separately and do not raise attention.
        var overview = new AccountingReadinessReconciliationOverview(
            MovementsTotal: movements.Count,
            MovementsReconciled: movements.Count(movement => movement.Status is MonthlyReconciliationStatus.Complete or MonthlyReconciliationStatus.JustifiedByExemption),
            MovementsWithoutDocument: movements.Count(movement => movement.Status == MonthlyReconciliationStatus.MovementWithoutDocument),
            MovementsToReview: movements.Count(movement => RequiresReconciliationAttention(movement.Status) && movement.Status != MonthlyReconciliationStatus.MovementWithoutDocument),
            MovementsNeedClassification: movements.Count(movement => movement.Status == MonthlyReconciliationStatus.NotApplicableOrNeedsClassification),
            DocumentsWithoutMovement: summary.DocumentsWithoutMovement.Count(document => document.Status == MonthlyReconciliationStatus.DocumentWithoutMovementInPeriod),
            DocumentsWithoutEFatura: summary.DocumentsWithoutMovement.Count(document => document.Status == MonthlyReconciliationStatus.DocumentWithoutEFatura));
        return (new AccountingMonthlyReadinessSignal(
            AccountingMonthlyReadinessSignalType.ReconciliationAttention,
            Evaluated: true,
            Count: count,
            RequiresAttention: count > 0), overview);
    }

    /// <summary>
    /// Every status outside these three requires attention, including any status this list does not
    /// name.
    /// </summary>
    private static bool RequiresReconciliationAttention(MonthlyReconciliationStatus status)
        => status is not (MonthlyReconciliationStatus.Complete
            or MonthlyReconciliationStatus.JustifiedByExemption
            or MonthlyReconciliationStatus.NotApplicableOrNeedsClassification);
}
