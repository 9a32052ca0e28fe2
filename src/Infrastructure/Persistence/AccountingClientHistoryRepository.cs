/*
 * Reads a tenant's monthly history of document arrivals, document requests and failed processing
 * from PostgreSQL through Dapper, grouping rows by calendar month in Lisbon local time. Each
 * method runs its SQL on the unit of work's connection and transaction, so those must be usable
 * before any call. Every query takes the tenant id and a half-open UTC range where from is
 * included and to is excluded. Month keys come back as "YYYY-MM" text and become
 * AccountingHistoryPeriod values; any key that fails TryParse is silently dropped. Private row
 * classes give Dapper targets before mapping to domain records.
 */
using System.Data;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class AccountingClientHistoryRepository : IAccountingClientHistoryRepository
{
    /// <summary>
    /// Every query runs on this unit of work's Connection and Transaction; this class neither opens
    /// nor disposes them.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public AccountingClientHistoryRepository(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Returns one entry per Lisbon month that has matching files, ordered by month; months without
    /// files are absent rather than zero. LagSamples counts only files whose issue date is on or
    /// before the Lisbon arrival date, and MedianLagDays is the median of those day gaps, null when
    /// there are none. Example: issued on the 3rd and created on the 10th Lisbon time gives a 7-day
    /// sample; a file created before its issue date adds to Received but gives no sample.
    /// </summary>
    public async Task<IReadOnlyList<AccountingDocumentArrivals>> ListDocumentArrivalsAsync(string tenantId, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken ct)
    {
        // Recebidos e defasamento no fuso de Lisboa. Extratos são registos da plataforma,
        // não documentos entregues pelo cliente — excluídos.
        const string sql = """
            SELECT to_char(d.created_utc AT TIME ZONE 'Europe/Lisbon', 'YYYY-MM') AS Month,
                   COUNT(*)::int AS Received,
                   COUNT(*) FILTER (WHERE d.issue_date IS NOT NULL AND (d.created_utc AT TIME ZONE 'Europe/Lisbon')::date >= d.issue_date)::int AS LagSamples,
                   (percentile_cont(0.5) WITHIN GROUP (ORDER BY ((d.created_utc AT TIME ZONE 'Europe/Lisbon')::date - d.issue_date::date)::double precision)
                        FILTER (WHERE d.issue_date IS NOT NULL AND (d.created_utc AT TIME ZONE 'Europe/Lisbon')::date >= d.issue_date))::numeric AS MedianLagDays
            FROM document_files d
            WHERE d.tenant_id = @TenantId
              AND d.created_utc >= @FromUtc AND d.created_utc < @ToUtc
              AND (d.doc_type IS NULL OR lower(d.doc_type) <> 'extrato')
            GROUP BY 1
            ORDER BY 1;
            """;
        var rows = await _uow.Connection.QueryAsync<ArrivalRow>(new CommandDefinition(sql, new { TenantId = tenantId, FromUtc = fromUtc, ToUtc = toUtc }, transaction: _uow.Transaction, cancellationToken: ct));
        // The Where clause parses once to filter, and the Select parses again to get the value, so
        // p is only used for keys already known to parse.
        return rows
            .Where(r => AccountingHistoryPeriod.TryParse(r.Month, out _))
            .Select(r =>
            {
                AccountingHistoryPeriod.TryParse(r.Month, out var p);
                return new AccountingDocumentArrivals(p, r.Received, r.LagSamples, r.MedianLagDays);
            })
            .ToList();
    }

    /// <summary>
    /// Sends three queries in one round trip. Opened counts by creation month. Resolved counts by
    /// resolution month, with the median time from creation to resolution in fractional days: 36
    /// hours gives 1.5. The last query is a snapshot of all currently open requests, ignoring the
    /// date range.
    /// </summary>
    public async Task<AccountingRequestHistory> GetRequestHistoryAsync(string tenantId, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken ct)
    {
        const string sql = """
            SELECT to_char(r.created_utc AT TIME ZONE 'Europe/Lisbon', 'YYYY-MM') AS Month, COUNT(*)::int AS Opened
            FROM document_requests r
            WHERE r.tenant_id = @TenantId AND r.created_utc >= @FromUtc AND r.created_utc < @ToUtc
            GROUP BY 1;

            SELECT to_char(r.resolved_utc AT TIME ZONE 'Europe/Lisbon', 'YYYY-MM') AS Month,
                   COUNT(*)::int AS Resolved,
                   (percentile_cont(0.5) WITHIN GROUP (ORDER BY (EXTRACT(EPOCH FROM (r.resolved_utc - r.created_utc)) / 86400.0)::double precision))::numeric AS MedianDays
            FROM document_requests r
            WHERE r.tenant_id = @TenantId AND r.status = 'resolved' AND r.resolved_utc >= @FromUtc AND r.resolved_utc < @ToUtc
            GROUP BY 1;

            SELECT COUNT(*)::int AS OpenNow,
                   COUNT(*) FILTER (WHERE r.last_reminder_sent_utc IS NOT NULL)::int AS OpenWithReminder,
                   MAX(r.last_reminder_sent_utc) AS LastReminderUtc,
                   MIN(r.created_utc) AS OldestOpenUtc
            FROM document_requests r
            WHERE r.tenant_id = @TenantId AND r.status = 'open';
            """;
        var parameters = new { TenantId = tenantId, FromUtc = fromUtc, ToUtc = toUtc };
        // Result sets must be read in the same order as the SELECTs in the SQL.
        using var multi = await _uow.Connection.QueryMultipleAsync(new CommandDefinition(sql, parameters, transaction: _uow.Transaction, cancellationToken: ct));
        var opened = (await multi.ReadAsync<OpenedRow>()).ToDictionary(r => r.Month, r => r.Opened, StringComparer.Ordinal);
        var resolved = (await multi.ReadAsync<ResolvedRow>()).ToDictionary(r => r.Month, StringComparer.Ordinal);
        // The aggregate without GROUP BY yields exactly one row even when nothing is open, with
        // OpenNow 0 and null dates, so ReadSingleAsync matches it.
        var state = await multi.ReadSingleAsync<StateRow>();

        // The month list is the union of both key sets. Ordinal sorting of "YYYY-MM" text matches
        // calendar order. A month that has only resolutions gets Opened 0 from GetValueOrDefault,
        // and a month that has only openings gets resolved 0 and a null median.
        var flows = opened.Keys.Concat(resolved.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Where(key => AccountingHistoryPeriod.TryParse(key, out _))
            .Select(key =>
            {
                AccountingHistoryPeriod.TryParse(key, out var p);
                resolved.TryGetValue(key, out var res);
                return new AccountingRequestFlow(p, opened.GetValueOrDefault(key), res?.Resolved ?? 0, res?.Resolved ?? 0, res?.MedianDays);
            })
            .ToList();
        return new AccountingRequestHistory(flows, new AccountingRequestState(state.OpenNow, state.OpenWithReminder, state.LastReminderUtc, state.OldestOpenUtc));
    }

    /// <summary>
    /// Counts files whose status is still failed, grouped by the Lisbon month of their last status
    /// update, so a file that later leaves failed drops out of every month. FailedAfterRetry is the
    /// subset with reprocess_count above zero.
    /// </summary>
    public async Task<IReadOnlyList<AccountingProcessingFlow>> ListProcessingFlowAsync(string tenantId, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken ct)
    {
        const string sql = """
            SELECT to_char(d.status_updated_utc AT TIME ZONE 'Europe/Lisbon', 'YYYY-MM') AS Month,
                   COUNT(*)::int AS FailedNow,
                   COUNT(*) FILTER (WHERE d.reprocess_count > 0)::int AS FailedAfterRetry
            FROM document_files d
            WHERE d.tenant_id = @TenantId AND d.status = 'failed'
              AND d.status_updated_utc >= @FromUtc AND d.status_updated_utc < @ToUtc
            GROUP BY 1
            ORDER BY 1;
            """;
        var rows = await _uow.Connection.QueryAsync<ProcessingRow>(new CommandDefinition(sql, new { TenantId = tenantId, FromUtc = fromUtc, ToUtc = toUtc }, transaction: _uow.Transaction, cancellationToken: ct));
        return rows
            .Where(r => AccountingHistoryPeriod.TryParse(r.Month, out _))
            .Select(r =>
            {
                AccountingHistoryPeriod.TryParse(r.Month, out var p);
                return new AccountingProcessingFlow(p, r.FailedNow, r.FailedAfterRetry);
            })
            .ToList();
    }

    /// <summary>
    /// These property names match the column aliases in the SQL, which is how Dapper binds them;
    /// renaming either side breaks the mapping.
    /// </summary>
    private sealed class ArrivalRow
    {
        public string Month { get; init; } = "";
        public int Received { get; init; }
        public int LagSamples { get; init; }
        public decimal? MedianLagDays { get; init; }
    }

    private sealed class OpenedRow
    {
        public string Month { get; init; } = "";
        public int Opened { get; init; }
    }

    private sealed class ResolvedRow
    {
        public string Month { get; init; } = "";
        public int Resolved { get; init; }
        public decimal? MedianDays { get; init; }
    }

    /// <summary>
    /// The two dates are nullable because MAX and MIN return null when no open request, or no
    /// reminder, exists.
    /// </summary>
    private sealed class StateRow
    {
        public int OpenNow { get; init; }
        public int OpenWithReminder { get; init; }
        public DateTimeOffset? LastReminderUtc { get; init; }
        public DateTimeOffset? OldestOpenUtc { get; init; }
    }

    private sealed class ProcessingRow
    {
        public string Month { get; init; } = "";
        public int FailedNow { get; init; }
        public int FailedAfterRetry { get; init; }
    }
}
