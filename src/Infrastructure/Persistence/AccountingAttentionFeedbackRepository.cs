/*
 * Reads and writes attention feedback for an accounting tenant with Dapper, running every command
 * on the unit of work's connection and inside its current transaction. A row is one of two kinds,
 * stored as the text 'snooze' or 'not_applicable'. A snooze belongs to one actor and carries a
 * count and an expiry. A not-applicable marker is shared across actors for a client and category
 * and carries an evidence fingerprint. Listing returns every marker plus the caller's unexpired
 * snoozes, the upserts depend on PostgreSQL ON CONFLICT targets, and the deletes report whether
 * any row went.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingAttentionFeedbackRepository : IAccountingAttentionFeedbackRepository
{
    /// <summary>
    /// The connection and transaction are read from this on every call rather than captured here,
    /// so each command joins whatever transaction the unit of work holds at that moment.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public AccountingAttentionFeedbackRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Not-applicable markers come back whoever set them, but snoozes only for actorUserId and only
    /// when expires_utc is strictly later than the caller's nowUtc, so a snooze ending exactly at
    /// nowUtc is already gone.
    /// </summary>
    public async Task<IReadOnlyList<AccountingAttentionFeedback>> ListEffectiveAsync(
        string accountingTenantId,
        string actorUserId,
        DateTimeOffset nowUtc,
        CancellationToken ct)
    {
        // The column aliases match the Row property names, which is how Dapper maps each column to
        // a property.
        const string sql =
            """
            select id Id, accounting_tenant_id AccountingTenantId, client_tenant_id ClientTenantId, category Category, kind Kind,
                   actor_user_id ActorUserId, snoozed_count SnoozedCount, expires_utc ExpiresUtc, created_utc CreatedUtc,
                   evidence_fingerprint EvidenceFingerprint
            from accounting_attention_feedback
            where accounting_tenant_id = @AccountingTenantId
              and (
                    (kind = 'not_applicable')
                    or (kind = 'snooze' and actor_user_id = @ActorUserId and expires_utc > @NowUtc)
                  );
            """;

        var rows = await _uow.Connection.QueryAsync<Row>(new CommandDefinition(
            sql,
            new { AccountingTenantId = accountingTenantId, ActorUserId = actorUserId, NowUtc = nowUtc },
            transaction: _uow.Transaction,
            flags: CommandFlags.NoCache,
            cancellationToken: ct));

        // Enum.Parse throws if a stored category names no enum member. Any kind other than
        // "snooze" maps to NotApplicable, and the WHERE clause lets only those two kinds through.
        return rows.Select(row => new AccountingAttentionFeedback(
            row.Id,
            row.AccountingTenantId,
            row.ClientTenantId,
            Enum.Parse<AccountingAttentionCategory>(row.Category),
            row.Kind == "snooze" ? AccountingAttentionFeedbackKind.Snooze : AccountingAttentionFeedbackKind.NotApplicable,
            row.ActorUserId,
            row.SnoozedCount,
            row.ExpiresUtc,
            row.CreatedUtc,
            row.EvidenceFingerprint)).ToList();
    }

    /// <summary>
    /// The stored count is whatever the caller passes, not an increment. With an existing count of
    /// 2, passing 3 stores 3 and passing 1 stores 1. Each upsert also resets created_utc to the
    /// database's now().
    /// </summary>
    public Task UpsertSnoozeAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        string actorUserId,
        int snoozedCount,
        DateTimeOffset expiresUtc,
        CancellationToken ct)
    {
        // The conflict target includes actor_user_id and the kind = 'snooze' predicate, so each
        // actor keeps a separate snooze. PostgreSQL needs a unique index that matches these
        // columns and this predicate for the statement to run.
        const string sql =
            """
            insert into accounting_attention_feedback (accounting_tenant_id, client_tenant_id, category, kind, actor_user_id, snoozed_count, expires_utc)
            values (@AccountingTenantId, @ClientTenantId, @Category, 'snooze', @ActorUserId, @SnoozedCount, @ExpiresUtc)
            on conflict (accounting_tenant_id, client_tenant_id, category, actor_user_id) where kind = 'snooze'
            do update set snoozed_count = excluded.snoozed_count, expires_utc = excluded.expires_utc, created_utc = now();
            """;

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                AccountingTenantId = accountingTenantId,
                ClientTenantId = clientTenantId,
                Category = category.ToString(),
                ActorUserId = actorUserId,
                SnoozedCount = snoozedCount,
                ExpiresUtc = expiresUtc
            },
            transaction: _uow.Transaction,
            flags: CommandFlags.NoCache,
            cancellationToken: ct));
    }

    /// <summary>
    /// Only one marker exists per tenant, client and category, whatever the actor. Re-sending the
    /// same fingerprint changes nothing, so the first actor and time stay. A different fingerprint
    /// replaces the actor, the fingerprint and created_utc. IS DISTINCT FROM treats two nulls as
    /// equal.
    /// </summary>
    public Task UpsertNotApplicableAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        string actorUserId,
        string evidenceFingerprint,
        CancellationToken ct)
    {
        const string sql =
            """
            insert into accounting_attention_feedback (accounting_tenant_id, client_tenant_id, category, kind, actor_user_id, evidence_fingerprint)
            values (@AccountingTenantId, @ClientTenantId, @Category, 'not_applicable', @ActorUserId, @EvidenceFingerprint)
            on conflict (accounting_tenant_id, client_tenant_id, category) where kind = 'not_applicable'
            do update set evidence_fingerprint = excluded.evidence_fingerprint, actor_user_id = excluded.actor_user_id, created_utc = now()
            where accounting_attention_feedback.evidence_fingerprint is distinct from excluded.evidence_fingerprint;
            """;

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                AccountingTenantId = accountingTenantId,
                ClientTenantId = clientTenantId,
                Category = category.ToString(),
                ActorUserId = actorUserId,
                EvidenceFingerprint = evidenceFingerprint
            },
            transaction: _uow.Transaction,
            flags: CommandFlags.NoCache,
            cancellationToken: ct));
    }

    /// <summary>
    /// Removes only this actor's snooze for the client and category, expired or not. It returns
    /// true when at least one row was deleted and false when there was none.
    /// </summary>
    public async Task<bool> DeleteSnoozeAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        string actorUserId,
        CancellationToken ct)
    {
        const string sql =
            """
            delete from accounting_attention_feedback
            where accounting_tenant_id = @AccountingTenantId and client_tenant_id = @ClientTenantId and category = @Category
              and kind = 'snooze' and actor_user_id = @ActorUserId;
            """;

        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { AccountingTenantId = accountingTenantId, ClientTenantId = clientTenantId, Category = category.ToString(), ActorUserId = actorUserId },
            transaction: _uow.Transaction,
            flags: CommandFlags.NoCache,
            cancellationToken: ct));

        return rows > 0;
    }

    /// <summary>
    /// There is no actor filter here, so any actor can clear a marker that another actor set.
    /// </summary>
    public async Task<bool> DeleteNotApplicableAsync(
        string accountingTenantId,
        string clientTenantId,
        AccountingAttentionCategory category,
        CancellationToken ct)
    {
        const string sql =
            """
            delete from accounting_attention_feedback
            where accounting_tenant_id = @AccountingTenantId and client_tenant_id = @ClientTenantId and category = @Category and kind = 'not_applicable';
            """;

        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { AccountingTenantId = accountingTenantId, ClientTenantId = clientTenantId, Category = category.ToString() },
            transaction: _uow.Transaction,
            flags: CommandFlags.NoCache,
            cancellationToken: ct));

        return rows > 0;
    }

    /// <summary>
    /// The snooze insert writes no fingerprint and the not-applicable insert writes no count or
    /// expiry, which is why those three properties are nullable.
    /// </summary>
    private sealed class Row
    {
        public Guid Id { get; init; }
        public string AccountingTenantId { get; init; } = "";
        public string ClientTenantId { get; init; } = "";
        public string Category { get; init; } = "";
        public string Kind { get; init; } = "";
        public string ActorUserId { get; init; } = "";
        public int? SnoozedCount { get; init; }
        public DateTimeOffset? ExpiresUtc { get; init; }
        public DateTimeOffset CreatedUtc { get; init; }
        public string? EvidenceFingerprint { get; init; }
    }
}
