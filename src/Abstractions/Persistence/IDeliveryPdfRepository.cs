using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// PDF generation queue for delivered documents: batch claims, on-demand claims, and terminal
/// marking.
/// </summary>
public interface IDeliveryPdfRepository
{
    /// <summary>Toma un lote de imágenes pendientes de optimizar y las marca como procesando.</summary>
    Task<IReadOnlyList<DeliveryPdfWorkItem>> ClaimPendingAsync(
        int batchSize,
        int maxAttempts,
        int staleMinutes,
        CancellationToken ct);

    /// <summary>
    /// Returns a bool, so callers learn whether the ready mark applied.
    /// </summary>
    Task<bool> MarkReadyAsync(
        Guid documentId,
        string tenantId,
        string userId,
        string relativePath,
        string sha256,
        CancellationToken ct);

    /// <summary>
    /// The permanent flag and maxAttempts are both passed, so a failure can be reported as final or
    /// left open to retry up to maxAttempts.
    /// </summary>
    Task MarkFailedAsync(
        Guid documentId,
        string tenantId,
        string userId,
        string error,
        bool permanent,
        int maxAttempts,
        CancellationToken ct);

    /// <summary>
    /// Fuentes PDF de un lote de <c>document_id</c> dentro de un tenant.
    /// La implementación por defecto no está soportada.
    /// </summary>
    public Task<IReadOnlyList<DocumentPdfSource>> ListPdfSourcesAsync(
        string tenantId,
        IReadOnlyCollection<Guid> documentIds,
        CancellationToken ct)
    {
        // Unlike the sibling defaults, this throws without a message naming the implementing type.
        throw new NotSupportedException();
    }

    /// <summary>
    /// Reclama on-demand la generación del PDF de un documento aún sin generar.
    /// Devuelve el identificador a procesar o <c>null</c> si no hay nada que reclamar.
    /// La implementación por defecto no está soportada.
    /// </summary>
    public Task<int?> TryClaimOnDemandAsync(
        Guid documentId,
        string tenantId,
        int maxAttempts,
        int staleMinutes,
        CancellationToken ct)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Encola en lote imágenes legacy sin PDF interno, con tope
    /// <paramref name="maxPending"/>. Devuelve las páginas encoladas.
    /// La implementación por defecto no está soportada.
    /// </summary>
    public Task<int> QueueLegacyImagesAsync(int batchSize, int maxPending, CancellationToken ct)
    {
        throw new NotSupportedException();
    }
}
