using PririVel.Domain.Billing;

namespace PririVel.Abstractions.Persistence;

/// <summary>Persistencia minima de suscripcion y efectos concedidos desde el webhook Stripe.</summary>
public interface IAccountingSubscriptionRepository
{
    /// <summary>
    /// Returns null until EnsureCustomerAsync has created the row for the tenant.
    /// </summary>
    Task<AccountingSubscription?> GetAsync(string accountingTenantId, CancellationToken ct);

    /// <summary>
    /// Lookup del webhook: el customer/subscription llegan SOLO en el evento, asi
    /// que se resuelven contra el accounting_tenant_id guardado. Solo PK (la UNIQUE de
    /// stripe_customer_id NO cambia el rol de PK: un unique es enforcement, no routing).
    /// </summary>
    Task<AccountingSubscription?> GetBySubscriptionIdAsync(string stripeSubscriptionId,
        CancellationToken ct);

    /// <summary>Mapa inverso: la fila del customer de un evento de dinero sin subscription cableada.</summary>
    Task<AccountingSubscription?> GetByCustomerIdAsync(string stripeCustomerId, CancellationToken ct);

    /// <summary>Crea la fila current_plan_key = 'none'; idempotente por conflicto de PK.</summary>
    Task EnsureCustomerAsync(string accountingTenantId, string stripeCustomerId, CancellationToken ct);

    /// <summary>
    /// Compare-and-swap del cableado customer → subscription (currval de Stripe en checkout).
    /// La fila comprada queda por su LOCAL (accounting_tenant_id + subscription null), casando
    /// el PK; si otro tenant ya la posee, el CAS y el UNIQUE de subscription rechazan el
    /// intento (cero escritura). Sin fila con ese customer devuelve false (el evento viaja
    /// en vuelo a rebufo —solo existe subscription con fila local ademas del canal de pago).
    /// </summary>
    Task<bool> TryBindSubscriptionAsync(string accountingTenantId, string stripeCustomerId,
        string stripeSubscriptionId, CancellationToken ct);

    /// <summary>
    /// Registra el price de un upgrade local pendiente de la frontera de Ciclo, SIEMPRE
    /// contra la suscripcion ya cableada (plan actual): el nuevo checkout con destino distinto
    /// al plan actual devuelve 409 (D3), asi que solo queda UN pending por cadena. La reclasificacion mensual
    /// fiscal evita que los usuarios extra de un upgrade anticipado reciban un trienio por el plan
    /// vigente antes de que la suscripcion mensual de pago cambie. Null limpia el pending.
    /// Idempotente por el estado genico en el WHERE: un segundo intento de cableo no pisa
    /// el pending del primero.
    /// </summary>
    Task<bool> TrySetPendingPlanAsync(string accountingTenantId,
        string stripeSubscriptionId, string? pendingPlanKey, CancellationToken ct);

    /// <summary>
    /// The subscription id is matched together with the tenant, so a webhook carrying another
    /// tenant's subscription changes nothing and returns false.
    /// </summary>
    Task<bool> TryScheduleCancellationAsync(string accountingTenantId, string stripeSubscriptionId,
        DateTime currentPeriodEndUtc, CancellationToken ct);

    /// <summary>
    /// FOR UPDATE primero (las dos primeras instrucciones: SELECT ... FOR UPDATE + INSERT idempotente
    /// del grant v1) y solo entonces calculo; devuelve false ante redelivery. El
    /// current_period_end_utc del grant es el del CUERPO del evento, no el de la fila.
    /// Version cableada en prod (el INSERT del grant corre ANTES y su ON CONFLICT atrapa la redelivery).
    /// </summary>
    Task<bool> TryRecordGrantAsync(AccountingSubscriptionGrantRequest grant, CancellationToken ct);

    /// <summary>Cobro posterior a un alta con periodo gratuito; idempotente por stripe_event_id.</summary>
    Task ApplyPaidInvoiceAsync(string accountingTenantId, string stripeSubscriptionId, string planKey,
        DateTime periodStartUtc, DateTime periodEndUtc, string stripeEventId,
        DateTime stripeEventCreatedUtc, CancellationToken ct);

    /// <summary>
    /// Concilia estado y fin de periodo de la fila cuyo stripe_subscription_id coincide.
    /// La fecha canonica vive en el item de la suscripcion en Stripe API version 2025-09-30.clover:
    /// si Stripe devuelve 2026+ y no esta ni el item ni el campo raiz heredado, el propio llamador
    /// (la capa de integracion) prefetch-a la suscripcion completa antes de llamarnos y resuelve.
    /// El materializado por watershed es la verdad operativa; lo no terminal pasa past_due (tolerancia de
    /// un ciclo), terminal expira; cancel_at_period_end solo hace visible la cancelacion sin
    /// tocar el estado operativo hasta el fin real del periodo.
    /// </summary>
    Task<bool> SynchronizeAsync(string stripeSubscriptionId, string status,
        DateTime? currentPeriodEndUtc, bool cancelAtPeriodEnd, string stripeEventId,
        DateTime stripeEventCreatedUtc, CancellationToken ct);

    /// <summary>
    /// Freno 2 (0043), siempre con el status en el WHERE (el watershed sigue
    /// aplicandose). Solo mueve el reloj operativo (gracia desde el fin real) con el latch del
    /// draft post-cancelacion encendido hacia el instante puntero del cancel_at del item
    /// (ClearPostCancellationWindow: la apertura de ventana queda derogada) — atado INTERNAMENTE al
    /// estado de la fila (status=active AND post_cancellation_window_open) via CTE en el
    /// mismo UPDATE, sin que la capa de integracion pueda excluirlo; su stripe_event_id
    /// sustituye a la huella del evento de pago arrastrado que tranquiliza el limite 20m de la
    /// suscripcion 1, antes de cancelation-Checkout. Matiz
    /// legal que NO se altera (es Stripe: la huella/genero del cobro). Devuelve false si la
    /// CTE no encuentra una ventana abierta (no corresponde alargar la gracia visual:
    /// no-op sin tocar la huella).
    /// </summary>
    public Task<bool> TryClearCancellationAsync(string accountingTenantId, string stripeSubscriptionId,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement TryClearCancellationAsync.");

    /// <summary>Capacidad vigente; el login puede renovar el grant mensual antes de exponer creditos.</summary>
    Task<AccountingSubscriptionCapacity> GetCapacityAsync(string accountingTenantId,
        DateTime periodStartUtc, DateTime periodEndUtc, CancellationToken ct);
}
