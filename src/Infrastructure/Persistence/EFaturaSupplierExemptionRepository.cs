/*
 * Stores, looks up, lists and revokes per-tenant e-fatura supplier exemptions in the
 * efatura_supplier_exemptions table through Dapper. Every query runs on the shared unit of work's
 * connection and transaction and is scoped by tenant id. Enum fields travel to and from the
 * database as their member names. Rows come back through the private ExemptionRow shape and are
 * converted by Map, which parses those names back into enums. A unique violation on insert
 * surfaces as a domain conflict exception instead of a raw Npgsql error.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using Npgsql;

namespace PririVel.Infrastructure.Persistence;

public sealed class EFaturaSupplierExemptionRepository : IEFaturaSupplierExemptionRepository
{
    /// <summary>
    /// Each command passes this unit of work's Connection and Transaction, so its writes commit or
    /// roll back together with the caller's other work.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public EFaturaSupplierExemptionRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Inserts one exemption and returns the row as the database stored it, including the id and
    /// created_utc it fills in, rather than echoing the input object.
    /// </summary>
    public async Task<EFaturaSupplierExemption> CreateAsync(
        EFaturaSupplierExemption exemption,
        CancellationToken ct)
    {
        var sql = """
            INSERT INTO efatura_supplier_exemptions
            (
                tenant_id,
                supplier_nif,
                supplier_nif_normalized,
                supplier_name_snapshot,
                reason,
                kind,
                status,
                created_by_user_id
            )
            VALUES
            (
                @TenantId,
                @SupplierNif,
                @SupplierNifNormalized,
                @SupplierNameSnapshot,
                @Reason,
                @Kind,
                @Status,
                @CreatedByUserId
            )
            RETURNING
                id AS Id,
                tenant_id AS TenantId,
                supplier_nif AS SupplierNif,
                supplier_nif_normalized AS SupplierNifNormalized,
                supplier_name_snapshot AS SupplierNameSnapshot,
                reason AS Reason,
                kind AS Kind,
                status AS StatusRaw,
                created_by_user_id AS CreatedByUserId,
                created_utc AS CreatedUtc,
                revoked_by_user_id AS RevokedByUserId,
                revoked_utc AS RevokedUtc;
            """;

        // Kind and Status are sent as enum member names, which is the same text that Map parses
        // back when reading.
        var args = new
        {
            TenantId         = exemption.TenantId,
            SupplierNif      = exemption.SupplierNif,
            SupplierNifNormalized = exemption.SupplierNifNormalized,
            SupplierNameSnapshot  = exemption.SupplierNameSnapshot,
            Reason           = exemption.Reason,
            Kind             = exemption.Kind.ToString(),
            Status           = exemption.Status.ToString(),
            CreatedByUserId  = exemption.CreatedByUserId,
        };

        try
        {
            // RETURNING yields exactly one row for a single-row insert, so QuerySingleAsync fits
            // here.
            var row = await _uow.Connection.QuerySingleAsync<ExemptionRow>(new CommandDefinition(
                sql, args, _uow.Transaction, cancellationToken: ct));
            return Map(row);
        }
        catch (PostgresException ex) when (ex.SqlState == "23505")
        {
            throw new EFaturaSupplierExemptionConflictException(
                exemption.TenantId, exemption.SupplierNifNormalized);
        }
    }

    /// <summary>
    /// Finds the active exemption of one kind for a supplier, matching on the normalized NIF;
    /// returns null when none is active, including after a revoke.
    /// </summary>
    public async Task<EFaturaSupplierExemption?> GetActiveByNifAsync(
        string tenantId,
        string supplierNifNormalized,
        EFaturaSupplierExemptionKind kind,
        CancellationToken ct)
    {
        var sql = """
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                supplier_nif AS SupplierNif,
                supplier_nif_normalized AS SupplierNifNormalized,
                supplier_name_snapshot AS SupplierNameSnapshot,
                reason AS Reason,
                kind AS Kind,
                status AS StatusRaw,
                created_by_user_id AS CreatedByUserId,
                created_utc AS CreatedUtc,
                revoked_by_user_id AS RevokedByUserId,
                revoked_utc AS RevokedUtc
            FROM efatura_supplier_exemptions
            WHERE tenant_id = @TenantId
              AND supplier_nif_normalized = @SupplierNifNormalized
              AND kind = @Kind
              AND status = 'active'
            LIMIT 1;
            """;

        // LIMIT 1 keeps this at zero or one row, so QuerySingleOrDefaultAsync does not throw even
        // if several active rows matched.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<ExemptionRow>(new CommandDefinition(
            sql,
            new { TenantId = tenantId, SupplierNifNormalized = supplierNifNormalized, Kind = kind.ToString() },
            _uow.Transaction, cancellationToken: ct));

        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Lists a tenant's exemptions; includeRevoked false keeps only active rows and a null kind
    /// means every kind.
    /// </summary>
    public async Task<IReadOnlyList<EFaturaSupplierExemption>> ListAsync(
        string tenantId,
        bool includeRevoked,
        EFaturaSupplierExemptionKind? kind,
        CancellationToken ct)
    {
        // Newest first.
        var includeRevokedClause = includeRevoked ? string.Empty : " AND status = 'active'";
        // Both optional clauses are fixed text, and values reach the query only as parameters;
        // when kind is null the Kind parameter is still bound as null but the SQL does not
        // reference it.
        var kindClause           = kind.HasValue  ? " AND kind = @Kind" : string.Empty;

        var sql = $"""
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                supplier_nif AS SupplierNif,
                supplier_nif_normalized AS SupplierNifNormalized,
                supplier_name_snapshot AS SupplierNameSnapshot,
                reason AS Reason,
                kind AS Kind,
                status AS StatusRaw,
                created_by_user_id AS CreatedByUserId,
                created_utc AS CreatedUtc,
                revoked_by_user_id AS RevokedByUserId,
                revoked_utc AS RevokedUtc
            FROM efatura_supplier_exemptions
            WHERE tenant_id = @TenantId{includeRevokedClause}{kindClause}
            ORDER BY created_utc DESC;
            """;

        var rows = await _uow.Connection.QueryAsync<ExemptionRow>(new CommandDefinition(
            sql, new { TenantId = tenantId, Kind = kind?.ToString() },
            _uow.Transaction, cancellationToken: ct));

        // Map runs on each row, so unknown status or kind text is replaced here rather than
        // failing the whole list.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Moves one active exemption of the tenant to revoked and stamps the database clock and
    /// revoking user; returns false when no active row with that id exists for the tenant.
    /// </summary>
    public async Task<bool> RevokeAsync(
        string tenantId,
        Guid id,
        string? revokedByUserId,
        CancellationToken ct)
    {
        // Idempotent: the WHERE clause requires status='active', so a second
        // revoke call returns 0 affected rows and we surface that as `false`.
        var sql = """
            UPDATE efatura_supplier_exemptions
            SET
                status = 'revoked',
                revoked_utc = now(),
                revoked_by_user_id = @RevokedByUserId
            WHERE tenant_id = @TenantId
              AND id = @Id
              AND status = 'active';
            """;

        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { TenantId = tenantId, Id = id, RevokedByUserId = revokedByUserId },
            _uow.Transaction, cancellationToken: ct));

        // One matching row gives affected = 1 and true; a missing id, another tenant's id or an
        // already revoked row gives 0 and false.
        return affected > 0;
    }

    /// <summary>
    /// Turns a raw row into the domain object, parsing status and kind case-insensitively so stored
    /// names in any letter case map to the same member.
    /// </summary>
    private static EFaturaSupplierExemption Map(ExemptionRow row)
    {
        // Text that matches no status member is read as revoked, so such a row is treated as not
        // in force.
        var status = Enum.TryParse<EFaturaSupplierExemptionStatus>(row.StatusRaw, ignoreCase: true, out var s)
            ? s
            : EFaturaSupplierExemptionStatus.revoked;

        // Text that matches no kind member falls back to no_efatura.
        var kind = Enum.TryParse<EFaturaSupplierExemptionKind>(row.Kind, ignoreCase: true, out var k)
            ? k
            : EFaturaSupplierExemptionKind.no_efatura;

        return new EFaturaSupplierExemption
        {
            Id              = row.Id,
            TenantId        = row.TenantId,
            SupplierNif     = row.SupplierNif,
            SupplierNifNormalized = row.SupplierNifNormalized,
            SupplierNameSnapshot  = row.SupplierNameSnapshot,
            Reason          = row.Reason,
            Kind            = kind,
            Status          = status,
            CreatedByUserId = row.CreatedByUserId,
            CreatedUtc      = row.CreatedUtc,
            RevokedByUserId = row.RevokedByUserId,
            RevokedUtc      = row.RevokedUtc,
        };
    }

    /// <summary>
    /// Dapper target whose property names equal the column aliases in the SELECT and RETURNING
    /// lists; the status column is aliased to StatusRaw because it is kept as text until Map parses
    /// it.
    /// </summary>
    private sealed class ExemptionRow
    {
        public Guid Id { get; init; }
        public string TenantId { get; init; } = string.Empty;
        public string SupplierNif { get; init; } = string.Empty;
        public string SupplierNifNormalized { get; init; } = string.Empty;
        public string? SupplierNameSnapshot { get; init; }
        public string? Reason { get; init; }
        /// <summary>
        /// These defaults apply only when the column comes back null, and Map then resolves them to
        /// no_efatura and revoked.
        /// </summary>
        public string Kind { get; init; } = EFaturaSupplierExemptionKind.no_efatura.ToString();
        public string StatusRaw { get; init; } = EFaturaSupplierExemptionStatus.revoked.ToString();
        public string? CreatedByUserId { get; init; }
        public DateTimeOffset? CreatedUtc { get; init; }
        public string? RevokedByUserId { get; init; }
        public DateTimeOffset? RevokedUtc { get; init; }
    }
}
