using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

public sealed class DelegatedTenantAccessService
{
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly TenantActivityGate? _gate;

    /// <summary>
    /// Optional <paramref name="gate"/>: when supplied, <see cref="FindActiveAccessAsync"/>
    /// refuses to authorise actions on a relationship where EITHER the client or
    /// the accounting tenant is administratively inactive — even if the relationship
    /// row itself is still Active.
    /// </summary>
    public DelegatedTenantAccessService(
        IAccountingRelationshipRepository relationships,
        TenantActivityGate? gate = null)
    {
        _relationships = relationships;
        _gate = gate;
    }

    public async Task<AccountingRelationship?> FindActiveAccessAsync(
        string actorUserId,
        string clientTenantId,
        AccountingCapability capability,
        CancellationToken ct)
    {
        // The repository filters on actor, client and capability; the gate below adds the
        // tenant-level activity check on top of it.
        var relationship = await _relationships.FindActiveForActorAsync(actorUserId, clientTenantId, capability, ct);
        if (relationship == null)
        {
            return null;
        }

        // With no gate configured, an Active relationship alone is enough to grant access.
        if (_gate is not null)
        {
            // The client is checked before the accounting tenant, and the second lookup is skipped
            // once the first one fails.
            var clientActive = await _gate.IsActiveAsync(relationship.ClientTenantId, ct);
            if (!clientActive) return null;
            var accountingActive = await _gate.IsActiveAsync(relationship.AccountingTenantId, ct);
            if (!accountingActive) return null;
        }

        return relationship;
    }
}
