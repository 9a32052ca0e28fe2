/*
 * Manages an accounting tenant's reusable client plans: listing, creating and updating plan terms,
 * and assigning or removing a plan on an active client relationship. Every public method first
 * checks the caller's role in the tenant, then validates input and calls the plan repository.
 * Assigning ends any open assignment, inserts the new one and rewrites the current month's
 * ingestion allowance within one unit of work, rolling all of it back if any step throws.
 */
using System.Text.RegularExpressions;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using Npgsql;

namespace PririVel.Application.Billing;

/// <summary>Reusable client plans, assignments, and the plan operations menu.</summary>
public sealed class AccountingClientPlanService
{
    /// <summary>
    /// Inclusive upper bound that Validate applies to a plan's monthly ingestion allowance; the
    /// lower bound is 0.
    /// </summary>
    public const int MaxMonthlyAllowance = 1_000_000;
    /// <summary>Monthly upper bound for bank imports and bank lines.</summary>
    public const int MaxBankQuota = 1_000_000;
    /// <summary>
    /// Inclusive upper bound for a plan's client users limit; Validate requires at least 1, unlike
    /// the other quotas, which accept 0.
    /// </summary>
    public const int MaxClientUsersQuota = 10_000;

    private readonly ITenantRepository _tenants;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IAccountingClientPlanRepository _plans;
    private readonly IAccountingProcessingAdministrationRepository _allowances;
    /// <summary>
    /// Wraps the assignment changes and the allowance update in AssignAsync and UnassignAsync so
    /// they commit or roll back together.
    /// </summary>
    private readonly IUnitOfWork _uow;

    /// <summary>
    /// Matched after trimming and upper-casing, so an input such as " usd " passes as "USD", while
    /// "US" or "USDT" fails.
    /// </summary>
    private static readonly Regex CurrencyPattern =
        new("^[A-Z]{3}$", RegexOptions.Compiled);

    /// <summary>Upper bound for plan prices.</summary>
    public const decimal MaxPriceAmount = 10_000_000m;

    public AccountingClientPlanService(
        ITenantRepository tenants,
        IAccountingRelationshipRepository relationships,
        IAccountingClientPlanRepository plans,
        IAccountingProcessingAdministrationRepository allowances,
        IUnitOfWork uow)
    {
        _tenants = tenants;
        _relationships = relationships;
        _plans = plans;
        _allowances = allowances;
        _uow = uow;
    }

    public async Task<IReadOnlyList<AccountingClientPlan>> ListAsync(
        string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        // Throws UnauthorizedAccessException before any plan data is read.
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        return await _plans.ListAsync(accountingTenantId, ct);
    }

    public async Task<IReadOnlyList<AccountingClientPlanAssignment>> ListAssignmentsAsync(
        string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        // Returns only open assignments, the ones that EndOpenAssignmentAsync can still close.
        return await _plans.ListOpenAssignmentsAsync(accountingTenantId, ct);
    }

    public async Task<AccountingClientPlan> CreateAsync(
        string actorUserId, string accountingTenantId, AccountingClientPlanTerms terms, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        var normalized = Validate(terms);
        try
        {
            return await _plans.CreateAsync(accountingTenantId, normalized, ct);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new ArgumentException("A plan with this name already exists.", nameof(terms));
        }
    }

    public async Task<AccountingClientPlan> UpdateAsync(
        string actorUserId,
        string accountingTenantId,
        Guid planId,
        AccountingClientPlanTerms terms,
        bool isActive,
        CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        var normalized = Validate(terms);
        try
        {
            // A false result means no plan with this id exists in the tenant. The
            // KeyNotFoundException raised here passes through, because the catch below only
            // handles PostgresException.
            if (!await _plans.UpdateAsync(accountingTenantId, planId, normalized, isActive, ct))
                throw new KeyNotFoundException("Plan not found.");
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            throw new ArgumentException("A plan with this name already exists.", nameof(terms));
        }
        // The plan is read again so the caller gets the stored values; the update above has just
        // confirmed it exists.
        return (await _plans.GetAsync(accountingTenantId, planId, ct))!;
    }

    public async Task AssignAsync(
        string actorUserId,
        string accountingTenantId,
        string accountingRelationshipId,
        Guid planId,
        CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        // Plan lookup, relationship lookup and the active check all run before the unit of work
        // begins, so these failures leave nothing to roll back.
        var plan = await _plans.GetAsync(accountingTenantId, planId, ct)
            ?? throw new KeyNotFoundException("Plan not found.");
        var relationship = await ActiveRelationshipAsync(accountingTenantId, accountingRelationshipId, ct);

        if (!plan.IsActive)
            throw new InvalidOperationException("An inactive plan cannot be assigned.");

        _uow.Begin();
        try
        {
            // Closing the previous assignment before inserting keeps at most one open assignment
            // per relationship. Calling this when none is open is allowed here, unlike in
            // UnassignAsync.
            await _plans.EndOpenAssignmentAsync(accountingTenantId, relationship.Id, actorUserId, ct);
            await _plans.InsertAssignmentAsync(accountingTenantId, relationship.Id, plan, actorUserId, ct);
            // The assigning administrator reviews the current month deliberately, so
            // applying a plan may replace that one month's quota (never closed months).
            var period = $"{DateTime.UtcNow:yyyy-MM}";
            var allowanceReplaced = await _allowances.SetMonthlyIngestionAllowanceAsync(
                relationship.Id, accountingTenantId, period, plan.MonthlyIngestionAllowance, ct);
            // A false result aborts the whole assignment: the exception reaches the catch, which
            // rolls back the closed and inserted assignments as well.
            if (!allowanceReplaced)
                throw new InvalidOperationException(
                    "This client already consumed more in the current month than the plan allowance.");
            _uow.Commit();
        }
        catch
        {
            // Any failure, including the validation-style exceptions thrown inside the try, undoes
            // the partial work before being rethrown.
            _uow.Rollback();
            throw;
        }
    }

    public async Task UnassignAsync(
        string actorUserId, string accountingTenantId, string accountingRelationshipId, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        var relationship = await ActiveRelationshipAsync(accountingTenantId, accountingRelationshipId, ct);
        _uow.Begin();
        try
        {
            // A false result means the relationship had no open assignment, so the call fails with
            // KeyNotFoundException and the transaction is rolled back.
            if (!await _plans.EndOpenAssignmentAsync(
                    accountingTenantId, relationship.Id, actorUserId, ct))
                throw new KeyNotFoundException("The client has no plan assigned.");
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    private async Task<AccountingRelationship> ActiveRelationshipAsync(
        string accountingTenantId, string relationshipId, CancellationToken ct)
    {
        var relationship = await _relationships.GetByIdAsync(relationshipId, ct);
        // A missing relationship, one belonging to another tenant and an inactive one all raise
        // the same exception, so the caller cannot tell these cases apart.
        if (relationship is null
            || relationship.AccountingTenantId != accountingTenantId
            || relationship.Status != AccountingRelationshipStatus.Active)
            throw new KeyNotFoundException("Active accounting relationship not found.");
        return relationship;
    }

    private static AccountingClientPlanTerms Validate(AccountingClientPlanTerms terms)
    {
        // A null name becomes an empty string and fails the length check, and whitespace-only
        // names fail the same way after trimming.
        var name = terms.Name?.Trim() ?? string.Empty;
        if (name.Length is < 1 or > 80)
            throw new ArgumentException("The plan name must have 1 to 80 characters.", nameof(terms));

        // Whitespace-only or null descriptions are stored as null rather than empty.
        var description = string.IsNullOrWhiteSpace(terms.Description)
            ? null
            : terms.Description.Trim();
        if (description is { Length: > 500 })
            throw new ArgumentException("The description must have at most 500 characters.", nameof(terms));

        if (terms.MonthlyIngestionAllowance is < 0 or > MaxMonthlyAllowance)
            throw new ArgumentException(
                $"The monthly allowance must be between 0 and {MaxMonthlyAllowance}.",
                nameof(terms));

        // A null price is allowed and stays null. A non-null price must lie between 0 and
        // MaxPriceAmount inclusive.
        if (terms.PriceAmount is { } price && (price < 0 || price > MaxPriceAmount))
            throw new ArgumentException("The price must be a non-negative amount.", nameof(terms));

        var currency = terms.Currency?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!CurrencyPattern.IsMatch(currency))
            throw new ArgumentException("The currency must be a three-letter ISO code.", nameof(terms));

        if (terms.MonthlyBankImports is < 0 or > MaxBankQuota)
            throw new ArgumentException(
                $"The monthly bank imports must be between 0 and {MaxBankQuota}.", nameof(terms));
        if (terms.MonthlyBankLines is < 0 or > MaxBankQuota)
            throw new ArgumentException(
                $"The monthly bank lines must be between 0 and {MaxBankQuota}.", nameof(terms));
        if (terms.MaxClientUsers is < 1 or > MaxClientUsersQuota)
            throw new ArgumentException(
                $"The client users limit must be between 1 and {MaxClientUsersQuota}.", nameof(terms));

        // Returns a new terms object carrying the trimmed name, the normalized description and
        // currency, and the price rounded to two decimals. decimal.Round defaults to banker's
        // rounding, so 12.345 becomes 12.34. The three quota values are copied unchanged.
        return new AccountingClientPlanTerms(
            name,
            description,
            terms.MonthlyIngestionAllowance,
            terms.PriceAmount is { } p ? decimal.Round(p, 2) : null,
            currency)
        {
            MonthlyBankImports = terms.MonthlyBankImports,
            MonthlyBankLines = terms.MonthlyBankLines,
            MaxClientUsers = terms.MaxClientUsers
        };
    }

    private async Task RequireAdministratorAsync(
        string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        // The owner, admin and manager roles pass this check; any other role, or no role at all,
        // is refused.
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager))
            throw new UnauthorizedAccessException(
                "Only an accounting tenant owner or administrator can manage client plans.");
    }
}
