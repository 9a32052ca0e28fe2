using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Persistence del perfil de despacho (0048) y de su pool de pago por uso global (0060).
/// </summary>
public interface IAccountingFirmRepository
{
    /// <summary>
    /// Bloquea inicializacion, consulta y alta del onboarding por usuario
    /// con un lock transaccional por <c>user_id</c>. Debe invocarse dentro de una unidad de trabajo.
    /// </summary>
    Task LockUserOnboardingAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Returns null when the tenant has no firm profile; callers treat that as not onboarded rather
    /// than as an error.
    /// </summary>
    Task<AccountingFirmProfile?> GetAsync(string tenantId,
        CancellationToken ct);

    /// <summary>
    /// Perfil de firma creado por un usuario concreto. El onboarding no usa esta query como admision;
    /// solo evita enlaces directos y ayuda a reconocer la firma de un reintento devuelto tras un error ambiguo.
    /// </summary>
    Task<AccountingFirmProfile?> GetCreatedByUserAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Vista informativa de firmas donde el usuario participa con un mandato activo.
    /// Pendientes/historicos no cuentan; el mandato sigue siendo el criterio de acceso real.
    /// </summary>
    Task<IReadOnlyList<AccountingFirmMembership>> ListForMemberAsync(
        string userId, CancellationToken ct);

    /// <summary>
    /// Onboarding callers are expected to hold the per-user lock from LockUserOnboardingAsync
    /// first, so that two concurrent attempts by one user cannot both create a profile.
    /// </summary>
    Task CreateAsync(AccountingFirmProfile profile,
        CancellationToken ct);

    /// <summary>
    /// Bloquea el contador de la firma (0060 fases 4-5, decision B: serializar todo lo que
    /// mute deducciones desde la pasarela / el crédito). Debe invocarse DENTRO de una unidad
    /// de trabajo: el <c>FOR UPDATE</c> de fila solo existe en una transaccion abierta; sin una,
    /// cada llamada clonaria el contador. Devuelve <c>false</c> (sin lock) si el recordId no
    /// resuelve a una fila de contador.
    /// </summary>
    Task<bool> LockFirmAsync(string tenantId, CancellationToken ct);

    /// <summary>
    /// Cuenta los clientes activos de la firma. Esta query no es paginable y no se usa en rutas ordinarias.
    /// </summary>
    Task<int> CountActiveClientsAsync(string tenantId, CancellationToken ct);

    /// <summary>Ingestas consumidas por todos los clientes de la firma en el mes indicado (yyyy-MM).</summary>
    Task<int> CountConsumedIngestionsAsync(string tenantId, string yearMonth, CancellationToken ct);

    /// <summary>
    /// Alinea el grant version=1 del mes con el plan activo SIN tocar lo ya consumido:
    /// devuelve el pool FREE = targetCredits - ya consumido (negativo si upgrade+downgrade tiro
    /// el consumo a la baja). Idempotente ante reintentos: no crea un segundo grant_version=1.
    /// Debe ejecutarse DENTRO de una unidad de trabajo (la lee el webhook de pago Y el lazy
    /// /accounting/summary de comprobacion); al clientId nativo del grant (FIRM_FREE_CLIENT_ID).
    /// </summary>
    Task<int> EnsureFreeMonthlyGrantAsync(string tenantId, string yearMonth,
        int targetCredits, CancellationToken ct);

    /// <summary>
    /// Default body returns null, meaning no effective sponsor firm; implementations that do not
    /// override it report every client as unsponsored.
    /// </summary>
    public Task<string?> GetEffectiveSponsorFirmAsync(string clientTenantId, CancellationToken ct) =>
        Task.FromResult<string?>(null);

    /// <summary>
    /// Default null means no per-client user limit is known; callers must tell null apart from
    /// zero, which would allow no users at all.
    /// </summary>
    public Task<int?> GetClientUserLimitAsync(string firmTenantId, string clientTenantId,
        CancellationToken ct) =>
        Task.FromResult<int?>(null);

    /// <summary>
    /// Default of zero means an implementation that does not override this reports no sponsored
    /// client users, so any limit check built on it never counts sponsored users.
    /// </summary>
    public Task<int> CountSponsoredClientUsersAsync(string firmTenantId, CancellationToken ct) =>
        Task.FromResult(0);
}
