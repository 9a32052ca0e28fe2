/*
 * Reads and writes bank statement imports and their lines in the PostgreSQL tables
 * fin_conciliation_imports and fin_conciliation_import_lines, with one SQL command per method run
 * through Npgsql. Each command is bound to the connection and transaction of the shared unit of
 * work, so a caller can group several calls into one commit or rollback, such as inserting or
 * deleting lines and then refreshing the import totals. Lines pass through classification updates
 * (manual, backfill, reprocess), linking to and unlinking from financial transactions, and a
 * reprocess queue from which workers claim one line at a time. Most methods trim the tenant id
 * before binding it. Enum states are stored and filtered by their ToString names.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;
using Npgsql;
using static PostgresSupport;

namespace PririVel.Infrastructure.Persistence;

public sealed partial class BankStatementImportRepository : IBankStatementImportRepository
{
    /// <summary>
    /// Holds the shared connection and transaction. Nothing in this class opens, commits, rolls
    /// back or disposes them, so their lifetime belongs to whoever owns the unit of work.
    /// </summary>
    private readonly IUnitOfWork _uow;

    /// <summary>
    /// Connection and Transaction are read from the unit of work at each call rather than captured
    /// here. The connection therefore only has to be open by the time a method runs, not when this
    /// object is built.
    /// </summary>
    public BankStatementImportRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Finds an import by tenant, source type and source id. When several imports share one source,
    /// ORDER BY created_utc DESC with LIMIT 1 returns the newest. Null comes back when none match.
    /// </summary>
    public async Task<BankStatementImport?> GetBySourceAsync(string tenantId, string sourceType, string sourceId, CancellationToken ct)
    {
        const string sql = """
            select *
            from public.fin_conciliation_imports
            where tenant_id = @tenantId
              and source_type = @sourceType
              and source_id = @sourceId
            order by created_utc desc
            limit 1;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("sourceType", sourceType.Trim());
        cmd.Parameters.AddWithValue("sourceId", TrimOrDbNull(sourceId)!);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is read. MapImport builds the BankStatementImport from the reader's
        // current row.
        return await r.ReadAsync(ct) ? MapImport(r) : null;
    }

    /// <summary>
    /// Looks up one import by id within the tenant. An id that belongs to another tenant yields
    /// null, not that tenant's row.
    /// </summary>
    public async Task<BankStatementImport?> GetByIdAsync(string tenantId, Guid importId, CancellationToken ct)
    {
        const string sql = """
            select *
            from public.fin_conciliation_imports
            where tenant_id = @tenantId
              and import_id = @importId
            limit 1;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? MapImport(r) : null;
    }

    /// <summary>
    /// Lists a tenant's imports newest first, one page at a time, optionally narrowed to a single
    /// status.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementImport>> ListByTenantAsync(string tenantId, int page, int pageSize, BankStatementImportStatus? status, CancellationToken ct)
    {
        // A null status binds DBNull, and the text-cast null test then turns the filter off.
        // Otherwise the status column must equal the enum's ToString name, so renaming an enum
        // member stops rows stored under the old name from matching.
        const string sql = """
            select *
            from public.fin_conciliation_imports
            where tenant_id = @tenantId
              and (@status::text is null or status = @status)
            order by created_utc desc
            limit @limit offset @offset;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("status", status.HasValue ? status.Value.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("limit", pageSize);
        // Pages are 1-based. Page 1 gives offset 0, and page 3 with pageSize 50 gives offset 100,
        // which returns rows 101 to 150 of the ordered set.
        cmd.Parameters.AddWithValue("offset", (page - 1) * pageSize);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<BankStatementImport>();
        while (await r.ReadAsync(ct))
            list.Add(MapImport(r));
        return list;
    }

    /// <summary>
    /// Lists one import's lines in line_no order, a page at a time. The filters on status and
    /// review status are independent, and each is turned off by a null argument in the same way as
    /// in ListByTenantAsync.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementLine>> ListLinesByImportAsync(
        string tenantId,
        Guid importId,
        int page,
        int pageSize,
        BankStatementLineStatus? status,
        BankStatementLineReviewStatus? reviewStatus,
        CancellationToken ct)
    {
        const string sql = """
            select *
            from public.fin_conciliation_import_lines
            where tenant_id = @tenantId
              and import_id = @importId
              and (@status::text is null or status = @status)
              and (@reviewStatus::text is null or review_status = @reviewStatus)
            order by line_no asc
            limit @limit offset @offset;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("status", status.HasValue ? status.Value.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("reviewStatus", reviewStatus.HasValue ? reviewStatus.Value.ToString() : DBNull.Value);
        cmd.Parameters.AddWithValue("limit", pageSize);
        cmd.Parameters.AddWithValue("offset", (page - 1) * pageSize);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<BankStatementLine>();
        while (await r.ReadAsync(ct))
            list.Add(MapLine(r));
        return list;
    }

    /// <summary>
    /// Returns distinct line descriptions for autocomplete, with whitespace normalized. They are
    /// taken only from lines whose import has a source_type other than MANUAL.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListLineDescriptionSuggestionsAsync(
        string tenantId,
        string? query,
        int limit,
        CancellationToken ct)
    {
        // The inner query collapses each run of whitespace to one space and trims the ends, so '
        // PAGO   LUZ ' becomes 'PAGO LUZ'. DISTINCT then removes repeats, but it is
        // case-sensitive, so 'Pago luz' and 'PAGO LUZ' both survive. Values that normalize to
        // empty are dropped. The outer ORDER BY puts shorter suggestions first and then sorts
        // alphabetically, so 'PAGO' comes before 'PAGO LUZ'.
        const string sql = """
            select description
            from (
                select distinct btrim(regexp_replace(l.description, '\s+', ' ', 'g')) as description
                from public.fin_conciliation_import_lines l
                join public.fin_conciliation_imports i
                    on i.tenant_id = l.tenant_id and i.import_id = l.import_id
                where l.tenant_id = @tenantId
                  and i.source_type <> 'MANUAL'
                  and btrim(regexp_replace(l.description, '\s+', ' ', 'g')) <> ''
                  and (
                      @query::text is null
                      or l.description ilike ('%' || @query || '%')
                  )
            ) suggestions
            order by length(description) asc, description asc
            limit @limit;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        // When TrimOrDbNull returns null for the query, DBNull is bound and the ILIKE filter is
        // off, so every description competes for the limit. Otherwise the text is matched
        // case-insensitively anywhere inside the stored, un-normalized description.
        cmd.Parameters.AddWithValue("query", TrimOrDbNull(query) is null ? DBNull.Value : TrimOrDbNull(query)!);
        cmd.Parameters.AddWithValue("limit", limit);

        // Column 0 is never null here, because a null description fails the non-empty test and is
        // filtered out.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<string>();
        while (await r.ReadAsync(ct))
            list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Does the same as the description suggestions, applied to the origin column. Values are
    /// whitespace-normalized, distinct and taken only from non-MANUAL imports, shortest first and
    /// then alphabetical, up to limit.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListLineOriginSuggestionsAsync(
        string tenantId,
        string? query,
        int limit,
        CancellationToken ct)
    {
        const string sql = """
            select origin
            from (
                select distinct btrim(regexp_replace(l.origin, '\s+', ' ', 'g')) as origin
                from public.fin_conciliation_import_lines l
                join public.fin_conciliation_imports i
                    on i.tenant_id = l.tenant_id and i.import_id = l.import_id
                where l.tenant_id = @tenantId
                  and i.source_type <> 'MANUAL'
                  and btrim(regexp_replace(l.origin, '\s+', ' ', 'g')) <> ''
                  and (
                      @query::text is null
                      or l.origin ilike ('%' || @query || '%')
                  )
            ) suggestions
            order by length(origin) asc, origin asc
            limit @limit;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("query", TrimOrDbNull(query) is null ? DBNull.Value : TrimOrDbNull(query)!);
        cmd.Parameters.AddWithValue("limit", limit);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<string>();
        while (await r.ReadAsync(ct))
            list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Fetches the given lines of one import in a single round trip, using = ANY over an array
    /// parameter. Ids that do not exist, or that belong to another import or tenant, are simply
    /// absent. A repeated id yields one row, and an empty list yields an empty result. With no
    /// ORDER BY the rows come back in no defined order, so results cannot be paired with input
    /// positions.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementLine>> GetLinesByIdsAsync(string tenantId, Guid importId, IReadOnlyList<Guid> lineIds, CancellationToken ct)
    {
        const string sql = """
            select *
            from public.fin_conciliation_import_lines
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = any(@lineIds);
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        // ToArray turns the list into a Guid[], which Npgsql sends as one uuid array parameter.
        cmd.Parameters.AddWithValue("lineIds", lineIds.ToArray());

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<BankStatementLine>();
        while (await r.ReadAsync(ct))
            list.Add(MapLine(r));
        return list;
    }

    /// <summary>
    /// Pages through a tenant's lines created in the half-open window [fromUtc, toUtc). It uses
    /// keyset pagination on (created_utc, line_id) instead of offsets, so each page starts right
    /// after the last row the previous page returned.
    /// </summary>
    public async Task<IReadOnlyList<BankStatementLine>> ListBackfillCandidatesAsync(
        string tenantId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        DateTimeOffset? cursorCreatedUtc,
        Guid? cursorLineId,
        int pageSize,
        CancellationToken ct)
    {
        // The cursor is the created_utc and line_id of the last row of the previous page. If
        // either is null, the first page is returned. The row comparison follows the ORDER BY:
        // with cursor (10:00, B), a 10:00 row with id C greater than B is included, a 10:00 row
        // with id A is not, and any row after 10:00 is. Ties on created_utc are broken by line_id,
        // so each row has exactly one place in the order.
        const string sql = """
            select *
            from public.fin_conciliation_import_lines
            where tenant_id = @tenantId
              and created_utc >= @fromUtc
              and created_utc < @toUtc
              and (
                    @cursorCreatedUtc is null
                    or @cursorLineId is null
                    or (created_utc, line_id) > (@cursorCreatedUtc, @cursorLineId)
              )
            order by created_utc asc, line_id asc
            limit @limit;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("fromUtc", fromUtc);
        cmd.Parameters.AddWithValue("toUtc", toUtc);
        // Missing cursor values are bound as DBNull, which the SQL null tests use to recognise the
        // first page.
        cmd.Parameters.AddWithValue("cursorCreatedUtc", cursorCreatedUtc.HasValue ? cursorCreatedUtc.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("cursorLineId", cursorLineId.HasValue ? cursorLineId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("limit", pageSize);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<BankStatementLine>();
        while (await r.ReadAsync(ct))
            list.Add(MapLine(r));
        return list;
    }

    /// <summary>
    /// Gathers three hints for classifying lines from a tenant's history: the most used categories,
    /// the most used tags, and the latest category and tags for each distinct description and
    /// origin pair. Lines from MANUAL imports are excluded from all three.
    /// </summary>
    public async Task<BankStatementAutoClassificationContext> GetAutoClassificationContextAsync(
        string tenantId,
        int recentLimit,
        int topCategories,
        int topTags,
        CancellationToken ct)
    {
        // Categories are trimmed, and blank ones become null, before grouping, so ' Food ' and
        // 'Food' count together. Ranking is by number of lines, then by the latest updated_utc (or
        // created_utc when a line was never updated), then by name. Of two categories with equal
        // counts, the one used most recently comes first.
        const string categorySql = """
            select category
            from (
                select nullif(btrim(l.category), '') as category,
                       max(coalesce(l.updated_utc, l.created_utc)) as last_used_utc,
                       count(*) as ocurrencias
                from public.fin_conciliation_import_lines l
                join public.fin_conciliation_imports i
                    on i.tenant_id = l.tenant_id and i.import_id = l.import_id
                where l.tenant_id = @tenantId
                  and i.source_type <> 'MANUAL'
                  and nullif(btrim(l.category), '') is not null
                group by nullif(btrim(l.category), '')
                order by ocurrencias desc, last_used_utc desc, category
                limit @limit
            ) q;
            """;

        // Each line's tags_json array is expanded into one text row per element, and a missing
        // array is treated as empty. Tags are trimmed, blanks are dropped, and the rest are
        // counted across all lines. A tag repeated inside one line's array counts once per
        // occurrence, and ties are ordered by tag text.
        const string tagsSql = """
            select
                nullif(btrim(t.tag), '') as tag,
                count(*) as ocurrencias
            from public.fin_conciliation_import_lines l
            join public.fin_conciliation_imports i
                on i.tenant_id = l.tenant_id and i.import_id = l.import_id
            cross join lateral jsonb_array_elements_text(coalesce(l.tags_json, '[]'::jsonb)) t(tag)
            where l.tenant_id = @tenantId
              and i.source_type <> 'MANUAL'
              and nullif(btrim(t.tag), '') is not null
            group by nullif(btrim(t.tag), '')
            order by ocurrencias desc, tag
            limit @limit;
            """;

        // For each pair of description and origin (lower-cased, whitespace collapsed, trimmed,
        // null treated as empty), keeps only the most recently touched line that has a category or
        // at least one tag. Those survivors are returned newest first, up to recentLimit. For
        // example, 'Pago  LUZ' and 'pago luz' with the same origin fall into one partition, and
        // only the later line is kept.
        const string recentSql = """
            select category, tags_json
            from (
                select nullif(btrim(l.category), '') as category,
                       coalesce(l.tags_json, '[]'::jsonb) as tags_json,
                       coalesce(l.updated_utc, l.created_utc) as last_used_utc,
                       row_number() over (
                           partition by
                               lower(btrim(regexp_replace(coalesce(l.description, ''), '\s+', ' ', 'g'))),
                               lower(btrim(regexp_replace(coalesce(l.origin, ''), '\s+', ' ', 'g')))
                           order by coalesce(l.updated_utc, l.created_utc) desc
                       ) as rn
                from public.fin_conciliation_import_lines l
                join public.fin_conciliation_imports i
                    on i.tenant_id = l.tenant_id and i.import_id = l.import_id
                where l.tenant_id = @tenantId
                  and i.source_type <> 'MANUAL'
                  and (
                      nullif(btrim(l.category), '') is not null
                      or jsonb_array_length(coalesce(l.tags_json, '[]'::jsonb)) > 0
                  )
            ) q
            where rn = 1
            order by last_used_utc desc
            limit @limit;
            """;

        // The three commands run one after another. Each reader is disposed in its own block
        // before the next command executes, because an Npgsql connection cannot run a new command
        // while a reader on it is still open.
        await using var categoriesCmd = new NpgsqlCommand(categorySql, _uow.Connection, _uow.Transaction);
        categoriesCmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        categoriesCmd.Parameters.AddWithValue("limit", topCategories);

        var categories = new List<string>();
        await using (var r = await categoriesCmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                categories.Add(r.GetString(0));
        }

        await using var tagsCmd = new NpgsqlCommand(tagsSql, _uow.Connection, _uow.Transaction);
        tagsCmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        tagsCmd.Parameters.AddWithValue("limit", topTags);

        var tags = new List<string>();
        await using (var r = await tagsCmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                tags.Add(r.GetString(0));
        }

        await using var recentCmd = new NpgsqlCommand(recentSql, _uow.Connection, _uow.Transaction);
        recentCmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        recentCmd.Parameters.AddWithValue("limit", recentLimit);

        var recent = new List<BankStatementSimilarMovementReference>();
        await using (var r = await recentCmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // The category can be null when a line qualified only through its tags. tags_json
                // is read as its JSON text, which the query has already coalesced to an empty
                // array when missing.
                recent.Add(new BankStatementSimilarMovementReference(
                    r.IsDBNull(0) ? null : r.GetString(0),
                    r.IsDBNull(1) ? null : r.GetFieldValue<string>(1)));
            }
        }

        return new BankStatementAutoClassificationContext(categories, tags, recent);
    }

    /// <summary>
    /// Sets one review status on many lines of one import and returns how many rows changed. That
    /// count can be lower than lineIds.Count when ids are missing, repeated or belong elsewhere,
    /// and an empty list changes nothing and returns 0. The enum is stored by its name.
    /// </summary>
    public async Task<int> UpdateLineReviewStatusAsync(
        string tenantId,
        Guid importId,
        IReadOnlyList<Guid> lineIds,
        BankStatementLineReviewStatus reviewStatus,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set review_status = @reviewStatus,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = any(@lineIds);
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineIds", lineIds.ToArray());
        cmd.Parameters.AddWithValue("reviewStatus", reviewStatus.ToString());
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Applies a user's category and tags to one line and marks it MANUAL. Nature and confidence
    /// are cleared, classification_version becomes manual-v1, and a null tagsJson stores an empty
    /// JSON array. The original_* columns take the current source, confidence and version only
    /// while they are still null, so the classification from before the first manual edit survives
    /// later edits. Example: a line with source S and confidence 0.8 edited twice keeps
    /// original_classification_source S and original_confidence 0.8. Returns the rows affected,
    /// which is 0 when the line is not found.
    /// </summary>
    public async Task<int> UpdateManualClassificationAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? category,
        string? tagsJson,
        CancellationToken ct)
    {
        // The coalesce on the original_* columns can copy source and confidence even though this
        // same statement overwrites them, because the right-hand side of every SET expression in a
        // PostgreSQL UPDATE sees the row's values from before the update.
        const string sql = """
            update public.fin_conciliation_import_lines
            set category = @category,
                nature = null,
                tags_json = coalesce(@tagsJson::jsonb, '[]'::jsonb),
                original_classification_source = coalesce(original_classification_source, source),
                original_confidence = coalesce(original_confidence, confidence),
                original_classification_version = coalesce(original_classification_version, classification_version),
                source = 'MANUAL',
                confidence = null,
                classification_version = 'manual-v1',
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("category", TrimOrDbNull(category) is null ? DBNull.Value : TrimOrDbNull(category)!);
        // tagsJson is passed as untrimmed text and cast to jsonb in SQL, so a non-null value must
        // be valid JSON or the update fails.
        cmd.Parameters.AddWithValue("tagsJson", tagsJson is null ? DBNull.Value : tagsJson);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Records the outcome for a line: nature, confidence, source and classification_version are
    /// each overwritten. A null argument, or one for which TrimOrDbNull returns null, writes null
    /// instead of keeping the old value. Category, tags and the original_* columns are left alone.
    /// </summary>
    public async Task<int> UpdateManualClassificationOutcomeAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? nature,
        decimal? confidence,
        string? source,
        string? version,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set nature = @nature,
                confidence = @confidence,
                source = @source,
                classification_version = @version,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("nature", TrimOrDbNull(nature) is null ? DBNull.Value : TrimOrDbNull(nature)!);
        cmd.Parameters.AddWithValue("confidence", confidence.HasValue ? confidence.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("source", TrimOrDbNull(source) is null ? DBNull.Value : TrimOrDbNull(source)!);
        cmd.Parameters.AddWithValue("version", TrimOrDbNull(version) is null ? DBNull.Value : TrimOrDbNull(version)!);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Overwrites one line's classification during a backfill. All five columns are replaced, null
    /// arguments clear them, and tags and the original_* columns are not touched. This differs from
    /// UpdateManualClassificationAsync, which keeps the earlier classification in original_*.
    /// </summary>
    public async Task<int> UpdateBackfillClassificationAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? category,
        string? nature,
        decimal? confidence,
        string? source,
        string? version,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set category = @category,
                nature = @nature,
                confidence = @confidence,
                source = @source,
                classification_version = @version,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("category", TrimOrDbNull(category) is null ? DBNull.Value : TrimOrDbNull(category)!);
        cmd.Parameters.AddWithValue("nature", TrimOrDbNull(nature) is null ? DBNull.Value : TrimOrDbNull(nature)!);
        cmd.Parameters.AddWithValue("confidence", confidence.HasValue ? confidence.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("source", TrimOrDbNull(source) is null ? DBNull.Value : TrimOrDbNull(source)!);
        cmd.Parameters.AddWithValue("version", TrimOrDbNull(version) is null ? DBNull.Value : TrimOrDbNull(version)!);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> LinkLineToFinancialTransactionAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        Guid financialTransactionId,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set financial_transaction_id = @financialTransactionId,
                posted_movement_key = md5(concat_ws('|', tenant_id::text, import_id::text, line_id::text)),
                review_status = 'REVIEWED',
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("financialTransactionId", financialTransactionId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Removes the link by clearing both the transaction id and the posted key for one line.
    /// review_status is not changed, so a line that linking marked REVIEWED stays REVIEWED.
    /// </summary>
    public async Task<int> ClearLineFinancialTransactionAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set financial_transaction_id = null,
                posted_movement_key = null,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Reads one line with FOR UPDATE, which row-locks it until the surrounding transaction ends. A
    /// concurrent transaction reading the same line with FOR UPDATE, or updating it, waits until
    /// then. The lock lasts only as long as the unit of work's transaction, and without one it is
    /// released when the statement completes.
    /// </summary>
    public async Task<BankStatementLine?> GetLineForUpdateAsync(string tenantId, Guid importId, Guid lineId, CancellationToken ct)
    {
        const string sql = """
            select
                l.line_id, l.import_id, l.tenant_id, l.line_no, l.mov_date, l.amount_date, l.amount, l.description, l.origin,
                l.mov_type, l.normalized_type, l.operation_kind, l.nature, l.counterparty_name, l.financial_account_external_ref, l.category,
                l.tags_json, l.status, l.review_status, l.source, l.confidence,
                l.original_classification_source, l.original_confidence, l.original_classification_version,
                l.classification_version,
                l.raw_hash, l.file_hash_sha256, l.financial_transaction_id, l.movement_key, l.posted_movement_key,
                l.reprocess_status, l.reprocess_phase, l.reprocess_retry_count, l.reprocess_requested_by_user_id,
                l.reprocess_requested_utc, l.reprocess_started_utc, l.reprocess_completed_utc,
                l.reprocess_last_error_utc, l.reprocess_last_error_message,
                l.created_utc, l.updated_utc
            from public.fin_conciliation_import_lines l
            where l.tenant_id = @tenantId
              and l.import_id = @importId
              and l.line_id = @lineId
            for update;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Returns null when no line matches the tenant, import and line id.
        return await r.ReadAsync(ct) ? MapLine(r) : null;
    }

    /// <summary>
    /// Looks up a line by id across every import of the tenant, for callers that have only the line
    /// id.
    /// </summary>
    public async Task<BankStatementLine?> GetLineByIdAsync(string tenantId, Guid lineId, CancellationToken ct)
    {
        const string sql = """
            select
                l.line_id, l.import_id, l.tenant_id, l.line_no, l.mov_date, l.amount_date, l.amount, l.description, l.origin,
                l.mov_type, l.normalized_type, l.operation_kind, l.nature, l.counterparty_name, l.financial_account_external_ref, l.category,
                l.tags_json, l.status, l.review_status, l.source, l.confidence,
                l.original_classification_source, l.original_confidence, l.original_classification_version,
                l.classification_version,
                l.raw_hash, l.file_hash_sha256, l.financial_transaction_id, l.movement_key, l.posted_movement_key,
                l.reprocess_status, l.reprocess_phase, l.reprocess_retry_count, l.reprocess_requested_by_user_id,
                l.reprocess_requested_utc, l.reprocess_started_utc, l.reprocess_completed_utc,
                l.reprocess_last_error_utc, l.reprocess_last_error_message,
                l.created_utc, l.updated_utc
            from public.fin_conciliation_import_lines l
            where l.tenant_id = @tenantId
              and l.line_id = @lineId
            limit 1;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("lineId", lineId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? MapLine(r) : null;
    }

    /// <summary>
    /// Finds a line by its line_no within one import. Returns null when the import has no line with
    /// that number.
    /// </summary>
    public async Task<BankStatementLine?> GetLineByImportLineNoAsync(string tenantId, Guid importId, int lineNo, CancellationToken ct)
    {
        const string sql = """
            select
                l.line_id, l.import_id, l.tenant_id, l.line_no, l.mov_date, l.amount_date, l.amount, l.description, l.origin,
                l.mov_type, l.normalized_type, l.operation_kind, l.nature, l.counterparty_name, l.financial_account_external_ref, l.category,
                l.tags_json, l.status, l.review_status, l.source, l.confidence,
                l.original_classification_source, l.original_confidence, l.original_classification_version,
                l.classification_version,
                l.raw_hash, l.file_hash_sha256, l.financial_transaction_id, l.movement_key, l.posted_movement_key,
                l.reprocess_status, l.reprocess_phase, l.reprocess_retry_count, l.reprocess_requested_by_user_id,
                l.reprocess_requested_utc, l.reprocess_started_utc, l.reprocess_completed_utc,
                l.reprocess_last_error_utc, l.reprocess_last_error_message,
                l.created_utc, l.updated_utc
            from public.fin_conciliation_import_lines l
            where l.tenant_id = @tenantId
              and l.import_id = @importId
              and l.line_no = @lineNo
            limit 1;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineNo", lineNo);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? MapLine(r) : null;
    }

    /// <summary>
    /// Finds a line that is still linked to a transaction, by its posted_movement_key, for example
    /// the md5 key written by LinkLineToFinancialTransactionAsync or by the rebind methods. A line
    /// whose key remains but whose transaction id was cleared, as ClearFinancialTransactionIdsAsync
    /// does, is not returned.
    /// </summary>
    public async Task<BankStatementLine?> GetPostedLineBySourceSignatureAsync(
        string tenantId,
        string sourceSignature,
        CancellationToken ct)
    {
        const string sql = """
            select
                l.line_id, l.import_id, l.tenant_id, l.line_no, l.mov_date, l.amount_date, l.amount, l.description, l.origin,
                l.mov_type, l.normalized_type, l.operation_kind, l.nature, l.counterparty_name, l.financial_account_external_ref, l.category,
                l.tags_json, l.status, l.review_status, l.source, l.confidence,
                l.original_classification_source, l.original_confidence, l.original_classification_version,
                l.classification_version,
                l.raw_hash, l.file_hash_sha256, l.financial_transaction_id, l.movement_key, l.posted_movement_key,
                l.reprocess_status, l.reprocess_phase, l.reprocess_retry_count, l.reprocess_requested_by_user_id,
                l.reprocess_requested_utc, l.reprocess_started_utc, l.reprocess_completed_utc,
                l.reprocess_last_error_utc, l.reprocess_last_error_message,
                l.created_utc, l.updated_utc
            from public.fin_conciliation_import_lines l
            where l.tenant_id = @tenantId
              and l.posted_movement_key = @sourceSignature
              and l.financial_transaction_id is not null
            limit 1;
            """;
        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("sourceSignature", sourceSignature.Trim());
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? MapLine(r) : null;
    }

    /// <summary>
    /// Returns the transaction id of a tenant line already linked through any of three movement
    /// keys, or null. A key for which TrimOrDbNull returns null turns its branch off, so when all
    /// three keys are null nothing can match and the result is null. With no ORDER BY, which line
    /// wins when several match is not defined.
    /// </summary>
    public async Task<Guid?> GetLinkedFinancialTransactionIdByMovementKeysAsync(
        string tenantId,
        string? movementKey,
        string? strongMovementKey,
        string? fallbackMovementKey,
        string? weakSimilarityKey,
        CancellationToken ct)
    {
        // The weak similarity key narrows only transfer lines. When it is given, a line whose
        // mov_type, trimmed and lower-cased, equals 'transfer' must come from an import with that
        // transfer_similarity_key, while lines of other types pass regardless. Example: with key
        // K, a ' Transfer ' line from an import keyed J is excluded, but a line of any other type
        // from that same import can still match.
        const string sql = """
            select l.financial_transaction_id
            from public.fin_conciliation_import_lines l
            join public.fin_conciliation_imports i
              on i.tenant_id = l.tenant_id
             and i.import_id = l.import_id
            where l.tenant_id = @tenantId
              and l.financial_transaction_id is not null
              and (@weakSimilarityKey is null
                   or lower(btrim(l.mov_type)) <> 'transfer'
                   or i.transfer_similarity_key = @weakSimilarityKey)
              and (
                    (@movementKey is not null and l.movement_key = @movementKey)
                    or (@strongMovementKey is not null and l.strong_movement_key = @strongMovementKey)
                    or (@fallbackMovementKey is not null and l.fallback_movement_key = @fallbackMovementKey)
              )
            limit 1;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("movementKey", TrimOrDbNull(movementKey) is null ? DBNull.Value : TrimOrDbNull(movementKey)!);
        cmd.Parameters.AddWithValue("strongMovementKey", TrimOrDbNull(strongMovementKey) is null ? DBNull.Value : TrimOrDbNull(strongMovementKey)!);
        cmd.Parameters.AddWithValue("fallbackMovementKey", TrimOrDbNull(fallbackMovementKey) is null ? DBNull.Value : TrimOrDbNull(fallbackMovementKey)!);
        cmd.Parameters.AddWithValue("weakSimilarityKey", TrimOrDbNull(weakSimilarityKey) is null ? DBNull.Value : TrimOrDbNull(weakSimilarityKey)!);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return r.IsDBNull(0) ? null : r.GetGuid(0);
    }

    /// <summary>
    /// Sets or clears the account reference of one line. A null argument, or one for which
    /// TrimOrDbNull returns null, writes null.
    /// </summary>
    public async Task<int> UpdateLineFinancialAccountExternalRefAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? financialAccountExternalRef,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set financial_account_external_ref = @financialAccountExternalRef,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("financialAccountExternalRef", TrimOrDbNull(financialAccountExternalRef) is null ? DBNull.Value : TrimOrDbNull(financialAccountExternalRef)!);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Rewrites a line from corrected input and returns it to an unprocessed state: status
    /// IMPORTED, review PENDING, source MANUAL_REPROCESS, version manual-reprocess-v1. Normalized
    /// type, operation kind, nature, counterparty and confidence are cleared, along with both
    /// movement keys and the transaction link, so the line has to be classified and linked again.
    /// The reprocess_* tracking columns are not changed here.
    /// </summary>
    public async Task<int> UpdateLineForReprocessAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        DateTime? movDate,
        DateTime? amountDate,
        decimal? amount,
        string description,
        string origin,
        string movType,
        string? financialAccountExternalRef,
        string? category,
        string tagsJson,
        CancellationToken ct)
    {
        // Account reference and category are the only inputs that fall back to the stored value.
        // coalesce keeps the existing value when the argument is null, and for category also when
        // it is blank after btrim. Dates and amount are written as given, so a null clears them.
        const string sql = """
            update public.fin_conciliation_import_lines
            set mov_date = @movDate,
                amount_date = @amountDate,
                amount = @amount,
                description = @description,
                origin = @origin,
                mov_type = @movType,
                counterparty_name = null,
                financial_account_external_ref = coalesce(@financialAccountExternalRef, financial_account_external_ref),
                category = coalesce(nullif(btrim(@category), ''), category),
                nature = null,
                tags_json = coalesce(@tagsJson::jsonb, '[]'::jsonb),
                normalized_type = null,
                operation_kind = null,
                status = 'IMPORTED',
                review_status = 'PENDING',
                source = 'MANUAL_REPROCESS',
                confidence = null,
                classification_version = 'manual-reprocess-v1',
                movement_key = null,
                posted_movement_key = null,
                financial_transaction_id = null,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("movDate", movDate is null ? DBNull.Value : movDate.Value);
        cmd.Parameters.AddWithValue("amountDate", amountDate is null ? DBNull.Value : amountDate.Value);
        cmd.Parameters.AddWithValue("amount", amount is null ? DBNull.Value : amount.Value);
        // description, origin and movType are trimmed without a null check, so callers must pass
        // non-null values.
        cmd.Parameters.AddWithValue("description", description.Trim());
        cmd.Parameters.AddWithValue("origin", origin.Trim());
        cmd.Parameters.AddWithValue("movType", movType.Trim());
        cmd.Parameters.AddWithValue("financialAccountExternalRef", TrimOrDbNull(financialAccountExternalRef) is null ? DBNull.Value : TrimOrDbNull(financialAccountExternalRef)!);
        cmd.Parameters.AddWithValue("category", TrimOrDbNull(category) is null ? DBNull.Value : TrimOrDbNull(category)!);
        // tagsJson is cast to jsonb in SQL, so it must be valid JSON text.
        cmd.Parameters.AddWithValue("tagsJson", tagsJson);

        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Queues one line for reprocessing. It sets status PENDING and phase QUEUED, resets the retry
    /// count to 0, records the requester and the request time, and clears the previous run's start,
    /// completion and error. None of the reprocess update statements check the current status, so
    /// the order PENDING, claimed PROCESSING, then COMPLETED or FAILED is not enforced in SQL.
    /// </summary>
    public async Task<int> MarkLineReprocessPendingAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string? requestedByUserId,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set reprocess_status = 'PENDING',
                reprocess_phase = 'QUEUED',
                reprocess_retry_count = 0,
                reprocess_requested_by_user_id = @requestedByUserId,
                reprocess_requested_utc = now(),
                reprocess_started_utc = null,
                reprocess_completed_utc = null,
                reprocess_last_error_utc = null,
                reprocess_last_error_message = null,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("requestedByUserId", TrimOrDbNull(requestedByUserId) is null ? DBNull.Value : TrimOrDbNull(requestedByUserId)!);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Claims one pending reprocess line of any tenant for the calling worker, or returns null when
    /// none is pending. Rows with no request time come first, then earlier request times, then
    /// earlier creation times. The CTE locks one PENDING row with FOR UPDATE SKIP LOCKED, so
    /// concurrent workers each take a different row instead of waiting or claiming the same one.
    /// The UPDATE then sets PROCESSING and CLAIMED, and RETURNING hands back the updated row in the
    /// same round trip.
    /// </summary>
    public async Task<BankStatementLine?> TryClaimNextPendingReprocessAsync(CancellationToken ct)
    {
        const string sql = """
            with candidate as (
                select l.line_id, l.tenant_id
                from public.fin_conciliation_import_lines l
                where l.reprocess_status = 'PENDING'
                order by l.reprocess_requested_utc nulls first, l.created_utc asc
                for update skip locked
                limit 1
            )
            update public.fin_conciliation_import_lines l
            set reprocess_status = 'PROCESSING',
                reprocess_phase = 'CLAIMED',
                reprocess_started_utc = now(),
                reprocess_completed_utc = null,
                reprocess_last_error_utc = null,
                reprocess_last_error_message = null,
                updated_utc = now()
            from candidate c
            where l.line_id = c.line_id
              and l.tenant_id = c.tenant_id
            returning
                l.line_id, l.import_id, l.tenant_id, l.line_no, l.mov_date, l.amount_date, l.amount, l.description, l.origin,
                l.mov_type, l.normalized_type, l.operation_kind, l.nature, l.counterparty_name, l.financial_account_external_ref, l.category,
                l.tags_json, l.status, l.review_status, l.source, l.confidence,
                l.original_classification_source, l.original_confidence, l.original_classification_version,
                l.classification_version,
                l.raw_hash, l.file_hash_sha256, l.financial_transaction_id, l.movement_key, l.posted_movement_key,
                l.reprocess_status, l.reprocess_phase, l.reprocess_retry_count, l.reprocess_requested_by_user_id,
                l.reprocess_requested_utc, l.reprocess_started_utc, l.reprocess_completed_utc,
                l.reprocess_last_error_utc, l.reprocess_last_error_message,
                l.created_utc, l.updated_utc;
            """;

        // No parameters are bound, because the claim is not limited to a tenant or import. Other
        // workers see the claim only after the unit of work's transaction commits, and until then
        // they skip the locked row.
        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? MapLine(r) : null;
    }

    /// <summary>
    /// Moves a line to another PROCESSING phase. reprocess_started_utc is set only when it was
    /// still null. A non-null message is recorded as a new error, with its text stored and the
    /// error time set to now. A null message keeps both earlier values, so moving to phase P with
    /// no message leaves a previous error untouched.
    /// </summary>
    public async Task<int> MarkLineReprocessProcessingAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string phase,
        string? message,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set reprocess_status = 'PROCESSING',
                reprocess_phase = @phase,
                reprocess_started_utc = coalesce(reprocess_started_utc, now()),
                reprocess_last_error_utc = case when @message is null then reprocess_last_error_utc else now() end,
                reprocess_last_error_message = coalesce(@message, reprocess_last_error_message),
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("phase", phase.Trim());
        cmd.Parameters.AddWithValue("message", TrimOrDbNull(message) is null ? DBNull.Value : TrimOrDbNull(message)!);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Finishes a run as COMPLETED, with the completion time set to now. Message handling is the
    /// same as in MarkLineReprocessProcessingAsync, so a completed line can still hold a last error
    /// message and its time.
    /// </summary>
    public async Task<int> MarkLineReprocessCompletedAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string phase,
        string? message,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set reprocess_status = 'COMPLETED',
                reprocess_phase = @phase,
                reprocess_completed_utc = now(),
                reprocess_last_error_utc = case when @message is null then reprocess_last_error_utc else now() end,
                reprocess_last_error_message = coalesce(@message, reprocess_last_error_message),
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("phase", phase.Trim());
        cmd.Parameters.AddWithValue("message", TrimOrDbNull(message) is null ? DBNull.Value : TrimOrDbNull(message)!);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Ends a run as FAILED and adds one to reprocess_retry_count, which
    /// MarkLineReprocessPendingAsync resets to 0. Completion and error times are both set to now.
    /// message is required and trimmed. TryClaimNextPendingReprocessAsync selects only PENDING
    /// rows, so a FAILED line is not claimed again until it is queued.
    /// </summary>
    public async Task<int> MarkLineReprocessFailedAsync(
        string tenantId,
        Guid importId,
        Guid lineId,
        string phase,
        string message,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set reprocess_status = 'FAILED',
                reprocess_phase = @phase,
                reprocess_retry_count = reprocess_retry_count + 1,
                reprocess_completed_utc = now(),
                reprocess_last_error_utc = now(),
                reprocess_last_error_message = @message,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId
              and line_id = @lineId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("phase", phase.Trim());
        cmd.Parameters.AddWithValue("message", message.Trim());
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Stores the trimmed hint as the import's account_external_ref. The hint must not be null.
    /// </summary>
    public async Task<int> UpdateImportAccountExternalRefHintAsync(
        string tenantId,
        Guid importId,
        string accountExternalRefHint,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_imports
            set account_external_ref = @accountExternalRefHint,
                updated_utc = now()
            where tenant_id = @tenantId
              and import_id = @importId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("accountExternalRefHint", accountExternalRefHint.Trim());
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns one more than the highest line_no in the import, or 1 for an import with no lines.
    /// Lines numbered 1, 2 and 5 give 6, so gaps are not reused.
    /// </summary>
    public async Task<int> GetNextLineNoAsync(string tenantId, Guid importId, CancellationToken ct)
    {
        const string sql = """
            select coalesce(max(line_no), 0) + 1
            from public.fin_conciliation_import_lines
            where tenant_id = @tenantId and import_id = @importId;
            """;
        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        // ExecuteScalarAsync returns the computed number as an object, and Convert.ToInt32 turns
        // it into int.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Inserts one line, with every column bound by AddLineParams, and returns the same object that
    /// was passed in. The line_id from RETURNING is read and then discarded.
    /// </summary>
    public async Task<BankStatementLine> InsertLineAsync(BankStatementLine line, CancellationToken ct)
    {
        const string sql = """
            insert into public.fin_conciliation_import_lines
              (line_id, import_id, tenant_id, line_no, mov_date, amount_date, amount, description, origin, mov_type,
               normalized_type, operation_kind, nature, counterparty_name, financial_account_external_ref, category,
               tags_json, status, review_status, source, confidence,
               original_classification_source, original_confidence, original_classification_version,
               classification_version, raw_hash, file_hash_sha256, financial_transaction_id, movement_key, posted_movement_key,
               reprocess_status, reprocess_phase, reprocess_retry_count, reprocess_requested_by_user_id,
               reprocess_requested_utc, reprocess_started_utc, reprocess_completed_utc,
               reprocess_last_error_utc, reprocess_last_error_message,
               strong_movement_key, fallback_movement_key, duplicate_candidate_count, created_utc, updated_utc)
            values
              (@lineId, @importId, @tenantId, @lineNo, @movDate, @amountDate, @amount, @description, @origin, @movType,
               @normalizedType, @operationKind, @nature, @counterpartyName, @financialAccountExternalRef, @category,
               @tagsJson::jsonb, @status, @reviewStatus, @source, @confidence,
               @originalClassificationSource, @originalConfidence, @originalClassificationVersion,
               @classificationVersion, @rawHash, @fileHashSha256, @financialTransactionId, @movementKey, @postedMovementKey,
               @reprocessStatus, @reprocessPhase, @reprocessRetryCount, @reprocessRequestedByUserId,
               @reprocessRequestedUtc, @reprocessStartedUtc, @reprocessCompletedUtc,
               @reprocessLastErrorUtc, @reprocessLastErrorMessage,
               @strongMovementKey, @fallbackMovementKey, @duplicateCandidateCount, @createdUtc, @updatedUtc)
            returning line_id;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        AddLineParams(cmd, line);
        await cmd.ExecuteScalarAsync(ct);
        return line;
    }

    /// <summary>
    /// Handles every line of one import that has a movement entry in the given financial account,
    /// sourced from module fin_records and this lines table. For each such line it stores the
    /// entry's id and sets both movement_key and posted_movement_key to the md5 of import and line
    /// ids joined by '|'. The entry is matched through source_row_id, which holds the line id as
    /// text. Lines without such an entry are left unchanged, and the return value counts only the
    /// lines updated.
    /// </summary>
    public async Task<int> RebindStatementMovementEntriesAccountAsync(string tenantId, Guid importId, Guid financialAccountId, CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines l
            set
              financial_movement_entry_id = e.fin_movement_entry_id,
              movement_key = md5(concat_ws('|', l.import_id::text, l.line_id::text)),
              posted_movement_key = md5(concat_ws('|', l.import_id::text, l.line_id::text)),
              updated_utc = now()
            from public.fin_movement_entries e
            where l.tenant_id = @tenantId
              and l.import_id = @importId
              and e.tenant_id = l.tenant_id
              and e.financial_account_id = @financialAccountId
              and e.source_module = 'fin_records'
              and e.source_table = 'fin_conciliation_import_lines'
              and e.source_row_id = l.line_id::text;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("financialAccountId", financialAccountId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Does the same rebind as RebindStatementMovementEntriesAccountAsync for a single line, found
    /// by id within the tenant whatever its import. Returns 1 when a matching entry exists and 0
    /// otherwise.
    /// </summary>
    public async Task<int> RebindStatementMovementEntryAccountAsync(
        string tenantId,
        Guid lineId,
        Guid financialAccountId,
        CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines l
            set
              financial_movement_entry_id = e.fin_movement_entry_id,
              movement_key = md5(concat_ws('|', l.import_id::text, l.line_id::text)),
              posted_movement_key = md5(concat_ws('|', l.import_id::text, l.line_id::text)),
              updated_utc = now()
            from public.fin_movement_entries e
            where l.tenant_id = @tenantId
              and l.line_id = @lineId
              and e.tenant_id = l.tenant_id
              and e.financial_account_id = @financialAccountId
              and e.source_module = 'fin_records'
              and e.source_table = 'fin_conciliation_import_lines'
              and e.source_row_id = l.line_id::text;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("lineId", lineId);
        cmd.Parameters.AddWithValue("financialAccountId", financialAccountId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes one line outright. The import's total_lines and sums are not adjusted here, and they
    /// reflect the deletion only after RefreshImportSummaryAsync runs.
    /// </summary>
    public async Task<int> DeleteLineAsync(string tenantId, Guid importId, Guid lineId, CancellationToken ct)
    {
        const string sql = """
            delete from public.fin_conciliation_import_lines
            where tenant_id = @tenantId and import_id = @importId and line_id = @lineId;
            """;
        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("lineId", lineId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Unlinks every line of the import from its financial transaction in one statement.
    /// posted_movement_key, review_status and updated_utc are left as they were.
    /// </summary>
    public async Task<int> ClearFinancialTransactionIdsAsync(string tenantId, Guid importId, CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_import_lines
            set financial_transaction_id = null
            where tenant_id = @tenantId and import_id = @importId;
            """;
        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Marks the import's ledger as DELETED and records who deleted it, why and when. Its lines are
    /// not touched. A second call overwrites the earlier user, reason and time.
    /// </summary>
    public async Task<int> MarkLedgerDeletedAsync(string tenantId, Guid importId, string deletedByUserId, string deletedReason, DateTimeOffset deletedUtc, CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_imports
            set
                ledger_status = 'DELETED',
                deleted_by_user_id = @deletedByUserId,
                deleted_reason = @deletedReason,
                deleted_utc = @deletedUtc,
                updated_utc = now()
            where tenant_id = @tenantId and import_id = @importId;
            """;
        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        cmd.Parameters.AddWithValue("deletedByUserId", deletedByUserId.Trim());
        cmd.Parameters.AddWithValue("deletedReason", deletedReason.Trim());
        cmd.Parameters.AddWithValue("deletedUtc", deletedUtc);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Recomputes the line count and the credit and debit totals from the stored lines and writes
    /// them onto the import. Credit sums the positive amounts and debit sums the negative ones, so
    /// debit is zero or negative. Amounts 100, -40, -10 and one null give total_lines 4,
    /// total_credit 100 and total_debit -50. An import with no lines still gets one row from the
    /// aggregate subquery, so it is updated to 0, 0.00 and 0.00.
    /// </summary>
    public async Task<int> RefreshImportSummaryAsync(string tenantId, Guid importId, CancellationToken ct)
    {
        const string sql = """
            update public.fin_conciliation_imports i
            set
                total_lines = s.total_lines,
                total_credit = s.total_credit,
                total_debit = s.total_debit,
                updated_utc = now()
            from (
                select
                    count(*)::int as total_lines,
                    coalesce(sum(case when amount > 0 then amount else 0 end), 0.00) as total_credit,
                    coalesce(sum(case when amount < 0 then amount else 0 end), 0.00) as total_debit
                from public.fin_conciliation_import_lines
                where tenant_id = @tenantId
                  and import_id = @importId
            ) s
            where i.tenant_id = @tenantId
              and i.import_id = @importId;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        // This is the only command in the class passed to ConfigureDefaultCommandTimeout, here
        // with 300.
        ConfigureDefaultCommandTimeout(cmd, 300);
        cmd.Parameters.AddWithValue("tenantId", tenantId.Trim());
        cmd.Parameters.AddWithValue("importId", importId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Inserts a new import row from the object's properties and returns that same object. Unlike
    /// the lookup methods, it binds tenant id and source type exactly as given, without trimming.
    /// Optional values map to NULL, the two statuses are stored by enum name, and MetaJson is cast
    /// to jsonb, so it must be valid JSON when present.
    /// </summary>
    public async Task<BankStatementImport> InsertImportAsync(BankStatementImport import, CancellationToken ct)
    {
        const string sql = """
            insert into public.fin_conciliation_imports
              (import_id, tenant_id, source_type, source_id, source_name, storage_bucket, storage_path, checksum_sha256,
               account_external_ref, transfer_similarity_key,
               period_from_utc, period_to_utc, status, ledger_status, total_lines, total_credit, total_debit,
               error_message, deleted_by_user_id, deleted_reason, deleted_utc,
               created_utc, updated_utc, meta_json)
            values
              (@importId, @tenantId, @sourceType, @sourceId, @sourceName, @bucket, @path, @checksum,
               @accountExternalRef, @transferSimilarityKey,
               @periodFrom, @periodTo, @status, @ledgerStatus, @totalLines, @totalCredit, @totalDebit,
               @error, @deletedByUserId, @deletedReason, @deletedUtc,
               @created, @updated, @meta::jsonb)
            returning import_id;
            """;

        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        cmd.Parameters.AddWithValue("importId", import.ImportId);
        cmd.Parameters.AddWithValue("tenantId", import.TenantId);
        cmd.Parameters.AddWithValue("sourceType", import.SourceType);
        cmd.Parameters.AddWithValue("sourceId", (object?)import.SourceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("sourceName", import.SourceName);
        cmd.Parameters.AddWithValue("bucket", (object?)import.StorageBucket ?? DBNull.Value);
        cmd.Parameters.AddWithValue("path", (object?)import.StoragePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("checksum", (object?)import.ChecksumSha256 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("accountExternalRef", (object?)import.AccountExternalRef ?? DBNull.Value);
        cmd.Parameters.AddWithValue("transferSimilarityKey", (object?)import.TransferSimilarityKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("periodFrom", (object?)import.PeriodFromUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("periodTo", (object?)import.PeriodToUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("status", import.Status.ToString());
        cmd.Parameters.AddWithValue("ledgerStatus", import.LedgerStatus.ToString());
        cmd.Parameters.AddWithValue("totalLines", import.TotalLines);
        cmd.Parameters.AddWithValue("totalCredit", import.TotalCredit);
        cmd.Parameters.AddWithValue("totalDebit", import.TotalDebit);
        cmd.Parameters.AddWithValue("error", (object?)import.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("deletedByUserId", (object?)import.DeletedByUserId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("deletedReason", (object?)import.DeletedReason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("deletedUtc", (object?)import.DeletedUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("created", import.CreatedUtc);
        cmd.Parameters.AddWithValue("updated", import.UpdatedUtc);
        cmd.Parameters.AddWithValue("meta", (object?)import.MetaJson ?? DBNull.Value);
        await cmd.ExecuteScalarAsync(ct);
        return import;
    }

    public async Task<IReadOnlyList<BankStatementLine>> UpsertLinesAsync(string tenantId, Guid importId, IReadOnlyList<BankStatementLine> lines, CancellationToken ct)
    {
        // An empty list returns an empty array without touching the database.
        if (lines.Count == 0)
            return Array.Empty<BankStatementLine>();

        const string sql = """
            insert into public.fin_conciliation_import_lines
              (line_id, import_id, tenant_id, line_no, mov_date, amount_date, amount, description, origin, mov_type,
               normalized_type, operation_kind, nature, counterparty_name, financial_account_external_ref, category,
               tags_json, status, review_status, source, confidence,
               original_classification_source, original_confidence, original_classification_version,
               classification_version, raw_hash, file_hash_sha256, financial_transaction_id, movement_key, posted_movement_key,
               reprocess_status, reprocess_phase, reprocess_retry_count, reprocess_requested_by_user_id,
               reprocess_requested_utc, reprocess_started_utc, reprocess_completed_utc,
               reprocess_last_error_utc, reprocess_last_error_message,
               strong_movement_key, fallback_movement_key, duplicate_candidate_count, created_utc, updated_utc)
            values
              (@lineId, @importId, @tenantId, @lineNo, @movDate, @amountDate, @amount, @description, @origin, @movType,
               @normalizedType, @operationKind, @nature, @counterpartyName, @financialAccountExternalRef, @category,
               @tagsJson::jsonb, @status, @reviewStatus, @source, @confidence,
               @originalClassificationSource, @originalConfidence, @originalClassificationVersion,
               @classificationVersion, @rawHash, @fileHashSha256, @financialTransactionId, @movementKey, @postedMovementKey,
               @reprocessStatus, @reprocessPhase, @reprocessRetryCount, @reprocessRequestedByUserId,
               @reprocessRequestedUtc, @reprocessStartedUtc, @reprocessCompletedUtc,
               @reprocessLastErrorUtc, @reprocessLastErrorMessage,
               @strongMovementKey, @fallbackMovementKey, @duplicateCandidateCount, @createdUtc, @updatedUtc);
            """;

        // Each line is inserted by its own statement and round trip. All of them share the unit of
        // work's transaction, so a failure partway leaves the earlier rows in place until that
        // transaction is rolled back.
        await using var cmd = new NpgsqlCommand(sql, _uow.Connection, _uow.Transaction);
        foreach (var line in lines)
        {
            // The single command is reused for every line, so its parameters are cleared first and
            // AddLineParams binds the current line's values afresh.
            cmd.Parameters.Clear();
            AddLineParams(cmd, line);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Returns the input list itself, not rows read back from the database.
        return lines;
    }
}
