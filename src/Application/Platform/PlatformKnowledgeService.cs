/*
 * Gives Support and above read-only access to the knowledge rule catalog. Each list or single-rule
 * read first checks the role, then appends an audit event, then queries the catalog repository
 * with clamped paging.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

public class PlatformKnowledgeService
{
	private readonly PlatformAccessService _access;
	private readonly PlatformAuditService _audit;
	private readonly IPlatformKnowledgeCatalogRepository _catalog;
	public PlatformKnowledgeService(PlatformAccessService access, PlatformAuditService audit, IPlatformKnowledgeCatalogRepository catalog)
	{
		_access = access;
		_audit = audit;
		_catalog = catalog;
	}


	public virtual async Task<PlatformPage<PlatformKnowledgeRuleView>> ListAsync(
		string actorUserId, PlatformKnowledgeQuery query, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		var (skip, take) = PlatformPaging.Clamp(query.Skip, query.Take);
		// Only the clamped paging is logged, not the query's other fields.
		await _audit.RecordAsync(actorUserId, "platform.knowledge.list", null, null, new { Skip = skip, Take = take }, ct);
		var (items, total) = await _catalog.ListAsync(query with { Skip = skip, Take = take }, ct);
		return new PlatformPage<PlatformKnowledgeRuleView>(items, total, skip, take);
	}


	public virtual async Task<PlatformKnowledgeRuleView?> GetAsync(string actorUserId, string code, int version, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		// The target id joins code and version with @; for example, code R and version 3 give
		// "R@3". The read is logged even if no rule matches.
		await _audit.RecordAsync(actorUserId, "platform.knowledge.view", "knowledge_rule", $"{code}@{version}", null, ct);
		return await _catalog.GetAsync(code, version, ct);
	}

}
