/*
 * Builds proposed correlations for one accountant's active client in two independent passes, each
 * returning null when the client lookup yields no client with both a tenant id and a name. Pass
 * one lists unmatched accepted e-fatura rows and keeps those classified as requested or missing
 * that carry an issuer NIF or ATCUD. It then fetches unmatched documents sharing those identifiers
 * and scores each row against the union of its candidates. Pass two asks the suggestion service
 * for candidates for each unreconciled outflow. Both passes finalize correlations per subject,
 * then order and cap the combined list through AssistantCorrelationPolicy, and report a truncation
 * flag, counts and a running query tally.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Assistant;
using PririVel.Application.EFatura;
using PririVel.Domain.Assistant;
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Read-only correlation passes for one active client: pass one (unmatched
/// e-fatura rows x unmatched documents) and pass two (unreconciled bank
/// outflows x suggested documents).
/// </summary>
public class AccountingClientCorrelationService
{
    private readonly AccountingPortfolioService _portfolio;
    private readonly IEFaturaRepository _efatura;
    private readonly IEFaturaDocumentRequestRepository _requests;
    private readonly IEFaturaSupplierExemptionRepository _exemptions;
    private readonly IInvoiceManagementRepository _invoices;
    private readonly IBankMovementRepository _movements;
    /// <summary>
    /// Used only by pass two, once per listed movement.
    /// </summary>
    private readonly IBankMovementMatchSuggestionService _suggestions;

    public AccountingClientCorrelationService(
        AccountingPortfolioService portfolio,
        IEFaturaRepository efatura,
        IEFaturaDocumentRequestRepository requests,
        IEFaturaSupplierExemptionRepository exemptions,
        IInvoiceManagementRepository invoices,
        IBankMovementRepository movements,
        IBankMovementMatchSuggestionService suggestions
    )
    {
        _portfolio = portfolio;
        _efatura = efatura;
        _requests = requests;
        _exemptions = exemptions;
        _invoices = invoices;
        _movements = movements;
        _suggestions = suggestions;
    }

    /// <summary>
    /// <c>null</c> when the client pairing is not active. No matches → a
    /// <see cref="ClientCorrelationResult"/> with no correlations.
    /// </summary>
    public virtual async Task<ClientCorrelationResult?> CorrelateEFaturaWithDocumentsAsync(
        string accountingTenantId,
        string actorUserId,
        string? clientTenantId,
        int? year,
        int? month,
        CorrelationLimits limits,
        CancellationToken ct
    )
    {
        AccountingPortfolioClient? client = await _portfolio.GetActiveClientAsync(
                accountingTenantId,
                clientTenantId,
                actorUserId,
                ct
            )
            .ConfigureAwait(false);
        // A client that is found but lacks a tenant id or name is treated the same as no active
        // pairing.
        if (client?.ClientTenantId is null || client.Name is null)
        {
            return null;
        }

        string tenant = client.ClientTenantId;
        // Starts at 1 to count the active-client lookup above.
        int queries = 1;

        // At most MaxScan rows come back; a full page is later read as possible truncation, since
        // more rows may exist.
        IReadOnlyList<EFaturaImportRow> unmatched = await _efatura
            .ListUnmatchedAcceptedAsync(tenant, year, month, limits.MaxScan, ct)
            .ConfigureAwait(false);
        queries++;

        // Rows without an Id are dropped because open requests are keyed by row id and the
        // classifier call below dereferences Id.
        List<EFaturaImportRow> records = unmatched.Where(r => r.Id.HasValue).ToList();

        // Rows with no issuer and no ATCUD can never produce a correlation.
        List<EFaturaImportRow> subjects = [];
        // With no records, the request and exemption lookups are skipped, so the tally stays at 2.
        if (records.Count > 0)
        {
            IReadOnlyList<EFaturaDocumentRequestItem> openRequests = await _requests
                .ListOpenAsync(tenant, ct)
                .ConfigureAwait(false);
            IReadOnlyList<EFaturaSupplierExemption> noDocument = await _exemptions
                .ListAsync(
                    tenant,
                    includeRevoked: false,
                    kind: EFaturaSupplierExemptionKind.no_document,
                    ct
                )
                .ConfigureAwait(false);
            queries += 2;
            HashSet<Guid> openRowIds = openRequests.Select(r => r.EFaturaImportRowId).ToHashSet();
            HashSet<string> exemptNifs = noDocument
                .Select(e => e.SupplierNifNormalized)
                .ToHashSet(StringComparer.Ordinal);
            subjects = [.. records
                .Where(r =>
                {
                    // Row ids with an open request and exempt supplier NIFs feed the classifier;
                    // only the Requested and Missing states survive this filter.
                    EFaturaPendingState state = EFaturaPendingClassifier.Classify(
                        false,
                        openRowIds.Contains(r.Id!.Value),
                        r.IssuerNif,
                        exemptNifs
                    );
                    return state is EFaturaPendingState.Requested or EFaturaPendingState.Missing;
                })
                .Where(r => !string.IsNullOrWhiteSpace(r.IssuerNif)
                         || !string.IsNullOrWhiteSpace(r.Atcud))
                .OrderByDescending(r => r.IssueDate ?? DateOnly.MinValue)
                .ThenBy(r => r.Id)];
        }

        int subjectsTotal = subjects.Count;
        // For example, 30 subjects with MaxSubjects 20 leaves 20 considered, and subjectsTotal 30
        // marks the result truncated.
        List<EFaturaImportRow> considered = [.. subjects.Take(limits.MaxSubjects)];

        IReadOnlyList<InvoiceFile> docs = [];
        if (considered.Count > 0)
        {
            // Keys are normalized and deduplicated with the same functions and ordinal comparison
            // as the lookups below, so every fetched document can be reached from a subject.
            List<string> nifs = [.. considered
                .Select(r => NifKey(r.IssuerNif)).Where(k => k is not null)
                .Select(k => k!).Distinct(StringComparer.Ordinal)];
            List<string> atcuds = [.. considered
                .Select(r => DocumentEvidenceNormalizer.Atcud(r.Atcud)).Where(k => k is not null)
                .Select(k => k!).Distinct(StringComparer.Ordinal)];
            // A single query covers both identifier lists, capped at MaxCandidates; it is skipped
            // entirely when nothing was considered.
            docs = await _invoices
                .ListUnmatchedPersistedByIdentifiersAsync(tenant, nifs, atcuds, limits.MaxCandidates, ct)
                .ConfigureAwait(false);
            queries++;
        }

        // Documents without a usable key are left out of that lookup; indexing a missing key
        // yields an empty sequence, so no existence check is needed.
        ILookup<string, InvoiceFile> docsByNif = docs
            .Where(d => NifKey(d.SupplierNif) is not null)
            .ToLookup(d => NifKey(d.SupplierNif)!, StringComparer.Ordinal);
        ILookup<string, InvoiceFile> docsByAtcud = docs
            .Where(d => DocumentEvidenceNormalizer.Atcud(d.Atcud) is not null)
            .ToLookup(d => DocumentEvidenceNormalizer.Atcud(d.Atcud)!, StringComparer.Ordinal);

        List<AssistantCorrelation> all = [];
        int before = 0;
        foreach (EFaturaImportRow subject in considered)
        {
            // Union by document id across the two lookups.
            Dictionary<Guid, InvoiceFile> docCandidates = [];
            string? nifKey = NifKey(subject.IssuerNif);
            if (nifKey is not null)
            {
                foreach (InvoiceFile d in docsByNif[nifKey])
                {
                    // Keying by document id means a document matching on both NIF and ATCUD is
                    // scored once.
                    docCandidates[d.Id!.Value] = d;
                }
            }

            string? atcud = DocumentEvidenceNormalizer.Atcud(subject.Atcud);
            if (atcud is not null)
            {
                foreach (InvoiceFile d in docsByAtcud[atcud])
                {
                    docCandidates[d.Id!.Value] = d;
                }
            }

            List<AssistantCorrelation> perSubject = [];
            foreach (InvoiceFile d in docCandidates.Values)
            {
                // A null from the policy means no correlation for this pair, and it is dropped.
                AssistantCorrelation? correlation = AssistantCorrelationPolicy.EFaturaToDocument(subject, d);
                if (correlation is not null)
                {
                    perSubject.Add(correlation);
                }
            }

            // Counts correlations before Finalize, so the stats show how many existed before
            // per-subject finalization.
            before += perSubject.Count;
            all.AddRange(AssistantCorrelationPolicy.Finalize(perSubject));
        }

        // Order caps the combined list at MaxCorrelations; a shorter result than all is one of the
        // truncation signals.
        IReadOnlyList<AssistantCorrelation> ordered = AssistantCorrelationPolicy.Order(
            all,
            limits.MaxCorrelations
        );
        // Any cap that may have cut data sets the flag: trimmed correlations, subjects beyond
        // MaxSubjects, or a scan or candidate page that came back full.
        bool truncated = all.Count > ordered.Count
            || subjectsTotal > considered.Count
            || unmatched.Count >= limits.MaxScan
            || docs.Count >= limits.MaxCandidates;

        return new ClientCorrelationResult(
            client.ClientTenantId,
            client.Name,
            ordered,
            truncated,
            new CorrelationStats(subjectsTotal, considered.Count, docs.Count, before, 0, queries)
        );
    }

    /// <summary>
    /// Pass two: unreconciled (ledger-origin) outflows up to the subject cap,
    /// each run through the deterministic match suggestion algorithm.
    /// </summary>
    public virtual async Task<ClientCorrelationResult?> CorrelateDocumentsWithBankMovementsAsync(
        string accountingTenantId,
        string actorUserId,
        string? clientTenantId,
        int? year,
        int? month,
        CorrelationLimits limits,
        CancellationToken ct
    )
    {
        AccountingPortfolioClient? client = await _portfolio.GetActiveClientAsync(
                accountingTenantId,
                clientTenantId,
                actorUserId,
                ct
            )
            .ConfigureAwait(false);
        if (client?.ClientTenantId is null || client.Name is null)
        {
            return null;
        }

        // This pass also requires the reconciliation capability.
        AccountingPortfolioClient? reconciled = await _portfolio.GetActiveClientAsync(
                accountingTenantId,
                clientTenantId,
                actorUserId,
                AccountingCapability.Reconciliation,
                ct
            )
            .ConfigureAwait(false);
        // The client is active but the actor lacks reconciliation capability; this lookup's result
        // is otherwise unused, and the first lookup supplies tenant and name.
        if (reconciled is null)
        {
            return null;
        }

        string tenant = client.ClientTenantId;
        int queries = 2; // the two active-client probes

        // Fetching one row past MaxSubjects reveals whether more exist: with MaxSubjects 20, a
        // 21st row makes subjectsTotal exceed the cap.
        IReadOnlyList<BankMovementListItem> movements = await _movements
            .ListUnreconciledOutflowsFromLedgerAsync(tenant, year, month, limits.MaxSubjects + 1, ct)
            .ConfigureAwait(false);
        queries++;

        int subjectsTotal = movements.Count;
        // The zero-amount filter runs after the cap, so fewer than MaxSubjects movements may be
        // processed, while subjectsTotal still counts them.
        movements = [.. movements.Take(limits.MaxSubjects)
            .Where(m => (m.Amount ?? 0m) != 0m)];

        List<AssistantCorrelation> all = [];
        int before = 0;
        int after = 0;
        int skipped = 0;
        foreach (BankMovementListItem movement in movements)
        {
            BankMovementMatchSuggestionResult suggestion;
            try
            {
                // Four queries are added only when the call succeeds; a failed call adds none to
                // the tally.
                suggestion = await _suggestions
                    .SuggestForMovementForTenantAsync(tenant, movement.Id, ct)
                    .ConfigureAwait(false);
                queries += 4;
            }
            catch (InvalidOperationException)
            {
                // Concurrent reconciliation between the listing and the
                // suggestion: counted as skipped, correlation left empty.
                skipped++;
                continue;
            }

            // The raw candidate count goes into before, and after counts only the candidates the
            // policy turned into correlations.
            before += suggestion.Candidates.Count;
            // The date prefers AmountDate over MovDate and the amount is made absolute, so -120.50
            // becomes 120.50; a blank description falls back to a fixed label.
            AssistantCorrelationSide side = new(
                AssistantCorrelationSideKind.BankMovement,
                movement.Id.ToString("D"),
                string.IsNullOrWhiteSpace(movement.Description) ? "Movimento" : movement.Description.Trim(),
                (movement.AmountDate ?? movement.MovDate) is { } at ? DateOnly.FromDateTime(at) : null,
                movement.Amount is { } a ? Math.Abs(a) : null,
                "EUR"
            );
            // OfType drops the null results from DocumentToMovement.
            List<AssistantCorrelation> perSubject = [.. suggestion.Candidates
                .Select(candidate => AssistantCorrelationPolicy.DocumentToMovement(side, candidate))
                .OfType<AssistantCorrelation>()];
            after += perSubject.Count;
            all.AddRange(AssistantCorrelationPolicy.Finalize(perSubject));
        }

        IReadOnlyList<AssistantCorrelation> ordered = AssistantCorrelationPolicy.Order(
            all,
            limits.MaxCorrelations
        );
        // Unlike pass one, the one-extra-row fetch makes the subject check exact rather than based
        // on a full page.
        bool truncated = all.Count > ordered.Count || subjectsTotal > limits.MaxSubjects;

        return new ClientCorrelationResult(
            client.ClientTenantId,
            client.Name,
            ordered,
            truncated,
            new CorrelationStats(subjectsTotal, movements.Count, before, after, skipped, queries)
        );
    }

    // EFaturaNifNormalizer.Normalize then DocumentEvidenceNormalizer.Nif,
    // null when the value is blank.
    private static string? NifKey(string? nif) => string.IsNullOrWhiteSpace(nif)
        ? null
        : DocumentEvidenceNormalizer.Nif(EFaturaNifNormalizer.Normalize(nif));
}
