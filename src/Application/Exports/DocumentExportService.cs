/*
 * Queues ZIP exports of a client tenant's documents for an accounting-firm actor and serves their
 * summary, state, history, status and download. Every public entry first resolves the actor's
 * active relationship with DocumentsRead capability, then uses its AccountingTenantId as the
 * requesting firm. Both request paths end in CreateAsync. It validates the selection, confirms a
 * zip worker is available, then writes the batch, its items and a job inside one unit of work.
 * DocumentExportStorageKeys builds tenant-scoped storage keys and checks tenant segments and
 * relative paths.
 */
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Extensions.Options;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Exports;
using PririVel.Domain.Jobs;
using PririVel.Domain.Tenancy;
using PririVel.Options;
namespace PririVel.Application.Exports;
public sealed record RequestDocumentExportCommand(
    string ActorUserId,
    string ClientTenantId,
    IReadOnlyCollection<Guid> DocumentFileIds,
    string? RequestKey = null);
public sealed record RequestNewDocumentsExportCommand(
    string ActorUserId,
    string ClientTenantId,
    IReadOnlyList<string>? Periods = null);
public sealed class DocumentExportService(
    IAccountingRelationshipRepository relationships, IDocumentExportRepository exports,
    IBackgroundJobRepository jobs, IJobWorkerCapabilityRepository capabilities,
    IExportArtifactStorage storage, IUnitOfWork uow, IOptions<BackgroundJobsOptions> options)
{
    /// <summary>
    /// Options are read once at construction, so this instance keeps the values it was built with.
    /// </summary>
    private readonly BackgroundJobsOptions _options = options.Value;
    public Task<DocumentExportRequestResult> RequestAsync(RequestDocumentExportCommand command, CancellationToken ct)
        => CreateAsync(command.ActorUserId, command.ClientTenantId, command.DocumentFileIds, command.RequestKey, "selected_documents", ct);

    public async Task<DocumentExportRequestResult> RequestNewDocumentsAsync(RequestNewDocumentsExportCommand command, CancellationToken ct)
    {
        var relationship = await relationships.FindActiveForActorAsync(
            command.ActorUserId, command.ClientTenantId, AccountingCapability.DocumentsRead, ct);
        if (relationship is null)
            return new DocumentExportRequestResult(DocumentExportRequestStatus.NotAuthorized);
        // An incremental export already running for this firm and client is returned with
        // AlreadyInProgress before any documents are listed.
        var active = await exports.FindActiveIncrementalAsync(relationship.AccountingTenantId, command.ClientTenantId, ct);
        if (active is not null)
            return new DocumentExportRequestResult(DocumentExportRequestStatus.AlreadyInProgress, active);
        // The ExportMaxDocuments cap is handed to the repository here; an empty result becomes
        // NothingToExport.
        var ids = await exports.ListNewDocumentIdsAsync(
            relationship.AccountingTenantId, command.ClientTenantId,
            NormalizePeriods(command.Periods), _options.ExportMaxDocuments, ct);
        if (ids.Count == 0)
            return new DocumentExportRequestResult(DocumentExportRequestStatus.NothingToExport);
        // No request key is passed, and a batch that CreateBatchAsync reports as not created is
        // answered as AlreadyInProgress for this mode.
        return await CreateAsync(command.ActorUserId, command.ClientTenantId, ids, null, "new_documents", ct);
    }

    /// <summary>
    /// Returns null, not an empty summary, when the actor lacks an active DocumentsRead
    /// relationship; the state, history and firm-id lookups below follow the same null convention.
    /// </summary>
    public async Task<DocumentExportSummary?> GetSummaryAsync(
        string actorUserId, string clientTenantId, IReadOnlyList<string>? periods, CancellationToken ct)
    {
        var rel = await relationships.FindActiveForActorAsync(
            actorUserId, clientTenantId, AccountingCapability.DocumentsRead, ct);
        return rel is null ? null : await exports.GetSummaryAsync(
            rel.AccountingTenantId, clientTenantId, NormalizePeriods(periods),
            _options.ExportMaxDocuments, ct);
    }

    public async Task<IReadOnlyDictionary<Guid, DocumentExportState>?> GetStatesAsync(
        string actorUserId, string clientTenantId, IReadOnlyCollection<Guid> documentFileIds, CancellationToken ct)
    {
        var rel = await relationships.FindActiveForActorAsync(
            actorUserId, clientTenantId, AccountingCapability.DocumentsRead, ct);
        return rel is null ? null : await exports.ListStatesAsync(rel.AccountingTenantId, clientTenantId, documentFileIds, ct);
    }

    public async Task<DocumentExportHistoryPage?> ListHistoryAsync(string actorUserId, string clientTenantId,
        int page, int pageSize, CancellationToken ct)
    {
        var rel = await relationships.FindActiveForActorAsync(
            actorUserId, clientTenantId, AccountingCapability.DocumentsRead, ct);
        return rel is null ? null
            : await exports.ListHistoryAsync(rel.AccountingTenantId, clientTenantId, actorUserId, page, pageSize, ct);
    }
    public async Task<string?> ResolveFirmTenantIdAsync(string actorUserId, string clientTenantId, CancellationToken ct)
        => (await relationships.FindActiveForActorAsync(
            actorUserId, clientTenantId, AccountingCapability.DocumentsRead, ct))?.AccountingTenantId;

    /// <summary>
    /// Blank entries are dropped, the rest trimmed and deduplicated ordinally: "A", " A ", "  "
    /// becomes ["A"], and input that is null or all blank yields null rather than an empty array.
    /// </summary>
    private static IReadOnlyList<string>? NormalizePeriods(IReadOnlyList<string>? periods)
    {
        var normalized = periods?
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return normalized is { Length: > 0 } ? normalized : null;
    }

    private async Task<DocumentExportRequestResult> CreateAsync(string actorUserId,string clientTenantId,IReadOnlyCollection<Guid> documentFileIds,string? rawRequestKey,string selectionMode,CancellationToken ct)
    {
        // Duplicates are dropped before counting, so five ids with two repeats count as three
        // against ExportMaxDocuments; zero or more than the maximum gives InvalidSelection.
        var ids = documentFileIds.Distinct().ToArray();
        if (ids.Length == 0 || ids.Length > _options.ExportMaxDocuments)
            return new DocumentExportRequestResult(DocumentExportRequestStatus.InvalidSelection);
        var relationship = await relationships.FindActiveForActorAsync(actorUserId,clientTenantId,AccountingCapability.DocumentsRead,ct);
        if (relationship is null) return new(DocumentExportRequestStatus.NotAuthorized);
        var freshness=TimeSpan.FromSeconds(_options.CapabilityFreshnessSeconds);
        // Nothing is written unless a worker has reported create_zip_documents at this payload
        // version within the freshness window.
        if(!await capabilities.IsAvailableAsync("create_zip_documents",CreateZipDocumentsProcessor.PayloadVersion,freshness,ct))
            return new(DocumentExportRequestStatus.ProcessingUnavailable);
        var sources=await exports.ListSourcesAsync(clientTenantId,ids,ct);
        // A count mismatch means some id produced no source for this client tenant, and the whole
        // request is rejected rather than exporting a subset.
        if(sources.Count!=ids.Length)return new(DocumentExportRequestStatus.InvalidSelection);
        var names=DocumentExportEntryNamePolicy.Build(sources);
        var batch=new DocumentExportBatch{Id=Guid.NewGuid(),TenantId=clientTenantId,RequestedByTenantId=relationship.AccountingTenantId,RequestedByUserId=actorUserId,ItemCount=sources.Count,SelectionMode=selectionMode};
        // Position i and names[i] both follow the order of sources, so Build must return one name
        // per source in that order; a missing local path is stored as an empty string.
        var items=sources.Select((s,i)=>new DocumentExportItem{Id=Guid.NewGuid(),BatchId=batch.Id,DocumentFileId=s.DocumentFileId,Position=i,EntryName=names[i],SourceRelativePath=s.FileLocalPath??string.Empty}).ToArray();
        // The key is trimmed and cut to at most 100 characters, so a 130-character key keeps its
        // first 100; a null or blank key means no key.
        var requestKey=string.IsNullOrWhiteSpace(rawRequestKey)?null:rawRequestKey.Trim()[..Math.Min(100,rawRequestKey.Trim().Length)];
        await uow.BeginAsync(ct);
        // Any exception rolls back the batch and job writes together and is rethrown.
        try
        {
            // When created is false, the repository handed back an existing batch id and no job is
            // enqueued, so a repeated request does not queue a second zip job.
            var (batchId,created)=await exports.CreateBatchAsync(batch,items,requestKey,ct);
            // Attempts are clamped to at least 1, so a configured 0 or negative value still allows
            // one try.
            if(created)await jobs.EnqueueAsync(new(clientTenantId,"create_zip_documents",CreateZipDocumentsProcessor.PayloadVersion,batchId,actorUserId,Math.Max(1,_options.MaxAttempts)),ct);
            await uow.CommitAsync(ct);
            // Only new_documents turns a reused batch into AlreadyInProgress; selected_documents
            // reports Created with the reused batch id.
            return !created && selectionMode == "new_documents"
                ? new(DocumentExportRequestStatus.AlreadyInProgress,batchId)
                : new(DocumentExportRequestStatus.Created,batchId);
        }catch{await uow.RollbackAsync(ct);throw;}
    }
    public async Task<DocumentExportStatusView?> GetStatusAsync(string actorUserId,string clientTenantId,Guid exportId,CancellationToken ct)
    {
        if(await relationships.FindActiveForActorAsync(actorUserId,clientTenantId,AccountingCapability.DocumentsRead,ct)is null)return null;
        // The actor id is passed through, so the status lookup is scoped to the requesting user as
        // well as the tenant.
        return await exports.GetStatusAsync(exportId,clientTenantId,actorUserId,ct);
    }
    public async Task<DocumentExportDownload> OpenDownloadAsync(string actorUserId,string clientTenantId,Guid exportId,CancellationToken ct)
    {
        if(await relationships.FindActiveForActorAsync(actorUserId,clientTenantId,AccountingCapability.DocumentsRead,ct)is null)return new(DocumentExportDownloadStatus.NotFound);
        var batch=await exports.GetBatchAsync(exportId,clientTenantId,ct);
        // A batch requested by a different user gets the same NotFound answer as a missing one.
        if(batch is null||batch.RequestedByUserId!=actorUserId)return new(DocumentExportDownloadStatus.NotFound);
        // Expiry is inclusive: a batch whose ExpiresUtc equals the current time is already
        // NotReady.
        if(batch.Status!="ready"||batch.ArtifactKey is null||batch.ExpiresUtc<=DateTimeOffset.UtcNow)return new(DocumentExportDownloadStatus.NotReady);
        var stream=storage.OpenReadArtifact(batch.ArtifactKey);
        if(stream is null)return new(DocumentExportDownloadStatus.NotFound);
        // The download name joins the creation date as yyyyMMdd with the first 8 hex characters of
        // the id in N format, which has no hyphens.
        return new(DocumentExportDownloadStatus.Ok,stream,$"documentos-{batch.CreatedUtc:yyyyMMdd}-{batch.Id.ToString("N")[..8]}.zip",batch.ArtifactSizeBytes,batch.ArtifactSha256);
    }
}
static class DocumentExportStorageKeys
{
    /// <summary>
    /// A tenant segment must be 1 to 64 ASCII letters, digits, underscores or hyphens, so slashes
    /// and dots cannot appear in it.
    /// </summary>
    static readonly Regex SafeSegment = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled|RegexOptions.CultureInvariant);
    public static bool IsSafeTenantSegment(string tenantId)=>SafeSegment.IsMatch(tenantId);
    public static string BatchPrefix(string tenantId,Guid batchId)=>$"exports/{tenantId}/{batchId:N}";
    /// <summary>
    /// Each lease token gets its own zip under the batch prefix, giving
    /// exports/{tenant}/{batch}/{lease}.zip.
    /// </summary>
    public static string Artifact(string tenantId,Guid batchId,Guid leaseToken)=>$"{BatchPrefix(tenantId,batchId)}/{leaseToken:N}.zip";
    /// <summary>
    /// The trailing slash in the prefix check stops tenant t1 from matching t10/file.pdf, and any
    /// path containing .. is refused outright.
    /// </summary>
    public static bool IsInsideTenant(string relativePath,string tenantId){
        return !string.IsNullOrWhiteSpace(relativePath)
               && !relativePath.Contains("..",StringComparison.Ordinal)
               && relativePath.StartsWith(tenantId+"/",StringComparison.Ordinal); }
}
