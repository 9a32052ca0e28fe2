/*
 * Reads and writes one manual plan assignment per tenant and lists the tenants eligible to receive
 * one, using Dapper on the connection and transaction held by the injected unit of work. Rows come
 * back into private row classes whose property names match the SQL column aliases, and are then
 * turned into domain records. Timestamps are read as DateTime and marked UTC before being wrapped
 * in a DateTimeOffset. Candidate search and single-candidate lookup share one SQL builder, which
 * branches on audience, and both bind the same live-status list to @Live.
 */
using System.Data;
using System.Linq;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Dapper repository for manual plan assignments. Sponsored work does NOT live
/// in the assignment tables: it lives in public.accounting_sponsorships and
/// counts as an assignment only while "sponsored" (live by status, or scheduled for a moment
/// that has passed) — evaluated at read time.
/// </summary>
public sealed class PlanAssignmentRepository : IPlanAssignmentRepository
{
    /// <summary>SQL condition: the sponsee works under a sponsorship that is live or whose start moment has passed.</summary>
    private const string SponsoredSql = "exists (select 1 from public.accounting_sponsorships sp where sp.client_tenant_id = t.id and (sp.status = 'active' or (sp.status = 'scheduled' and sp.scheduled_for_utc <= now())))";
    /// <summary>
    /// Subscription statuses that count as live. They drive both the candidate Blocker and the
    /// InEffect flag for firm plans.
    /// </summary>
    private static readonly string[] LiveStatuses = new[] { "trialing", "active", "past_due", "unpaid" };

    /// <summary>
    /// Row shape for GetAsync. Dapper maps each column alias onto the property of the same name.
    /// </summary>
    private sealed class AssignmentRow
    {
        public string TenantId { get; init; } = string.Empty;
        public string Audience { get; init; } = string.Empty;
        public Guid PlanId { get; init; }
        public string Reason { get; init; } = string.Empty;
        public string AssignedByUserId { get; init; } = string.Empty;
        public DateTime AssignedUtc { get; init; }
    }

    private sealed class ViewRow
    {
        public string TenantId { get; init; } = string.Empty;
        public string? TenantName { get; init; }
        public string? TenantNif { get; init; }
        public string Reason { get; init; } = string.Empty;
        public string AssignedByUserId { get; init; } = string.Empty;
        public DateTime AssignedUtc { get; init; }
        /// <summary>
        /// Computed in SQL by ListByPlanAsync, not stored in any table.
        /// </summary>
        public bool InEffect { get; init; }
    }

    private sealed class CandidateRow
    {
        public string TenantId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string? Nif { get; init; }
        public string? CurrentPlanCode { get; init; }
        /// <summary>
        /// Null when no case branch matches, meaning nothing blocks the assignment.
        /// </summary>
        public string? Blocker { get; init; }
    }

    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Every command passes _uow.Transaction, so reads and writes join whatever transaction the
    /// unit of work has open.
    /// </summary>
    public PlanAssignmentRepository(IUnitOfWork uow) => _uow = uow;

    public async Task<PlanManualAssignment?> GetAsync(string tenantId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<AssignmentRow>(new CommandDefinition(
            "select tenant_id TenantId, audience Audience, plan_id PlanId, reason Reason, assigned_by_user_id AssignedByUserId, assigned_utc AssignedUtc\n" +
            "from public.plan_manual_assignments where tenant_id = @TenantId;",
            new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));
        // The stored value is taken as UTC. A 10:00 DateTime of unspecified kind therefore becomes
        // 10:00+00:00, not a local-time offset.
        return row is null ? null : new PlanManualAssignment(
            row.TenantId, PlanCatalogEnums.ParseAudience(row.Audience), row.PlanId, row.Reason,
            row.AssignedByUserId, new DateTimeOffset(DateTime.SpecifyKind(row.AssignedUtc, DateTimeKind.Utc)));
    }

    /// <summary>
    /// The conflict on tenant_id keeps one assignment per tenant. Reassigning replaces the
    /// audience, plan and reason and resets assigned_utc to now(). A fresh insert leaves
    /// assigned_utc to the table's own default.
    /// </summary>
    public Task UpsertAsync(PlanManualAssignment a, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition(
            "insert into public.plan_manual_assignments (tenant_id, audience, plan_id, reason, assigned_by_user_id)\n" +
            "values (@TenantId, @Audience, @PlanId, @Reason, @AssignedByUserId)\n" +
            "on conflict (tenant_id) do update\n    set audience = excluded.audience, plan_id = excluded.plan_id, reason = excluded.reason,\n        assigned_by_user_id = excluded.assigned_by_user_id, assigned_utc = now(), updated_utc = now();",
            new { a.TenantId, Audience = PlanCatalogEnums.ToDb(a.Audience), a.PlanId, a.Reason, a.AssignedByUserId },
            _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// True only when exactly one row was deleted. When the tenant had no assignment, the result is
    /// false.
    /// </summary>
    public async Task<bool> DeleteAsync(string tenantId, CancellationToken ct) =>
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            "delete from public.plan_manual_assignments where tenant_id = @TenantId;",
            new { TenantId = tenantId }, _uow.Transaction, cancellationToken: ct)) == 1;

    public async Task<IReadOnlyList<PlanAssignmentView>> ListByPlanAsync(Guid planId, CancellationToken ct)
    {
        // Firm plans count as in effect while the firm has no live subscription with a Stripe id.
        // Other plans count only when tenant_billing.plan_key equals the plan code, ignoring case.
        // A missing billing row coalesces to '' and so yields false. The left joins keep
        // assignments whose tenant row is missing, with a null name and nif.
        var rows = await _uow.Connection.QueryAsync<ViewRow>(new CommandDefinition(
            "select a.tenant_id TenantId, t.name TenantName, t.nif TenantNif, a.reason Reason, a.assigned_by_user_id AssignedByUserId, a.assigned_utc AssignedUtc,\n" +
            "       case when p.audience = 'accounting_firm'\n" +
            "            then not exists (select 1 from public.accounting_subscriptions s where s.accounting_tenant_id = a.tenant_id and s.stripe_subscription_id is not null and s.status = any(@Live))\n" +
            "            else lower(coalesce(b.plan_key, '')) = lower(p.code) end InEffect\n" +
            "from public.plan_manual_assignments a\njoin public.plans p on p.id = a.plan_id\nleft join public.tenant t on t.id = a.tenant_id\nleft join public.tenant_billing b on b.tenant_id = a.tenant_id\n" +
            "where a.plan_id = @PlanId order by a.assigned_utc desc;",
            new { PlanId = planId, Live = LiveStatuses }, _uow.Transaction,
            cancellationToken: ct));
        return rows.Select(r => new PlanAssignmentView(
            r.TenantId, r.TenantName, r.TenantNif, r.Reason, r.AssignedByUserId,
            new DateTimeOffset(DateTime.SpecifyKind(r.AssignedUtc, DateTimeKind.Utc)), r.InEffect)).ToList();
    }

    /// <summary>
    /// The ::int cast turns count(*)'s bigint into an int, which matches the int scalar type.
    /// </summary>
    public Task<int> CountByPlanAsync(Guid planId, CancellationToken ct) =>
        _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "select count(*)::int from public.plan_manual_assignments where plan_id = @PlanId;",
            new { PlanId = planId }, _uow.Transaction, cancellationToken: ct));

    public async Task<IReadOnlyList<PlanTenantCandidate>> SearchTenantsAsync(PlanAudience audience, string term, int take, CancellationToken ct)
    {
        // The backslash is escaped first, so the escapes added for % and _ are not doubled. For
        // example, " 5%_x " becomes "%5\%\_x%". A blank term becomes "%%", which matches every
        // name. The term must not be null.
        var like = "%" + term.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        var rows = await _uow.Connection.QueryAsync<CandidateRow>(new CommandDefinition(
            CandidateSql(audience, byId: false),
            new { Term = like, Take = Math.Clamp(take, 1, 25), Live = LiveStatuses }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(ToCandidate).ToList();
    }

    /// <summary>
    /// The query filters on the tenant id and has no order or limit. It yields null when the tenant
    /// is missing or belongs to the other audience.
    /// </summary>
    public async Task<PlanTenantCandidate?> GetCandidateAsync(PlanAudience audience, string tenantId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<CandidateRow>(new CommandDefinition(
            CandidateSql(audience, byId: true),
            new { TenantId = tenantId, Live = LiveStatuses }, _uow.Transaction, cancellationToken: ct));
        return row is null ? null : ToCandidate(row);
    }

    /// <summary>The audience picks the table: a firm means a public.accounting_firm_profiles row. The
    /// blocker is computed against the tenant's own live Stripe subscription (and, for company
    /// tenants, its current sponsorship).</summary>
    private static string CandidateSql(PlanAudience audience, bool byId)
    {
        // Matches by name or nif. A null nif is treated as empty, so it only matches an
        // all-wildcard pattern.
        var filter = byId ? "t.id = @TenantId"
            : "(t.name ilike @Term escape '\\' or coalesce(t.nif, '') ilike @Term escape '\\')";
        // A lookup by id needs no order or limit. A search sorts by name and caps the rows at
        // @Take.
        var order = byId ? string.Empty : "order by t.name limit @Take";
        // Company tenants are any tenant without a firm profile. Their current plan comes from
        // tenant_billing, defaulting to 'free'. The sponsorship check is listed first, so a
        // sponsored tenant reports that blocker even when it also has a live subscription.
        if (audience != PlanAudience.AccountingFirm)
            return "select t.id TenantId, t.name Name, t.nif Nif, lower(coalesce(b.plan_key, 'free')) CurrentPlanCode,\n" +
                   $"       case when {SponsoredSql} then 'Empresa patrocinada por uma contabilidade: os limites vêm da contabilidade.'\n" +
                   "            when b.stripe_subscription_id is not null and b.status::text = any(@Live) then 'Tem uma subscrição Stripe viva: cancele-a primeiro ou aguarde o fim.' end Blocker\n" +
                   "from public.tenant t\n" +
                   "left join public.tenant_billing b on b.tenant_id = t.id\n" +
                   $"where not exists (select 1 from public.accounting_firm_profiles f where f.tenant_id = t.id) and {filter} {order};";
        // Firm tenants take their current plan from their manual assignment, or 'firm-free' when
        // they have none. Only a live Stripe-linked firm subscription blocks them.
        return "select t.id TenantId, t.name Name, t.nif Nif, coalesce(p.code, 'firm-free') CurrentPlanCode,\n" +
               "       case when exists (select 1 from public.accounting_subscriptions s where s.accounting_tenant_id = t.id and s.stripe_subscription_id is not null and s.status = any(@Live))\n" +
               "            then 'Tem uma subscrição Stripe viva: cancele-a primeiro ou aguarde o fim.' end Blocker\n" +
               "from public.tenant t\njoin public.accounting_firm_profiles f on f.tenant_id = t.id\n" +
               "left join public.plan_manual_assignments a on a.tenant_id = t.id\nleft join public.plans p on p.id = a.plan_id\n" +
               $"where {filter} {order};";
    }

    private static PlanTenantCandidate ToCandidate(CandidateRow r) =>
        new(r.TenantId, r.Name, r.Nif, r.CurrentPlanCode, r.Blocker);
}
