/*
 * Serves read-only views for platform administration: a paged firm list, one firm's detail with
 * its members, and overview counters. A firm is any tenant with at least one accounting
 * relationship, subscription or verification row. ListAsync and GetAsync both append their own
 * clauses to FirmsSql, and GetOverviewAsync repeats the same test for FirmCount. The verification
 * shown for each firm uses the same ordering as the verification repository: open rows first, then
 * the most recent decision.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Infrastructure.Persistence;

public sealed class PlatformFirmReadRepository : IPlatformFirmReadRepository
{
    private readonly IUnitOfWork _uow;
    public PlatformFirmReadRepository(IUnitOfWork uow) { _uow = uow; }

    public async Task<(IReadOnlyList<PlatformFirmSummary> Items, int Total)> ListAsync(
        PlatformFirmQuery query, CancellationToken ct)
    {
        // Search matches a case-insensitive substring of the name, a case-sensitive substring of
        // nif, or the exact id. Firms without a verification row count as 'none' and firms without
        // a subscription as 'inactive', so filtering on "None" finds unverified firms. Ordering
        // gives true, then false, then null, so pending requests come first, then other statuses,
        // then firms with no verification row, each group by name and id.
        var sql = FirmsSql + @"
where (@Search::text is null or strpos(lower(f.name), lower(@Search)) > 0 or strpos(coalesce(f.nif, ''), @Search) > 0 or f.id = @Search)
  and (@Verification::text is null or lower(coalesce(v.status, 'none')) = lower(@Verification))
  and (@Subscription::text is null or lower(coalesce(s.status, 'inactive')) = lower(@Subscription))
order by (v.status = 'requested') desc nulls last, f.name, f.id
offset @Skip limit @Take;";
        var rows = (await _uow.Connection.QueryAsync<FirmRow>(new CommandDefinition(sql,
            new
            {
                Search = Blank(query.Search),
                Verification = Blank(query.VerificationStatus),
                Subscription = Blank(query.SubscriptionStatus),
                Skip = query.Skip,
                Take = query.Take,
            }, _uow.Transaction, cancellationToken: ct))).ToList();
        var firms = rows.Select(ToSummary).ToList();
        // As with the audit list, an empty page reports a total of 0.
        return (firms, rows.Count == 0 ? 0 : rows[0].Total);
    }

    public async Task<PlatformFirmDetail?> GetAsync(string accountingTenantId, CancellationToken ct)
    {
        // The where clause follows the lateral join's "on true", so a tenant that fails the firm
        // test yields null even if the tenant exists.
        var sql = FirmsSql + "\n where f.id = @Id;";
        var row = (await _uow.Connection.QueryAsync<FirmRow>(new CommandDefinition(sql,
            new { Id = accountingTenantId }, _uow.Transaction, cancellationToken: ct))).FirstOrDefault();
        if (row is null) return null;

        // Members sort by the role's text, then email, and role is cast to text to fit the string
        // tuple slot.
        const string membersSql = """
            select tu.user_id UserId, u.email Email, u.name Name, tu.role::text Role
            from tenant_users tu join "user" u on u.id = tu.user_id
            where tu.tenant_id = @Id order by tu.role::text, u.email;
            """;
        // Dapper fills the value tuple by column position, so the select order must match the
        // tuple order.
        var members = (await _uow.Connection.QueryAsync<(string UserId, string Email, string Name, string Role)>(
            new CommandDefinition(membersSql, new { Id = accountingTenantId }, _uow.Transaction,
                cancellationToken: ct)))
            .Select(m => new PlatformFirmMember(m.UserId, m.Email, m.Name, m.Role)).ToList();
        return new PlatformFirmDetail(ToSummary(row), row.ClaimedMemberNumber, row.VerificationEvidenceNote,
            row.VerificationDecisionReason, members);
    }

    public async Task<PlatformOverview> GetOverviewAsync(CancellationToken ct)
    {
        // Every count is an independent scalar subquery, so the query returns exactly one row,
        // which QuerySingleAsync expects. Rules whose last_verified_at is on or before 1970-01-01
        // count as never verified.
        const string sql = """
            select
              (select count(*) from tenant t where exists (select 1 from accounting_relationships r where r.accounting_tenant_id = t.id)
                   or exists (select 1 from accounting_subscriptions s where s.accounting_tenant_id = t.id)
                   or exists (select 1 from accounting_firm_verifications v where v.accounting_tenant_id = t.id))::int FirmCount,
              (select count(*) from accounting_firm_verifications where status = 'requested')::int PendingVerificationCount,
              (select count(*) from accounting_firm_verifications where status = 'verified')::int VerifiedFirmCount,
              (select count(*) from "user" where disabled_utc is not null)::int DisabledUserCount,
              (select count(*) from accounting_knowledge_rules where is_active)::int ActiveRuleCount,
              (select count(*) from accounting_knowledge_rules where not is_active)::int InactiveRuleCount,
              (select count(*) from accounting_knowledge_rules where last_verified_at <= date '1970-01-01')::int NeverVerifiedRuleCount;
            """;
        var row = await _uow.Connection.QuerySingleAsync<OverviewRow>(
            new CommandDefinition(sql, null, _uow.Transaction, cancellationToken: ct));
        return new PlatformOverview(row.FirmCount, row.PendingVerificationCount, row.VerifiedFirmCount,
            row.DisabledUserCount, row.ActiveRuleCount, row.InactiveRuleCount, row.NeverVerifiedRuleCount);
    }

    /// <summary>
    /// Returns the value trimmed, or null for null, empty or whitespace-only input.
    /// </summary>
    internal static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static PlatformFirmSummary ToSummary(FirmRow r) => new(
        r.TenantId, r.Name, r.Nif, r.ActiveClientCount, r.PendingClientCount, r.SubscriptionStatus, r.PlanKey,
        r.CurrentPeriodEndUtc, r.CancelAtPeriodEnd, r.PoolRemainingIngestionCredits, r.VerificationStatus,
        r.VerificationDecidedUtc, r.VerificationMemberNumber);

    // One row per Accounting firm (tenant with any relationship / subscription / verification row) with its
    // client counts, current subscription, pool plus non-pooled grant remaining credits and current verification status.
    private static readonly string FirmsSql = @"with firms as (
    select t.id, t.name, t.nif from tenant t
    where exists (select 1 from accounting_relationships r where r.accounting_tenant_id = t.id)
       or exists (select 1 from accounting_subscriptions s where s.accounting_tenant_id = t.id)
       or exists (select 1 from accounting_firm_verifications v where v.accounting_tenant_id = t.id)
)
select f.id TenantId, f.name Name, f.nif Nif,
       (select count(*) from accounting_relationships r where r.accounting_tenant_id = f.id and r.status = 'active')::int ActiveClientCount,
       (select count(*) from accounting_relationships r where r.accounting_tenant_id = f.id and r.status = 'pending')::int PendingClientCount,
       coalesce(s.status, 'inactive') SubscriptionStatus, s.plan_key PlanKey,
       s.current_period_end_utc CurrentPeriodEndUtc, coalesce(s.cancel_at_period_end, false) CancelAtPeriodEnd,
       coalesce(p.remaining_ingestion_credits, 0) + coalesce((select sum(greatest(0, (g.ingestion_credits - coalesce((select sum(c.quantity) from accounting_processing_consumptions c where c.grant_id = g.id), 0))))::int from accounting_subscription_grants g where g.accounting_tenant_id = f.id and g.ingestion_pooled = false and g.period_start_utc <= now() and g.period_end_utc > now()), 0) PoolRemainingIngestionCredits,
       coalesce(initcap(v.status), 'None') VerificationStatus, v.decided_utc VerificationDecidedUtc, v.member_number VerificationMemberNumber,
       v.claimed_member_number ClaimedMemberNumber, v.evidence_note VerificationEvidenceNote, v.decision_reason VerificationDecisionReason,
       count(*) over() Total
from firms f
left join accounting_subscriptions s on s.accounting_tenant_id = f.id
left join accounting_processing_pools p on p.accounting_tenant_id = f.id
left join lateral (
    select * from accounting_firm_verifications x where x.accounting_tenant_id = f.id
    order by (x.status in ('requested', 'verified')) desc, coalesce(x.decided_utc, x.requested_utc) desc limit 1) v on true";

    private sealed class FirmRow
    {
        public string TenantId { get; init; } = "";
        public string Name { get; init; } = "";
        public string? Nif { get; init; }
        public int ActiveClientCount { get; init; }
        public int PendingClientCount { get; init; }
        public string SubscriptionStatus { get; init; } = "";
        public string? PlanKey { get; init; }
        public DateTime? CurrentPeriodEndUtc { get; init; }
        public bool CancelAtPeriodEnd { get; init; }
        /// <summary>
        /// The pool's remaining credits (0 without a pool row), plus, for each non-pooled grant
        /// whose period covers now, its credits minus consumption, floored at 0 per grant. Example:
        /// pool 50, a grant of 100 with 120 consumed adds 0, a grant of 30 with 10 consumed adds
        /// 20, giving 70.
        /// </summary>
        public int PoolRemainingIngestionCredits { get; init; }
        /// <summary>
        /// SQL returns initcap of the status, such as 'Requested', or 'None' when the firm has no
        /// verification row.
        /// </summary>
        public string VerificationStatus { get; init; } = "None";
        public DateTimeOffset? VerificationDecidedUtc { get; init; }
        public string? VerificationMemberNumber { get; init; }
        public string? ClaimedMemberNumber { get; init; }
        public string? VerificationEvidenceNote { get; init; }
        public string? VerificationDecisionReason { get; init; }
        /// <summary>
        /// The same window count on every row, matching the whole filtered set before offset and
        /// limit.
        /// </summary>
        public int Total { get; init; }
    }

    private sealed class OverviewRow
    {
        public int FirmCount { get; init; }
        public int PendingVerificationCount { get; init; }
        public int VerifiedFirmCount { get; init; }
        public int DisabledUserCount { get; init; }
        public int ActiveRuleCount { get; init; }
        public int InactiveRuleCount { get; init; }
        public int NeverVerifiedRuleCount { get; init; }
    }
}
