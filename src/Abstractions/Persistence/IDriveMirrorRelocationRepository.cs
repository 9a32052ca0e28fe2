using PririVel.Domain.Drive;

namespace PririVel.Abstractions.Persistence;

public interface IDriveMirrorRelocationRepository
{
    /// <summary>
    /// Tenta adquirir o lock que serializa a varredura de re-localização do Drive entre instâncias.
    /// </summary>
    /// <returns>
    /// Um <see cref="IAsyncDisposable"/> cujo <c>DisposeAsync</c> liberta o lock, ou <c>null</c> se outra
    /// instância já o detém.
    /// </returns>
    Task<IAsyncDisposable?> TryAcquireSweepAsync(CancellationToken ct);

    /// <summary>
    /// Lista até <paramref name="batchSize"/> espelhos cuja pasta Drive efetiva diverge da classificação
    /// fiscal atual. Espelhos listados em <paramref name="excludedMirrorIds"/> são excluídos.
    /// </summary>
    Task<IReadOnlyList<DriveMirrorRelocationCandidate>> ListMisfiledAsync(
        int batchSize,
        IReadOnlyCollection<Guid> excludedMirrorIds,
        CancellationToken ct);

    /// <summary>
    /// Regista uma relocação de sucesso do período de origem para o de destino, com a pasta Drive
    /// <paramref name="folderId"/>.
    /// </summary>
    Task<bool> MarkRelocatedAsync(
        Guid mirrorId,
        int fromYear,
        int fromMonth,
        int toYear,
        int toMonth,
        string? folderId,
        CancellationToken ct);
}
