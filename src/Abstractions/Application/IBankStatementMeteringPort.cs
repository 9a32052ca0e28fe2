using System;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Optional request-level meter context for plan-limit probes and billing consent.
    /// <para>
    /// <see cref="FirmTenantId"/> is the tenant whose <c>fiscal_bank_statement_imports</c>
    /// consent + clone resolution drives the effective per-tenant caps.
    /// </para>
    /// <para>
    /// <see cref="ClientTenantId"/> scopes <see cref="IBankMovementRepository.CountForPlanMeteringAsync"/>
    /// to lines belonging to that client (matches the pre-import-time probe when callers
    /// can pass the target tenant); <c>null</c> counts all imported lines globally.
    /// </para>
    /// </summary>
    public sealed record BankStatementMeterContext(
        string FirmTenantId,
        string ClientTenantId,
        DateTime? PeriodStartUtc,
        DateTime? PeriodEndUtc,
        int? MaxImports,
        int? MaxLines,
        int? ClientMaxImports,
        int? ClientMaxLines);

    /// <summary>
    /// Enterprise metering seam for fiscal bank statement imports. Billing consumes this
    /// contract only; Portico owns parser, DTO, usage events, and persistence semantics.
    /// </summary>
    public interface IBankStatementMeteringPort
    {
        /// <summary>
        /// File-level parsing is no-op: soft billing consent resolves to a full import
        /// when <paramref name="meterContext"/> has no plan limits. Plan-target callers use
        /// <see cref="ProbePlanTargetLimitsAsync"/> for bounded pre-flight diagnostics.
        /// </summary>
        Task<BankStatementMeterDecision> ParseAndMeterAsync(
            byte[] bytes,
            string contentType,
            TimeSpan timeout,
            BankStatementMeterContext meterContext = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Pre-parse probe: would this tenant's existing imported bank lines exceed the
        /// client-defined plan-target limits? Fires at PDF upload only when
        /// <c>BankStatementPlanTargetMeterProbeOptions.Enabled</c> and
        /// <paramref name="meterContext"/> carries non-null <c>ClientMaxImports</c>/<c>ClientMaxLines</c>
        /// via <c>BankStatementPlanTargetMeterEnricher</c>.
        /// <para>
        /// Returns <c>null</c> when probe is disabled, cloned-rule gating already approved the
        /// document ingest, or <paramref name="meterContext"/> has no client-target limits.
        /// Billing opt-in alone no longer triggers the parse-time block — imports still commit
        /// and any cap breach surfaces as <c>ExceededPlanLimits</c> so the statement is left out
        /// of the feed with a contextual adjudication instead.
        /// </para>
        /// </summary>
        Task<BankStatementMeterDecision> ProbePlanTargetLimitsAsync(
            BankStatementMeterContext meterContext,
            CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Marker interface for the no-op implementation used when no tenant wires
    /// real metering. Composition/diagnostics accept this deliberate wrapper without
    /// weakening the general port contract.
    /// </summary>
    public interface IDeliberateNoOpBankStatementMeteringPort : IBankStatementMeteringPort
    {
    }
}
