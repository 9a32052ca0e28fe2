/*
 * Stores and queries e-fatura import batches and their parsed invoice rows in PostgreSQL through
 * Dapper, running every command on the connection and transaction of a shared unit of work. An
 * import is written first; its rows are then upserted by tenant and fingerprint, and each row
 * position in the file is recorded as an occurrence that points at the surviving row. Read methods
 * scope every query to a tenant, and most return only accepted rows as domain objects built by the
 * two private mappers. The record listing also works out a per-row state in SQL (matched, exempt,
 * request open or pending) and returns a page, a total and per-state counts from one round trip.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using System.Globalization;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Holds no state of its own beyond the unit of work, so one instance sees whatever transaction
/// that unit of work currently carries.
/// </summary>
public sealed class EFaturaRepository : IEFaturaRepository
{
    /// <summary>
    /// Supplies both the connection and the active transaction; every command below passes
    /// _uow.Transaction so it joins the caller's transaction instead of running on its own.
    /// </summary>
    private readonly IUnitOfWork _uow;

    /// <summary>
    /// Only stores the unit of work; no connection is opened or checked here.
    /// </summary>
    public EFaturaRepository(
        IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Inserts the import header, then the rows, on the same transaction; nothing is committed
    /// here, so the caller's unit of work decides whether both stick or both roll back.
    /// </summary>
    public async Task<EFaturaImport> InsertImportWithRowsAsync(
        EFaturaImport import,
        IReadOnlyList<EFaturaImportRow> rows,
        CancellationToken ct)
    {
        // RETURNING hands back the stored values together with the database-generated id and
        // created_utc, so no second read is needed to get the new import's key.
        const string importSql = """
INSERT INTO efatura_imports
(
    tenant_id,
    imported_by_user_id,
    original_file_name,
    content_sha256,
    source_file_relative_path,
    status,
    row_count,
    accepted_row_count,
    rejected_row_count
)
VALUES
(
    @TenantId,
    @ImportedByUserId,
    @OriginalFileName,
    @ContentSha256,
    @SourceFileRelativePath,
    @Status,
    @RowCount,
    @AcceptedRowCount,
    @RejectedRowCount
)
RETURNING
    id AS Id,
    tenant_id AS TenantId,
    imported_by_user_id AS ImportedByUserId,
    original_file_name AS OriginalFileName,
    content_sha256 AS ContentSha256,
    source_file_relative_path AS SourceFileRelativePath,
    status AS StatusRaw,
    row_count AS RowCount,
    accepted_row_count AS AcceptedRowCount,
    rejected_row_count AS RejectedRowCount,
    created_utc AS CreatedUtc;
""";

        // Receives the RETURNING columns; status comes back under the StatusRaw alias so Map can
        // parse it rather than Dapper binding it to the enum.
        EFaturaImportRow_Row inserted;
        try
        {
            // The status enum is sent as its name string, which is why Map later parses it back
            // from text.
            inserted = await _uow.Connection.QuerySingleAsync<EFaturaImportRow_Row>(
                new CommandDefinition(
                    importSql,
                    new
                    {
                        import.TenantId,
                        import.ImportedByUserId,
                        import.OriginalFileName,
                        import.ContentSha256,
                        import.SourceFileRelativePath,
                        Status = import.Status.ToString(),
                        import.RowCount,
                        import.AcceptedRowCount,
                        import.RejectedRowCount
                    },
                    _uow.Transaction,
                    cancellationToken: ct));
        }
        catch (PostgresException ex) when (ex.SqlState == "23505"
            && string.Equals(ex.ConstraintName, "ux_efatura_imports_tenant_content_hash", StringComparison.Ordinal))
        {
            // Turns re-uploading the same file content for the same tenant into a domain exception
            // carrying the tenant and hash.
            throw new EFaturaImportDuplicateContentException(import.TenantId, import.ContentSha256);
        }

        // Captured once so every row payload points at the newly created import.
        var importId = inserted.Id;

        // With no rows the row command is skipped entirely and only the header exists.
        if (rows.Count > 0)
        {
            // The CTE upserts the canonical row, then records this file position in the
            // occurrences table. On a fingerprint conflict the existing row keeps its id,
            // parse_status, error fields and fingerprint but is repointed to this import and its
            // data columns are overwritten. Because DO UPDATE (unlike DO NOTHING) still returns
            // the conflicting row, canonical_row always yields exactly one id and an occurrence is
            // always written. Rows with a null fingerprint fall outside the partial conflict
            // target and are always inserted as new rows.
            const string rowSql = """
WITH canonical_row AS (
INSERT INTO efatura_import_rows
(
    tenant_id,
    import_id,
    row_number,
    parse_status,
    error_code,
    error_message_safe,
    fingerprint,
    sector,
    issuer_identifier_raw,
    issuer_nif,
    issuer_name,
    document_number_raw,
    document_number_normalized,
    atcud,
    document_type_at,
    issue_date,
    total_amount,
    vat_amount,
    taxable_base_amount,
    at_status,
    issuer_communication,
    buyer_communication,
    raw_row_json
)
VALUES
(
    @TenantId,
    @ImportId,
    @RowNumber,
    @ParseStatus,
    @ErrorCode,
    @ErrorMessageSafe,
    @Fingerprint,
    @Sector,
    @IssuerIdentifierRaw,
    @IssuerNif,
    @IssuerName,
    @DocumentNumberRaw,
    @DocumentNumberNormalized,
    @Atcud,
    @DocumentTypeAt,
    @IssueDate,
    @TotalAmount,
    @VatAmount,
    @TaxableBaseAmount,
    @AtStatus,
    @IssuerCommunication,
    @BuyerCommunication,
    @RawRowJson::jsonb
)
ON CONFLICT (tenant_id, fingerprint) WHERE fingerprint IS NOT NULL
DO UPDATE SET
    import_id = EXCLUDED.import_id,
    row_number = EXCLUDED.row_number,
    sector = EXCLUDED.sector,
    issuer_identifier_raw = EXCLUDED.issuer_identifier_raw,
    issuer_nif = EXCLUDED.issuer_nif,
    issuer_name = EXCLUDED.issuer_name,
    document_number_raw = EXCLUDED.document_number_raw,
    document_number_normalized = EXCLUDED.document_number_normalized,
    atcud = EXCLUDED.atcud,
    document_type_at = EXCLUDED.document_type_at,
    issue_date = EXCLUDED.issue_date,
    total_amount = EXCLUDED.total_amount,
    vat_amount = EXCLUDED.vat_amount,
    taxable_base_amount = EXCLUDED.taxable_base_amount,
    at_status = EXCLUDED.at_status,
    issuer_communication = EXCLUDED.issuer_communication,
    buyer_communication = EXCLUDED.buyer_communication,
    raw_row_json = EXCLUDED.raw_row_json
RETURNING id
)
INSERT INTO efatura_import_row_occurrences
    (tenant_id, import_id, row_number, efatura_import_row_id)
SELECT @TenantId, @ImportId, @RowNumber, id FROM canonical_row;
""";

            // Dapper runs rowSql once per element of this sequence, one round trip per row. Each
            // row supplies its own TenantId and RowNumber, while ImportId is forced to the new
            // import's id regardless of what the row object held.
            var rowPayload = rows.Select(row => new
            {
                row.TenantId,
                ImportId = importId,
                row.RowNumber,
                ParseStatus = row.ParseStatus.ToString(),
                row.ErrorCode,
                row.ErrorMessageSafe,
                row.Fingerprint,
                row.Sector,
                row.IssuerIdentifierRaw,
                row.IssuerNif,
                row.IssuerName,
                row.DocumentNumberRaw,
                row.DocumentNumberNormalized,
                row.Atcud,
                row.DocumentTypeAt,
                IssueDate = row.IssueDate?.ToDateTime(TimeOnly.MinValue),
                row.TotalAmount,
                row.VatAmount,
                row.TaxableBaseAmount,
                row.AtStatus,
                row.IssuerCommunication,
                row.BuyerCommunication,
                row.RawRowJson
            });

            // Any failure here leaves the already inserted header in the same open transaction;
            // undoing it depends on the caller rolling back.
            await _uow.Connection.ExecuteAsync(
                new CommandDefinition(rowSql, rowPayload, _uow.Transaction, cancellationToken: ct));
        }

        // The returned import carries the caller's counts and status as stored, plus the generated
        // id and creation time.
        return Map(inserted);
    }

    /// <summary>
    /// Finds a tenant's import by its content hash; the tenant condition means an identical file
    /// under another tenant is not returned.
    /// </summary>
    public async Task<EFaturaImport?> GetByTenantAndContentSha256Async(
        string tenantId,
        string contentSha256,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    imported_by_user_id AS ImportedByUserId,
    original_file_name AS OriginalFileName,
    content_sha256 AS ContentSha256,
    source_file_relative_path AS SourceFileRelativePath,
    status AS StatusRaw,
    row_count AS RowCount,
    accepted_row_count AS AcceptedRowCount,
    rejected_row_count AS RejectedRowCount,
    created_utc AS CreatedUtc
FROM efatura_imports
WHERE tenant_id = @TenantId
  AND content_sha256 = @ContentSha256
LIMIT 1;
""";

        // QuerySingleOrDefault returns null when no import matches, which becomes a null result.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<EFaturaImportRow_Row?>(
            new CommandDefinition(sql, new { TenantId = tenantId, ContentSha256 = contentSha256 }, _uow.Transaction, cancellationToken: ct));

        return row is null ? null : Map(row);
    }

    /// <summary>
    /// An id belonging to another tenant yields null, the same as an unknown id.
    /// </summary>
    public async Task<EFaturaImport?> GetImportByIdAsync(
        string tenantId,
        Guid importId,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    id AS Id,
    tenant_id AS TenantId,
    imported_by_user_id AS ImportedByUserId,
    original_file_name AS OriginalFileName,
    content_sha256 AS ContentSha256,
    source_file_relative_path AS SourceFileRelativePath,
    status AS StatusRaw,
    row_count AS RowCount,
    accepted_row_count AS AcceptedRowCount,
    rejected_row_count AS RejectedRowCount,
    created_utc AS CreatedUtc
FROM efatura_imports
WHERE tenant_id = @TenantId
  AND id = @ImportId
LIMIT 1;
""";

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<EFaturaImportRow_Row?>(
            new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId }, _uow.Transaction, cancellationToken: ct));

        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Builds one SQL text with three result sets: the requested page, the filtered total and
    /// per-state counts. Filters are only appended as parameterized clauses; RecordStateSql is a
    /// constant, so user text never enters the SQL string itself.
    /// </summary>
    public async Task<EFaturaRecordListPage> ListRecordsAsync(
        EFaturaRecordListFilter filter,
        CancellationToken ct)
    {
        // Only accepted rows are listed; rejected rows never appear in the page, the total or the
        // state counts.
        var where = new StringBuilder("WHERE r.tenant_id = @TenantId AND r.parse_status = 'accepted'");
        var parameters = new DynamicParameters();
        parameters.Add("TenantId", filter.TenantId);

        // Periods, when supplied, wins over the explicit date range as a set of year-month scopes.
        if (filter.Periods is { Count: > 0 })
        {
            where.Append(" AND to_char(r.issue_date, 'YYYY-MM') = ANY(@Periods)");
            // Each period is compared to the row's issue date formatted as year-month, so "2"
            // style or unpadded months would never match; a row without an issue date matches no
            // period.
            parameters.Add("Periods", filter.Periods.ToArray());
        }
        else
        {
            // Both bounds are inclusive, and either may be given alone for an open-ended range.
            if (filter.IssueDateFrom.HasValue)
            {
                where.Append(" AND r.issue_date >= @IssueDateFrom");
                parameters.Add("IssueDateFrom", filter.IssueDateFrom.Value.ToDateTime(TimeOnly.MinValue));
            }

            if (filter.IssueDateTo.HasValue)
            {
                where.Append(" AND r.issue_date <= @IssueDateTo");
                parameters.Add("IssueDateTo", filter.IssueDateTo.Value.ToDateTime(TimeOnly.MinValue));
            }
        }

        // The trimmed term is wrapped in % so it matches anywhere in the name or NIF,
        // case-insensitively through ILIKE.
        if (!string.IsNullOrWhiteSpace(filter.IssuerSearch))
        {
            where.Append(" AND (r.issuer_name ILIKE @IssuerSearch OR r.issuer_nif ILIKE @IssuerSearch)");
            parameters.Add("IssuerSearch", $"%{filter.IssuerSearch.Trim()}%");
        }

        // An empty or null type list adds no condition, so all document types are included.
        if (filter.DocumentTypesAt is { Count: > 0 })
        {
            where.Append(" AND r.document_type_at = ANY(@DocumentTypesAt)");
            parameters.Add("DocumentTypesAt", filter.DocumentTypesAt.ToArray());
        }

        // The general search checks issuer, document numbers and ATCUD with the same
        // contains-anywhere ILIKE pattern; both searches can apply at once and must both match.
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            where.Append(
                " AND (r.issuer_name ILIKE @Search OR r.issuer_nif ILIKE @Search OR r.document_number_raw ILIKE @Search OR r.document_number_normalized ILIKE @Search OR r.atcud ILIKE @Search)");
            parameters.Add("Search", $"%{filter.Search.Trim()}%");
        }

        // The per-state counts ignore the state filter itself, so it is added after this snapshot.
        var baseWhere = where.ToString();
        // The state filter evaluates the same CASE expression as the State column, so a filtered
        // row's reported state always equals the requested one.
        if (filter.State is { } state)
        {
            where.Append(" AND ").Append(RecordStateSql).Append(" = @State");
            parameters.Add("State", state.ToString());
        }

        // Page size is forced into 1 to 100; for example size 0 becomes 1 and size 500 becomes
        // 100.
        var pageSize = Math.Clamp(filter.PageSize, 1, 100);
        // Pages are 1-based and anything below 1 is treated as page 1; page 3 with size 25 gives
        // offset (3 - 1) × 25 = 50. The long cast keeps a very large page number from overflowing
        // int before the multiplication.
        var offset = ((long)Math.Max(0, filter.Page - 1)) * pageSize;
        parameters.Add("Offset", offset);
        parameters.Add("PageSize", pageSize);

        // Ordering ends on r.id so rows with equal issue date and creation time still keep a
        // stable position between pages.
        var sql = $"""
SELECT
    r.id AS Id,
    r.tenant_id AS TenantId,
    r.import_id AS ImportId,
    r.row_number AS RowNumber,
    r.parse_status AS ParseStatusRaw,
    r.error_code AS ErrorCode,
    r.error_message_safe AS ErrorMessageSafe,
    r.fingerprint AS Fingerprint,
    r.sector AS Sector,
    r.issuer_identifier_raw AS IssuerIdentifierRaw,
    r.issuer_nif AS IssuerNif,
    r.issuer_name AS IssuerName,
    r.document_number_raw AS DocumentNumberRaw,
    r.document_number_normalized AS DocumentNumberNormalized,
    r.atcud AS Atcud,
    r.document_type_at AS DocumentTypeAt,
    to_char(r.issue_date, 'YYYY-MM-DD') AS IssueDateRaw,
    r.total_amount AS TotalAmount,
    r.vat_amount AS VatAmount,
    r.taxable_base_amount AS TaxableBaseAmount,
    r.at_status AS AtStatus,
    r.issuer_communication AS IssuerCommunication,
    r.buyer_communication AS BuyerCommunication,
    r.raw_row_json AS RawRowJson,
    r.created_utc AS CreatedUtc,
    {RecordStateSql} AS State
FROM efatura_import_rows r
{where}
ORDER BY r.issue_date DESC, r.created_utc DESC, r.id
OFFSET @Offset LIMIT @PageSize;

SELECT COUNT(*)
FROM efatura_import_rows r
{where};

SELECT {RecordStateSql} AS State, COUNT(*) AS Total
FROM efatura_import_rows r
{baseWhere}
GROUP BY 1;
""";

        // The three result sets must be read in the order the SELECTs appear; the grid is disposed
        // when the method returns.
        await using var grid = await _uow.Connection.QueryMultipleAsync(
            new CommandDefinition(
                sql,
                parameters,
                _uow.Transaction,
                cancellationToken: ct));

        // Materialized once because it is used both for mapping items and for building ItemStates.
        var rawItems = (await grid.ReadAsync<EFaturaImportRowRow>()).ToList();
        // This total honours every filter including state, while the page only holds up to
        // PageSize of those rows.
        var total = await grid.ReadSingleAsync<int>();
        // The grouped counts come from baseWhere, so they cover every state even when a state
        // filter is applied to the page.
        var countByState = await grid.ReadAsync<(string State, int Total)>();
        // Every enum value is pre-seeded with zero, so a state with no rows still appears in the
        // dictionary.
        var stateCounts = Enum.GetValues<EFaturaRecordState>().ToDictionary(value => value, _ => 0);
        foreach (var (stateName, count) in countByState)
        {
            // A state name the enum cannot parse is skipped rather than failing the whole listing.
            if (Enum.TryParse<EFaturaRecordState>(stateName, out var recordState))
            {
                stateCounts[recordState] = count;
            }
        }

        // ItemStates keeps only rows whose State text parses to an enum value, keyed by row id;
        // ids are unique within a page, so ToDictionary cannot collide.
        return new EFaturaRecordListPage
        {
            Items = rawItems.Select(MapRow).ToList(),
            Total = total,
            StateCounts = stateCounts,
            ItemStates = rawItems
                .Where(row => Enum.TryParse<EFaturaRecordState>(row.State, out _))
                .ToDictionary(row => row.Id, row => Enum.Parse<EFaturaRecordState>(row.State!))
        };
    }

    /// <summary>
    /// Reads rows through the occurrences table, so a canonical row later repointed to another
    /// import by a fingerprint upsert still appears under every import that contained it. ImportId
    /// and RowNumber come from the occurrence, giving this import's position rather than the row's
    /// latest one, and results follow the file order.
    /// </summary>
    public async Task<IReadOnlyList<EFaturaImportRow>> ListAcceptedRowsByImportAsync(
        string tenantId,
        Guid importId,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    r.id AS Id,
    r.tenant_id AS TenantId,
    o.import_id AS ImportId,
    o.row_number AS RowNumber,
    r.parse_status AS ParseStatusRaw,
    r.error_code AS ErrorCode,
    r.error_message_safe AS ErrorMessageSafe,
    r.fingerprint AS Fingerprint,
    r.sector AS Sector,
    r.issuer_identifier_raw AS IssuerIdentifierRaw,
    r.issuer_nif AS IssuerNif,
    r.issuer_name AS IssuerName,
    r.document_number_raw AS DocumentNumberRaw,
    r.document_number_normalized AS DocumentNumberNormalized,
    r.atcud AS Atcud,
    r.document_type_at AS DocumentTypeAt,
    to_char(r.issue_date, 'YYYY-MM-DD') AS IssueDateRaw,
    r.total_amount AS TotalAmount,
    r.vat_amount AS VatAmount,
    r.taxable_base_amount AS TaxableBaseAmount,
    r.at_status AS AtStatus,
    r.issuer_communication AS IssuerCommunication,
    r.buyer_communication AS BuyerCommunication,
    r.raw_row_json AS RawRowJson,
    r.created_utc AS CreatedUtc
FROM efatura_import_row_occurrences o
JOIN efatura_import_rows r ON r.id = o.efatura_import_row_id
WHERE o.tenant_id = @TenantId AND o.import_id = @ImportId AND r.parse_status = 'accepted'
ORDER BY o.row_number;
""";

        // An import with no accepted rows, or one from another tenant, yields an empty list.
        var rows = await _uow.Connection.QueryAsync<EFaturaImportRowRow>(
            new CommandDefinition(sql, new { TenantId = tenantId, ImportId = importId }, _uow.Transaction, cancellationToken: ct));

        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Lists a tenant's accepted rows for one issuer NIF, newest issue date first with undated rows
    /// last, minus the given row ids.
    /// </summary>
    public async Task<IReadOnlyList<EFaturaImportRow>> ListUnmatchedByIssuerNifAsync(
        string tenantId,
        string issuerNif,
        IReadOnlyCollection<Guid> excludeMatchedRowIds,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    r.id AS Id,
    r.tenant_id AS TenantId,
    r.import_id AS ImportId,
    r.row_number AS RowNumber,
    r.parse_status AS ParseStatusRaw,
    r.error_code AS ErrorCode,
    r.error_message_safe AS ErrorMessageSafe,
    r.fingerprint AS Fingerprint,
    r.sector AS Sector,
    r.issuer_identifier_raw AS IssuerIdentifierRaw,
    r.issuer_nif AS IssuerNif,
    r.issuer_name AS IssuerName,
    r.document_number_raw AS DocumentNumberRaw,
    r.document_number_normalized AS DocumentNumberNormalized,
    r.atcud AS Atcud,
    r.document_type_at AS DocumentTypeAt,
    to_char(r.issue_date, 'YYYY-MM-DD') AS IssueDateRaw,
    r.total_amount AS TotalAmount,
    r.vat_amount AS VatAmount,
    r.taxable_base_amount AS TaxableBaseAmount,
    r.at_status AS AtStatus,
    r.issuer_communication AS IssuerCommunication,
    r.buyer_communication AS BuyerCommunication,
    r.raw_row_json AS RawRowJson,
    r.created_utc AS CreatedUtc
FROM efatura_import_rows r
WHERE r.tenant_id = @TenantId
  AND r.parse_status = 'accepted'
  -- AT-reported issuer_nif is always plain digits; the document's supplier_nif being
  -- searched by may carry an EU VAT country prefix ("PT123456789" vs "123456789") from
  -- OCR/IA extraction — strip a leading two-letter alphabetic prefix on both sides before
  -- comparing (mirrors EFaturaDocumentMatchScorePolicy.NormalizeNif) so this listing does
  -- not silently exclude the very candidate the score would otherwise rank highest.
  AND regexp_replace(trim(r.issuer_nif), '^[A-Za-z]{2}', '') =
      regexp_replace(trim(@IssuerNif), '^[A-Za-z]{2}', '')
  AND NOT (r.id = ANY(@ExcludeMatchedRowIds))
ORDER BY r.issue_date DESC NULLS LAST, r.created_utc DESC;
""";

        // An empty exclusion array makes "id = ANY(empty)" false, so its negation keeps every row
        // and nothing is excluded.
        var rows = await _uow.Connection.QueryAsync<EFaturaImportRowRow>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    IssuerNif = issuerNif,
                    ExcludeMatchedRowIds = excludeMatchedRowIds.ToArray()
                },
                _uow.Transaction,
                cancellationToken: ct));

        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Per-row state, shared by <see cref="ListRecordsAsync"/>'s state filter, its <c>State</c>
    /// select-list column and its per-state counts.
    /// </summary>
    private const string RecordStateSql = """
(CASE
    WHEN EXISTS (SELECT 1 FROM efatura_document_matches em WHERE em.tenant_id = r.tenant_id AND em.efatura_import_row_id = r.id AND em.status = 'active') THEN 'Matched'
    WHEN EXISTS (SELECT 1 FROM efatura_supplier_exemptions ex WHERE ex.tenant_id = r.tenant_id AND ex.kind = 'no_document' AND ex.status = 'active'
        AND ex.supplier_nif_normalized = regexp_replace(regexp_replace(r.issuer_nif, '[[:space:]]', '', 'g'), '^[A-Za-z][A-Za-z](?=.)', '')) THEN 'DocumentExempt'
    WHEN EXISTS (SELECT 1 FROM document_requests dr WHERE dr.tenant_id = r.tenant_id AND dr.efatura_import_row_id = r.id AND dr.status = 'open') THEN 'RequestOpen'
    ELSE 'Pending'
END)
""";

    /// <summary>
    /// Selects accepted rows for a tenant that have no active document match, optionally limited to
    /// one year-month; the ::text cast gives the parameter a type so a null period can be tested
    /// with IS NULL and skips the month filter.
    /// </summary>
    internal const string UnmatchedAcceptedSql = """
SELECT
    r.id AS Id,
    r.tenant_id AS TenantId,
    r.import_id AS ImportId,
    r.row_number AS RowNumber,
    r.parse_status AS ParseStatusRaw,
    r.error_code AS ErrorCode,
    r.error_message_safe AS ErrorMessageSafe,
    r.fingerprint AS Fingerprint,
    r.sector AS Sector,
    r.issuer_identifier_raw AS IssuerIdentifierRaw,
    r.issuer_nif AS IssuerNif,
    r.issuer_name AS IssuerName,
    r.document_number_raw AS DocumentNumberRaw,
    r.document_number_normalized AS DocumentNumberNormalized,
    r.atcud AS Atcud,
    r.document_type_at AS DocumentTypeAt,
    to_char(r.issue_date, 'YYYY-MM-DD') AS IssueDateRaw,
    r.total_amount AS TotalAmount,
    r.vat_amount AS VatAmount,
    r.taxable_base_amount AS TaxableBaseAmount,
    r.at_status AS AtStatus,
    r.issuer_communication AS IssuerCommunication,
    r.buyer_communication AS BuyerCommunication,
    r.raw_row_json AS RawRowJson,
    r.created_utc AS CreatedUtc
FROM efatura_import_rows r
WHERE r.tenant_id = @TenantId
  AND r.parse_status = 'accepted'
  AND (@Period::text IS NULL OR to_char(r.issue_date, 'YYYY-MM') = @Period)
  AND NOT EXISTS (
      SELECT 1 FROM efatura_document_matches m
      WHERE m.tenant_id = r.tenant_id AND m.efatura_import_row_id = r.id AND m.status = 'active')
ORDER BY r.issue_date DESC NULLS LAST, r.id
LIMIT @Limit;
""";

    /// <summary>
    /// Both year and month are needed for a period; if either is null the listing covers all dates.
    /// </summary>
    public async Task<IReadOnlyList<EFaturaImportRow>> ListUnmatchedAcceptedAsync(
        string tenantId,
        int? year,
        int? month,
        int limit,
        CancellationToken ct)
    {
        // Only the tenant is validated; year, month and limit are used as given apart from the
        // clamp below.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            throw new ArgumentException("A tenant is required.", nameof(tenantId));
        }

        // A row with no issue_date can never match a given month and stays ineligible.
        var period = year is not null && month is not null ? $"{year:D4}-{month:D2}" : null;

        Dapper.CommandDefinition command = new(
            UnmatchedAcceptedSql,
            new { TenantId = tenantId, Period = period, Limit = Math.Clamp(limit, 1, 1000) },
            _uow.Transaction,
            cancellationToken: ct);

        // Rows come back newest issue date first, undated rows last, ties broken by id.
        IEnumerable<EFaturaImportRowRow> rows = await _uow.Connection.QueryAsync<EFaturaImportRowRow>(command);

        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Finds a tenant's accepted rows carrying a given ATCUD, skipping rows whose id is in the
    /// exclusion set; rows with a null ATCUD are never returned.
    /// </summary>
    public async Task<IReadOnlyList<EFaturaImportRow>> ListUnmatchedByAtcudAsync(
        string tenantId,
        string atcud,
        IReadOnlyCollection<Guid> excludeMatchedRowIds,
        CancellationToken ct)
    {
        // Exact whole-string match (not a prefix); spaces are ignored on both sides.
        const string sql = """
SELECT
    r.id AS Id,
    r.tenant_id AS TenantId,
    r.import_id AS ImportId,
    r.row_number AS RowNumber,
    r.parse_status AS ParseStatusRaw,
    r.error_code AS ErrorCode,
    r.error_message_safe AS ErrorMessageSafe,
    r.fingerprint AS Fingerprint,
    r.sector AS Sector,
    r.issuer_identifier_raw AS IssuerIdentifierRaw,
    r.issuer_nif AS IssuerNif,
    r.issuer_name AS IssuerName,
    r.document_number_raw AS DocumentNumberRaw,
    r.document_number_normalized AS DocumentNumberNormalized,
    r.atcud AS Atcud,
    r.document_type_at AS DocumentTypeAt,
    to_char(r.issue_date, 'YYYY-MM-DD') AS IssueDateRaw,
    r.total_amount AS TotalAmount,
    r.vat_amount AS VatAmount,
    r.taxable_base_amount AS TaxableBaseAmount,
    r.at_status AS AtStatus,
    r.issuer_communication AS IssuerCommunication,
    r.buyer_communication AS BuyerCommunication,
    r.raw_row_json AS RawRowJson,
    r.created_utc AS CreatedUtc
FROM efatura_import_rows r
WHERE r.tenant_id = @TenantId
  AND r.parse_status = 'accepted'
  AND r.atcud IS NOT NULL
  -- Strip whitespace on both sides — mirrors EFaturaDocumentMatchScorePolicy.NormalizeAtcud
  -- (a stray space is a known OCR/IA extraction artifact, not a different code).
  AND replace(r.atcud, ' ', '') = replace(@Atcud, ' ', '')
  AND NOT (r.id = ANY(@ExcludeMatchedRowIds))
ORDER BY r.issue_date DESC NULLS LAST, r.created_utc DESC;
""";

        // A null atcud argument makes replace() yield null, the comparison never holds, and the
        // result is empty.
        var rows = await _uow.Connection.QueryAsync<EFaturaImportRowRow>(
            new CommandDefinition(
                sql,
                new
                {
                    TenantId = tenantId,
                    Atcud = atcud,
                    ExcludeMatchedRowIds = excludeMatchedRowIds.ToArray()
                },
                _uow.Transaction,
                cancellationToken: ct));

        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Unlike the listing methods this has no parse_status filter, so rejected rows can be fetched
    /// by id too.
    /// </summary>
    public async Task<EFaturaImportRow?> GetRecordByIdAsync(
        string tenantId,
        Guid recordId,
        CancellationToken ct)
    {
        const string sql = """
SELECT
    r.id AS Id,
    r.tenant_id AS TenantId,
    r.import_id AS ImportId,
    r.row_number AS RowNumber,
    r.parse_status AS ParseStatusRaw,
    r.error_code AS ErrorCode,
    r.error_message_safe AS ErrorMessageSafe,
    r.fingerprint AS Fingerprint,
    r.sector AS Sector,
    r.issuer_identifier_raw AS IssuerIdentifierRaw,
    r.issuer_nif AS IssuerNif,
    r.issuer_name AS IssuerName,
    r.document_number_raw AS DocumentNumberRaw,
    r.document_number_normalized AS DocumentNumberNormalized,
    r.atcud AS Atcud,
    r.document_type_at AS DocumentTypeAt,
    to_char(r.issue_date, 'YYYY-MM-DD') AS IssueDateRaw,
    r.total_amount AS TotalAmount,
    r.vat_amount AS VatAmount,
    r.taxable_base_amount AS TaxableBaseAmount,
    r.at_status AS AtStatus,
    r.issuer_communication AS IssuerCommunication,
    r.buyer_communication AS BuyerCommunication,
    r.raw_row_json AS RawRowJson,
    r.created_utc AS CreatedUtc
FROM efatura_import_rows r
WHERE r.tenant_id = @TenantId
  AND r.id = @RecordId
LIMIT 1;
""";

        // Null when the id does not exist or belongs to another tenant.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<EFaturaImportRowRow?>(
            new CommandDefinition(sql, new { TenantId = tenantId, RecordId = recordId }, _uow.Transaction, cancellationToken: ct));

        return row is null ? null : MapRow(row);
    }

    /// <summary>
    /// Ids that are unknown or owned by another tenant are silently left out, and the result order
    /// is whatever the database returns, not the order of recordIds.
    /// </summary>
    public async Task<IReadOnlyList<EFaturaImportRow>> ListRecordsByIdsAsync(
        string tenantId,
        IReadOnlyCollection<Guid> recordIds,
        CancellationToken ct)
    {
        // Skips the database round trip when there is nothing to look up and returns a shared
        // empty array.
        if (recordIds.Count == 0)
        {
            return Array.Empty<EFaturaImportRow>();
        }

        const string sql = """
SELECT
    r.id AS Id,
    r.tenant_id AS TenantId,
    r.import_id AS ImportId,
    r.row_number AS RowNumber,
    r.parse_status AS ParseStatusRaw,
    r.error_code AS ErrorCode,
    r.error_message_safe AS ErrorMessageSafe,
    r.fingerprint AS Fingerprint,
    r.sector AS Sector,
    r.issuer_identifier_raw AS IssuerIdentifierRaw,
    r.issuer_nif AS IssuerNif,
    r.issuer_name AS IssuerName,
    r.document_number_raw AS DocumentNumberRaw,
    r.document_number_normalized AS DocumentNumberNormalized,
    r.atcud AS Atcud,
    r.document_type_at AS DocumentTypeAt,
    to_char(r.issue_date, 'YYYY-MM-DD') AS IssueDateRaw,
    r.total_amount AS TotalAmount,
    r.vat_amount AS VatAmount,
    r.taxable_base_amount AS TaxableBaseAmount,
    r.at_status AS AtStatus,
    r.issuer_communication AS IssuerCommunication,
    r.buyer_communication AS BuyerCommunication,
    r.raw_row_json AS RawRowJson,
    r.created_utc AS CreatedUtc
FROM efatura_import_rows r
WHERE r.tenant_id = @TenantId
  AND r.id = ANY(@RecordIds);
""";

        var rows = await _uow.Connection.QueryAsync<EFaturaImportRowRow>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, RecordIds = recordIds.ToArray() },
                _uow.Transaction,
                cancellationToken: ct));

        return rows.Select(MapRow).ToList();
    }

    /// <summary>
    /// Converts the stored import record to the domain import; the status text is parsed
    /// case-insensitively and any unknown value becomes failed instead of throwing.
    /// </summary>
    private static EFaturaImport Map(EFaturaImportRow_Row row)
    {
        return new EFaturaImport
        {
            Id = row.Id,
            TenantId = row.TenantId,
            ImportedByUserId = row.ImportedByUserId,
            OriginalFileName = row.OriginalFileName,
            ContentSha256 = row.ContentSha256,
            SourceFileRelativePath = row.SourceFileRelativePath,
            Status = Enum.TryParse<EFaturaImportStatus>(row.StatusRaw, true, out var parsedStatus)
                ? parsedStatus
                : EFaturaImportStatus.failed,
            RowCount = row.RowCount,
            AcceptedRowCount = row.AcceptedRowCount,
            RejectedRowCount = row.RejectedRowCount,
            CreatedUtc = row.CreatedUtc
        };
    }

    /// <summary>
    /// Blank or null text gives null; any other value must be exactly yyyy-MM-dd or ParseExact
    /// throws, which holds because every query produces it with to_char.
    /// </summary>
    private static DateOnly? ParseIsoDateOrNull(string? isoDate)
    {
        return string.IsNullOrWhiteSpace(isoDate)
            ? null
            : DateOnly.ParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the domain row from the flat record; parse status is parsed case-insensitively and an
    /// unrecognised value falls back to rejected. The State column is not carried over;
    /// ListRecordsAsync returns it separately.
    /// </summary>
    private static EFaturaImportRow MapRow(EFaturaImportRowRow row)
    {
        return new EFaturaImportRow
        {
            Id = row.Id,
            TenantId = row.TenantId,
            ImportId = row.ImportId,
            RowNumber = row.RowNumber,
            ParseStatus = Enum.TryParse<EFaturaRowParseStatus>(row.ParseStatusRaw, true, out var parsedParseStatus)
                ? parsedParseStatus
                : EFaturaRowParseStatus.rejected,
            ErrorCode = row.ErrorCode,
            ErrorMessageSafe = row.ErrorMessageSafe,
            Fingerprint = row.Fingerprint,
            Sector = row.Sector,
            IssuerIdentifierRaw = row.IssuerIdentifierRaw,
            IssuerNif = row.IssuerNif,
            IssuerName = row.IssuerName,
            DocumentNumberRaw = row.DocumentNumberRaw,
            DocumentNumberNormalized = row.DocumentNumberNormalized,
            Atcud = row.Atcud,
            DocumentTypeAt = row.DocumentTypeAt,
            // issue_date arrives as ISO text (to_char) and is parsed here.
            IssueDate = ParseIsoDateOrNull(row.IssueDateRaw),
            TotalAmount = row.TotalAmount,
            VatAmount = row.VatAmount,
            TaxableBaseAmount = row.TaxableBaseAmount,
            AtStatus = row.AtStatus,
            IssuerCommunication = row.IssuerCommunication,
            BuyerCommunication = row.BuyerCommunication,
            RawRowJson = row.RawRowJson,
            CreatedUtc = row.CreatedUtc
        };
    }

    /// <summary>
    /// Dapper target for efatura_imports selects and the RETURNING clause, matched to properties
    /// through the column aliases.
    /// </summary>
    private sealed class EFaturaImportRow_Row
    {
        public Guid Id { get; init; }
        public string TenantId { get; init; } = string.Empty;
        public string ImportedByUserId { get; init; } = string.Empty;
        public string OriginalFileName { get; init; } = string.Empty;
        public string ContentSha256 { get; init; } = string.Empty;
        public string SourceFileRelativePath { get; init; } = string.Empty;
        /// <summary>
        /// Used only if no status column is bound, so Map then sees failed.
        /// </summary>
        public string StatusRaw { get; init; } = EFaturaImportStatus.failed.ToString();
        public int RowCount { get; init; }
        public int AcceptedRowCount { get; init; }
        public int RejectedRowCount { get; init; }
        public DateTime CreatedUtc { get; init; }
    }

    /// <summary>
    /// Shared Dapper target for every row query; properties are filled by the SELECT aliases.
    /// </summary>
    private sealed class EFaturaImportRowRow
    {
        /// <summary>
        /// Only ListRecordsAsync selects a State column; every other query leaves it null.
        /// </summary>
        public string? State { get; init; }

        public Guid Id { get; init; }
        public string TenantId { get; init; } = string.Empty;
        public Guid ImportId { get; init; }
        public int RowNumber { get; init; }
        /// <summary>
        /// Defaulting to rejected means a row whose status is never bound maps to rejected rather
        /// than accepted.
        /// </summary>
        public string ParseStatusRaw { get; init; } = EFaturaRowParseStatus.rejected.ToString();
        public string? ErrorCode { get; init; }
        public string? ErrorMessageSafe { get; init; }
        public string? Fingerprint { get; init; }
        public string? Sector { get; init; }
        public string? IssuerIdentifierRaw { get; init; }
        public string? IssuerNif { get; init; }
        public string? IssuerName { get; init; }
        public string? DocumentNumberRaw { get; init; }
        public string? DocumentNumberNormalized { get; init; }
        public string? Atcud { get; init; }
        public string? DocumentTypeAt { get; init; }
        // ISO yyyy-MM-dd text; parsed in MapRow.
        public string? IssueDateRaw { get; init; }
        public decimal? TotalAmount { get; init; }
        public decimal? VatAmount { get; init; }
        public decimal? TaxableBaseAmount { get; init; }
        public string? AtStatus { get; init; }
        public bool? IssuerCommunication { get; init; }
        public bool? BuyerCommunication { get; init; }
        /// <summary>
        /// Defaults to an empty JSON object when the property is never set.
        /// </summary>
        public string RawRowJson { get; init; } = "{}";
        public DateTime CreatedUtc { get; init; }
    }
}
