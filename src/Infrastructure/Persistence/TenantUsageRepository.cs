/*
 * Keeps per-tenant monthly counters of ingested and reprocessed invoices in tenant_usage_monthly,
 * one row per (tenant_id, year_month) pair. Every write is an insert-or-add upsert, so no caller
 * has to create the month's row first, and the read returns zero counts when the row is missing.
 * Every command runs on the unit of work's connection and enlists in its current transaction, so
 * it commits or rolls back with the caller's other work.
 */
using Dapper;
using PririVel.Abstractions.Persistence;

namespace PririVel.Infrastructure.Persistence;

public sealed class TenantUsageRepository : ITenantUsageRepository
{
    private readonly IUnitOfWork _uow;

    public TenantUsageRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Returns (0, 0) when the month has no row yet. The nullable tuple lets a missing row come
    /// back as null, and limit 1 keeps QuerySingleOrDefault from throwing on more than one row.
    /// </summary>
    public async Task<(int IngestionCount, int ReprocessCount)> GetAsync(
        string tenantId,
        string yearMonth,
        CancellationToken ct)
    {
        const string sql = """
        select
            invoices_ingested as Ingested,
            invoices_from_reprocess as FromReprocess
        from tenant_usage_monthly
        where tenant_id = @TenantId
          and year_month = @YearMonth
        limit 1;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, YearMonth = yearMonth },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<(int Ingested, int FromReprocess)?>(cmd);
        return row ?? (0, 0);
    }

    /// <summary>
    /// The first call in a month inserts count as the ingested total with reprocess at zero. Later
    /// calls add count to the stored total and refresh updated_utc. The affected-row count is
    /// returned but not checked.
    /// </summary>
    public Task IncrementIngestionAsync(
        string tenantId,
        string yearMonth,
        int count,
        CancellationToken ct)
    {
        const string sql = """
        insert into tenant_usage_monthly (tenant_id, year_month, invoices_ingested, invoices_from_reprocess)
        values (@TenantId, @YearMonth, @Count, 0)
        on conflict (tenant_id, year_month)
        do update set
            invoices_ingested = tenant_usage_monthly.invoices_ingested + @Count,
            updated_utc = now();
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, YearMonth = yearMonth, Count = count },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Adds count only while the new total stays strictly below hardLimit. With 98 stored, count 1
    /// and limit 100, the total becomes 99 and the result is true. With 99 stored, the where clause
    /// fails, nothing is updated, returning yields no row and the result is false. When the month
    /// has no row, the insert path runs without that where clause.
    /// </summary>
    public async Task<bool> TryIncrementIngestionWithinLimitAsync(
        string tenantId,
        string yearMonth,
        int count,
        int hardLimit,
        CancellationToken ct)
    {
        const string sql = """
        insert into tenant_usage_monthly (tenant_id, year_month, invoices_ingested, invoices_from_reprocess)
        values (@TenantId, @YearMonth, @Count, 0)
        on conflict (tenant_id, year_month)
        do update set
            invoices_ingested = tenant_usage_monthly.invoices_ingested + @Count,
            updated_utc = now()
        where tenant_usage_monthly.invoices_ingested + @Count < @HardLimit
        returning invoices_ingested;
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, YearMonth = yearMonth, Count = count, HardLimit = hardLimit },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<int?>(cmd);
        return row.HasValue;
    }

    /// <summary>
    /// Works like IncrementIngestionAsync but on invoices_from_reprocess, and a fresh row starts
    /// with zero ingested.
    /// </summary>
    public Task IncrementReprocessAsync(
        string tenantId,
        string yearMonth,
        int count,
        CancellationToken ct)
    {
        const string sql = """
        insert into tenant_usage_monthly (tenant_id, year_month, invoices_ingested, invoices_from_reprocess)
        values (@TenantId, @YearMonth, 0, @Count)
        on conflict (tenant_id, year_month)
        do update set
            invoices_from_reprocess = tenant_usage_monthly.invoices_from_reprocess + @Count,
            updated_utc = now();
        """;

        var cmd = new CommandDefinition(
            sql,
            new { TenantId = tenantId, YearMonth = yearMonth, Count = count },
            transaction: _uow.Transaction,
            cancellationToken: ct);

        return _uow.Connection.ExecuteAsync(cmd);
    }
}
