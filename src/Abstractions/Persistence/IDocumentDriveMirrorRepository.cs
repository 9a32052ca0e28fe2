using PririVel.Domain.Drive;
using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Cola de espejado Drive a nivel de archivo para uploads aceptados.
/// </summary>
public interface IDocumentDriveMirrorRepository
{
    /// <summary>
    /// Encola los mirrors faltantes de uploads aceptados, acotado a
    /// <paramref name="batchSize"/> por pasada. Devuelve cuántas se encolaron.
    /// </summary>
    Task<int> EnqueueMissingUploadMirrorsAsync(int batchSize, CancellationToken ct);

    /// <summary>Toma el próximo lote listo para procesar, sin reservarlos.</summary>
    Task<IReadOnlyList<UploadDriveMirrorWorkItem>> ListCandidatesAsync(
        int batchSize,
        int maxAttempts,
        CancellationToken ct);

    /// <summary>
    /// Reserva un mirror para procesarlo; devuelve <c>true</c> si se obtuvo.
    /// </summary>
    Task<bool> TryBeginAsync(
        Guid mirrorId,
        int maxAttempts,
        int staleMinutes,
        CancellationToken ct);

    /// <summary>
    /// Estado del mirror para el archivo indicado, o null si no existe.
    /// </summary>
    Task<DocumentDriveMirrorState?> GetByDocumentFileIdAsync(
        string tenantId,
        string userId,
        Guid documentFileId,
        CancellationToken ct);

    /// <summary>
    /// Encola el mirror de un archivo listo para espejar.
    /// </summary>
    Task<DocumentDriveMirrorState> EnqueueAsync(
        Guid documentFileId,
        string tenantId,
        string userId,
        int targetYear,
        int targetMonth,
        string? contentSha256,
        CancellationToken ct);

    /// <summary>
    /// Busca un mirror ya subido con ese content_hash en el mismo tenant/usuario y mes,
    /// o null.
    /// </summary>
    Task<DriveMirrorLink?> FindMirroredByHashAsync(
        string tenantId,
        string userId,
        string contentSha256,
        int year,
        int month,
        CancellationToken ct);

    /// <summary>
    /// Actualiza el content_hash de un mirror existente.
    /// </summary>
    Task UpdateContentHashAsync(
        Guid mirrorId,
        string contentSha256,
        CancellationToken ct);

    /// <summary>Marca un mirror como espejado con su drive_file_id y hash.</summary>
    Task MarkMirroredAsync(
        Guid mirrorId,
        string driveFileId,
        string targetFolderId,
        string contentSha256,
        CancellationToken ct);

    /// <summary>Marca un mirror como fallido.</summary>
    Task MarkFailedAsync(
        Guid mirrorId,
        string errorMessage,
        CancellationToken ct);

    /// <summary>
    /// Mirrors bloqueados que agotaron reintentos (<paramref name="maxAttempts"/>),
    /// agrupados por tenant. La implementación por defecto no está soportada.
    /// </summary>
    public Task<IReadOnlyList<DriveMirrorBlockedCount>> CountBlockedAsync(int maxAttempts, CancellationToken ct)
    {
        // Callers of CountBlockedAsync must handle NotSupportedException when the implementation
        // does not override it.
        throw new NotSupportedException();
    }
}
