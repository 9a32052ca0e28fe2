/*
 * Reads and writes EFatura document matches, which link an import row to a document file within a
 * tenant, along with append-only field override events. All of it runs through Dapper on the
 * connection and transaction held by the injected unit of work. Every query filters by tenant_id,
 * and the lookup methods consider only rows whose status is 'active'. Rows arrive as the private
 * MatchRow shape, filled through the SQL column aliases. Map then turns them into domain objects,
 * parsing status, origin and the JSON reasons leniently. Removal is a status update rather than a
 * delete, so removed matches stay in the table.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Dapper-based repository for `EFaturaDocumentMatch` + the matching
/// `EFaturaDocumentFieldOverrideEvent` audit rows. Uses connection-first
/// `SqlMapper` calls + `CommandDefinition` carrying the active
/// `IUnitOfWork.Transaction` + CancellationToken.
/// </summary>
public sealed class EFaturaDocumentMatchRepository : IEFaturaDocumentMatchRepository
{
    /// <summary>
    /// The repository neither opens nor commits anything; each call uses whatever Connection and
    /// Transaction the unit of work holds at that moment, so reads and writes join the caller's
    /// transaction.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public EFaturaDocumentMatchRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<EFaturaDocumentMatch?> GetActiveByRowAsync(
        string tenantId, Guid efaturaImportRowId, CancellationToken ct)
    {
        // The column aliases must match MatchRow property names, since Dapper maps by name;
        // match_reasons is cast to text so the JSONB value arrives as a string that Map
        // deserializes.
        const string sql = """
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                efatura_import_row_id AS EFaturaImportRowId,
                document_file_id AS DocumentFileId,
                status AS StatusRaw,
                match_origin AS MatchOriginRaw,
                match_reasons::text AS MatchReasonsJson,
                created_by_user_id AS CreatedByUserId,
                created_utc AS CreatedUtc,
                removed_by_user_id AS RemovedByUserId,
                removed_utc AS RemovedUtc
            FROM efatura_document_matches
            WHERE tenant_id = @TenantId
              AND efatura_import_row_id = @RowId
              AND status = 'active'
            LIMIT 1;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<MatchRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                RowId = efaturaImportRowId,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        // No active match for the row yields null rather than an exception, because
        // QuerySingleOrDefaultAsync returns the default when no row comes back.
        return row is null ? null : Map(row);
    }

    public async Task<EFaturaDocumentMatch?> GetActiveByDocumentAsync(
        string tenantId, Guid documentFileId, CancellationToken ct)
    {
        // Same projection as the row lookup, but keyed by document; LIMIT 1 means that if several
        // active matches exist for one document, only one of them is returned.
        const string sql = """
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                efatura_import_row_id AS EFaturaImportRowId,
                document_file_id AS DocumentFileId,
                status AS StatusRaw,
                match_origin AS MatchOriginRaw,
                match_reasons::text AS MatchReasonsJson,
                created_by_user_id AS CreatedByUserId,
                created_utc AS CreatedUtc,
                removed_by_user_id AS RemovedByUserId,
                removed_utc AS RemovedUtc
            FROM efatura_document_matches
            WHERE tenant_id = @TenantId
              AND document_file_id = @DocumentFileId
              AND status = 'active'
            LIMIT 1;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<MatchRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, DocumentFileId = documentFileId },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    public async Task<IReadOnlyDictionary<Guid, EFaturaDocumentMatch>> GetActiveByRowsAsync(
        string tenantId, IReadOnlyCollection<Guid> efaturaImportRowIds, CancellationToken ct)
    {
        // An empty id list returns an empty dictionary without a database round trip.
        if (efaturaImportRowIds.Count == 0)
        {
            return new Dictionary<Guid, EFaturaDocumentMatch>();
        }
        const string sql = """
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                efatura_import_row_id AS EFaturaImportRowId,
                document_file_id AS DocumentFileId,
                status AS StatusRaw,
                match_origin AS MatchOriginRaw,
                match_reasons::text AS MatchReasonsJson,
                created_by_user_id AS CreatedByUserId,
                created_utc AS CreatedUtc,
                removed_by_user_id AS RemovedByUserId,
                removed_utc AS RemovedUtc
            FROM efatura_document_matches
            WHERE tenant_id = @TenantId
              AND efatura_import_row_id = ANY(@RowIds)
              AND status = 'active';
            """;
        var rows = await _uow.Connection.QueryAsync<MatchRow>(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                RowIds = efaturaImportRowIds.ToArray(),
            },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        // The result is keyed by import row id, and ids with no active match are simply absent; if
        // two active matches shared a row id, ToDictionary would throw ArgumentException on the
        // duplicate key.
        return rows.Select(Map).ToDictionary(m => m.EFaturaImportRowId);
    }

    public async Task<IReadOnlyList<Guid>> ListActiveMatchedDocumentIdsAsync(
        string tenantId, CancellationToken ct)
    {
        const string sql = """
            SELECT document_file_id
            FROM efatura_document_matches
            WHERE tenant_id = @TenantId
              AND status = 'active';
            """;
        // Returns every active match's document id for the tenant, unsorted and without
        // deduplication; an empty list means the tenant has no active matches.
        var rows = await _uow.Connection.QueryAsync<Guid>(new CommandDefinition(
            sql,
            new { TenantId = tenantId },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<IReadOnlyList<Guid>> ListActiveMatchedRowIdsAsync(
        string tenantId, CancellationToken ct)
    {
        const string sql = """
            SELECT efatura_import_row_id
            FROM efatura_document_matches
            WHERE tenant_id = @TenantId
              AND status = 'active';
            """;
        var rows = await _uow.Connection.QueryAsync<Guid>(new CommandDefinition(
            sql,
            new { TenantId = tenantId },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<EFaturaDocumentMatch> CreateAsync(
        EFaturaDocumentMatch match, CancellationToken ct)
    {
        // The insert leaves id, created_utc and the removal columns to the database, and RETURNING
        // reads the stored row back so the returned object carries the database-assigned values.
        const string sql = """
            INSERT INTO efatura_document_matches
            (
                tenant_id,
                efatura_import_row_id,
                document_file_id,
                status,
                match_origin,
                match_reasons,
                created_by_user_id
            )
            VALUES
            (
                @TenantId,
                @EFaturaImportRowId,
                @DocumentFileId,
                @Status,
                @MatchOrigin,
                @MatchReasonsJson::jsonb,
                @CreatedByUserId
            )
            RETURNING
                id AS Id,
                tenant_id AS TenantId,
                efatura_import_row_id AS EFaturaImportRowId,
                document_file_id AS DocumentFileId,
                status AS StatusRaw,
                match_origin AS MatchOriginRaw,
                match_reasons::text AS MatchReasonsJson,
                created_by_user_id AS CreatedByUserId,
                created_utc AS CreatedUtc,
                removed_by_user_id AS RemovedByUserId,
                removed_utc AS RemovedUtc;
            """;
        try
        {
            var row = await _uow.Connection.QuerySingleAsync<MatchRow>(new CommandDefinition(
                sql,
                new
                {
                    match.TenantId,
                    match.EFaturaImportRowId,
                    match.DocumentFileId,
                    Status = match.Status.ToString(),
                    MatchOrigin = match.MatchOrigin.ToString(),
                    MatchReasonsJson = JsonSerializer.Serialize(match.MatchReasons),
                    match.CreatedByUserId,
                },
                transaction: _uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);
            return Map(row);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            // SQLSTATE 23505 is PostgreSQL's unique_violation, which is translated into a domain
            // conflict exception carrying tenant, row and document ids; any other database error
            // propagates unchanged.
            throw new EFaturaDocumentMatchConflictException(
                match.TenantId, match.EFaturaImportRowId, match.DocumentFileId);
        }
    }

    public async Task<bool> RemoveActiveByRowAsync(
        string tenantId, Guid efaturaImportRowId, string removedByUserId, CancellationToken ct)
    {
        // Soft removal: the row keeps its data and gets a 'removed' status, a timestamp from the
        // database clock and the acting user. The status = 'active' filter makes a second call on
        // the same row update nothing.
        const string sql = """
            UPDATE efatura_document_matches
            SET
                status = 'removed',
                removed_utc = now(),
                removed_by_user_id = @RemovedByUserId
            WHERE tenant_id = @TenantId
              AND efatura_import_row_id = @RowId
              AND status = 'active';
            """;
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                TenantId = tenantId,
                RowId = efaturaImportRowId,
                RemovedByUserId = removedByUserId,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        // True when at least one active match was removed; false when the row had no active match,
        // for example because it was already removed.
        return rows > 0;
    }

    /// <summary>
    /// Append-only insert into the override-event ledger
    /// `efatura_document_field_overrides`, with `tenant_id + dedup_key`
    /// as the natural key. The before/after JSON values are persisted as JSONB.
    /// </summary>
    public async Task AppendFieldOverrideEventAsync(
        EFaturaDocumentFieldOverrideEvent overrideEvent, CancellationToken ct)
    {
        // The JSON strings are cast to jsonb, so text that is not valid JSON makes the whole
        // insert fail with a database error.
        const string sql = """
            INSERT INTO efatura_document_field_overrides
            (
                tenant_id,
                document_file_id,
                efatura_match_id,
                field_name,
                action,
                source_entity_id,
                before_value_json,
                after_value_json,
                decision_reason,
                dedup_key,
                created_by_user_id
            )
            VALUES
            (
                @TenantId,
                @DocumentFileId,
                @EFaturaMatchId,
                @FieldName,
                @Action,
                @SourceEntityId,
                @BeforeValueJson::jsonb,
                @AfterValueJson::jsonb,
                @DecisionReason,
                @DedupKey,
                @CreatedByUserId
            )
            ON CONFLICT (tenant_id, dedup_key) DO NOTHING;
            """;
        // Because of ON CONFLICT DO NOTHING, replaying an event with an existing tenant and dedup
        // key is a silent no-op, and the method gives no sign of whether a row was actually
        // inserted.
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                overrideEvent.TenantId,
                overrideEvent.DocumentFileId,
                overrideEvent.EFaturaMatchId,
                overrideEvent.FieldName,
                overrideEvent.Action,
                overrideEvent.SourceEntityId,
                overrideEvent.BeforeValueJson,
                overrideEvent.AfterValueJson,
                overrideEvent.DecisionReason,
                overrideEvent.DedupKey,
                overrideEvent.CreatedByUserId,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts a raw row into the domain match without throwing on unexpected stored values;
    /// unknown text falls back to defaults instead.
    /// </summary>
    private static EFaturaDocumentMatch Map(MatchRow row)
    {
        // Parsing ignores case, so a stored 'REMOVED' or 'removed' both give the removed status;
        // unrecognized text also maps to removed, so an unreadable status is never reported as
        // active.
        var status = Enum.TryParse<EFaturaDocumentMatchStatus>(row.StatusRaw, true, out var s)
            ? s
            : EFaturaDocumentMatchStatus.removed;
        // Unrecognized origin text falls back to manual.
        var origin = Enum.TryParse<EFaturaDocumentMatchOrigin>(row.MatchOriginRaw, true, out var o)
            ? o
            : EFaturaDocumentMatchOrigin.manual;
        IReadOnlyList<string> reasons;
        try
        {
            // A NULL column is treated as "[]", and a JSON literal null deserializes to null and
            // then becomes empty. Malformed JSON, or JSON that is not an array of strings, such as
            // [1,2], is caught and also yields an empty list.
            reasons = JsonSerializer.Deserialize<string[]>(row.MatchReasonsJson ?? "[]") ?? Array.Empty<string>();
        }
        catch
        {
            reasons = Array.Empty<string>();
        }
        return new EFaturaDocumentMatch
        {
            Id = row.Id,
            TenantId = row.TenantId,
            EFaturaImportRowId = row.EFaturaImportRowId,
            DocumentFileId = row.DocumentFileId,
            Status = status,
            MatchOrigin = origin,
            MatchReasons = reasons,
            CreatedByUserId = row.CreatedByUserId,
            CreatedUtc = row.CreatedUtc,
            RemovedByUserId = row.RemovedByUserId,
            RemovedUtc = row.RemovedUtc,
        };
    }

    /// <summary>
    /// A flat shape that Dapper fills from the SQL aliases; status and origin stay as raw strings
    /// here so Map can decide how to handle values it doesn't recognize.
    /// </summary>
    private sealed class MatchRow
    {
        public Guid Id { get; init; }
        public string TenantId { get; init; } = string.Empty;
        public Guid EFaturaImportRowId { get; init; }
        public Guid DocumentFileId { get; init; }
        /// <summary>
        /// These defaults use the same fallbacks as Map, so an unset value reads as removed and
        /// manual.
        /// </summary>
        public string StatusRaw { get; init; } = EFaturaDocumentMatchStatus.removed.ToString();
        public string MatchOriginRaw { get; init; } = EFaturaDocumentMatchOrigin.manual.ToString();
        public string? MatchReasonsJson { get; init; }
        public string CreatedByUserId { get; init; }
        public DateTimeOffset? CreatedUtc { get; init; }
        public string? RemovedByUserId { get; init; }
        public DateTimeOffset? RemovedUtc { get; init; }
    }
}
