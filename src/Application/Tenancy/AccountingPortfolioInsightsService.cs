using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// One month of processing consumption across the firm's clients.
/// </summary>
public sealed record PortfolioProcessingUsage(
    int Year,
    int Month,
    int TotalConsumed,
    int ClientsWithConsumption,
    IReadOnlyList<ClientProcessingUsage> Top);

/// <summary>
/// Cross-client portfolio reporting for <c>/firm</c>: clients' processing
/// consumption, each client's document activity, and who is using the product
/// across the portfolio.
///
/// Deliberately separate from <see cref="AccountingPortfolioService"/>, which
/// is the authorization/guard service used on every mutation path — keeping
/// reporting and guard concerns out of one method, and out of each other's way.
/// </summary>
public class AccountingPortfolioInsightsService
{
    /// <summary>
    /// Safety bound on how many clients one report will consider. Real
    /// portfolios are far smaller; the cap prevents a runaway N+1 and caps the
    /// IN-list. Results are always <see cref="ClientCount"/>-annotated so a UI
    /// can show "Top across N of M".
    /// </summary>
    public const int MaxClients = 500;

    private readonly AccountingPortfolioService _portfolio;
    private readonly IInvoiceManagementRepository _invoices;
    private readonly IAccountingProcessingReadRepository _processing;
    // Role resolution goes through the tenant repository.
    private readonly ITenantRepository _tenants;
    private readonly IUserUsageRepository? _usage;

    public AccountingPortfolioInsightsService(
        AccountingPortfolioService portfolio,
        IInvoiceManagementRepository invoices,
        IAccountingProcessingReadRepository processing,
        ITenantRepository tenants,
        IUserUsageRepository? usage = null)
    {
        _portfolio = portfolio;
        _invoices = invoices;
        _processing = processing;
        _tenants = tenants;
        _usage = usage;
    }

    /// <summary>
    /// Counts of the firm's portfolio by relationship status — portfolio size
    /// is a firm fact, not gated.
    /// </summary>
    public virtual async Task<PortfolioClientCounts> GetClientCountsAsync(
        string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        // Every relationship the actor can see is counted, including ones that were filtered out
        // as unresolved in ListAsync, so an active relationship whose tenant is missing is absent
        // from every bucket.
        var portfolio = await _portfolio.ListAsync(accountingTenantId, actorUserId, ct);
        var active = portfolio.Count(c => c.Status == AccountingRelationshipStatus.Active);
        var pending = portfolio.Count(c => c.Status == AccountingRelationshipStatus.Pending);
        // Anything neither active nor pending, such as ended relationships, lands in the last
        // bucket; with 10 clients, 6 active and 3 pending, that gives 1.
        return new PortfolioClientCounts(portfolio.Count, active, pending, portfolio.Count - active - pending);
    }

    /// <summary>
    /// Per-client document volume for the window, highest first. Bounded to
    /// <see cref="MaxClients"/> active clients (deterministic by tenant id so
    /// the cap is stable). <see cref="ClientDocumentCount.Documents"/> is
    /// versions, not distinct documents — see
    /// <see cref="IInvoiceManagementRepository.CountDocumentsByTenantAsync"/>.
    /// </summary>
    public virtual async Task<PortfolioDocumentActivity> GetDocumentActivityAsync(
        string accountingTenantId, string actorUserId, int year, int month, int top, CancellationToken ct)
    {
        // The window is half-open and in UTC: for 2024 and 2, it runs from February 1 up to but
        // not including March 1. An out-of-range month throws here, before any repository call.
        var (from, to) = Window(year, month);
        var portfolio = await _portfolio.ListAsync(accountingTenantId, actorUserId, ct);
        // Only active relationships carry a tenant id and name, because ListAsync leaves both null
        // for every other status.
        var all = portfolio
            .Where(c => c.Status == AccountingRelationshipStatus.Active && c.ClientTenantId is not null && c.Name is not null)
            .OrderBy(c => c.ClientTenantId!, StringComparer.Ordinal)
            .ToList();
        var considered = all.Take(MaxClients).ToList();
        var counts = await _invoices.CountDocumentsByTenantAsync(considered.Select(c => c.ClientTenantId!).ToList(), from, to, ct);
        // ToDictionary throws if the repository returns the same tenant id twice, so that result
        // must hold one row per tenant.
        var map = counts.ToDictionary(x => x.TenantId, x => x.Documents);

        // Clients without a count row are dropped, so ClientsWithActivity can be lower than
        // ClientCount.
        var ranked = considered
            .Where(c => map.ContainsKey(c.ClientTenantId!))
            .Select(c => new ClientDocumentCount(c.ClientTenantId!, c.Name!, c.RelationshipId, map[c.ClientTenantId!]))
            .OrderByDescending(c => c.Documents)
            .ThenBy(c => c.ClientName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.ClientTenantId, StringComparer.Ordinal)
            .ToList();

        return new PortfolioDocumentActivity(
            year, month,
            TotalDocuments: ranked.Sum(c => c.Documents),
            ClientsConsidered: considered.Count,
            ClientsWithDocuments: ranked.Count,
            Top: ranked.Take(Math.Max(1, top)).ToList(),
            Truncated: all.Count > considered.Count);
    }

    /// <summary>
    /// Each client's processing consumption in one allowance window, highest
    /// first — the same
    /// <see cref="IAccountingProcessingReadRepository.ListAllowanceUsageForFirmAsync"/>
    /// the firm's own client list uses, aggregated across the firm. Gated to an
    /// owner/admin/member (other callers resolve to <c>null</c>); only clients
    /// with actual consumption are listed. Consumption is dimensioned by the
    /// window's own month key, not "now", so a past/future window reports that
    /// window rather than this month.
    /// </summary>
    public virtual async Task<PortfolioProcessingUsage?> GetProcessingUsageAsync(
        string accountingTenantId, string actorUserId, int year, int month, int top, CancellationToken ct)
    {
        // An active viewer gets no firm-level processing aggregate.
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        // A null role, meaning the actor is not a member of this firm, is refused in the same way
        // as a viewer.
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.user))
        {
            return null;
        }

        // This report has no MaxClients cap and no truncation flag, unlike the other two reports.
        var portfolio = await _portfolio.ListAsync(accountingTenantId, actorUserId, ct);
        var clients = portfolio
            .Where(c => c.Status == AccountingRelationshipStatus.Active && c.ClientTenantId is not null && c.Name is not null)
            .ToDictionary(c => c.RelationshipId);

        var usage = await _processing.ListAllowanceUsageForFirmAsync(
            accountingTenantId, $"{year:D4}-{month:D2}", ct);
        // Only ingestion usage rows for clients whose relationship is still
        // resolvable as active.
        var ranked = usage
            .Where(u => u.ConsumedIngestionCredits > 0 && clients.ContainsKey(u.AccountingRelationshipId))
            .Select(u => new ClientProcessingUsage(
                clients[u.AccountingRelationshipId].ClientTenantId!,
                clients[u.AccountingRelationshipId].Name!,
                u.AccountingRelationshipId,
                u.ConsumedIngestionCredits,
                u.IngestionCreditLimit))
            .OrderByDescending(u => u.Consumed)
            .ThenBy(u => u.ClientName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(u => u.ClientTenantId, StringComparer.Ordinal)
            .ToList();

        return new PortfolioProcessingUsage(
            year, month,
            TotalConsumed: ranked.Sum(u => u.Consumed),
            ClientsWithConsumption: ranked.Count,
            Top: ranked.Take(Math.Max(1, top)).ToList());
    }

    /// <summary>
    /// Which individuals — invited users who use the product, not the firm's own
    /// staff — across the portfolio's clients, for <c>[from, to)</c>, most
    /// recently active first. Gated to an owner/admin/member (other callers
    /// resolve to <see cref="PortfolioUserActivityOutcome.NotPermitted"/>).
    /// <see cref="PortfolioUserActivityOutcome.NotConfigured"/> when the metering
    /// read repository isn't registered rather than an empty list, so a caller
    /// can tell "nobody" from "not wired".
    /// </summary>
    public virtual async Task<PortfolioUserActivity> GetUserActivityAsync(
        string accountingTenantId, string actorUserId, DateTimeOffset fromUtc, DateTimeOffset toUtc,
        int top, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        // This is the same gate as processing usage and is checked before configuration, so a
        // caller without permission never learns whether metering is wired.
        if (role is not (TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.user))
        {
            return new PortfolioUserActivity(PortfolioUserActivityOutcome.NotPermitted, 0, 0,
                Array.Empty<ClientUserActivity>(), false);
        }

        if (_usage is null)
        {
            return new PortfolioUserActivity(PortfolioUserActivityOutcome.NotConfigured, 0, 0,
                Array.Empty<ClientUserActivity>(), false);
        }

        var portfolio = await _portfolio.ListAsync(accountingTenantId, actorUserId, ct);
        var all = portfolio
            .Where(c => c.Status == AccountingRelationshipStatus.Active && c.ClientTenantId is not null && c.Name is not null)
            .OrderBy(c => c.ClientTenantId!, StringComparer.Ordinal)
            .ToList();
        var considered = all.Take(MaxClients).ToList();
        // Keys are unique tenant ids, because ListAsync resolves each relationship through a
        // tenant dictionary; two active relationships to one tenant would throw here.
        var byTenant = considered.ToDictionary(c => c.ClientTenantId!);

        // Fetch one row beyond `top` to know whether the list is cut off —
        // cheaper than a separate COUNT query.
        var rows = await _usage.ListForTenantsAsync(
            byTenant.Keys.ToList(), accountingTenantId, fromUtc, toUtc, Math.Max(1, top) + 1, ct);

        // The filter runs before Take, so the limit counts only rows for considered clients; the
        // extra row fetched beyond top is what sets Truncated.
        var ranked = rows
            .Where(r => byTenant.ContainsKey(r.TenantId))
            .Take(Math.Max(1, top))
            .Select(r => new ClientUserActivity(
                r.TenantId,
                byTenant[r.TenantId].Name!,
                byTenant[r.TenantId].RelationshipId,
                r))
            .ToList();

        return new PortfolioUserActivity(
            PortfolioUserActivityOutcome.Ok,
            ClientsConsidered: considered.Count,
            UsersListed: ranked.Count,
            Rows: ranked,
            Truncated: rows.Count > ranked.Count || all.Count > considered.Count);
    }

    private static (DateTime From, DateTime To) Window(int year, int month)
    {
        // An invalid year or month throws ArgumentOutOfRangeException.
        var from = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        return (from, from.AddMonths(1));
    }
}
