/*
 * Builds one page of a tenant's activity timeline. A CTE merges four sources with UNION ALL:
 * delegated document uploads, delegated e-Fatura imports, e-Fatura document matches and bank
 * movement invoice allocations. Optional filters on event type and time window run over the merged
 * rows. The page, ordered newest first, and the total count come back in one round trip. Each
 * event-type string is then parsed into the activity enum.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingClientActivityRepository : IAccountingClientActivityRepository
{
    private readonly IUnitOfWork _uow;

    public AccountingClientActivityRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public async Task<AccountingClientActivityPage> ListAsync(AccountingClientActivityFilter filter, CancellationToken ct)
    {
        // These conditions apply to the outer query over the CTE, so they use its aliased columns
        // (EventType, OccurredUtc). The tenant filter sits inside each branch instead.
        var criteria = new List<string>();
        var parameters = new DynamicParameters();
        parameters.Add("TenantId", filter.TenantId);

        // A null or empty type list means no type filter. Each enum name is compared as a string
        // against the EventType literals the CTE produces.
        if (filter.Types is { Count: > 0 })
        {
            criteria.Add("EventType = ANY(@TypeFilter)");
            parameters.Add("TypeFilter", filter.Types.Select(t => t.ToString()).ToArray());
        }
        // FromUtc is inclusive and ToUtc is exclusive. Two windows that meet at the same instant
        // therefore share no events.
        if (filter.FromUtc is not null) { criteria.Add("OccurredUtc >= @FromUtc"); parameters.Add("FromUtc", filter.FromUtc); }
        if (filter.ToUtc is not null) { criteria.Add("OccurredUtc < @ToUtc"); parameters.Add("ToUtc", filter.ToUtc); }

        // With no criteria the WHERE clause is empty, so every row for the tenant is counted and
        // paged.
        var where = criteria.Count > 0 ? "WHERE " + string.Join(" AND ", criteria) : "";
        parameters.Add("PageSize", filter.PageSize);
        // Page is 1-based: Page 3 with PageSize 25 gives Offset (3 - 1) * 25 = 50.
        parameters.Add("Offset", (filter.Page - 1) * filter.PageSize);

        // Every branch yields the same ten columns in the same order, as UNION ALL requires. The
        // NULL::uuid casts give each null a uuid type. The upload and import branches inner-join
        // the user table, so an event whose actor has no user row is dropped. The match and
        // allocation branches left-join it, so actor name and email can be null. COALESCE takes
        // removal or update time and user when set and falls back to creation. An import's context
        // reads, for example, "8 de 10 linhas aceites" for 8 accepted of 10 rows.
        const string source = """
            WITH activity AS (
                SELECT
                    p.document_file_id AS Id,
                    'DocumentUploaded' AS EventType,
                    p.created_utc AS OccurredUtc,
                    p.actor_user_id AS ActorUserId,
                    u.name AS ActorName,
                    u.email AS ActorEmail,
                    COALESCE(df.supplier_name, df.original_file_name, 'documento') AS Context,
                    df.id AS DocumentFileId,
                    NULL::uuid AS EFaturaImportId,
                    NULL::uuid AS EFaturaRecordId
                FROM document_delegated_provenance p
                JOIN document_files df ON df.id = p.document_file_id
                JOIN "user" u ON u.id = p.actor_user_id
                WHERE df.tenant_id = @TenantId

                UNION ALL

                SELECT
                    p.efatura_import_id AS Id,
                    'EFaturaImported' AS EventType,
                    p.created_utc AS OccurredUtc,
                    p.actor_user_id AS ActorUserId,
                    u.name AS ActorName,
                    u.email AS ActorEmail,
                    i.accepted_row_count || ' de ' || i.row_count || ' linhas aceites' AS Context,
                    NULL::uuid AS DocumentFileId,
                    i.id AS EFaturaImportId,
                    NULL::uuid AS EFaturaRecordId
                FROM efatura_import_delegated_provenance p
                JOIN efatura_imports i ON i.id = p.efatura_import_id
                JOIN "user" u ON u.id = p.actor_user_id
                WHERE i.tenant_id = @TenantId

                UNION ALL

                SELECT
                    m.id AS Id,
                    CASE WHEN m.status = 'removed' THEN 'EFaturaDocumentMatchRemoved' ELSE 'EFaturaDocumentMatched' END AS EventType,
                    COALESCE(m.removed_utc, m.created_utc) AS OccurredUtc,
                    COALESCE(m.removed_by_user_id, m.created_by_user_id) AS ActorUserId,
                    u.name AS ActorName,
                    u.email AS ActorEmail,
                    ('origem: ' || m.match_origin::text) AS Context,
                    m.document_file_id AS DocumentFileId,
                    NULL::uuid AS EFaturaImportId,
                    m.efatura_import_row_id AS EFaturaRecordId
                FROM efatura_document_matches m
                LEFT JOIN "user" u ON u.id = COALESCE(m.removed_by_user_id, m.created_by_user_id)
                WHERE m.tenant_id = @TenantId

                UNION ALL

                SELECT
                    a.id AS Id,
                    CASE WHEN a.status = 'removed' THEN 'BankMovementAllocationRemoved' ELSE 'BankMovementAllocated' END AS EventType,
                    COALESCE(a.updated_utc, a.created_utc) AS OccurredUtc,
                    COALESCE(a.updated_by_user_id, a.created_by_user_id) AS ActorUserId,
                    u.name AS ActorName,
                    u.email AS ActorEmail,
                    ('origem: ' || a.allocation_origin::text) AS Context,
                    a.invoice_file_id AS DocumentFileId,
                    NULL::uuid AS EFaturaImportId,
                    NULL::uuid AS EFaturaRecordId
                FROM bank_movement_invoice_allocations a
                LEFT JOIN "user" u ON u.id = COALESCE(a.updated_by_user_id, a.created_by_user_id)
                WHERE a.tenant_id = @TenantId
            )
            """;

        // The CTE text is repeated because a WITH clause only covers the statement after it. Both
        // statements share the same WHERE clause, so the total counts every matching row across
        // all pages. Id breaks ties between events with the same OccurredUtc, which keeps page
        // boundaries stable.
        var sql = $"""
            {source}
            SELECT Id, EventType, OccurredUtc, ActorUserId, ActorName, ActorEmail, Context, DocumentFileId, EFaturaImportId, EFaturaRecordId
            FROM activity
            {where}
            ORDER BY OccurredUtc DESC, Id DESC
            LIMIT @PageSize OFFSET @Offset;

            {source}
            SELECT count(*)
            FROM activity
            {where};
            """;

        // Both statements go in one command and share one parameter set.
        using var multi = await _uow.Connection.QueryMultipleAsync(new CommandDefinition(
            sql,
            parameters,
            transaction: _uow.Transaction,
            flags: CommandFlags.NoCache,
            cancellationToken: ct));

        // Results must be read in statement order: the page rows first, then the count.
        var rows = (await multi.ReadAsync<Row>()).ToList();
        var total = await multi.ReadSingleAsync<int>();

        // Each of the six EventType literals in the CTE must name an AccountingClientActivityType
        // member, or Enum.Parse throws.
        return new AccountingClientActivityPage
        {
            Items = rows.Select(row => new AccountingClientActivityItem(
                row.Id,
                Enum.Parse<AccountingClientActivityType>(row.EventType),
                row.OccurredUtc,
                row.ActorUserId,
                row.ActorName,
                row.ActorEmail,
                row.Context,
                row.DocumentFileId,
                row.EFaturaImportId,
                row.EFaturaRecordId)).ToList(),
            Total = total
        };
    }

    /// <summary>
    /// The actor fields are nullable because the left joins can leave them empty. The three Guid?
    /// ids are null wherever a branch selects NULL::uuid.
    /// </summary>
    private sealed class Row
    {
        public Guid Id { get; init; }
        public string EventType { get; init; } = "";
        public DateTimeOffset OccurredUtc { get; init; }
        public string? ActorUserId { get; init; }
        public string? ActorName { get; init; }
        public string? ActorEmail { get; init; }
        public string Context { get; init; } = "";
        public Guid? DocumentFileId { get; init; }
        public Guid? EFaturaImportId { get; init; }
        public Guid? EFaturaRecordId { get; init; }
    }
}
