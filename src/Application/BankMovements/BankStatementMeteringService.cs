/*
 * Meters bank statement imports against a sponsoring accounting firm's monthly quotas and optional
 * per-client quotas. ResolveAsync builds a context from the firm's effective limits, its usage
 * period and the client's limits. ReserveImportAsync checks that context before an import starts.
 * SettleLinesAsync later records an upload's billable line count after rechecking line caps. Both
 * later steps lock the firm through the meter repository before reading usage. Reservation returns
 * denials as an enum value, while settlement throws BankStatementCapacityException.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.BankMovements;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementMeteringService : IBankStatementMeter
{
    private readonly IAccountingFirmRepository _firms;
    private readonly AccountingFirmEntitlementService _entitlement;
    private readonly IBankStatementMeterRepository _meter;

    public BankStatementMeteringService(
        IAccountingFirmRepository firms,
        AccountingFirmEntitlementService entitlement,
        IBankStatementMeterRepository meter) => (_firms, _entitlement, _meter) = (firms, entitlement, meter);

    /// <summary>
    /// Returns null when no sponsor firm is found for the client. Otherwise it returns a snapshot
    /// of limits taken at call time, which the caller passes to ReserveImportAsync.
    /// </summary>
    public async Task<BankStatementMeterContext?> ResolveAsync(
        string clientTenantId, CancellationToken ct)
    {
        var firm = await _firms.GetEffectiveSponsorFirmAsync(clientTenantId, ct);
        if (firm is null) return null;

        var limits = await _entitlement.EffectiveLimitsAsync(firm, ct);
        // With no firm-wide import or line limit set, the client is unmetered and its per-client
        // limits are never read.
        if (limits.MonthlyBankImports is null && limits.MonthlyBankLines is null) return null;

        // The period may be null, leaving null bounds in the context, which ReserveImportAsync
        // turns into NoPaidPeriod before taking any lock.
        var period = await _entitlement.UsagePeriodAsync(firm, DateTime.UtcNow, ct);
        var client = await _meter.GetClientLimitsAsync(firm, clientTenantId, ct);
        return new BankStatementMeterContext(
            firm,
            clientTenantId,
            period?.StartUtc,
            period?.EndUtc,
            limits.MonthlyBankImports,
            limits.MonthlyBankLines,
            client.MaxImports,
            client.MaxLines);
    }

    public async Task<BankStatementMeterDenial> ReserveImportAsync(
        BankStatementMeterContext context, CancellationToken ct)
    {
        if (context.PeriodStartUtc is not { } period) return BankStatementMeterDenial.NoPaidPeriod;
        await _meter.LockFirmAsync(context.FirmTenantId, ct);

        // Per-client and firm-wide quotas are independent. Every enforced bucket must
        // already be available before the pipeline uploads any file bytes or parses rows.
        if (context.ClientMaxImports is not null || context.ClientMaxLines is not null)
        {
            var clientUsage = await _meter.GetUsageAsync(
                context.FirmTenantId, period, null, ct, context.ClientTenantId);
            // Reaching a limit exactly already denies: a client max of 5 imports with 5 used
            // returns ClientQuotaReached. Client buckets are checked first, so a client denial
            // wins over firm-wide ones.
            if ((context.ClientMaxImports is int clientImports && clientUsage.Imports >= clientImports)
                || (context.ClientMaxLines is int clientLines && clientUsage.Lines >= clientLines))
            {
                return BankStatementMeterDenial.ClientQuotaReached;
            }
        }
        var usage = await _meter.GetUsageAsync(context.FirmTenantId, period, null, ct, null);
        // Imports are checked before lines, so with both exhausted ImportLimitReached is returned.
        if (context.MaxImports is int maxImports && usage.Imports >= maxImports)
            return BankStatementMeterDenial.ImportLimitReached;
        if (context.MaxLines is int maxLines && usage.Lines >= maxLines)
            return BankStatementMeterDenial.LineLimitReached;
        return BankStatementMeterDenial.None;
    }

    public async Task SettleLinesAsync(
        string tenantId, Guid uploadId, int billableLines, CancellationToken ct)
    {
        if (billableLines < 0) throw new ArgumentOutOfRangeException(nameof(billableLines));
        var attribution = await _meter.GetAttributionAsync(tenantId, uploadId, ct);
        // An upload with no attribution is not metered and returns without writing anything.
        if (attribution is null) return;

        await _meter.LockFirmAsync(attribution.FirmTenantId, ct);
        var clientLimits = await _meter.GetClientLimitsAsync(
            attribution.FirmTenantId, tenantId, ct);
        if (clientLimits.MaxLines is int clientLines)
        {
            var clientUsage = await _meter.GetUsageAsync(
                attribution.FirmTenantId, attribution.PeriodStartUtc, uploadId, ct, tenantId);
            // Settlement allows landing exactly on the cap: 90 used plus 10 billable against 100
            // passes, but 91 plus 10 throws.
            if (clientUsage.Lines + billableLines > clientLines)
            {
                throw new BankStatementCapacityException(BankStatementMeterDenial.ClientQuotaReached);
            }
        }
        // Firm-wide limits are read again here, while the period comes from the attribution.
        var limits = await _entitlement.EffectiveLimitsAsync(attribution.FirmTenantId, ct);
        if (limits.MonthlyBankLines is int maxLines)
        {
            var usage = await _meter.GetUsageAsync(
                attribution.FirmTenantId, attribution.PeriodStartUtc, uploadId, ct, null);
            if (usage.Lines + billableLines > maxLines)
                throw new BankStatementCapacityException(BankStatementMeterDenial.LineLimitReached);
        }
        // Reached only after every enforced line cap passes; a throw above leaves the metered
        // lines unwritten.
        await _meter.SetMeteredLinesAsync(tenantId, uploadId, billableLines, ct);
    }
}
