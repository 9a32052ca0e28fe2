/*
 * Stores, for each document id, a link to an accounting relationship id and the acting user; the
 * lookup has a default body that throws NotSupportedException.
 */
using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

public interface IDocumentDelegatedProvenanceRepository
{
    Task CreateAsync(
        Guid documentId,
        string accountingRelationshipId,
        string actorUserId,
        CancellationToken ct);

    Task<DocumentDelegatedProvenance?> GetByDocumentIdAsync(Guid documentId, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement GetByDocumentIdAsync.");
}
