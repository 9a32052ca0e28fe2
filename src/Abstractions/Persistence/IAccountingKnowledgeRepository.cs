/*
 * Finds candidate accounting knowledge rules for a query, capped by the given limit.
 */
using PririVel.Domain.Knowledge;

namespace PririVel.Abstractions.Persistence;

public interface IAccountingKnowledgeRepository
{
    Task<IReadOnlyList<AccountingKnowledgeRule>> FindCandidatesAsync(KnowledgeQuery query, int limit, CancellationToken ct);
}
