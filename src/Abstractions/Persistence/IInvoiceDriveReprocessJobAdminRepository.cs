using PririVel.Domain.Invoices;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Contrato de persistência do reprocessador do Drive, vista admin-wide.
/// Ao contrário de <see cref="IInvoiceDriveReprocessJobRepository"/>, estas operações ignoram
/// o tenant para que os operadores possam ver, criar e reenfileirar jobs de qualquer empresa.
/// </summary>
public interface IInvoiceDriveReprocessJobAdminRepository
{
    /// <summary>Lista jobs de reprocessamento mais recentes, sem filtro de tenant, até ao limite dado.</summary>
    Task<IReadOnlyList<InvoiceDriveReprocessJobSummary>> ListAsync(int limit, CancellationToken ct);

    /// <summary>
    /// Cria um novo job para um tenant arbitrário e devolve o seu identificador.
    /// </summary>
    Task<Guid> CreateAsync(string tenantId, string userId, int year, int month, CancellationToken ct);

    /// <summary>
    /// Reenfileira um job. Retorna false se não foi reenfileirado.
    /// </summary>
    Task<bool> RequeueAsync(Guid id, CancellationToken ct);
}
