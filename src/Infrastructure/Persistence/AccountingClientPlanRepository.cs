/*
 * Stores and reads accounting client plans and their per-relationship plan assignments in Postgres
 * through Dapper. Every command runs on the connection and transaction of the injected unit of
 * work. Plan reads share one column list and assignment reads share another, and each result row
 * is turned into its domain model by the row class's ToModel. Assigning a plan copies the plan's
 * current terms and caps into the assignment row, so a later plan update does not change
 * assignments that already exist. An assignment counts as open while its ended_utc is null, and
 * the single-row open lookup expects at most one open assignment per relationship.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence;

/// <summary>
/// Postgres-backed accounting client plan repository. The tenant id is always supplied by
/// callers, and every query is scoped to it.
/// </summary>
public sealed class AccountingClientPlanRepository : IAccountingClientPlanRepository
{
    /// <summary>
    /// Each alias matches a PlanRow property name so Dapper can map by name. AssignedClientCount
    /// counts only the plan's open assignments, and the ::int cast turns Postgres's bigint count
    /// into the int the row declares. ListAsync, GetAsync and CreateAsync all splice this list in,
    /// so they return the same row shape.
    /// </summary>
    private const string PlanSelect = """
        p.id Id, p.accounting_tenant_id AccountingTenantId, p.name Name, p.description Description,
        p.monthly_ingestion_allowance MonthlyIngestionAllowance, p.price_amount PriceAmount, p.currency Currency,
        p.billing_interval BillingInterval, p.is_active IsActive,
        (select count(*) from accounting_client_plan_assignments a where a.client_plan_id = p.id and a.ended_utc is null)::int AssignedClientCount,
        p.created_utc CreatedUtc, p.updated_utc UpdatedUtc,
        p.monthly_bank_imports MonthlyBankImports, p.monthly_bank_lines MonthlyBankLines, p.max_client_users MaxClientUsers
        """;

    /// <summary>
    /// Aliases match AssignmentRow property names; ended_utc, the ending user and the tenant id are
    /// not selected, so the model carries none of them.
    /// </summary>
    private const string AssignmentSelect = """
        a.id Id, a.accounting_relationship_id AccountingRelationshipId, a.client_plan_id ClientPlanId, a.plan_name PlanName,
        a.monthly_ingestion_allowance MonthlyIngestionAllowance, a.price_amount PriceAmount, a.currency Currency,
        a.billing_interval BillingInterval, a.assigned_utc AssignedUtc,
        a.monthly_bank_imports MonthlyBankImports, a.monthly_bank_lines MonthlyBankLines, a.max_client_users MaxClientUsers
        """;

    /// <summary>
    /// Commands pass _uow.Transaction, so they take part in whatever transaction the unit of work
    /// has open on its connection.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public AccountingClientPlanRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Settable row shape that Dapper fills from PlanSelect before conversion with ToModel.
    /// </summary>
    private sealed class PlanRow
    {
        public Guid Id { get; set; }
        public string AccountingTenantId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int MonthlyIngestionAllowance { get; set; }
        public decimal? PriceAmount { get; set; }
        public string Currency { get; set; } = "EUR";
        public string BillingInterval { get; set; } = "monthly";
        public bool IsActive { get; set; }
        public int AssignedClientCount { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }

        // Resource limits — null = uncapped.
        public int? MonthlyBankImports { get; set; }
        public int? MonthlyBankLines { get; set; }
        public int? MaxClientUsers { get; set; }

        /// <summary>
        /// The twelve core values go to the constructor by position, so their order must follow the
        /// model's parameters; the three caps are set through the initializer.
        /// </summary>
        public AccountingClientPlan ToModel() => new(
            Id, AccountingTenantId, Name, Description, MonthlyIngestionAllowance, PriceAmount, Currency,
            BillingInterval, IsActive, AssignedClientCount, CreatedUtc, UpdatedUtc)
        {
            MonthlyBankImports = MonthlyBankImports,
            MonthlyBankLines = MonthlyBankLines,
            MaxClientUsers = MaxClientUsers
        };
    }

    /// <summary>
    /// Settable row shape that Dapper fills from AssignmentSelect.
    /// </summary>
    private sealed class AssignmentRow
    {
        public Guid Id { get; set; }
        public string AccountingRelationshipId { get; set; } = string.Empty;
        public Guid ClientPlanId { get; set; }
        public string PlanName { get; set; } = string.Empty;
        public int MonthlyIngestionAllowance { get; set; }
        public decimal? PriceAmount { get; set; }
        public string Currency { get; set; } = "EUR";
        public string BillingInterval { get; set; } = "monthly";
        public DateTime AssignedUtc { get; set; }

        // Denormalized snapshot of the assigned plan's caps at assignment time (like the
        // monthly_ingestion_allowance snapshot).
        public int? MonthlyBankImports { get; set; }
        public int? MonthlyBankLines { get; set; }
        public int? MaxClientUsers { get; set; }

        /// <summary>
        /// Same mapping pattern as PlanRow.ToModel: nine positional values, then the caps through
        /// the initializer.
        /// </summary>
        public AccountingClientPlanAssignment ToModel() => new(
            Id, AccountingRelationshipId, ClientPlanId, PlanName, MonthlyIngestionAllowance, PriceAmount,
            Currency, BillingInterval, AssignedUtc)
        {
            MonthlyBankImports = MonthlyBankImports,
            MonthlyBankLines = MonthlyBankLines,
            MaxClientUsers = MaxClientUsers
        };
    }

    /// <summary>
    /// Sorting by is_active desc puts active plans before inactive ones, and lower(name) sorts
    /// names without regard to case; for example, an active "beta" comes before an inactive
    /// "Alpha". A tenant with no plans gets an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AccountingClientPlan>> ListAsync(string accountingTenantId, CancellationToken ct)
    {
        var rows = await _uow.Connection.QueryAsync<PlanRow>(new CommandDefinition($$"""
            select {{PlanSelect}} from accounting_client_plans p
            where p.accounting_tenant_id = @AccountingTenantId
            order by p.is_active desc, lower(p.name);
            """, new { AccountingTenantId = accountingTenantId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(static row => row.ToModel()).ToList();
    }

    public async Task<AccountingClientPlan?> GetAsync(string accountingTenantId, Guid planId, CancellationToken ct)
    {
        // Both filters must match, so a plan id that belongs to another tenant gives null, just as
        // an unknown id does.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<PlanRow>(new CommandDefinition($$"""
            select {{PlanSelect}} from accounting_client_plans p
            where p.accounting_tenant_id = @AccountingTenantId and p.id = @PlanId;
            """, new { AccountingTenantId = accountingTenantId, PlanId = planId }, _uow.Transaction, cancellationToken: ct));
        return row?.ToModel();
    }

    /// <summary>
    /// The insert sits in a CTE with returning *, so the new row is read back through PlanSelect.
    /// The result then includes generated values such as id and timestamps. billing_interval and
    /// is_active are not in the insert list, so their values come from the table.
    /// </summary>
    public async Task<AccountingClientPlan> CreateAsync(string accountingTenantId, AccountingClientPlanTerms terms, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleAsync<PlanRow>(new CommandDefinition($$"""
            with created as (
                insert into accounting_client_plans (accounting_tenant_id, name, description, monthly_ingestion_allowance, price_amount, currency, monthly_bank_imports, monthly_bank_lines, max_client_users)
                values (@AccountingTenantId, @Name, @Description, @MonthlyIngestionAllowance, @PriceAmount, @Currency, @MonthlyBankImports, @MonthlyBankLines, @MaxClientUsers)
                returning *
            )
            select {{PlanSelect}} from created p;
            """, new
            {
                AccountingTenantId = accountingTenantId,
                terms.Name,
                terms.Description,
                terms.MonthlyIngestionAllowance,
                terms.PriceAmount,
                terms.Currency,
                terms.MonthlyBankImports,
                terms.MonthlyBankLines,
                terms.MaxClientUsers
            }, _uow.Transaction, cancellationToken: ct));
        return row.ToModel();
    }

    /// <summary>
    /// Overwrites every terms field and is_active, and stamps updated_utc with the database clock.
    /// billing_interval is left unchanged. Assignment rows keep their own copied terms and are not
    /// touched.
    /// </summary>
    public async Task<bool> UpdateAsync(string accountingTenantId, Guid planId, AccountingClientPlanTerms terms, bool isActive, CancellationToken ct)
    {
        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition("""
            update accounting_client_plans set name = @Name, description = @Description, monthly_ingestion_allowance = @MonthlyIngestionAllowance,
                price_amount = @PriceAmount, currency = @Currency, is_active = @IsActive,
                monthly_bank_imports = @MonthlyBankImports, monthly_bank_lines = @MonthlyBankLines, max_client_users = @MaxClientUsers, updated_utc = now()
            where accounting_tenant_id = @AccountingTenantId and id = @PlanId;
            """, new
        {
            AccountingTenantId = accountingTenantId,
            PlanId = planId,
            terms.Name,
            terms.Description,
            terms.MonthlyIngestionAllowance,
            terms.PriceAmount,
            terms.Currency,
            terms.MonthlyBankImports,
            terms.MonthlyBankLines,
            terms.MaxClientUsers,
            IsActive = isActive
        }, _uow.Transaction, cancellationToken: ct));
        // False means no plan matched this tenant and id.
        return affected == 1;
    }

    public async Task<IReadOnlyList<AccountingClientPlanAssignment>> ListOpenAssignmentsAsync(string accountingTenantId, CancellationToken ct)
    {
        // The query has no order by, so the order of the rows is not fixed.
        var rows = await _uow.Connection.QueryAsync<AssignmentRow>(new CommandDefinition($$"""
            select {{AssignmentSelect}} from accounting_client_plan_assignments a
            where a.accounting_tenant_id = @AccountingTenantId and a.ended_utc is null;
            """, new { AccountingTenantId = accountingTenantId }, _uow.Transaction, cancellationToken: ct));
        return rows.Select(static row => row.ToModel()).ToList();
    }

    public async Task<AccountingClientPlanAssignment?> GetOpenAssignmentAsync(string accountingTenantId, string accountingRelationshipId, CancellationToken ct)
    {
        // QuerySingleOrDefault returns null when the relationship has no open assignment and
        // throws when more than one matches.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<AssignmentRow>(new CommandDefinition($$"""
            select {{AssignmentSelect}} from accounting_client_plan_assignments a
            where a.accounting_tenant_id = @AccountingTenantId and a.accounting_relationship_id = @AccountingRelationshipId and a.ended_utc is null;
            """, new { AccountingTenantId = accountingTenantId, AccountingRelationshipId = accountingRelationshipId }, _uow.Transaction, cancellationToken: ct));
        return row?.ToModel();
    }

    /// <summary>
    /// Ends the relationship's open assignment by setting ended_utc to the database's now() and
    /// recording the ending user.
    /// </summary>
    public async Task<bool> EndOpenAssignmentAsync(string accountingTenantId, string accountingRelationshipId, string endedByUserId, CancellationToken ct)
    {
        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition("""
            update accounting_client_plan_assignments set ended_utc = now(), ended_by_user_id = @EndedByUserId
            where accounting_tenant_id = @AccountingTenantId and accounting_relationship_id = @AccountingRelationshipId and ended_utc is null;
            """, new { AccountingTenantId = accountingTenantId, AccountingRelationshipId = accountingRelationshipId, EndedByUserId = endedByUserId }, _uow.Transaction, cancellationToken: ct));
        // The result is true only when exactly one row was ended. With no open assignment it is
        // false. If several rows were open, all of them are ended and the result is still false.
        return affected == 1;
    }

    /// <summary>
    /// Copies the terms from the plan model the caller passes, not from a fresh read, so the stored
    /// snapshot is whatever that model holds. The returned task comes straight from ExecuteAsync,
    /// and the affected-row count is not surfaced through the Task signature. Nothing here checks
    /// that plan.AccountingTenantId equals accountingTenantId.
    /// </summary>
    public Task InsertAssignmentAsync(string accountingTenantId, string accountingRelationshipId, AccountingClientPlan plan, string assignedByUserId, CancellationToken ct) =>
        _uow.Connection.ExecuteAsync(new CommandDefinition("""
            insert into accounting_client_plan_assignments
                (accounting_relationship_id, accounting_tenant_id, client_plan_id, plan_name, monthly_ingestion_allowance, price_amount, currency, billing_interval, assigned_by_user_id,
                 monthly_bank_imports, monthly_bank_lines, max_client_users)
            values
                (@AccountingRelationshipId, @AccountingTenantId, @ClientPlanId, @PlanName, @MonthlyIngestionAllowance, @PriceAmount, @Currency, @BillingInterval, @AssignedByUserId,
                 @MonthlyBankImports, @MonthlyBankLines, @MaxClientUsers);
            """, new
        {
            AccountingRelationshipId = accountingRelationshipId,
            AccountingTenantId = accountingTenantId,
            ClientPlanId = plan.Id,
            PlanName = plan.Name,
            plan.MonthlyIngestionAllowance,
            plan.PriceAmount,
            plan.Currency,
            plan.BillingInterval,
            plan.MonthlyBankImports,
            plan.MonthlyBankLines,
            plan.MaxClientUsers,
            AssignedByUserId = assignedByUserId
        }, _uow.Transaction, cancellationToken: ct));

}
