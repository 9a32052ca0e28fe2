/*
 * Stores and reads document requests raised against e-fatura import rows, using Dapper over the
 * unit of work's connection and transaction so every statement joins the caller's transaction. A
 * request is created open and later resolved by a match. Before an open request is resolved, a
 * reminder timestamp on it can be claimed and, if needed, released, so that concurrent senders do
 * not both remind. Status is read as text from the database and, in the list query, parsed into
 * the domain enum.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

public sealed class EFaturaDocumentRequestRepository : IEFaturaDocumentRequestRepository
{
    private readonly IUnitOfWork _uow;

    public EFaturaDocumentRequestRepository(IUnitOfWork uow) { _uow = uow; }

    /// <summary>
    /// Inserts an open request and reads the stored row back through RETURNING, so database
    /// defaults such as id, status and created_utc come from the database rather than from the
    /// passed object.
    /// </summary>
    public async Task<EFaturaDocumentRequest> CreateAsync(EFaturaDocumentRequest request, CancellationToken ct)
    {
        try
        {
            const string sql = """
                insert into document_requests (tenant_id, efatura_import_row_id, accounting_relationship_id, created_by_user_id)
                values (@TenantId, @EFaturaImportRowId, @AccountingRelationshipId, @CreatedByUserId)
                returning id Id, tenant_id TenantId, efatura_import_row_id EFaturaImportRowId,
                          accounting_relationship_id AccountingRelationshipId, created_by_user_id CreatedByUserId,
                          status::text Status, resolved_document_file_id ResolvedDocumentFileId,
                          resolved_match_id ResolvedMatchId, created_utc CreatedUtc, resolved_utc ResolvedUtc;
                """;
            // Dapper binds the parameters by name from the request's properties, and the column
            // aliases map the returned row onto the same type.
            return await _uow.Connection.QuerySingleAsync<EFaturaDocumentRequest>(
                new CommandDefinition(sql, request, _uow.Transaction, cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == "23505" && ex.ConstraintName == "ux_document_requests_open_row")
        {
            // A unique violation on this named constraint becomes the domain conflict exception,
            // so callers can tell it apart from other database failures. Any other
            // PostgresException, or a 23505 on another constraint, propagates unchanged.
            throw new EFaturaDocumentRequestConflictException();
        }
    }

    /// <summary>
    /// Returns null when the row has no request with status 'open'. QuerySingleOrDefault throws if
    /// more than one open request matches.
    /// </summary>
    public Task<EFaturaDocumentRequest?> GetOpenByRowAsync(string tenantId, Guid rowId, CancellationToken ct)
    {
        const string sql = """
            select id Id, tenant_id TenantId, efatura_import_row_id EFaturaImportRowId,
                   accounting_relationship_id AccountingRelationshipId, created_by_user_id CreatedByUserId,
                   status::text Status, resolved_document_file_id ResolvedDocumentFileId,
                   resolved_match_id ResolvedMatchId, created_utc CreatedUtc, resolved_utc ResolvedUtc,
                   last_reminder_sent_utc LastReminderSentUtc
            from document_requests where tenant_id = @TenantId and efatura_import_row_id = @RowId and status = 'open';
            """;
        return _uow.Connection.QuerySingleOrDefaultAsync<EFaturaDocumentRequest>(
            new CommandDefinition(sql, new { TenantId = tenantId, RowId = rowId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// The tenant filter means an id belonging to another tenant returns null, just like an unknown
    /// id.
    /// </summary>
    public Task<EFaturaDocumentRequest?> GetByIdAsync(string tenantId, Guid requestId, CancellationToken ct)
    {
        const string sql = """
            select id Id, tenant_id TenantId, efatura_import_row_id EFaturaImportRowId,
                   accounting_relationship_id AccountingRelationshipId, created_by_user_id CreatedByUserId,
                   status::text Status, resolved_document_file_id ResolvedDocumentFileId,
                   resolved_match_id ResolvedMatchId, created_utc CreatedUtc, resolved_utc ResolvedUtc,
                   last_reminder_sent_utc LastReminderSentUtc
            from document_requests where tenant_id = @TenantId and id = @RequestId;
            """;
        return _uow.Connection.QuerySingleOrDefaultAsync<EFaturaDocumentRequest>(
            new CommandDefinition(sql, new { TenantId = tenantId, RequestId = requestId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Atomic claim: the update succeeds only for an open request that was never reminded or was
    /// last reminded before notBefore. Two concurrent callers with the same window cannot both see
    /// a changed row, so a true result is the go-ahead to send.
    /// </summary>
    public async Task<bool> TryClaimReminderAsync(string tenantId, Guid requestId, DateTimeOffset notBefore, DateTimeOffset sentUtc, CancellationToken ct)
    {
        const string sql = """
            update document_requests set last_reminder_sent_utc = @SentUtc
            where tenant_id = @TenantId and id = @RequestId and status = 'open'
                and (last_reminder_sent_utc is null or last_reminder_sent_utc < @NotBefore);
            """;
        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { TenantId = tenantId, RequestId = requestId, SentUtc = sentUtc, NotBefore = notBefore }, _uow.Transaction, cancellationToken: ct));
        return rows > 0;
    }

    /// <summary>
    /// Undoes a claim by restoring the earlier timestamp, or null, but only while the column still
    /// holds claimedSentUtc. If another claim has since written a newer value, nothing changes and
    /// false is returned. It does not check status, so a claim can be released after the request is
    /// resolved.
    /// </summary>
    public async Task<bool> ReleaseReminderClaimAsync(string tenantId, Guid requestId, DateTimeOffset claimedSentUtc, DateTimeOffset? previousSentUtc, CancellationToken ct)
    {
        const string sql = """
            update document_requests set last_reminder_sent_utc = @PreviousSentUtc
            where tenant_id = @TenantId and id = @RequestId and last_reminder_sent_utc = @ClaimedSentUtc;
            """;
        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { TenantId = tenantId, RequestId = requestId, ClaimedSentUtc = claimedSentUtc, PreviousSentUtc = previousSentUtc }, _uow.Transaction, cancellationToken: ct));
        return rows > 0;
    }

    public async Task<IReadOnlyList<EFaturaDocumentRequestItem>> ListOpenAsync(string tenantId, CancellationToken ct)
    {
        // Joining on both id and tenant_id keeps the import row within the request's tenant. The
        // inner join drops any request whose import row is missing. The normalized document number
        // is preferred over the raw one, and the newest requests come first.
        const string sql = """
            select r.id Id, r.tenant_id TenantId, r.efatura_import_row_id EFaturaImportRowId,
                   r.accounting_relationship_id AccountingRelationshipId, r.created_by_user_id CreatedByUserId,
                   r.status::text Status, r.resolved_document_file_id ResolvedDocumentFileId,
                   r.resolved_match_id ResolvedMatchId, r.created_utc CreatedUtc, r.resolved_utc ResolvedUtc,
                   r.last_reminder_sent_utc LastReminderSentUtc,
                   e.issuer_name IssuerName, e.atcud Atcud,
                   coalesce(e.document_number_normalized, e.document_number_raw) DocumentNumber,
                   to_char(e.issue_date, 'YYYY-MM-DD') IssueDateRaw, e.total_amount TotalAmount
            from document_requests r join efatura_import_rows e on e.id = r.efatura_import_row_id and e.tenant_id = r.tenant_id
            where r.tenant_id = @TenantId and r.status = 'open' order by r.created_utc desc;
            """;
        var rows = await _uow.Connection.QueryAsync<EFaturaDocumentRequestItemRow>(
            new CommandDefinition(sql, new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Flat shape for Dapper: Status and the issue date arrive as strings and are converted in Map.
    /// </summary>
    private sealed class EFaturaDocumentRequestItemRow
    {
        public Guid Id { get; init; }
        public string TenantId { get; init; } = string.Empty;
        public Guid EFaturaImportRowId { get; init; }
        public string AccountingRelationshipId { get; init; }
        public string CreatedByUserId { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public Guid? ResolvedDocumentFileId { get; init; }
        public Guid? ResolvedMatchId { get; init; }
        public DateTimeOffset? LastReminderSentUtc { get; init; }
        public DateTimeOffset CreatedUtc { get; init; }
        public DateTimeOffset? ResolvedUtc { get; init; }
        public string? IssuerName { get; init; }
        public string? Atcud { get; init; }
        public string? DocumentNumber { get; init; }
        public string? IssueDateRaw { get; init; }
        public decimal? TotalAmount { get; init; }
    }

    /// <summary>
    /// Null or blank text, which comes from a null issue_date, gives null. Otherwise the text must
    /// match yyyy-MM-dd exactly, or ParseExact throws.
    /// </summary>
    private static DateOnly? ParseIsoDateOrNull(string? isoDate)
    {
        if (string.IsNullOrWhiteSpace(isoDate)) return null;
        return DateOnly.ParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Enum.Parse ignores case, so the database's lowercase text, such as 'open', still matches the
    /// enum member. An unknown status text throws and fails the whole list.
    /// </summary>
    private static EFaturaDocumentRequestItem Map(EFaturaDocumentRequestItemRow row) =>
        new()
        {
            Id = row.Id,
            TenantId = row.TenantId,
            EFaturaImportRowId = row.EFaturaImportRowId,
            AccountingRelationshipId = row.AccountingRelationshipId,
            CreatedByUserId = row.CreatedByUserId,
            Status = Enum.Parse<EFaturaDocumentRequestStatus>(row.Status, ignoreCase: true),
            ResolvedDocumentFileId = row.ResolvedDocumentFileId,
            ResolvedMatchId = row.ResolvedMatchId,
            CreatedUtc = row.CreatedUtc,
            ResolvedUtc = row.ResolvedUtc,
            LastReminderSentUtc = row.LastReminderSentUtc,
            IssuerName = row.IssuerName,
            Atcud = row.Atcud,
            DocumentNumber = row.DocumentNumber,
            IssueDate = ParseIsoDateOrNull(row.IssueDateRaw),
            TotalAmount = row.TotalAmount,
        };

    /// <summary>
    /// Resolves at most the open request for this row. The resolved time comes from the database
    /// clock through now(). A second call for the same row finds nothing open and returns false, so
    /// the first resolution is never overwritten.
    /// </summary>
    public async Task<bool> ResolveOpenForMatchAsync(string tenantId, Guid rowId, Guid documentFileId, Guid matchId, CancellationToken ct)
    {
        const string sql = """
            update document_requests set status = 'resolved', resolved_document_file_id = @DocumentFileId,
                resolved_match_id = @MatchId, resolved_utc = now()
            where tenant_id = @TenantId and efatura_import_row_id = @RowId and status = 'open';
            """;
        var rows = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new
            {
                TenantId = tenantId,
                RowId = rowId,
                DocumentFileId = documentFileId,
                MatchId = matchId,
            }, _uow.Transaction, cancellationToken: ct));
        return rows > 0;
    }
}
