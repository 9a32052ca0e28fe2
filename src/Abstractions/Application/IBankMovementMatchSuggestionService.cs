using System;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Deterministic match suggestions for a bank movement line — ranks fiscal documents already
    /// attributed to (or explicitly associated with) the movement. Suggestions are advisory only:
    /// the service never writes reconciliation rows or mutates movement state.
    ///
    /// <para><b>Scope (bounded):</b> candidates only from an explicit link to the movement
    /// (<c>movement_id</c> or junction). No cross-tenant, CNPJ-broad, or broken-link candidate
    /// universe. Company scoping comes from the BSM-bound <c>fiscal_companies</c> tuple only — never
    /// per-line extraction JSON.</para>
    ///
    /// <para><b>Invoice semantics:</b> valid when the linked <c>xml_documents</c> row is <c>AUTORIZADO</c>
    /// (and optionally <c>MANIFESTADO</c>): emitir quando tenant/empresa vinculada é o emitente; receber
    /// quando é destinatário. No <c>AUTORIZADO</c> without tenant emit/receipt coherence — or any NF-e
    /// candidate beyond the universe above — is excluded or diagnosed as <c>skippedLowQuality</c>.</para>
    /// </summary>
    public interface IBankMovementMatchSuggestionService
    {
        /// <summary>
        /// Advisory only: callers may show the result but must not treat it as a saved
        /// reconciliation, because this call never writes rows or changes movement state.
        /// </summary>
        Task<BankMovementMatchSuggestionResult> SuggestForMovementAsync(
            string tenantId,
            string userId,
            Guid movementLineId,
            CancellationToken ct);

        /// <summary>
        /// <paramref name="tenantId"/> must be the verified portal tenant (tests, workers, CLI).
        /// Implementations load the movement row by id and compare to <paramref name="tenantId"/>.
        /// </summary>
        public Task<BankMovementMatchSuggestionResult> SuggestForMovementForTenantAsync(
            string tenantId,
            Guid movementLineId,
            CancellationToken ct)
        {
            // Default body throws with the concrete type name, so a host calling the
            // tenant-verified entry on an implementation without it fails at once rather than
            // running unscoped.
            throw new System.NotSupportedException(
                $"{GetType().Name} does not implement {nameof(SuggestForMovementForTenantAsync)}.");
        }
    }
}
