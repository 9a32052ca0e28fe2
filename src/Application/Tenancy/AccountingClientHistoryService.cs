using PririVel.Abstractions.Persistence;
using PririVel.Common.Time;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// "What happened with this client recently" — a bounded, honest multi-month operational
/// reading for the accountant's chat.
///
/// This service is NOT sovereign for any state it reports. It proxies, VERBATIM, the states
/// the accountant already sees in the Pedidos and Entradas screens:
///
///     UploadRequest.Status ∈ {Pendente, Cumprido, Cancelado}          (request boundary)
///     Tenant.Status        ∈ {Pending, Active, Expired, Cancelled}    (pipeline position)
///
/// No state is relabelled, collapsed or reinterpreted: "Active" has never meant "READY".
/// The one thing this service ADDS is cross-context *compatibility*: it reads the portfolio's live
/// client authorization (a fresh <see cref="AccountingPortfolioClient"/> with a live
/// <c>ClientTenantId</c>) rather than the chat's creation-time allow-list, and it never
/// invents an identifier for a client that is not authorized right now.
///
/// Every get is re-authorized per call: <see cref="AccountingPortfolioService.GetActiveClientAsync"/>
/// issues the same access-gated, hard-deleted-excluded, isolated membership query the
/// rest of the accounting context uses. A client the accountant no longer covers yields
/// <c>null</c> here exactly as it yields <c>null</c> from every other accounting service.
/// </summary>
public class AccountingClientHistoryService
{
    /// <summary>The hard product ceiling on how many months one answer may span.</summary>
    public const int AbsoluteMaxPeriods = 6;

    private readonly AccountingPortfolioService _portfolio;
    private readonly AccountingMonthlyReadinessService _readiness;
    private readonly IAccountingClientHistoryRepository _history;

    public AccountingClientHistoryService(
        AccountingPortfolioService portfolio,
        AccountingMonthlyReadinessService readiness,
        IAccountingClientHistoryRepository history)
    {
        _portfolio = portfolio;
        _readiness = readiness;
        _history = history;
    }

    /// <summary>
    /// Load a bounded history window for one client.
    ///
    /// <paramref name="requestedPeriods"/> is what the caller asked for; the effective
    /// window is that, clamped to <paramref name="maxPeriods"/> (itself clamped to
    /// [1, <see cref="AbsoluteMaxPeriods"/>]). The answer reports both, so narration can
    /// say "last 2 months" instead of silently over-reading.
    ///
    /// Returns <c>null</c> when the client is not authorized for the accountant — the same
    /// shape as not-found — and otherwise returns a report whose
    /// <see cref="AccountingClientHistory.SourceReads"/> proves the fixed query budget.
    /// </summary>
    public virtual async Task<AccountingClientHistory?> LoadAsync(
        string accountingTenantId,
        string actorUserId,
        string clientTenantId,
        int requestedPeriods,
        int maxPeriods,
        AccountingHistorySources sources,
        DateTimeOffset nowUtc,
        CancellationToken ct)
    {
        // Checked before authorization, so a bad argument throws even for an unauthorized client.
        if (requestedPeriods < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requestedPeriods),
                "A history window needs at least one period.");
        }

        // For example, maxPeriods 10 with requestedPeriods 4 gives ceiling 6 and a window of 4.
        // Requested 9 with maxPeriods 3 gives a window of 3, and WindowClamped is set.
        var ceiling = Math.Clamp(maxPeriods, 1, AbsoluteMaxPeriods);
        var periodsCount = Math.Min(requestedPeriods, ceiling);

        // Live authorization + live client name, per call (never the allow-list snapshot).
        var client = await _portfolio.GetActiveClientAsync(accountingTenantId, clientTenantId, actorUserId, ct);
        // An entry without a live client id or name is treated as unauthorized, giving the same
        // null as not-found.
        if (client is null || client.ClientTenantId is null || client.Name is null)
        {
            return null;
        }

        // Months are Lisbon-local, the same clock the readiness pipeline uses.
        var zone = LisbonTime.GetTimeZone();
        var convertedNow = TimeZoneInfo.ConvertTime(nowUtc, zone);
        var current = new AccountingHistoryPeriod(convertedNow.Year, convertedNow.Month);
        var periods = AccountingHistoryPeriod.EndingAt(current, periodsCount);

        // The database window spans the full lookback, so a month with no activity is
        // simply absent from the source rows.
        var fromUtc = StartOfMonthUtc(periods[0], zone);
        // Exclusive upper bound: the start of next month covers the whole current month, and the
        // December case rolls into January of the next year.
        var toUtc = StartOfMonthUtc(NextOf(current), zone);

        var readiness = new List<AccountingHistoryReadinessPeriod>();
        IReadOnlyList<AccountingDocumentArrivals> arrivals = Array.Empty<AccountingDocumentArrivals>();
        IReadOnlyList<AccountingRequestFlow> requestFlow = Array.Empty<AccountingRequestFlow>();
        AccountingRequestState? requestState = null;
        IReadOnlyList<AccountingProcessingFlow> processing = Array.Empty<AccountingProcessingFlow>();
        var unavailable = new List<AccountingHistorySources>();
        var reads = 0;

        // Four independent sources, each guarded separately: a failed source is reported as
        // unavailable instead of a blank that would silently mean "no activity", and its original
        // exception is never returned to the caller or written to a log. Cancellation always
        // propagates.

        if (sources.HasFlag(AccountingHistorySources.Readiness))
        {
            try
            {
                // Readiness is a whole-month read, so it is queried once per period,
                // bounded by the clamped month count.
                foreach (var period in periods)
                {
                    // Counted before the await, so a failed month still counts toward
                    // SourceQueryCount.
                    reads++;
                    var monthly = await _readiness.LoadAsync(accountingTenantId, actorUserId, clientTenantId, period.Year, period.Month, ct);
                    if (monthly is null)
                    {
                        // A null month means authorization was lost partway through, so the whole
                        // history becomes null, not a partial report.
                        return null;
                    }

                    readiness.Add(new AccountingHistoryReadinessPeriod(period, monthly.State, monthly.Signals));
                }
            }
            catch (Exception exception) when (IsSourceFailure(exception, ct))
            {
                // Months loaded before the failure are discarded, so readiness is either complete
                // or reported unavailable.
                readiness.Clear();
                unavailable.Add(AccountingHistorySources.Readiness);
            }
        }

        if (sources.HasFlag(AccountingHistorySources.Arrivals))
        {
            // Each repository source counts as one read whether it succeeds or fails.
            reads++;
            try
            {
                arrivals = await _history.ListDocumentArrivalsAsync(clientTenantId, fromUtc, toUtc, ct);
            }
            catch (Exception exception) when (IsSourceFailure(exception, ct))
            {
                unavailable.Add(AccountingHistorySources.Arrivals);
            }
        }

        if (sources.HasFlag(AccountingHistorySources.Requests))
        {
            reads++;
            try
            {
                var requests = await _history.GetRequestHistoryAsync(clientTenantId, fromUtc, toUtc, ct);
                requestFlow = requests.Flow;
                requestState = requests.State;
            }
            catch (Exception exception) when (IsSourceFailure(exception, ct))
            {
                unavailable.Add(AccountingHistorySources.Requests);
            }
        }

        if (sources.HasFlag(AccountingHistorySources.Processing))
        {
            reads++;
            try
            {
                processing = await _history.ListProcessingFlowAsync(clientTenantId, fromUtc, toUtc, ct);
            }
            catch (Exception exception) when (IsSourceFailure(exception, ct))
            {
                unavailable.Add(AccountingHistorySources.Processing);
            }
        }

        // Policy, independent of the windowing SQL: only months inside the clamped window
        // are reported, whatever any source returned.
        var inWindow = new HashSet<AccountingHistoryPeriod>(periods);

        // Readiness is not filtered here because it is built directly from the window's periods.
        // The other sources are filtered and ordered by month.
        return new AccountingClientHistory(
            ClientTenantId: client.ClientTenantId,
            ClientName: client.Name,
            AsOfUtc: nowUtc,
            CurrentPeriod: current,
            Periods: periods,
            RequestedPeriods: requestedPeriods,
            LookbackLimited: requestedPeriods > periodsCount,
            Sources: sources,
            Readiness: readiness,
            Arrivals: arrivals.Where(a => inWindow.Contains(a.Period)).OrderBy(a => a.Period).ToList(),
            RequestFlow: requestFlow.Where(f => inWindow.Contains(f.Period)).OrderBy(f => f.Period).ToList(),
            RequestState: requestState,
            Processing: processing.Where(p => inWindow.Contains(p.Period)).OrderBy(p => p.Period).ToList(),
            Unavailable: unavailable,
            SourceReads: reads);
    }

    /// <summary>
    /// Whether a source failure should degrade to "unavailable" rather than fail the whole
    /// history. Cancellation never qualifies: an abandoned chat must not be recorded as a
    /// history failure.
    /// </summary>
    private static bool IsSourceFailure(Exception exception, CancellationToken ct)
        => exception is not OperationCanceledException && !ct.IsCancellationRequested;

    private static AccountingHistoryPeriod NextOf(AccountingHistoryPeriod period)
        => period.Month == 12
            ? new AccountingHistoryPeriod(period.Year + 1, 1)
            : new AccountingHistoryPeriod(period.Year, period.Month + 1);

    /// <summary>
    /// Lisbon local midnight converted to UTC, so the offset follows daylight saving. Depending on
    /// the date, that midnight is 00:00 or 23:00 of the previous day in UTC.
    /// </summary>
    private static DateTimeOffset StartOfMonthUtc(AccountingHistoryPeriod period, TimeZoneInfo zone)
        => new(
            TimeZoneInfo.ConvertTimeToUtc(new DateTime(period.Year, period.Month, 1, 0, 0, 0, DateTimeKind.Unspecified), zone),
            TimeSpan.Zero);
}
