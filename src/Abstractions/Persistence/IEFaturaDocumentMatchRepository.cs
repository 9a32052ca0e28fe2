using PririVel.Domain.EFatura;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Links between tax-portal rows and documents. "Active" leaves out links that were removed, so at
/// most the current link for a row or document is returned.
/// </summary>
public interface IEFaturaDocumentMatchRepository
{
    Task<EFaturaDocumentMatch?> GetActiveByRowAsync(string tenantId, Guid efaturaImportRowId, CancellationToken ct);

    /// <summary>
    /// Lookup active matches for a batch of raw row ids in one round trip. Callers can
    /// then ask for the match for a specific raw row without issuing N queries. Rows
    /// without an active match are simply absent from the result dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, EFaturaDocumentMatch>> GetActiveByRowsAsync(string tenantId, IReadOnlyCollection<Guid> efaturaImportRowIds, CancellationToken ct);

    /// <summary>
    /// Lookup active matches for an internal document id, when a provider-specific
    /// delivery/work document supports both an e-Fatura row and an InvoiceFile delivery
    /// document. The selection method resolves ambiguous multi-row cases deterministically.
    /// </summary>
    Task<EFaturaDocumentMatch?> GetActiveByDocumentAsync(string tenantId, Guid documentFileId, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement GetActiveByDocumentAsync.");

    Task<IReadOnlyList<Guid>> ListActiveMatchedDocumentIdsAsync(string tenantId, CancellationToken ct);
    Task<IReadOnlyList<Guid>> ListActiveMatchedRowIdsAsync(string tenantId, CancellationToken ct);
    /// <summary>
    /// Creates the link only; any open document request for the row is resolved separately through
    /// IEFaturaDocumentRequestRepository.ResolveOpenForMatchAsync.
    /// </summary>
    Task<EFaturaDocumentMatch> CreateAsync(EFaturaDocumentMatch match, CancellationToken ct);

    /// <summary>
    /// Removing records the acting user instead of erasing the link; false means the row had no
    /// active match.
    /// </summary>
    Task<bool> RemoveActiveByRowAsync(
        string tenantId,
        Guid efaturaImportRowId,
        string removedByUserId, CancellationToken ct);

    /// <summary>
    /// Field override events are appended only, so earlier overrides stay in the log.
    /// </summary>
    Task AppendFieldOverrideEventAsync(EFaturaDocumentFieldOverrideEvent overrideEvent, CancellationToken ct);
}
