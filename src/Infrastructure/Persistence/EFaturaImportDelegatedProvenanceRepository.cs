/*
 * Records which accounting relationship and which acting user are linked to an e-fatura import,
 * and reads that record back together with the accounting firm's name. Both methods run on the
 * unit of work's connection and transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Infrastructure.Persistence;

public sealed class EFaturaImportDelegatedProvenanceRepository : IEFaturaImportDelegatedProvenanceRepository
{
    private readonly IUnitOfWork _uow;

    public EFaturaImportDelegatedProvenanceRepository(IUnitOfWork uow) { _uow = uow; }

    /// <summary>
    /// Plain insert that neither checks nor returns anything. Constraint errors, such as an unknown
    /// relationship id, surface as database exceptions.
    /// </summary>
    public Task CreateAsync(Guid importId, string accountingRelationshipId, string actorUserId, CancellationToken ct)
    {
        const string sql = """
            insert into efatura_import_delegated_provenance (efatura_import_id, accounting_relationship_id, actor_user_id)
            values (@ImportId, @AccountingRelationshipId, @ActorUserId);
            """;
        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { ImportId = importId, AccountingRelationshipId = accountingRelationshipId, ActorUserId = actorUserId },
            _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Follows the relationship to its accounting tenant to get the firm name. Because the joins
    /// are inner joins, the result is null if the relationship or tenant row is missing, not just
    /// when there is no record. It throws if the import has more than one record.
    /// </summary>
    public async Task<EFaturaImportDelegatedProvenance?> GetByImportIdAsync(Guid importId, CancellationToken ct)
    {
        const string sql = """
            select p.accounting_relationship_id AccountingRelationshipId,
                   p.actor_user_id ActorUserId,
                   accounting_tenant.name AccountingFirmName,
                   p.created_utc CreatedUtc
            from efatura_import_delegated_provenance p
            join accounting_relationships r on r.id = p.accounting_relationship_id
            join tenant accounting_tenant on accounting_tenant.id = r.accounting_tenant_id
            where p.efatura_import_id = @ImportId;
            """;
        return await _uow.Connection.QuerySingleOrDefaultAsync<EFaturaImportDelegatedProvenance>(
            new CommandDefinition(sql, new { ImportId = importId }, _uow.Transaction, cancellationToken: ct));
    }
}
