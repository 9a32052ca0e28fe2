using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.BankMovements;

namespace PririVel.Infrastructure.Persistence;

public sealed class BankStatementMeterRepository(IUnitOfWork uow) : IBankStatementMeterRepository
{
    private readonly IUnitOfWork _uow = uow;

    /// <summary>
    /// Takes a transaction-scoped advisory lock keyed by firm, so concurrent meter checks for one
    /// firm run one after another. The lock is released when the unit of work's transaction ends,
    /// so reading usage and recording a new import must happen in that same transaction for the
    /// count to hold.
    /// </summary>
    public Task LockFirmAsync(string firmTenantId, CancellationToken ct) =>
        PririVel.Infrastructure.Locking.PgAdvisoryLock.AcquireXactAsync(
            _uow.Connection, PririVel.Infrastructure.Locking.PgAdvisoryLock.StableKey64("bank-statement-meter:" + firmTenantId), _uow.Transaction, ct);

    public async Task<BankMeterPeriod?> GetCoveringPeriodAsync(string firmTenantId, CancellationToken ct)
    {
        // When several grants cover the current time, the one ending latest wins, and ties go to
        // the most recent grant. A result of null means the firm has no active period right now.
        const string sql = """
            select period_start_utc StartUtc, period_end_utc EndUtc
            from accounting_subscription_grants
            where accounting_tenant_id = @FirmTenantId and period_start_utc <= now() and period_end_utc > now()
            order by period_end_utc desc, granted_utc desc
            limit 1;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<PeriodRow>(
            new CommandDefinition(sql, new { FirmTenantId = firmTenantId }, _uow.Transaction, cancellationToken: ct));

        return row is null
            ? null
            : new BankMeterPeriod(DateTime.SpecifyKind(row.StartUtc, DateTimeKind.Utc),
                                   DateTime.SpecifyKind(row.EndUtc, DateTimeKind.Utc));
    }

    public async Task<BankMeterUsage> GetUsageAsync(string firmTenantId, DateTime periodStartUtc, Guid? excludeUploadId, CancellationToken ct, string? clientTenantId = null)
    {
        // Counts uploads metered to this firm for the period that starts at the given instant, so
        // attribution rows must store exactly the start value GetCoveringPeriodAsync returned.
        // Discarded uploads never count. Failed uploads keep counting while a retry is still
        // possible, and stop counting once they reach three attempts or their error message is a
        // terminal settlement code.
        const string sql = """
            select count(*)::int Imports, coalesce(sum(metered_lines), 0)::int Lines
            from bank_statement_upload_files
            where metered_firm_tenant_id = @FirmTenantId and metered_period_start_utc = @PeriodStartUtc
              and status <> 'discarded'
              and not (status = 'failed' and (attempt_count >= @MaxAttempts or coalesce(error_message, '') = any(@TerminalCodes)))
              and (@ExcludeUploadId::uuid is null or id <> @ExcludeUploadId::uuid)
              and (@ClientTenantId::text is null or tenant_id = @ClientTenantId::text);
            """;
        var row = await _uow.Connection.QuerySingleAsync<UsageRow>(
            new CommandDefinition(sql, new
            {
                FirmTenantId = firmTenantId,
                PeriodStartUtc = periodStartUtc,
                ExcludeUploadId = excludeUploadId,
                MaxAttempts = BankStatementUploadFile.MaxProcessingAttempts,
                TerminalCodes = BankStatementMeterCodes.TerminalAtSettlement,
                ClientTenantId = clientTenantId
            }, _uow.Transaction, cancellationToken: ct));

        return new BankMeterUsage(row.Imports, row.Lines);
    }

    public async Task<BankClientLimits> GetClientLimitsAsync(string firmTenantId, string clientTenantId, CancellationToken ct)
    {
        // Only an open plan assignment on an active relationship sets limits. With no such row,
        // both limits are null, which callers treat as no limit given.
        const string sql = """
            select a.monthly_bank_imports MaxImports, a.monthly_bank_lines MaxLines
            from accounting_client_plan_assignments a
            join accounting_relationships r on r.id = a.accounting_relationship_id
            where a.ended_utc is null and r.status = 'active'
              and r.accounting_tenant_id = @FirmTenantId and r.client_tenant_id = @ClientTenantId;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<ClientLimitsRow>(
            new CommandDefinition(sql, new { FirmTenantId = firmTenantId, ClientTenantId = clientTenantId },
                _uow.Transaction, cancellationToken: ct));
        return new BankClientLimits(row?.MaxImports, row?.MaxLines);
    }

    public async Task<BankMeterAttribution?> GetAttributionAsync(string tenantId, Guid uploadId, CancellationToken ct)
    {
        const string sql = """
            select metered_firm_tenant_id FirmTenantId, metered_period_start_utc PeriodStartUtc, metered_lines MeteredLines
            from bank_statement_upload_files
            where id = @UploadId and tenant_id = @TenantId and metered_firm_tenant_id is not null;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<AttributionRow>(
            new CommandDefinition(sql, new { UploadId = uploadId, TenantId = tenantId }, _uow.Transaction, cancellationToken: ct));

        return row is null
            ? null
            : new BankMeterAttribution(row.FirmTenantId, DateTime.SpecifyKind(row.PeriodStartUtc, DateTimeKind.Utc), row.MeteredLines);
    }

    public Task SetMeteredLinesAsync(string tenantId, Guid uploadId, int lines, CancellationToken ct)
    {
        const string sql = """
            update bank_statement_upload_files set metered_lines = @Lines, updated_utc = now()
            where id = @UploadId and tenant_id = @TenantId and metered_firm_tenant_id is not null;
            """;
        return _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { UploadId = uploadId, TenantId = tenantId, Lines = lines }, _uow.Transaction, cancellationToken: ct));
    }

    private sealed class ClientLimitsRow
    {
        public int? MaxImports { get; set; }
        public int? MaxLines { get; set; }
    }

    private sealed class PeriodRow
    {
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
    }

    private sealed class UsageRow
    {
        public int Imports { get; set; }
        public int Lines { get; set; }
    }

    private sealed class AttributionRow
    {
        public string FirmTenantId { get; set; } = string.Empty;
        public DateTime PeriodStartUtc { get; set; }
        /// <summary>
        /// This is nullable because an attributed upload may not yet have a metered line count.
        /// Summing in GetUsageAsync treats missing values as zero.
        /// </summary>
        public int? MeteredLines { get; set; }
    }
}
