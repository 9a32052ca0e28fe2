/*
 * Keeps accounting-firm verification records in accounting_firm_verifications and moves them
 * through their states, running every statement on the unit of work's shared connection and
 * transaction. A record starts as 'requested', becomes 'verified' or 'rejected', and a verified
 * one can later become 'revoked'. Each change is a conditional update, and the affected-row count
 * tells the caller whether it applied. Inserts use a conflict target limited to 'requested' or
 * 'verified' rows, so a tenant keeps at most one open record while closed ones pile up as history.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingFirmVerificationRepository : IAccountingFirmVerificationRepository
{
    /// <summary>
    /// Aliases each snake_case column to a Row property name so Dapper can map by name.
    /// </summary>
    private const string Columns = @"id Id, accounting_tenant_id AccountingTenantId, status Status, claimed_member_number ClaimedMemberNumber, member_number MemberNumber,
requested_by_user_id RequestedByUserId, requested_utc RequestedUtc, decided_by_user_id DecidedByUserId, decided_utc DecidedUtc,
evidence_note EvidenceNote, decision_reason DecisionReason";

    private readonly IUnitOfWork _uow;
    public AccountingFirmVerificationRepository(IUnitOfWork uow) { _uow = uow; }

    public async Task<AccountingFirmVerification?> GetCurrentAsync(string accountingTenantId, CancellationToken ct)
    {
        // The boolean sort key puts open rows (requested or verified) ahead of rejected or revoked
        // ones, and the newest decision, or the request time if undecided, breaks ties. Example: a
        // row revoked yesterday plus a new request returns the request; no rows returns null.
        const string sql = $"""
            select {Columns} from accounting_firm_verifications where accounting_tenant_id = @T
            order by (status in ('requested', 'verified')) desc, coalesce(decided_utc, requested_utc) desc limit 1;
            """;
        var row = (await _uow.Connection.QueryAsync<Row>(new CommandDefinition(sql,
            new { T = accountingTenantId }, _uow.Transaction, cancellationToken: ct))).FirstOrDefault();
        // Map parses the status text case-insensitively into the enum, so any status text without
        // a matching enum member throws here.
        return row is null ? null : Map(row);
    }

    public async Task<bool> IsVerifiedAsync(string accountingTenantId, CancellationToken ct)
    {
        // Only a 'verified' row counts; any number of rejected or revoked rows still give false.
        const string sql =
            "select exists (select 1 from accounting_firm_verifications where accounting_tenant_id = @T and status = 'verified');";
        return await _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(sql,
            new { T = accountingTenantId }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task<AccountingFirmVerification> EnsureRequestedAsync(string accountingTenantId,
        string requestedByUserId, string? claimedMemberNumber, CancellationToken ct)
    {
        // Null or whitespace claims become null, which makes the update below skip, so an earlier
        // claim is never cleared.
        var claimed = string.IsNullOrWhiteSpace(claimedMemberNumber) ? null : claimedMemberNumber.Trim();
        // Runs two statements in one command: insert a request unless the tenant already has an
        // open row, then refresh the claim on a pending request. If the tenant is already
        // verified, neither statement changes anything. The ::text cast gives the parameter a type
        // for the null test.
        const string insertSql = """
            insert into accounting_firm_verifications (accounting_tenant_id, status, claimed_member_number, requested_by_user_id)
            values (@T, 'requested', @Claimed, @By)
            on conflict (accounting_tenant_id) where status in ('requested', 'verified') do nothing;
            update accounting_firm_verifications set claimed_member_number = @Claimed
            where accounting_tenant_id = @T and status = 'requested' and @Claimed::text is not null;
            """;
        await _uow.Connection.ExecuteAsync(new CommandDefinition(insertSql,
            new { T = accountingTenantId, Claimed = claimed, By = requestedByUserId }, _uow.Transaction,
            cancellationToken: ct));
        // After the insert an open row exists, either newly added or already there, so the read
        // returns it, possibly a verified record rather than a request.
        return (await GetCurrentAsync(accountingTenantId, ct))!;
    }

    public async Task<bool> TryVerifyAsync(string accountingTenantId, string decidedByUserId, string memberNumber,
        string evidenceNote, CancellationToken ct)
    {
        // Both statements below share these trimmed values.
        var args = new { T = accountingTenantId, By = decidedByUserId, Member = memberNumber.Trim(),
            Note = evidenceNote.Trim() };
        // Promote the tenant's pending request; if there is none yet, create an already-verified row.
        const string updateSql = """
            update accounting_firm_verifications set status = 'verified', member_number = @Member, decided_by_user_id = @By, decided_utc = now(), evidence_note = @Note
            where accounting_tenant_id = @T and status = 'requested';
            """;
        // A positive count means a pending request was promoted, so the insert is not tried.
        if (await _uow.Connection.ExecuteAsync(new CommandDefinition(updateSql,
            args, _uow.Transaction, cancellationToken: ct)) > 0) return true;
        // With no pending request found, any existing open row must be verified, so this insert
        // does nothing and the method returns false for a tenant that is already verified.
        const string insertSql = """
            insert into accounting_firm_verifications (accounting_tenant_id, status, member_number, decided_by_user_id, decided_utc, evidence_note)
            values (@T, 'verified', @Member, @By, now(), @Note)
            on conflict (accounting_tenant_id) where status in ('requested', 'verified') do nothing;
            """;
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(insertSql,
            args, _uow.Transaction, cancellationToken: ct)) > 0;
    }

    public async Task<bool> TryRejectAsync(string accountingTenantId, string decidedByUserId, string reason,
        CancellationToken ct)
    {
        // Only a pending request can be rejected; returns false when there is none.
        const string sql = """
            update accounting_firm_verifications set status = 'rejected', decided_by_user_id = @By, decided_utc = now(), decision_reason = @Reason
            where accounting_tenant_id = @T and status = 'requested';
            """;
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { T = accountingTenantId, By = decidedByUserId, Reason = reason.Trim() }, _uow.Transaction,
            cancellationToken: ct)) > 0;
    }

    public async Task<bool> TryRevokeAsync(string accountingTenantId, string decidedByUserId, string reason,
        CancellationToken ct)
    {
        // Only a verified row can be revoked, and a revoked row no longer blocks a new request
        // from EnsureRequestedAsync.
        const string sql = """
            update accounting_firm_verifications set status = 'revoked', decided_by_user_id = @By, decided_utc = now(), decision_reason = @Reason
            where accounting_tenant_id = @T and status = 'verified';
            """;
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { T = accountingTenantId, By = decidedByUserId, Reason = reason.Trim() }, _uow.Transaction,
            cancellationToken: ct)) > 0;
    }

    private static AccountingFirmVerification Map(Row r) => new(
        r.Id, r.AccountingTenantId, Enum.Parse<AccountingFirmVerificationStatus>(r.Status, ignoreCase: true),
        r.ClaimedMemberNumber, r.MemberNumber, r.RequestedByUserId, r.RequestedUtc, r.DecidedByUserId,
        r.DecidedUtc, r.EvidenceNote, r.DecisionReason);

    private sealed class Row
    {
        public Guid Id { get; init; }
        public string AccountingTenantId { get; init; } = "";
        public string Status { get; init; } = "";
        public string? ClaimedMemberNumber { get; init; }
        public string? MemberNumber { get; init; }
        public string? RequestedByUserId { get; init; }
        public DateTimeOffset RequestedUtc { get; init; }
        public string? DecidedByUserId { get; init; }
        public DateTimeOffset? DecidedUtc { get; init; }
        public string? EvidenceNote { get; init; }
        public string? DecisionReason { get; init; }
    }
}
