/*
 * Writes a provenance row that links a document file to an accounting relationship and an acting
 * user. It reads the row back joined with that user's name and email.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class DocumentDelegatedProvenanceRepository(IUnitOfWork uow) : IDocumentDelegatedProvenanceRepository
{
    /// <summary>
    /// Inserts the document, relationship and actor ids only; no timestamp is passed.
    /// </summary>
    public Task CreateAsync(Guid documentId, string accountingRelationshipId, string actorUserId, CancellationToken ct)
        => uow.Connection.ExecuteAsync(
               new CommandDefinition(
                   @"insert into document_delegated_provenance (document_file_id, accounting_relationship_id, actor_user_id)
values (@DocumentId, @AccountingRelationshipId, @ActorUserId);",
                   new { DocumentId = documentId, AccountingRelationshipId = accountingRelationshipId, ActorUserId = actorUserId },
                   uow.Transaction, cancellationToken: ct));

    public async Task<DocumentDelegatedProvenance?> GetByDocumentIdAsync(Guid documentId, CancellationToken ct)
    {
        // Because of the inner join, a provenance row whose actor has no matching "user" row
        // yields null, just like a document with no row. QuerySingleOrDefault throws if the
        // document has more than one row. The table name user is quoted because it is a reserved
        // word in SQL.
        var row = await uow.Connection.QuerySingleOrDefaultAsync<Row>(
                      new CommandDefinition(
                          @"select
    p.accounting_relationship_id AccountingRelationshipId,
    p.actor_user_id ActorUserId,
    u.name ActorName,
    u.email ActorEmail,
    p.created_utc CreatedUtc
from document_delegated_provenance p
join ""user"" u on u.id = p.actor_user_id
where p.document_file_id = @DocumentId;",
                          new { DocumentId = documentId },
                          uow.Transaction, cancellationToken: ct));
        if (row is null) return null;
        return new DocumentDelegatedProvenance
        {
            AccountingRelationshipId = row.AccountingRelationshipId,
            ActorUserId = row.ActorUserId,
            ActorName = row.ActorName,
            ActorEmail = row.ActorEmail,
            CreatedUtc = row.CreatedUtc
        };
    }

    /// <summary>
    /// Name and email may come back null and are passed on unchanged.
    /// </summary>
    private sealed class Row
    {
        public string AccountingRelationshipId { get; init; } = "";
        public string ActorUserId { get; init; } = "";
        public string? ActorName { get; init; }
        public string? ActorEmail { get; init; }
        public DateTimeOffset CreatedUtc { get; init; }
    }
}
