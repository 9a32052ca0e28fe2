using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Persistence port for e-Fatura delegated-ingress provenance. Keeps the
/// provenance log off the <see cref="Domain.EFatura.EFaturaImport"/>
/// domain entity.
/// </summary>
public interface IEFaturaImportDelegatedProvenanceRepository
{
    /// <summary>
    /// Records an e-Fatura import row that originated from a delegated firm ingress.
    /// Must only be called when <c>import.IngressKind == Ingress.Delegated</c>.
    /// </summary>
    Task CreateAsync(
        Guid importId,
        string accountingRelationshipId,
        string actorUserId,
        CancellationToken ct);

    /// <summary>
    /// Lookup by import id.
    /// </summary>
    Task<EFaturaImportDelegatedProvenance?> GetByImportIdAsync(Guid importId, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement GetByImportIdAsync.");
}
