/*
 * Builds an accountant's pending-work list from the clients in their portfolio, resolving the
 * portfolio before any client data is read, so only assigned clients contribute. For each client
 * it reads two sources: invoice files in attention-requiring states, and e-Fatura import rows with
 * no matching document. Each e-Fatura row is classified against document matches, open document
 * requests and supplier exemptions. The results become AccountingPendingWorkItem values, ordered
 * with failed documents first and then oldest first.
 */
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Compõe as pendências de cada cliente da carteira do contabilista:
/// documentos rejeitados/falhados e itens e-Fatura sem documento hábil.
/// Resolve a carteira primeiro — o contabilista nunca vê pendências de
/// quem não lhe foi atribuído.
/// </summary>
public class AccountingPendingWorkService
{
    /// <summary>
    /// Page size for the single page of attention-requiring documents read per client; older ones
    /// beyond this page are not listed and not flagged.
    /// </summary>
    public const int MaxFailedDocumentsPerClient = 20;
    /// <summary>
    /// Page size for the single page of e-Fatura rows read per client; when the source holds more,
    /// items carry the truncation flag instead.
    /// </summary>
    public const int MaxEFaturaRecordsPerClient = 100;

    /// <summary>
    /// The portfolio service gates every query below: client tenant ids only ever come from it,
    /// never straight from the caller.
    /// </summary>
    private readonly AccountingPortfolioService _portfolio;
    private readonly PririVel.Abstractions.Persistence.IInvoiceManagementRepository _invoices;
    private readonly PririVel.Abstractions.Persistence.IEFaturaRepository _efaturaRecords;
    private readonly PririVel.Abstractions.Persistence.IEFaturaDocumentMatchRepository _efaturaMatches;
    private readonly PririVel.Abstractions.Persistence.IEFaturaSupplierExemptionRepository _efaturaExemptions;
    private readonly PririVel.Abstractions.Persistence.IEFaturaDocumentRequestRepository _documentRequests;

    public AccountingPendingWorkService(
        AccountingPortfolioService portfolio,
        PririVel.Abstractions.Persistence.IInvoiceManagementRepository invoices,
        PririVel.Abstractions.Persistence.IEFaturaRepository efaturaRecords,
        PririVel.Abstractions.Persistence.IEFaturaDocumentMatchRepository efaturaMatches,
        PririVel.Abstractions.Persistence.IEFaturaSupplierExemptionRepository efaturaExemptions,
        PririVel.Abstractions.Persistence.IEFaturaDocumentRequestRepository documentRequests)
    {
        _portfolio = portfolio;
        _invoices = invoices;
        _efaturaRecords = efaturaRecords;
        _efaturaMatches = efaturaMatches;
        _efaturaExemptions = efaturaExemptions;
        _documentRequests = documentRequests;
    }

    public virtual async Task<IReadOnlyList<AccountingPendingWorkItem>> ListAsync(
        string accountingTenantId,
        string actorUserId,
        CancellationToken ct)
    {
        // Clients come only from the actor's portfolio, so a tenant outside it can't contribute
        // items.
        var portfolio = await _portfolio.ListAsync(accountingTenantId, actorUserId, ct);
        var items = new List<AccountingPendingWorkItem>();
        foreach (var client in portfolio)
        {
            // A portfolio entry with no tenant id or no name can't be queried or labelled, so it
            // is skipped.
            if (client.ClientTenantId is null || client.Name is null)
            {
                continue;
            }
            items.AddRange(await ListFailedDocumentsAsync(client.RelationshipId, client.ClientTenantId, client.Name, ct));
            items.AddRange(await ListEFaturaPendingAsync(client.RelationshipId, client.ClientTenantId, client.Name, ct));
        }
        // OrderByDescending on a bool puts true first, so every failed document precedes every
        // e-Fatura item; within each group the oldest OccurredUtc comes first.
        return items
            .OrderByDescending(item => item.Type == AccountingPendingWorkType.DocumentProcessingFailed)
            .ThenBy(item => item.OccurredUtc)
            .ToList();
    }

    /// <summary>Pendências de UM cliente da carteira; <c>null</c> se não for carteira do contabilista.</summary>
    public virtual async Task<IReadOnlyList<AccountingPendingWorkItem>?> ListForClientAsync(
        string accountingTenantId,
        string actorUserId,
        string clientTenantId,
        CancellationToken ct)
    {
        // Returns null both for a client outside the portfolio and for an entry with missing
        // tenant id or name, so callers can't tell these cases apart.
        var client = await _portfolio.GetActiveClientAsync(accountingTenantId, clientTenantId, actorUserId, ct);
        if (client?.ClientTenantId is null || client.Name is null)
        {
            return null;
        }
        var items = new List<AccountingPendingWorkItem>();
        items.AddRange(await ListFailedDocumentsAsync(client.RelationshipId, client.ClientTenantId, client.Name, ct));
        items.AddRange(await ListEFaturaPendingAsync(client.RelationshipId, client.ClientTenantId, client.Name, ct));
        // Same ordering as ListAsync, so one client's list matches its slice of the combined list.
        return items
            .OrderByDescending(item => item.Type == AccountingPendingWorkType.DocumentProcessingFailed)
            .ThenBy(item => item.OccurredUtc)
            .ToList();
    }

    private async Task<IReadOnlyList<AccountingPendingWorkItem>> ListFailedDocumentsAsync(
        string relationshipId,
        string clientTenantId,
        string clientName,
        CancellationToken ct)
    {
        // Only page 1 is read, so at most MaxFailedDocumentsPerClient documents appear per client.
        var page = await _invoices.ListPagedAsync(new InvoiceListFilter
        {
            TenantId = clientTenantId,
            Page = 1,
            PageSize = MaxFailedDocumentsPerClient,
            Statuses = InvoiceFileLifecycle.RequiresAttentionStatuses,
        }, ct);
        // Documents without an Id are dropped because the item must point back to a document.
        return page.Items
            .Where(document => document.Id.HasValue)
            .Select(document => new AccountingPendingWorkItem(
                clientTenantId,
                clientName,
                relationshipId,
                AccountingPendingWorkType.DocumentProcessingFailed,
                BuildFailedDocumentDescription(document),
                document.StatusUpdatedUtc ?? document.UpdatedUtc ?? document.CreatedUtc ?? DateTimeOffset.UtcNow,
                document.Id,
                null,
                null,
                null,
                false))
            .ToList();
    }

    private async Task<IReadOnlyList<AccountingPendingWorkItem>> ListEFaturaPendingAsync(
        string relationshipId,
        string clientTenantId,
        string clientName,
        CancellationToken ct)
    {
        var records = await _efaturaRecords.ListRecordsAsync(new EFaturaRecordListFilter
        {
            TenantId = clientTenantId,
            Page = 1,
            PageSize = MaxEFaturaRecordsPerClient,
        }, ct);
        // Returns early so no match, request or exemption lookups run for a client with no rows.
        if (records.Items.Count == 0)
        {
            return Array.Empty<AccountingPendingWorkItem>();
        }
        // For example, Total 250 with 100 rows loaded sets the flag on every e-Fatura item of this
        // client, telling the caller some rows were never checked.
        var sourceMayBeTruncated = records.Total > records.Items.Count;
        var rowIds = records.Items
            .Where(record => record.Id.HasValue)
            .Select(record => record.Id!.Value)
            .ToList();
        // Match lookup is limited to the ids loaded on this page.
        var matches = await _efaturaMatches.GetActiveByRowsAsync(clientTenantId, rowIds, ct);
        var openRequests = await _documentRequests.ListOpenAsync(clientTenantId, ct);
        // ToDictionary throws on a repeated key, so this relies on at most one open request per
        // import row.
        var openRequestByRecordId = openRequests.ToDictionary(request => request.EFaturaImportRowId, request => request);
        // Exemptions reduce to a set of normalized supplier NIFs compared ordinally, so the
        // classifier matches on exact characters.
        var exemptions = (await _efaturaExemptions.ListAsync(clientTenantId, false, EFaturaSupplierExemptionKind.no_document, ct))
            .Select(exemption => exemption.SupplierNifNormalized)
            .ToHashSet(StringComparer.Ordinal);

        var items = new List<AccountingPendingWorkItem>();
        foreach (var record in records.Items)
        {
            if (record.Id is null)
            {
                continue;
            }
            // request stays null when the row has no open request.
            var hasOpenRequest = openRequestByRecordId.TryGetValue(record.Id.Value, out var request);
            var state = EFaturaPendingClassifier.Classify(
                matches.ContainsKey(record.Id.Value), hasOpenRequest, record.IssuerNif, exemptions);
            // Rows with a document or an exempt supplier are not pending work.
            if (state is EFaturaPendingState.Matched or EFaturaPendingState.Exempt)
            {
                continue;
            }
            // A requested row is dated by the request's creation and carries its id and last
            // reminder time, so the caller can follow up on it.
            if (state == EFaturaPendingState.Requested && request is not null)
            {
                items.Add(new AccountingPendingWorkItem(
                    clientTenantId,
                    clientName,
                    relationshipId,
                    AccountingPendingWorkType.EFaturaDocumentRequested,
                    BuildEFaturaDescription(record, "Documento solicitado, aguardando envio"),
                    request.CreatedUtc,
                    null,
                    record.Id,
                    request.Id,
                    request.LastReminderSentUtc,
                    sourceMayBeTruncated));
                continue;
            }
            // Any other state becomes a missing-document item dated from the row itself.
            items.Add(new AccountingPendingWorkItem(
                clientTenantId,
                clientName,
                relationshipId,
                AccountingPendingWorkType.EFaturaDocumentMissing,
                BuildEFaturaDescription(record, "e-Fatura sem documento correspondente"),
                EFaturaOccurredUtc(record),
                null,
                record.Id,
                null,
                null,
                sourceMayBeTruncated));
        }
        return items;
    }

    /// <summary>
    /// With an IssueDate, the date at midnight UTC is used. Without one, CreatedUtc has its Kind
    /// set to Utc, which relabels the clock value as UTC without shifting it.
    /// </summary>
    internal static DateTimeOffset EFaturaOccurredUtc(EFaturaImportRow record)
        => record.IssueDate is { } issueDate
            ? new DateTimeOffset(issueDate.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
            : new DateTimeOffset(DateTime.SpecifyKind(record.CreatedUtc, DateTimeKind.Utc));

    /// <summary>
    /// Prefers the supplier name, using the original file name when it is blank, and appends the
    /// client-facing error after a dash only when one exists.
    /// </summary>
    private static string BuildFailedDocumentDescription(InvoiceFile document)
    {
        var name = string.IsNullOrWhiteSpace(document.SupplierName)
            ? document.OriginalFileName
            : document.SupplierName;
        var detail = document.ClientErrorMessage;
        return detail is null ? $"Falha no processamento: {name}" : $"Falha no processamento: {name} — {detail}";
    }

    /// <summary>
    /// The reference falls back from ATCUD to normalized number to raw number, then to a fixed
    /// label; a missing issuer name likewise gets a label, so the description is never left with
    /// gaps.
    /// </summary>
    private static string BuildEFaturaDescription(EFaturaImportRow record, string prefix)
    {
        var docRef = record.Atcud ?? record.DocumentNumberNormalized ?? record.DocumentNumberRaw ?? "sem identificador";
        return $"{prefix}: {record.IssuerName ?? "emitente não identificado"} · {docRef}";
    }
}
