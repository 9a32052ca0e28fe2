using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Lookups for a client take the client tenant id alongside the relationship id, so a relationship
/// id alone never grants a read across tenants.
/// </summary>
public interface IAccountingRelationshipRepository
{
    /// <summary>
    /// New relationships begin the mandate lifecycle; only TryTransitionFromPendingAsync or
    /// TryRevokeActiveAsync move them out of pending_approval.
    /// </summary>
    Task CreateAsync(AccountingRelationship relationship, CancellationToken ct);

    /// <summary>
    /// Acceso diferido JIT. La relacion sigue autorizando, pero asigna/reactiva la capacidad
    /// solicitada solo para el usuario que abre un contexto activo del mismo cliente. No es el
    /// correlativo por usuario descartado para clientes.
    /// </summary>
    Task<AccountingRelationship?> FindActiveForActorAsync(string actorUserId, string clientTenantId,
        AccountingCapability capability, CancellationToken ct);

    /// <summary>
    /// Returns null when the id belongs to another client tenant, the same as when it does not
    /// exist, so a caller cannot probe for ids of other clients.
    /// </summary>
    Task<AccountingRelationship?> GetByIdForClientAsync(string relationshipId, string clientTenantId,
        CancellationToken ct);

    /// <summary>
    /// The default throws; unlike GetByIdForClientAsync it has no tenant filter, so only
    /// operator-side callers should reach an override.
    /// </summary>
    public Task<AccountingRelationship?> GetByIdAsync(string relationshipId, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement GetByIdAsync.");

    /// <summary>
    /// Transición atómica desde pending_approval. Devuelve false si otra petición ganó la carrera,
    /// evitando marcar active y rejected a la vez.
    /// </summary>
    Task<bool> TryTransitionFromPendingAsync(string relationshipId,
        AccountingRelationshipStatus newStatus, CancellationToken ct);

    /// <summary>
    /// Returns an empty list when the user has nothing to approve; the list holds only rows still
    /// in pending_approval.
    /// </summary>
    Task<IReadOnlyList<AccountingRelationship>> ListPendingForApproverAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Revocación del propio cliente, atómica desde pending_approval o active. El mandato queda como
    /// historial y no elimina datos fiscales ya almacenados en el tenant cliente.
    /// </summary>
    public Task<bool> TryRevokeActiveAsync(string relationshipId, string clientTenantId,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement TryRevokeActiveAsync.");

    /// <summary>
    /// Portfolio acotado de la firma y usuario reales. La query incluye pending/active/revoked/rejected
    /// para que consentimiento, gestión y baja tengan estado consistente sin listados ciegos.
    /// El tenant y usuario salen del JWT/contexto, nunca de path/body.
    /// </summary>
    public Task<IReadOnlyList<AccountingRelationship>> ListPortfolioForActorAsync(
        string accountingTenantId, string actorUserId, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement ListPortfolioForActorAsync.");

    /// <summary>
    /// Otorga capacidades a un usuario concreto dentro de una relación activa. Las delegaciones emitidas
    /// para filas borradas y reconcedidas no heredan sus consumed_at.
    /// </summary>
    public Task GrantUserCapabilityAsync(
        string relationshipId, string userId, AccountingCapability capabilities,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement GrantUserCapabilityAsync.");

    /// <summary>
    /// Revoca todas las capacidades de un usuario en la relación y borra las filas de delegación
    /// en la misma transacción. Las marcas consumed_at se eliminan con la fila: un re-grant
    /// siguiente emite un delegation id nuevo y el usuario puede reclamarlo. El valor
    /// (un id, un owner, una vez) se preserva dentro del ciclo de vida de cada delegación.
    /// </summary>
    public Task RevokeUserCapabilityAsync(
        string relationshipId, string userId, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement RevokeUserCapabilityAsync.");

    /// <summary>
    /// Capacidades concedidas por usuario en la relación indicada. La query es acotada a la
    /// relación; no lista portfolio cross-client ni capacidades del propio actor.
    /// </summary>
    public Task<IReadOnlyList<(string UserId, AccountingCapability Capabilities)>>
        ListUserCapabilitiesForRelationshipAsync(
            string relationshipId, CancellationToken ct) =>
        throw new NotSupportedException(
            $"{GetType().Name} does not implement ListUserCapabilitiesForRelationshipAsync.");

    /// <summary>
    /// Capacidades que el JWT del tenant contable debe exponer: unión de la propia capacidad del actor
    /// (filas generales con user_id null) con las de fila con su mismo user_id, en todas las relaciones
    /// activas de ambos lados del despacho, en una sola query sin existencia de portfolio (0067).
    /// </summary>
    public Task<IReadOnlyList<(string RelationshipId, AccountingCapability Capabilities)>>
        ListCapabilitiesForUserInActiveRelationshipsAsync(
            string accountingTenantId, string userId, CancellationToken ct) =>
        throw new NotSupportedException(
            $"{GetType().Name} does not implement ListCapabilitiesForUserInActiveRelationshipsAsync.");

    /// <summary>
    /// Todas las capacidades concedidas en relaciones activas de un tenant despacho (filas generales
    /// y por usuario): la preselección del modal de invitación se deriva en backend, no del cliente
    /// (P1, 0067), para que lo ya concedido no pueda reducirse por omisión en el diálogo.
    /// Sin portfolio cross-client: lo gobierna el llamador con existencia de portfolio.
    /// </summary>
    public Task<IReadOnlyList<(string RelationshipId, string UserId, AccountingCapability Capabilities)>>
        ListCapabilityGrantsForAccountingTenantAsync(string accountingTenantId, CancellationToken ct) =>
        throw new NotSupportedException(
            $"{GetType().Name} does not implement ListCapabilityGrantsForAccountingTenantAsync.");

    /// <summary>
    /// Relaciones active cuyo tenant cliente tiene algun miembro y ningun mandato active lleva
    /// user_management (huerfanas que nadie puede gobernar via 0067 reparado). El barrido
    /// global no escribe: la afloracion es por firma, privada en (tenant firma,
    /// user_management) y sin ningun endpoint de cliente. Solo operador.
    /// </summary>
    public Task<IReadOnlyList<AccountingRelationship>>
        ListActiveOwnerlessClientsMissingUserManagementGrantAsync(CancellationToken ct) =>
        throw new NotSupportedException(
            $"{GetType().Name} does not implement ListActiveOwnerlessClientsMissingUserManagementGrantAsync.");

    /// <summary>
    /// Decisión del CLIENTE sobre las capacidades que puede recibir: recorta los cuatro
    /// flags serializadamente con el del despacho (acquire_relationship_lock, 0052) —lock de
    /// la relación PRIMERO—; authorized_capabilities no cambia (el recorte solo puede
    /// reducir, nunca ampliar).
    /// </summary>
    public Task SetClientGrantedCapabilitiesAsync(
        string relationshipId, string clientTenantId, AccountingCapability capabilities,
        CancellationToken ct) =>
        throw new NotSupportedException(
            $"{GetType().Name} does not implement SetClientGrantedCapabilitiesAsync.");

    /// <summary>
    /// Relaciones activas del cliente (panel «Firmas autorizadas», P1 0067): filtro firme
    /// por status='active'; el llamador exige control pleno. Sin portfolio cross-tenant.
    /// </summary>
    public Task<IReadOnlyList<AccountingRelationship>> ListActiveForClientAsync(
        string clientTenantId, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement ListActiveForClientAsync.");
}
