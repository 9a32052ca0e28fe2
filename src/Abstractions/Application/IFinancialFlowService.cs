using PririVel.Application.Financial;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// High-level financial flow wrapper around <see cref="IFinancialTransactionWriteService"/>.
    ///
    /// <para>
    /// Where <c>IFinancialTransactionWriteService.CreateAsync</c> accepts a
    /// fully-resolved <c>ResolvedFinancialMovement</c> (debit line + credit
    /// line + direction), <see cref="IFinancialFlowService"/> takes domain
    /// identifiers (treasury account ids + amount + description) and asks
    /// <c>IFinancialMovementResolver</c> for the canonical movement shape.
    /// This is the right seam for callers that know the business event but
    /// don't want to encode movement-resolution rules at the callsite — owner
    /// returns, capital injections, shareholder transfers, etc.
    /// </para>
    /// </summary>
    public interface IFinancialFlowService
    {
        /// <summary>
        /// Treasury-to-treasury transfer between two treasury accounts of the
        /// same tenant (or cross-tenant when <paramref name="request"/> is
        /// flagged as a cross-tenant intercompany transfer).
        /// </summary>
        Task<CreateFinancialTransactionResult> RecordTransferAsync(
            RecordTransferRequest request,
            CancellationToken ct);

        /// <summary>
        /// Cancels an outstanding credit-card liability with a treasury
        /// payment. Both the credit-card account and the funding source are
        /// treasury accounts of the same tenant.
        /// </summary>
        Task<CreateFinancialTransactionResult> RecordCreditCardPaymentAsync(
            RecordCreditCardPaymentRequest request,
            CancellationToken ct);

        /// <summary>
        /// Records a capital injection (shareholder funding the company with
        /// cash). Tenant + equity counterparty + treasury receiving account
        /// + amount + description.
        /// </summary>
        Task<CreateFinancialTransactionResult> RecordCapitalInjectionAsync(
            RecordCapitalInjectionRequest request,
            CancellationToken ct);
    }
}
