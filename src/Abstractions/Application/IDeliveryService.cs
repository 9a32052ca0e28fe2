using PririVel.Domain.Delivery;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Gestiona la entrega diferida de facturas emitidas hacia la gestoría.
    /// En ambientes lab o dev sin cola configurada la capa Program registra
    /// <c>NullDeliveryService</c> para no romper IInvoiceUpsertService.
    /// </summary>
    public interface IDeliveryService
    {
        /// <summary>
        /// Crea (idempotente) un mensaje pending cuando la factura se confirma. El ámbito
        /// de conflicto es global por <c>SourceDocumentId</c>.
        /// </summary>
        Task<Guid?> MarkInvoiceReadyForAccountingAsync(InvoiceReadyForAccountingRequest request, CancellationToken ct);

        /// <summary>
        /// Devuelve los mensajes pending cuya <c>next_retry_at</c> ya venció, los
        /// marca processing y los devuelve. El FOR UPDATE + sliding lease bajo
        /// Postgres <c>FOR UPDATE SKIP LOCKED</c> es el primer asalto contra
        /// procesamiento duplicado.
        /// </summary>
        Task<IReadOnlyList<DeliveryMessage>> LockPendingMessagesAsync(
            DateTimeOffset now, int batchSize, CancellationToken ct);

        /// <summary>
        /// Avanza la máquina para un mensaje: si la factura falta, scheduled retry with backoff;
        /// si todos los canales están enabled como <c>delivered</c>, completed;
        /// en caso contrario, retry-scheduled. An explicitly skipped channel is terminal but
        /// is not counted as a successful delivery.
        /// </summary>
        Task<DeliveryProcessResult> ProcessMessageAsync(DeliveryMessage message, CancellationToken ct);

        /// <summary>
        /// Recupera mensajes que han estado en processing más allá de
        /// <paramref name="processingBefore"/> sin terminar (worker caído). Devuelve
        /// el número de filas retornadas a pending con backoff aplicado.
        /// </summary>
        Task<int> RecoverStuckMessagesAsync(
            DateTimeOffset processingBefore, DateTimeOffset nextRetryAt, CancellationToken ct);
    }
}
