/*
 * Defines immutable records that together describe one client's accounting history as of a point
 * in time: open request counts and reminders, request flow, per-period processing failures,
 * readiness, document arrivals, and which sources were requested or unavailable.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace PririVel.Domain.Tenancy
{
  public sealed record AccountingRequestState(int OpenNow, int OpenWithReminder, DateTimeOffset? LastReminderUtc, DateTimeOffset? OldestOpenUtc);
  public sealed record AccountingProcessingFlow(AccountingHistoryPeriod Period, int FailedNow, int FailedAfterRetry);
  public sealed record AccountingRequestHistory(IReadOnlyList<AccountingRequestFlow> Flow, AccountingRequestState State);
  public sealed record AccountingClientHistory(
    string ClientTenantId, string ClientName, DateTimeOffset AsOfUtc, AccountingHistoryPeriod CurrentPeriod, IReadOnlyList<AccountingHistoryPeriod> Periods,
    int RequestedPeriods, bool LookbackLimited, AccountingHistorySources Sources, IReadOnlyList<AccountingHistoryReadinessPeriod> Readiness,
    IReadOnlyList<AccountingDocumentArrivals> Arrivals, IReadOnlyList<AccountingRequestFlow> RequestFlow, AccountingRequestState RequestState,
    IReadOnlyList<AccountingProcessingFlow> Processing, IReadOnlyList<AccountingHistorySources> Unavailable, int SourceReads)
  {
    /// <summary>
    /// Requires every bit of source to be set in Sources, then rejects it if that exact value
    /// appears in Unavailable; a combined value is rejected only when that same combination is
    /// listed, not when just one of its parts is.
    /// </summary>
    public bool Has(AccountingHistorySources source) => (Sources & source) == source && !Unavailable.Contains(source);
  }
}
