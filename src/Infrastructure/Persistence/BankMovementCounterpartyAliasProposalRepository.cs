using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Alias proposals awaiting review, one per tenant, normalized pattern and canonical counterparty.
/// </summary>
public sealed class BankMovementCounterpartyAliasProposalRepository(IUnitOfWork uow) : IBankMovementCounterpartyAliasProposalRepository
{
    private const string SelectColumns = """
        SELECT
            id AS Id,
            tenant_id AS TenantId,
            is_global AS IsGlobal,
            source_import_id AS SourceImportId,
            source_line_no AS SourceLineNo,
            pattern AS Pattern,
            normalized_pattern AS NormalizedPattern,
            display_counterparty AS DisplayCounterparty,
            canonical_counterparty AS CanonicalCounterparty,
            operation_type AS OperationType,
            suggested_category AS SuggestedCategory,
            suggested_tags AS SuggestedTags,
            confidence AS Confidence,
            review_status AS ReviewStatus,
            reviewed_by_user_id AS ReviewedByUserId,
            reviewed_utc AS ReviewedUtc,
            review_notes AS ReviewNotes,
            resolved_alias_rule_id AS ResolvedAliasRuleId,
            created_utc AS CreatedUtc,
            updated_utc AS UpdatedUtc
        FROM bank_movement_counterparty_alias_proposal
        """;

    public async Task<IReadOnlyList<BankMovementCounterpartyAliasProposal>> ListAsync(
        string tenantId,
        string? reviewStatus,
        CancellationToken ct)
    {
        const string sql = SelectColumns + """

            WHERE tenant_id = @TenantId
              AND (@ReviewStatus::text IS NULL OR review_status = @ReviewStatus)
            ORDER BY created_utc DESC, id;
            """;
        var rows = await uow.Connection.QueryAsync<BankMovementCounterpartyAliasProposal>(
            new CommandDefinition(sql, new { TenantId = tenantId, ReviewStatus = reviewStatus }, uow.Transaction, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<BankMovementCounterpartyAliasProposal?> GetByIdAsync(string tenantId, Guid id, CancellationToken ct)
    {
        const string sql = SelectColumns + """

            WHERE tenant_id = @TenantId AND id = @Id;
            """;
        return await uow.Connection.QuerySingleOrDefaultAsync<BankMovementCounterpartyAliasProposal>(
            new CommandDefinition(sql, new { TenantId = tenantId, Id = id }, uow.Transaction, cancellationToken: ct));
    }

    public async Task<BankMovementCounterpartyAliasProposal?> GetByFingerprintAsync(
        string tenantId,
        string normalizedPattern,
        string canonicalCounterparty,
        CancellationToken ct)
    {
        const string sql = SelectColumns + """

            WHERE tenant_id = @TenantId
              AND normalized_pattern = @NormalizedPattern
              AND canonical_counterparty = @CanonicalCounterparty;
            """;
        return await uow.Connection.QuerySingleOrDefaultAsync<BankMovementCounterpartyAliasProposal>(
            new CommandDefinition(
                sql,
                new { TenantId = tenantId, NormalizedPattern = normalizedPattern, CanonicalCounterparty = canonicalCounterparty },
                uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Conflicts on the fingerprint refresh the suggestion's content and keep its review state.
    /// </summary>
    public async Task<BankMovementCounterpartyAliasProposal> UpsertAsync(
        BankMovementCounterpartyAliasProposal proposal,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(proposal);
        const string sql = """
            INSERT INTO bank_movement_counterparty_alias_proposal (
                id, tenant_id, is_global, source_import_id, source_line_no, pattern, normalized_pattern,
                display_counterparty, canonical_counterparty, operation_type, suggested_category,
                suggested_tags, confidence, review_status, created_utc, updated_utc
            ) VALUES (
                @Id, @TenantId, @IsGlobal, @SourceImportId, @SourceLineNo, @Pattern, @NormalizedPattern,
                @DisplayCounterparty, @CanonicalCounterparty, @OperationType, @SuggestedCategory,
                @SuggestedTags, @Confidence, @ReviewStatus, now(), now()
            )
            ON CONFLICT (tenant_id, normalized_pattern, canonical_counterparty) DO UPDATE SET
                source_import_id = EXCLUDED.source_import_id,
                source_line_no = EXCLUDED.source_line_no,
                pattern = EXCLUDED.pattern,
                display_counterparty = EXCLUDED.display_counterparty,
                operation_type = EXCLUDED.operation_type,
                suggested_category = EXCLUDED.suggested_category,
                suggested_tags = EXCLUDED.suggested_tags,
                confidence = EXCLUDED.confidence,
                updated_utc = now()
            RETURNING id;
            """;
        var id = await uow.Connection.ExecuteScalarAsync<Guid>(new CommandDefinition(sql, new
        {
            Id = proposal.Id is { } existingId && existingId != Guid.Empty ? existingId : Guid.NewGuid(),
            proposal.TenantId,
            proposal.IsGlobal,
            proposal.SourceImportId,
            proposal.SourceLineNo,
            proposal.Pattern,
            proposal.NormalizedPattern,
            proposal.DisplayCounterparty,
            proposal.CanonicalCounterparty,
            proposal.OperationType,
            proposal.SuggestedCategory,
            proposal.SuggestedTags,
            proposal.Confidence,
            proposal.ReviewStatus
        }, uow.Transaction, cancellationToken: ct));

        return (await GetByIdAsync(proposal.TenantId ?? string.Empty, id, ct))!;
    }

    public async Task<BankMovementCounterpartyAliasProposal?> MarkReviewedAsync(
        Guid id,
        string tenantId,
        string reviewStatus,
        string reviewedByUserId,
        string? reviewNotes,
        Guid? resolvedAliasRuleId,
        CancellationToken ct)
    {
        const string sql = """
            UPDATE bank_movement_counterparty_alias_proposal
            SET review_status = @ReviewStatus,
                reviewed_by_user_id = @ReviewedByUserId,
                reviewed_utc = now(),
                review_notes = @ReviewNotes,
                resolved_alias_rule_id = @ResolvedAliasRuleId,
                updated_utc = now()
            WHERE tenant_id = @TenantId AND id = @Id;
            """;
        var updated = await uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = id,
            TenantId = tenantId,
            ReviewStatus = reviewStatus,
            ReviewedByUserId = reviewedByUserId,
            ReviewNotes = reviewNotes,
            ResolvedAliasRuleId = resolvedAliasRuleId
        }, uow.Transaction, cancellationToken: ct));

        return updated == 0 ? null : await GetByIdAsync(tenantId, id, ct);
    }
}
