namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Sincroniza el estado de la suscripción Stripe Direct del tenant.
/// </summary>
public interface IDirectSubscriptionStateRepository
{
    /// <summary>
    /// Programa la no-renovación al fin del período actual.
    /// Devuelve <c>true</c> si el tenant pertenece a este proveedor.
    /// </summary>
    Task<bool> TryScheduleNonRenewalAsync(
        string tenantId,
        string stripeSubscriptionId,
        DateTime currentPeriodEndUtc,
        CancellationToken ct);

    /// <summary>
    /// Retira la no-renovación programada. Devuelve <c>true</c> si el tenant
    /// pertenece a este proveedor.
    /// </summary>
    Task<bool> TryClearNonRenewalAsync(
        string tenantId,
        string stripeSubscriptionId,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement TryClearNonRenewalAsync.");

    /// <summary>
    /// Aplica un snapshot autoritativo desde webhook. Devuelve <c>true</c> si el
    /// evento es del proveedor Direct y se aceptó; <c>false</c> si la suscripción
    /// no está vinculada.
    /// </summary>
    Task<bool> SynchronizeAsync(
        string stripeSubscriptionId,
        string status,
        DateTime? currentPeriodEndUtc,
        bool cancelAtPeriodEnd,
        string providerEventId,
        DateTime providerEventCreatedUtc,
        CancellationToken ct);
}
