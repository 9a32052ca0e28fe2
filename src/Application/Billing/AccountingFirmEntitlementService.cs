using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Options;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Billing;

public sealed class AccountingFirmEntitlementService : IAccountingFirmCapacityGuard
{
    private readonly IAccountingFirmRepository _firms;
    private readonly IAccountingSubscriptionRepository _subscriptions;
    private readonly ITenantUserRepository _tenantUsers;
    private readonly IOptions<AccountingFreePlanOptions> _options;
    private readonly AccountingSubscriptionPlanCatalog? _catalog;
    private readonly IBankStatementMeterRepository? _bankMeter;
    private readonly IPlanAssignmentRepository? _assignments;

    public AccountingFirmEntitlementService(
        IAccountingFirmRepository firms,
        IAccountingSubscriptionRepository subscriptions,
        ITenantUserRepository tenantUsers,
        IOptions<AccountingFreePlanOptions> options,
        AccountingSubscriptionPlanCatalog? catalog = null,
        IBankStatementMeterRepository? bankMeter = null,
        IPlanAssignmentRepository? assignments = null)
    {
        _firms = firms;
        _subscriptions = subscriptions;
        _tenantUsers = tenantUsers;
        _options = options;
        _catalog = catalog;
        _bankMeter = bankMeter;
        _assignments = assignments;
    }

    /// <summary>
    /// Uses the current culture's calendar. This key must match the keys used to count consumed
    /// ingestions and to create the monthly grant.
    /// </summary>
    public static string YearMonthOf(DateTime utcNow) => utcNow.ToString("yyyy-MM");

    private async Task<FreeTerms> FreeTermsAsync(CancellationToken ct)
    {
        var fallback = Normalized();

        if (_catalog is null)
        {
            return new FreeTerms(fallback.MaxInternalUsers, fallback.MaxActiveClients,
                fallback.MonthlyIngestionCredits, fallback.ReprocessCredits);
        }

        await _catalog.EnsureFreshAsync(ct);

        // If the catalog holds no Free plan, the configured options govern, the same as when no
        // catalog is registered.
        if (_catalog.FindFree() is not { } plan)
        {
            return new FreeTerms(fallback.MaxInternalUsers, fallback.MaxActiveClients,
                fallback.MonthlyIngestionCredits, fallback.ReprocessCredits);
        }

        return new FreeTerms(
            Math.Max(1, plan.MaxInternalUsers ?? fallback.MaxInternalUsers),
            Math.Max(0, plan.MaxActiveClients ?? fallback.MaxActiveClients),
            Math.Max(0, plan.MonthlyIngestionCredits),
            Math.Max(0, plan.MonthlyReprocessCredits),
            plan.MaxClientUsers is { } c ? Math.Max(0, c) : null,
            plan.MonthlyBankImports is { } i ? Math.Max(0, i) : null,
            plan.MonthlyBankLines is { } l ? Math.Max(0, l) : null);
    }

    /// <summary>
    /// Sizing/capacity for a firm with no live Stripe subscription: the plan a keeper
    /// manually assigned when that plan's audience is the accounting firm (read live,
    /// never copied), else the built-in Free default — with no assignment, or an
    /// assignment that no longer resolves, falling back to the Free plan.
    /// </summary>
    private async Task<FreeTerms> NonStripeTermsAsync(
        string accountingTenantId,
        CancellationToken ct)
    {
        if (_assignments is not null && _catalog is not null)
        {
            var assignment = await _assignments.GetAsync(accountingTenantId, ct);
            // Only an assignment whose audience is AccountingFirm applies here. Any other
            // audience, or a plan id that no longer resolves, falls through to the Free terms.
            if (assignment is { Audience: PlanAudience.AccountingFirm })
            {
                await _catalog.EnsureFreshAsync(ct);
                if (_catalog.FindPlanById(assignment.PlanId) is { } plan)
                {
                    // Unlike the Free terms, a null cap on an assigned plan stays null, which
                    // means unlimited. User seats are floored at 1, and the other caps and credits
                    // are floored at 0.
                    return new FreeTerms(
                        plan.MaxInternalUsers is { } u ? Math.Max(1, u) : null,
                        plan.MaxActiveClients is { } a ? Math.Max(0, a) : null,
                        Math.Max(0, plan.MonthlyIngestionCredits),
                        Math.Max(0, plan.MonthlyReprocessCredits),
                        plan.MaxClientUsers is { } c ? Math.Max(0, c) : null,
                        plan.MonthlyBankImports is { } i ? Math.Max(0, i) : null,
                        plan.MonthlyBankLines is { } l ? Math.Max(0, l) : null);
                }
            }
        }

        return await FreeTermsAsync(ct);
    }

    /// <summary>
    /// The firm's assigned plan (label + derived key) when its manual assignment's plan
    /// is accounting-firm-audience and its resources are Free; null
    /// otherwise — a Stripe-subscribed firm's own plan badge, or an unassigned Free firm,
    /// both read from the subscription feed as before.
    /// </summary>
    public async Task<AccountingFirmAssignedPlan?> GetAssignedPlanAsync(
        string accountingTenantId,
        CancellationToken ct)
    {
        if (_assignments is null || _catalog is null) return null;
        // A firm with a live Stripe subscription never reports an assigned plan, even if an
        // assignment row exists.
        if (!await IsFreeAsync(accountingTenantId, ct)) return null;

        var assignment = await _assignments.GetAsync(accountingTenantId, ct);
        if (assignment is null || assignment.Audience != PlanAudience.AccountingFirm)
        {
            return null;
        }

        await _catalog.EnsureFreshAsync(ct);
        var plan = _catalog.FindPlanById(assignment.PlanId);
        return plan is null ? null : new AccountingFirmAssignedPlan(plan.Key, plan.Label);
    }

    /// <summary>The shared bank-statement meter's period: the rolling
    /// 30-day anniversary window for a Stripe-subscribed firm, the calendar month for a
    /// Free-resource firm. A firm with no period and no anniversary window — no meter
    /// repository registered, or no window yet — yields null.</summary>
    public async Task<BankMeterPeriod?> UsagePeriodAsync(
        string accountingTenantId, DateTime utcNow, CancellationToken ct)
    {
        if (await IsFreeAsync(accountingTenantId, ct))
        {
            // Free firms are metered by calendar month in UTC. For example, a time of 2024-03-17
            // gives a period from 03-01 to 04-01.
            var start = new DateTime(utcNow.Year, utcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            return new BankMeterPeriod(start, start.AddMonths(1));
        }

        return _bankMeter is null
            ? null
            : await _bankMeter.GetCoveringPeriodAsync(accountingTenantId, ct);
    }

    public async Task<AccountingFirmEntitlementView?> GetAsync(
        string actorUserId,
        string accountingTenantId,
        DateTime utcNow,
        CancellationToken ct)
    {
        // Existing-member membership is the authority to VIEW usage so a lapsed firm can
        // still be inspected read-only; write paths keep their role gate separately.
        if (await _tenantUsers.GetUserRoleAsync(actorUserId, accountingTenantId, ct) is null) return null;
        if (await _firms.GetAsync(accountingTenantId, ct) is null) return null;

        var key = YearMonthOf(utcNow);
        var free = await IsFreeAsync(accountingTenantId, ct);
        var options = await NonStripeTermsAsync(accountingTenantId, ct);

        var assigned = free ? await GetAssignedPlanAsync(accountingTenantId, ct) : null;

        var used = await _firms.CountConsumedIngestionsAsync(accountingTenantId, key, ct);
        var internalUsers = await _tenantUsers.CountByTenantAsync(accountingTenantId, ct);
        var activeClients = await _firms.CountActiveClientsAsync(accountingTenantId, ct);

        var usage = new AccountingFirmUsageView(
            internalUsers, activeClients, used,
            free ? Math.Max(0, options.MonthlyIngestionCredits - used) : 0);

        var (resources, period) = await ResourcesAsync(accountingTenantId, ct);

        return new AccountingFirmEntitlementView(
            !free ? "subscribed" : (assigned is not null ? "assigned" : "free"),
            key,
            free && assigned is null
                ? new AccountingFirmLimitsView(
                    options.MaxInternalUsers ?? int.MaxValue,
                    options.MaxActiveClients ?? int.MaxValue,
                    options.MonthlyIngestionCredits,
                    options.ReprocessCredits)
                : null,
            usage)
        {
            AssignedPlan = assigned,
            Resources = resources,
            Period = period
        };
    }

    /// <summary>
    /// The firm's resource rows: clients, internal users and sponsored client users
    /// always, with the two bank-statement rows only when a meter is registered and the
    /// firm's limits declare them.
    /// </summary>
    public async Task<(IReadOnlyList<AccountingFirmResourceView> Resources, AccountingUsagePeriod? Period)> ResourcesAsync(
        string accountingTenantId,
        CancellationToken ct)
    {
        var limits = await EffectiveLimitsAsync(accountingTenantId, ct);
        var resources = new List<AccountingFirmResourceView>
        {
            new("clients", limits.MaxActiveClients, await _firms.CountActiveClientsAsync(accountingTenantId, ct)),
            new("internal_users", limits.MaxInternalUsers, await _tenantUsers.CountByTenantAsync(accountingTenantId, ct)),
            new("client_users", limits.MaxClientUsers, await _firms.CountSponsoredClientUsersAsync(accountingTenantId, ct))
        };

        AccountingUsagePeriod? period = null;
        if (_bankMeter is not null &&
            (limits.MonthlyBankImports is not null || limits.MonthlyBankLines is not null))
        {
            // This reads the clock itself rather than taking the caller's utcNow, so near a month
            // boundary its period can differ from the key used in GetAsync.
            var meterPeriod = await UsagePeriodAsync(accountingTenantId, DateTime.UtcNow, ct);
            period = meterPeriod is null
                ? null
                : new AccountingUsagePeriod(meterPeriod.StartUtc, meterPeriod.EndUtc);

            // With no covering period, the bank rows still appear, but with 0 usage and Available
            // set to false.
            var usage = meterPeriod is null
                ? null
                : await _bankMeter.GetUsageAsync(accountingTenantId, meterPeriod.StartUtc,
                    excludeUploadId: null, ct);

            if (limits.MonthlyBankImports is not null)
            {
                resources.Add(new AccountingFirmResourceView(
                    "bank_imports", limits.MonthlyBankImports, usage?.Imports ?? 0)
                {
                    Available = usage is not null
                });
            }

            if (limits.MonthlyBankLines is not null)
            {
                resources.Add(new AccountingFirmResourceView(
                    "bank_lines", limits.MonthlyBankLines, usage?.Lines ?? 0)
                {
                    Available = usage is not null
                });
            }
        }

        return (resources, period);
    }

    public async Task EnsureRegisteredAsync(string accountingTenantId, CancellationToken ct)
    {
        if (await _firms.GetAsync(accountingTenantId, ct) is null) throw NotAFirm();
    }

    public async Task EnsureCanActivateClientAsync(string accountingTenantId, CancellationToken ct)
    {
        // The lock serialises activations for one firm so the count-then-check below cannot be
        // passed twice concurrently. A firm that cannot be locked is treated as unregistered.
        if (!await _firms.LockFirmAsync(accountingTenantId, ct)) throw NotAFirm();

        var limits = await EffectiveLimitsAsync(accountingTenantId, ct);
        // A null cap means unlimited. The check uses >= because activating one more client would
        // exceed the limit.
        if (limits.MaxActiveClients is not { } limit) return;
        if (await _firms.CountActiveClientsAsync(accountingTenantId, ct) >= limit)
            throw new AccountingFirmLimitException(AccountingFirmLimitCode.ActiveClientLimitReached, "The accounting firm reached its active client limit.", limit);
    }

    /// <summary>
    /// Sponsored client-user invariant: a client company's own user pool must fit its
    /// own per-client cap and the firm's MaxClientUsers total pool before another real
    /// user is admitted. Checked under the firm lock. A client with no effective
    /// sponsoring firm, or with neither cap set, admits unconditionally.
    /// </summary>
    public async Task EnsureClientUserSeatAvailableAsync(string clientTenantId, CancellationToken ct)
    {
        var firmTenantId = await _firms.GetEffectiveSponsorFirmAsync(clientTenantId, ct);
        // The sponsor is read before the firm lock is taken, so it is read again inside the lock
        // below. A client with no sponsor, or a firm that cannot be locked, admits the user with
        // no capacity check.
        if (firmTenantId is null || !await _firms.LockFirmAsync(firmTenantId, ct)) return;

        // Authoritative re-check INSIDE the lock — the sponsor was read
        // BEFORE taking the firm lock, so the expiry sweep or a firm
        // departure that ran first is only visible now. Capacity of a sponsorship that
        // is no longer effective is simply not checked: the caller will fail on its own
        // authority/sponsorship guard, not here.
        if (await _firms.GetEffectiveSponsorFirmAsync(clientTenantId, ct) != firmTenantId) return;

        // The per-client cap is checked first and then the firm-wide pool. Either one being full
        // rejects the user.
        if (await _firms.GetClientUserLimitAsync(firmTenantId, clientTenantId, ct) is { } clientCap)
        {
            if (await _tenantUsers.CountByTenantAsync(clientTenantId, ct) >= clientCap)
                throw new AccountingFirmLimitException(
                    AccountingFirmLimitCode.ClientUserLimitReached,
                    "This company cannot add more users right now.");
        }

        if ((await EffectiveLimitsAsync(firmTenantId, ct)).MaxClientUsers is { } limit &&
            await _firms.CountSponsoredClientUsersAsync(firmTenantId, ct) >= limit)
            throw new AccountingFirmLimitException(
                AccountingFirmLimitCode.ClientUserLimitReached,
                "This company cannot add more users right now.");
    }

    /// <summary>
    /// Whether the tenant is a client company with an effective sponsoring firm.
    /// </summary>
    public async Task<bool> IsSponsoredClientAsync(string tenantId, CancellationToken ct) =>
        await _firms.GetEffectiveSponsorFirmAsync(tenantId, ct) is not null;

    /// <summary>
    /// A client company joining the firm adds its whole, already-existing user pool to
    /// the firm's MaxClientUsers total; admitted only when that pool fits.
    /// A sponsorship with no firm SaaS effect admits unconditionally.
    /// </summary>
    public async Task EnsureSponsorshipFitsUserPoolAsync(
        string accountingTenantId,
        string clientTenantId,
        CancellationToken ct)
    {
        // A firm that cannot be locked returns silently here instead of throwing NotAFirm, so the
        // sponsorship is admitted without any pool check.
        if (!await _firms.LockFirmAsync(accountingTenantId, ct)) return;
        if ((await EffectiveLimitsAsync(accountingTenantId, ct)).MaxClientUsers is not { } limit)
            return;

        var incoming = await _tenantUsers.CountByTenantAsync(clientTenantId, ct);
        // This is a strict greater-than, unlike the >= seat checks, because the whole incoming
        // pool is added at once. For example, with a limit of 10, 6 sponsored users and 4
        // incoming, 10 is not over the limit and the sponsorship is admitted; 5 incoming gives 11
        // and throws.
        if (await _firms.CountSponsoredClientUsersAsync(accountingTenantId, ct) + incoming > limit)
            throw new AccountingFirmLimitException(
                AccountingFirmLimitCode.ClientUserLimitReached,
                "This sponsorship cannot be activated right now.");
    }

    public async Task<AccountingFirmEffectiveLimits> EffectiveLimitsAsync(
        string accountingTenantId,
        CancellationToken ct)
    {
        var row = await _subscriptions.GetAsync(accountingTenantId, ct);
        // A firm counts as subscribed only with both a Stripe subscription id and a live status. A
        // missing row, a null id or a lapsed status all fall back to the non-Stripe terms.
        // IsFreeAsync repeats this exact test, and the two must stay in step.
        if (row?.StripeSubscriptionId is null || !AccountingSubscriptionStatuses.IsLive(row.Status))
        {
            var options = await NonStripeTermsAsync(accountingTenantId, ct);
            return new AccountingFirmEffectiveLimits(
                options.MaxInternalUsers,
                options.MaxActiveClients,
                options.MaxClientUsers,
                options.MonthlyBankImports,
                options.MonthlyBankLines);
        }

        var plan = _catalog is null
            ? null
            : await _catalog.GetGoverningAsync(accountingTenantId, row.PlanKey, ct);
        // A live subscription whose plan the catalog cannot resolve, or a service with no catalog
        // at all, gets all-null limits. Null means uncapped everywhere these limits are checked.
        return plan is null
            ? new AccountingFirmEffectiveLimits(null, null, null, null, null)
            : new AccountingFirmEffectiveLimits(
                Positive(plan.MaxInternalUsers),
                plan.MaxActiveClients is { } c ? Math.Max(0, c) : null,
                plan.MaxClientUsers is { } u ? Math.Max(0, u) : null,
                plan.MonthlyBankImports is { } i ? Math.Max(0, i) : null,
                plan.MonthlyBankLines is { } l ? Math.Max(0, l) : null);
    }

    /// <summary>
    /// Plan user caps are floored at 1, so a firm always keeps at least one seat. Null stays null,
    /// meaning unlimited.
    /// </summary>
    private static int? Positive(int? value) => value is { } v ? Math.Max(1, v) : null;

    public async Task EnsureMonthlyFreeCapacityAsync(
        string accountingTenantId,
        DateTime utcNow,
        CancellationToken ct)
    {
        // Ensures this period's Free grant row exists for a registered Free firm,
        // sized by the monthly ingestion credits of its non-Stripe terms.
        if (await _firms.GetAsync(accountingTenantId, ct) is null) return;
        // Subscribed firms get no Free grant row. Their ingestion capacity is not created here.
        if (!await IsFreeAsync(accountingTenantId, ct)) return;
        var options = await NonStripeTermsAsync(accountingTenantId, ct);
        await _firms.EnsureFreeMonthlyGrantAsync(
            accountingTenantId, YearMonthOf(utcNow), options.MonthlyIngestionCredits, ct);
    }

    /// <summary>The Free firm's monthly ingestion credits, or null for a subscribed
    /// firm or an unregistered tenant.</summary>
    public async Task<int?> GetFreeMonthlyIngestionAllowanceAsync(
        string accountingTenantId,
        CancellationToken ct)
    {
        if (await _firms.GetAsync(accountingTenantId, ct) is null) return null;
        if (!await IsFreeAsync(accountingTenantId, ct)) return null;
        var options = await NonStripeTermsAsync(accountingTenantId, ct);
        return options.MonthlyIngestionCredits;
    }

    public async Task<int?> GetFreeInternalUserLimitAsync(string tenantId, CancellationToken ct)
    {
        if (await _firms.GetAsync(tenantId, ct) is null) return null;
        return await IsFreeAsync(tenantId, ct)
            ? (await NonStripeTermsAsync(tenantId, ct)).MaxInternalUsers
            : null;
    }

    public Task<bool> LockFirmForMembershipAsync(string accountingTenantId, CancellationToken ct)
        => _firms.LockFirmAsync(accountingTenantId, ct);

    public async Task<int?> GetInternalUserLimitAsync(string tenantId, CancellationToken ct)
    {
        if (await _firms.GetAsync(tenantId, ct) is null) return null;
        return (await EffectiveLimitsAsync(tenantId, ct)).MaxInternalUsers;
    }

    private async Task<bool> IsFreeAsync(string accountingTenantId, CancellationToken ct)
    {
        var row = await _subscriptions.GetAsync(accountingTenantId, ct);
        return row?.StripeSubscriptionId is null || !AccountingSubscriptionStatuses.IsLive(row.Status);
    }

    /// <summary>
    /// Clamps the configured values so that negative or zero settings cannot produce negative caps
    /// or a zero-seat firm.
    /// </summary>
    private AccountingFreePlanOptions Normalized()
    {
        var option = _options.Value;
        return new AccountingFreePlanOptions
        {
            MaxInternalUsers = Math.Max(1, option.MaxInternalUsers),
            MaxActiveClients = Math.Max(0, option.MaxActiveClients),
            MonthlyIngestionCredits = Math.Max(0, option.MonthlyIngestionCredits),
            ReprocessCredits = Math.Max(0, option.ReprocessCredits)
        };
    }

    /// <summary>The terms governing a firm with no live Stripe subscription, as one
    /// read-only value object. Never persisted or returned by any public API.</summary>
    private sealed record FreeTerms(
        int? MaxInternalUsers,
        int? MaxActiveClients,
        int MonthlyIngestionCredits,
        int ReprocessCredits,
        int? MaxClientUsers = null,
        int? MonthlyBankImports = null,
        int? MonthlyBankLines = null);

    /// <summary>
    /// A new exception is built on every call so that each throw carries its own stack trace.
    /// </summary>
    private static AccountingFirmLimitException NotAFirm() =>
        new(AccountingFirmLimitCode.NotAnAccountingFirm, "The tenant is not a registered accounting firm.");
}
