/*
 * Reads and writes counterparty alias rules in the bank_movement_counterparty_alias_rules table
 * through Dapper. Every query runs on the unit of work's Connection and Transaction, so these
 * calls take part in whatever transaction the caller has open. The reads limit rows to one
 * tenant's own rules plus the global ones, or return rows for every tenant when the tenant id is
 * null. UpsertAsync checks and normalizes a rule, then inserts it or overwrites the row with the
 * same id, and returns the row as stored.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Application.BankMovements;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// The unit of work comes from the primary constructor and is shared by every method, so a read
/// made after an upsert in the same transaction sees the upserted row.
/// </summary>
public sealed class BankMovementCounterpartyAliasRepository(IUnitOfWork uow) : IBankMovementCounterpartyAliasRepository
{
    /// <summary>
    /// Calls ListAsync with includeInactive false, so only active rules come back, in the same
    /// tenant-first, priority order.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementCounterpartyAliasRule>> ListApplicableAsync(
        string? tenantId,
        CancellationToken ct)
        => await ListAsync(tenantId, includeInactive: false, ct);

    /// <summary>
    /// Finds a rule by its exact normalized pattern and canonical counterparty, so callers must
    /// pass a pattern normalized the same way UpsertAsync does or the equality test will miss. A
    /// null tenantId lets rules of any tenant match.
    /// </summary>
    public async Task<BankMovementCounterpartyAliasRule?> GetByFingerprintAsync(
        string? tenantId,
        string normalizedPattern,
        string canonicalCounterparty,
        CancellationToken ct)
    {
        // LIMIT 1 has no ORDER BY, so when a tenant rule and a global rule share the same
        // fingerprint, the database decides which one is returned.
        const string sql = """
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                priority AS Priority,
                match_type AS MatchType,
                pattern AS Pattern,
                normalized_pattern AS NormalizedPattern,
                canonical_counterparty AS CanonicalCounterparty,
                display_counterparty AS DisplayCounterparty,
                supplier_nif AS SupplierNif,
                supplier_nif_normalized AS SupplierNifNormalized,
                operation_type AS OperationType,
                suggested_category AS SuggestedCategory,
                suggested_tags AS SuggestedTags,
                confidence AS Confidence,
                is_global AS IsGlobal,
                is_active AS IsActive,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc
            FROM bank_movement_counterparty_alias_rules
            WHERE (@TenantId IS NULL OR tenant_id = @TenantId OR is_global = TRUE)
              AND normalized_pattern = @NormalizedPattern
              AND canonical_counterparty = @CanonicalCounterparty
            LIMIT 1;
            """;

        // With LIMIT 1 there is at most one row, so QuerySingleOrDefaultAsync gives null when
        // nothing matches and does not throw on duplicates.
        return await uow.Connection.QuerySingleOrDefaultAsync<BankMovementCounterpartyAliasRule>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, NormalizedPattern = normalizedPattern, CanonicalCounterparty = canonicalCounterparty },
                transaction: uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Returns rules in the order a matcher should try them, with the tenant's own rules first;
    /// includeInactive true also returns disabled rules.
    /// </summary>
    public async Task<IReadOnlyList<BankMovementCounterpartyAliasRule>> ListAsync(string? tenantId, bool includeInactive, CancellationToken ct)
    {
        // Rules sort into buckets: the tenant's own rules are 0, global rules are 1, and other
        // tenants' rules are 2, which only appear when TenantId is null. Inside each bucket a
        // lower priority comes first, then the most recently updated, then id, which keeps the
        // order stable. For example, a tenant rule with priority 5 still comes before a global
        // rule with priority 1.
        const string sql = """
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                priority AS Priority,
                match_type AS MatchType,
                pattern AS Pattern,
                normalized_pattern AS NormalizedPattern,
                canonical_counterparty AS CanonicalCounterparty,
                display_counterparty AS DisplayCounterparty,
                supplier_nif AS SupplierNif,
                supplier_nif_normalized AS SupplierNifNormalized,
                operation_type AS OperationType,
                suggested_category AS SuggestedCategory,
                suggested_tags AS SuggestedTags,
                confidence AS Confidence,
                is_global AS IsGlobal,
                is_active AS IsActive,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc
            FROM bank_movement_counterparty_alias_rules
            WHERE (@TenantId IS NULL OR tenant_id = @TenantId OR is_global = TRUE)
              AND (@IncludeInactive = TRUE OR is_active = TRUE)
            ORDER BY
                CASE
                    WHEN @TenantId IS NOT NULL AND tenant_id = @TenantId THEN 0
                    WHEN is_global = TRUE THEN 1
                    ELSE 2
                END,
                priority ASC,
                updated_utc DESC,
                id ASC;
            """;

        var rows = await uow.Connection.QueryAsync<BankMovementCounterpartyAliasRule>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, IncludeInactive = includeInactive },
                transaction: uow.Transaction,
                cancellationToken: ct));

        // Turns the lazy Dapper result into a list to satisfy the IReadOnlyList return type.
        return rows.ToList();
    }

    /// <summary>
    /// Returns null both when the id does not exist and when it belongs to another tenant and is
    /// not global. A null tenantId reaches any row.
    /// </summary>
    public async Task<BankMovementCounterpartyAliasRule?> GetByIdAsync(string? tenantId, Guid id, CancellationToken ct)
    {
        const string sql = """
            SELECT
                id AS Id,
                tenant_id AS TenantId,
                priority AS Priority,
                match_type AS MatchType,
                pattern AS Pattern,
                normalized_pattern AS NormalizedPattern,
                canonical_counterparty AS CanonicalCounterparty,
                display_counterparty AS DisplayCounterparty,
                supplier_nif AS SupplierNif,
                supplier_nif_normalized AS SupplierNifNormalized,
                operation_type AS OperationType,
                suggested_category AS SuggestedCategory,
                suggested_tags AS SuggestedTags,
                confidence AS Confidence,
                is_global AS IsGlobal,
                is_active AS IsActive,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc
            FROM bank_movement_counterparty_alias_rules
            WHERE id = @Id
              AND (@TenantId IS NULL OR tenant_id = @TenantId OR is_global = TRUE);
            """;

        return await uow.Connection.QuerySingleOrDefaultAsync<BankMovementCounterpartyAliasRule>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, Id = id },
                transaction: uow.Transaction,
                cancellationToken: ct));
    }

    public async Task<BankMovementCounterpartyAliasRule> UpsertAsync(BankMovementCounterpartyAliasRule rule, CancellationToken ct)
    {
        // Each text field is trimmed and checked before the SQL runs, so a bad rule throws
        // InvalidOperationException and nothing is written.
        ArgumentNullException.ThrowIfNull(rule);

        var canonical = (rule.CanonicalCounterparty ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(canonical))
            throw new InvalidOperationException("CanonicalCounterparty is required.");

        var pattern = (rule.Pattern ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(pattern))
            throw new InvalidOperationException("Pattern is required.");

        // Match type is compared in lowercase, so " Regex " is stored as "regex"; only exact,
        // contains, starts_with and regex are accepted.
        var matchType = (rule.MatchType ?? string.Empty).Trim().ToLowerInvariant();
        if (matchType is not ("exact" or "contains" or "starts_with" or "regex"))
            throw new InvalidOperationException("Invalid match type.");

        // The stored normalized_pattern is always worked out from Pattern here, and any
        // NormalizedPattern already set on the rule is ignored.
        var normalizedPattern = BankStatementDescriptionNormalizer.NormalizePattern(pattern)
                                ?? throw new InvalidOperationException("Pattern could not be normalized.");

        // Global rules are stored with a null tenant even if the caller supplied one. A rule that
        // is not global must keep a non-blank tenant id.
        var tenantId = string.IsNullOrWhiteSpace(rule.TenantId) ? null : rule.TenantId.Trim();
        if (rule.IsGlobal)
            tenantId = null;

        if (!rule.IsGlobal && string.IsNullOrWhiteSpace(tenantId))
            throw new InvalidOperationException("TenantId is required for non-global alias rules.");

        // A missing or empty Id gets a new Guid, so the statement always inserts. A given Id
        // overwrites that row, even if it now belongs to a different tenant.
        var id = rule.Id is null || rule.Id == Guid.Empty
            ? Guid.NewGuid()
            : rule.Id.Value;

        // Only a clash on id triggers the update branch. created_utc is not in the column list, so
        // it is left to the table and kept on update, while updated_utc is set with PostgreSQL's
        // now(). RETURNING sends back the row exactly as stored.
        const string sql = """
            INSERT INTO bank_movement_counterparty_alias_rules (
                id,
                tenant_id,
                priority,
                match_type,
                pattern,
                normalized_pattern,
                canonical_counterparty,
                display_counterparty,
                supplier_nif,
                supplier_nif_normalized,
                operation_type,
                suggested_category,
                suggested_tags,
                confidence,
                is_global,
                is_active
            ) VALUES (
                @Id,
                @TenantId,
                @Priority,
                @MatchType,
                @Pattern,
                @NormalizedPattern,
                @CanonicalCounterparty,
                @DisplayCounterparty,
                @SupplierNif,
                @SupplierNifNormalized,
                @OperationType,
                @SuggestedCategory,
                @SuggestedTags,
                @Confidence,
                @IsGlobal,
                @IsActive
            )
            ON CONFLICT (id) DO UPDATE SET
                tenant_id = EXCLUDED.tenant_id,
                priority = EXCLUDED.priority,
                match_type = EXCLUDED.match_type,
                pattern = EXCLUDED.pattern,
                normalized_pattern = EXCLUDED.normalized_pattern,
                canonical_counterparty = EXCLUDED.canonical_counterparty,
                display_counterparty = EXCLUDED.display_counterparty,
                supplier_nif = EXCLUDED.supplier_nif,
                supplier_nif_normalized = EXCLUDED.supplier_nif_normalized,
                operation_type = EXCLUDED.operation_type,
                suggested_category = EXCLUDED.suggested_category,
                suggested_tags = EXCLUDED.suggested_tags,
                confidence = EXCLUDED.confidence,
                is_global = EXCLUDED.is_global,
                is_active = EXCLUDED.is_active,
                updated_utc = now()
            RETURNING
                id AS Id,
                tenant_id AS TenantId,
                priority AS Priority,
                match_type AS MatchType,
                pattern AS Pattern,
                normalized_pattern AS NormalizedPattern,
                canonical_counterparty AS CanonicalCounterparty,
                display_counterparty AS DisplayCounterparty,
                supplier_nif AS SupplierNif,
                supplier_nif_normalized AS SupplierNifNormalized,
                operation_type AS OperationType,
                suggested_category AS SuggestedCategory,
                suggested_tags AS SuggestedTags,
                confidence AS Confidence,
                is_global AS IsGlobal,
                is_active AS IsActive,
                created_utc AS CreatedUtc,
                updated_utc AS UpdatedUtc;
            """;

        // INSERT ... RETURNING always yields one row, so QuerySingleAsync is used. SuggestedTags
        // is passed through unchanged, the other optional texts are blank-to-null trimmed, and
        // Confidence is clamped.
        return await uow.Connection.QuerySingleAsync<BankMovementCounterpartyAliasRule>(
            new CommandDefinition(
                sql,
                new
                {
                    Id = id,
                    TenantId = tenantId,
                    rule.Priority,
                    MatchType = matchType,
                    Pattern = pattern,
                    NormalizedPattern = normalizedPattern,
                    CanonicalCounterparty = canonical,
                    DisplayCounterparty = NormalizeOptional(rule.DisplayCounterparty),
                    SupplierNif = NormalizeOptional(rule.SupplierNif),
                    SupplierNifNormalized = NormalizeOptional(rule.SupplierNifNormalized),
                    OperationType = NormalizeOptional(rule.OperationType),
                    SuggestedCategory = NormalizeOptional(rule.SuggestedCategory),
                    SuggestedTags = rule.SuggestedTags,
                    Confidence = ClampConfidence(rule.Confidence),
                    rule.IsGlobal,
                    rule.IsActive
                },
                transaction: uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Turns empty or whitespace text into null and trims everything else, so "  ACME " is stored
    /// as "ACME".
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Keeps confidence between 0 and 1: -0.2 becomes 0, 1.5 becomes 1, and 0.7 stays 0.7.
    /// </summary>
    private static decimal ClampConfidence(decimal confidence)
    {
        if (confidence < 0m) return 0m;
        return confidence > 1m ? 1m : confidence;
    }
}
