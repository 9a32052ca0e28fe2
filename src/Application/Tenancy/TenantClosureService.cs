using System.Linq;
using System.Text.Json;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Orquesta el cierre reversible de una cuenta.
/// 
/// Cerrar NO borra nada: abre un snapshot y encadena:
///   1) suscripción Stripe directa → dejar de renovar al final del periodo ya pagado;
///   2) suscripción contable → ídem al cierre de su periodo;
///   3) cortar las relaciones contables (como cliente y como firma) y dar por terminados
///      sus patrocinios abiertos;
///   4) notificar a la cuenta y a los clientes de la firma.
/// 
/// Si algún paso de Stripe falla, la excepción sube y el cierre queda abierto con sus
/// pasos pendientes, que se retoman en el siguiente intento.
/// 
/// Solo lo puede ordenar un owner.
/// </summary>
public sealed class TenantClosureService
{
    private const int MaxReasonLength = 500;

    private readonly IUnitOfWork _uow;
    private readonly ITenantRepository _tenants;
    private readonly ITenantClosureRepository _closures;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IAccountingSponsorshipRepository _sponsorships;
    private readonly DirectSubscriptionNonRenewalService _direct;
    private readonly IClosureReauthenticationVerifier _reauthentication;
    private readonly AccountingSubscriptionService? _accounting;
    private readonly IAccountingFirmCapacityGuard? _firms;
    private readonly TenantClosureNotificationService? _notifications;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly ILogger<TenantClosureService> _logger;
    private readonly TenantClosureStateCache? _stateCache;
    private readonly ITenantUserRepository? _members;
    private readonly ITenantBillingRepository? _directBilling;
    private readonly IAccountingSubscriptionRepository? _accountingSubscriptions;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, matching the step keys used
    /// here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public TenantClosureService(
        IUnitOfWork uow,
        ITenantRepository tenants,
        ITenantClosureRepository closures,
        IAccountingRelationshipRepository relationships,
        IAccountingSponsorshipRepository sponsorships,
        DirectSubscriptionNonRenewalService direct,
        IClosureReauthenticationVerifier reauthentication,
        AccountingSubscriptionService? accounting = null,
        IAccountingFirmCapacityGuard? firms = null,
        TenantClosureNotificationService? notifications = null,
        Func<DateTimeOffset>? utcNow = null,
        ILogger<TenantClosureService>? logger = null,
        TenantClosureStateCache? stateCache = null,
        ITenantUserRepository? members = null,
        ITenantBillingRepository? directBilling = null,
        IAccountingSubscriptionRepository? accountingSubscriptions = null)
    {
        _uow = uow;
        _tenants = tenants;
        _closures = closures;
        _relationships = relationships;
        _sponsorships = sponsorships;
        _direct = direct;
        _reauthentication = reauthentication;
        _accounting = accounting;
        _firms = firms;
        _notifications = notifications;
        // The clock can be injected so that windows and reminders can be tested at fixed times.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _logger = logger ?? NullLogger<TenantClosureService>.Instance;
        _stateCache = stateCache;
        _members = members;
        _directBilling = directBilling;
        _accountingSubscriptions = accountingSubscriptions;
    }

    /// <summary>
    /// Impacto del cierre solicitado por el owner: miembros, clientes con relación activa y
    /// firmas que le llevan la contabilidad, más el final de cada suscripción y el plazo de
    /// reactivación.
    /// </summary>
    public async Task<TenantClosureImpact> GetImpactAsync(string tenantId, string actorUserId, CancellationToken ct)
    {
        await RequireOwnerAsync(tenantId, actorUserId, ct);
        var now = _utcNow();
        // Reports 0 members when no member repository is configured.
        var members = _members is null ? 0 : (await _members.ListByTenantWithUserAsync(tenantId, ct)).Count;
        var portfolio = await _relationships.ListPortfolioForActorAsync(tenantId, actorUserId, ct);
        var clients = portfolio.Count(r => r.Status == AccountingRelationshipStatus.Active);
        var firms = (await _relationships.ListActiveForClientAsync(tenantId, ct)).Count;

        DateTimeOffset? directEnds = null;
        if (_directBilling is not null)
        {
            var direct = await _directBilling.GetSubscriptionStateAsync(tenantId, ct);
            // Only an "active" direct subscription with a period end still in the future is
            // reported. A period end that has already passed leaves the value null.
            if (direct is { Status: "active", CurrentPeriodEndUtc: { } directEnd } && directEnd > now.UtcDateTime)
                directEnds = new DateTimeOffset(DateTime.SpecifyKind(directEnd, DateTimeKind.Utc));
        }
        DateTimeOffset? accountingEnds = null;
        if (_accountingSubscriptions is not null)
        {
            var subscription = await _accountingSubscriptions.GetAsync(tenantId, ct);
            // Accounting also counts trialing and past_due, but only when a Stripe subscription id
            // exists.
            if (subscription is { StripeSubscriptionId: not null, Status: "active" or "trialing" or "past_due", CurrentPeriodEndUtc: { } accountingEnd }
                && accountingEnd > now.UtcDateTime)
                accountingEnds = new DateTimeOffset(DateTime.SpecifyKind(accountingEnd, DateTimeKind.Utc));
        }
        // The deadline is computed from now. The real one is set when the closure opens, so it can
        // be a little later.
        return new TenantClosureImpact(members, clients, firms, directEnds, accountingEnds, now + TenantClosurePolicy.DefaultReactivationWindow);
    }

    public Task<TenantClosureState> GetStateAsync(string tenantId, CancellationToken ct)
        => _closures.GetStateAsync(tenantId, ct);

    public Task<TenantClosure?> GetOpenAsync(string tenantId, CancellationToken ct)
        => _closures.GetOpenAsync(tenantId, ct);

    /// <summary>
    /// Pide un recordatorio por cada cierre abierto que entre en su ventana —14 y 3 días
    /// antes de que venza el plazo de reactivación— y todavía no se le haya mandado. Se marca
    /// en el snapshot ANTES de entregar: si el aviso falla no se reintenta en bucle, y un cierre
    /// avisado quince veces por mails caídos es peor que uno que avisa una sola vez, tarde.
    /// <c>null</c> en el paso marca que aún no toca; <c>true</c>, el aviso ya dado; <c>false</c>,
    /// el que se saltó.
    /// </summary>
    public async Task<int> SendDueRemindersAsync(int limit, CancellationToken ct)
    {
        if (_notifications is null) return 0;
        var now = _utcNow();
        var sent = 0;

        // The search window is the largest reminder day, so every open closure that could need any
        // reminder is loaded. The limit is clamped to 1..500.
        var open = await _closures.ListOpenEndingWithinAsync(
            now, TimeSpan.FromDays(TenantClosurePolicy.ReminderDaysBeforeDeadline.Max()), Math.Clamp(limit, 1, 500), ct);

        foreach (var closure in open)
        {
            // Rounds up, so any part of a day counts as a whole one. With 13.2 days left this
            // gives 14 and the 14-day reminder is due. With 2.1 days left it gives 3.
            var daysLeft = (int)Math.Ceiling((closure.ReactivateUntilUtc - now).TotalDays);
            // De mayor a menor: un cierre acabado de pedir no recibe los dos avisos juntos.
            foreach (var (threshold, key, already) in new (int, string, bool?)[]
            {
                (14, "reminder14Sent", closure.Steps.Reminder14Sent),
                (3, "reminder3Sent", closure.Steps.Reminder3Sent),
            })
            {
                // A non-null step means the reminder was already given (true) or skipped (false).
                // A daysLeft above the threshold means its window has not opened yet.
                if (already is not null || daysLeft > threshold) continue;

                // Si es el de 14 días y ya entró la ventana de 3, entregarlo sería doble aviso.
                if (threshold == 14 && daysLeft <= 3)
                {
                    await SetStepAsync(closure.Id, key, false, ct);
                    continue;
                }

                // The step is committed before delivery, so a crash after this point never resends
                // the reminder.
                _uow.Begin();
                bool won;
                try
                {
                    // Delivery depends on this call winning the step. A concurrent sweep that
                    // finds the step already set gets false and sends nothing, so each reminder
                    // goes out at most once.
                    won = await _closures.TrySetStepAsync(closure.Id, key, "true", ct);
                    _uow.Commit();
                }
                catch { _uow.Rollback(); throw; }

                if (won)
                {
                    // The reminder is sent after its step committed as true. If delivery throws,
                    // the step stays true and this reminder is not sent again.
                    await _notifications.NotifyReminderAsync(
                        closure.TenantId, await IsFirmAsync(closure.TenantId, ct),
                        closure.ReactivateUntilUtc, daysLeft, ct);
                    sent++;
                }
            }
        }
        return sent;
    }

    /// <summary>
    /// Cierra la cuenta. El owner debe re-autenticarse (comprobación de un solo uso).
    /// Encadena los pasos y devuelve el snapshot con el resultado de cada uno.
    /// </summary>
    public async Task<TenantClosure> RequestAsync(
        string tenantId, string actorUserId, string? reason, string? reauthToken, CancellationToken ct)
    {
        await RequireOwnerAsync(tenantId, actorUserId, ct);

        if (string.IsNullOrWhiteSpace(reauthToken) || !await _reauthentication.VerifyAndConsumeAsync(actorUserId, reauthToken, ct))
            throw new UnauthorizedAccessException("Re-authentication is required to close an account.");

        var now = _utcNow();
        // Trims, then keeps at most 500 characters. A 620-character reason is stored as its first
        // 500. A blank or whitespace-only reason is stored as null.
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()[..Math.Min(reason.Trim().Length, MaxReasonLength)];

        _uow.Begin();
        TenantClosure? opened;
        try
        {
            // A null result is read below as meaning an open closure already exists for the
            // tenant.
            opened = await _closures.TryOpenAsync(tenantId, actorUserId, normalizedReason,
                nowUtc: now, reactivateUntilUtc: now + TenantClosurePolicy.DefaultReactivationWindow, ct);
            _uow.Commit();
        }
        catch { _uow.Rollback(); throw; }

        // Invalida el estado de cierre en caché para que el cambio se vea enseguida.
        _stateCache?.Invalidate(tenantId);

        // Un cierre ya abierto no se reescribe: se retoman sus pasos pendientes. Si la fila
        // ya no está abierta, sube el conflicto.
        var closure = opened ?? await _closures.GetOpenAsync(tenantId, ct)
            ?? throw new TenantClosureConflictException("This account is already closed.");

        // A closure that was already open resumes here with whatever steps are still null.
        return await RunStepsAsync(closure, actorUserId, ct);
    }

    /// <summary>Reactiva: solo dentro de la ventana, y solo un owner.</summary>
    public async Task ReactivateAsync(string tenantId, string actorUserId, CancellationToken ct)
    {
        await RequireOwnerAsync(tenantId, actorUserId, ct);

        var closure = await _closures.GetOpenAsync(tenantId, ct)
            ?? throw new TenantClosureConflictException("This account is not closed.");

        var now = _utcNow();
        // The deadline instant itself is still inside the window, because the check is strictly
        // greater than.
        if (now > closure.ReactivateUntilUtc)
            throw new TenantClosureConflictException("The reactivation window has ended.");

        // Se deshace la no renovación que el propio cierre programó: dejarla puesta dejaría
        // sin renovar una cuenta que vuelve a estar viva.
        if (closure.Steps.DirectBilling == "scheduled")
            await _direct.ResumeAsync(tenantId, ct);
        // Solo si se programó, y antes de tocar el estado: si falla, el cierre sigue abierto.
        if (closure.Steps.AccountingBilling == "scheduled" && _accounting is not null)
            await _accounting.ResumeRenewalAsync(actorUserId, tenantId, ct);

        _uow.Begin();
        bool reactivated;
        try
        {
            // False means another caller already reactivated the closure or the closure is no
            // longer open. Subscriptions resumed above stay resumed in that case.
            reactivated = await _closures.TryReactivateAsync(closure.Id, tenantId, actorUserId, now, ct);
            _uow.Commit();
        }
        catch { _uow.Rollback(); throw; }

        // Invalida el estado de cierre en caché para que la cuenta vuelva a entrar enseguida.
        _stateCache?.Invalidate(tenantId);

        // The cache was already invalidated, so the state is reread even when this throws.
        if (!reactivated)
            throw new TenantClosureConflictException("The account could not be reactivated (the window ended or it was already reactivated).");

        // Avisa de la reactivación.
        if (_notifications is not null)
            await _notifications.NotifyReactivatedAsync(tenantId, await IsFirmAsync(tenantId, ct), ct);
    }

    /// <summary>
    /// Da por firmes los cierres cuya ventana de reactivación ha vencido y devuelve cuántos.
    /// </summary>
    public async Task<int> FinalizeExpiredAsync(int limit, CancellationToken ct)
    {
        var finalized = 0;
        // The clock is read once for the query. Each finalization rereads it for its own
        // timestamp. A limit of 0 becomes 1 and 9999 becomes 500.
        foreach (var closure in await _closures.ListExpiredOpenAsync(_utcNow(), Math.Clamp(limit, 1, 500), ct))
        {
            try
            {
                // Completa los pasos pendientes antes de dar el cierre por firme.
                if (!closure.Steps.IsComplete)
                    await RunStepsAsync(closure, closure.RequestedByUserId, ct);

                _uow.Begin();
                try
                {
                    // False means the row was not finalized here, so it is neither counted nor
                    // invalidated.
                    if (await _closures.TryFinalizeAsync(closure.Id, closure.TenantId, _utcNow(), ct))
                    {
                        finalized++;
                        // Invalida el estado de cierre en caché para que el cierre firme se vea enseguida.
                        _stateCache?.Invalidate(closure.TenantId);
                    }
                    _uow.Commit();
                }
                catch { _uow.Rollback(); throw; }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Uno que falle no para el barrido de los demás: seguirá vencido y se
                // reintentará en el siguiente, con los pasos ya hechos en su snapshot.
                _logger?.LogError(ex, "Could not finalize the closure {ClosureId} of tenant {TenantId}.", closure.Id, closure.TenantId);
            }
        }
        return finalized;
    }

    // --- encadenado de pasos --------------------------------------------------------------

    /// <summary>
    /// Ejecuta cada paso que aún no figure como hecho en el snapshot. Se puede repetir: un
    /// reintento sobre la misma fila no vuelve a escribirle el mensaje a quien ya lo tiene.
    /// </summary>
    private async Task<TenantClosure> RunStepsAsync(TenantClosure closure, string actorUserId, CancellationToken ct)
    {
        var tenantId = closure.TenantId;
        var steps = closure.Steps;

        // (1) + (2) Stripe. Si falla, el cierre SE DETIENE: la excepción deja el cierre
        // abierto y pendiente; el reintento retoma por aquí mismo.
        if (steps.DirectBilling is null)
        {
            var direct = await _direct.ScheduleAsync(tenantId, ct);
            // Any status other than scheduled or already is stored as "none". That is still
            // non-null, so the step is treated as done and never retried.
            var mark = direct.Status switch
            {
                DirectSubscriptionNonRenewalStatus.Scheduled => "scheduled",
                DirectSubscriptionNonRenewalStatus.AlreadyScheduled => "already",
                _ => "none",
            };
            // Each Stripe step is committed on its own as soon as it finishes. If the accounting
            // step then throws, a retry skips the direct step and starts at the accounting one.
            await SetStepAsync(closure.Id, "directBilling", mark, ct);
        }
        if (steps.AccountingBilling is null)
        {
            var outcome = _accounting is not null
                ? await _accounting.TryScheduleCancellationAsync(actorUserId, tenantId, ct)
                : AccountingCancellationOutcome.NoLiveSubscription;
            var mark = outcome switch
            {
                AccountingCancellationOutcome.Scheduled => "scheduled",
                AccountingCancellationOutcome.AlreadyScheduled => "already",
                _ => "none",
            };
            await SetStepAsync(closure.Id, "accountingBilling", mark, ct);
        }

        // (3) Relaciones contables — solo una vez, antes de avisar.
        if (steps.EndedRelationshipIds is null)
            await EndRelationshipsAsync(closure, actorUserId, ct);
        // Reloaded because EndRelationshipsAsync writes FirmClientTenantIds to the row, not to the
        // in-memory closure. The old snapshot is kept only if the row is no longer open.
        var refreshed = await _closures.GetOpenAsync(tenantId, ct);
        var current = refreshed ?? closure;

        if (current.Steps.Notified is null)
        // (4) Notificaciones, con la lista ya fijada en el mismo snapshot que acaba de escribirse.
        {
            if (_notifications is not null)
            {
                var firm = await IsFirmAsync(tenantId, ct);
                await _notifications.NotifyClosedAsync(tenantId, firm, current.ReactivateUntilUtc, ct);

                // A null list sends no client notices.
                foreach (var clientTenant in current.Steps.FirmClientTenantIds ?? [])
                    await _notifications.NotifyClientOfClosedFirmAsync(clientTenant, tenantId, ct);
            }
            // Marked only after all notices were sent. A failure before this leaves Notified null,
            // so this step runs again on retry.
            await SetStepAsync(closure.Id, "notified", true, ct);
        }

        // Returns the latest row. If the row is no longer open, the closure passed in is returned
        // instead.
        return await _closures.GetOpenAsync(tenantId, ct) ?? closure;
    }

    /// <summary>
    /// Corta en una sola transacción las relaciones contables de la cuenta que se cierra,
    /// sean como cliente o como firma:
    ///   - activas      → revocadas;
    ///   - pendientes   → rejected.
    /// 
    /// A cada relación cortada se le da por terminado el patrocinio abierto en el mismo instante.
    /// </summary>
    private async Task EndRelationshipsAsync(TenantClosure closure, string actorUserId, CancellationToken ct)
    {
        var tenantId = closure.TenantId;
        var now = _utcNow();
        var ended = new List<string>();
        // Los clientes que se quedan sin firma por este cierre, para avisarles después.
        var clientTenants = new List<string>();

        _uow.Begin();
        try
        {
            // Only relationships where this tenant is the firm record the client tenant. Those
            // clients are the ones told that their firm closed.
            void Note(AccountingRelationship relationship)
            {
                ended.Add(relationship.Id);
                clientTenants.Add(relationship.ClientTenantId);
            }

            foreach (var relationship in await _relationships.ListPortfolioForActorAsync(tenantId, actorUserId, ct))
                if (await EndOneAsync(relationship, now, ct)) Note(relationship);

            // Las activas en que esta cuenta es el cliente.
            foreach (var relationship in await _relationships.ListActiveForClientAsync(tenantId, ct))
                if (await EndOneAsync(relationship, now, ct)) ended.Add(relationship.Id);

            // Y las pendientes de aprobar por el actor en que esta cuenta es el cliente.
            foreach (var relationship in await _relationships.ListPendingForApproverAsync(actorUserId, ct))
            {
                // The approver list can include relationships of other tenants. Only those where
                // this tenant is the client are ended.
                if (relationship.ClientTenantId != tenantId) continue;
                if (await EndOneAsync(relationship, now, ct)) ended.Add(relationship.Id);
            }

            // Distinct, so a client with several ended relationships is notified once.
            var clientTenantsJson = JsonSerializer.Serialize(clientTenants.Distinct().ToList(), Json);
            // Both lists are written in the same transaction as the relationship changes. A
            // failure leaves EndedRelationshipIds null, so the whole step runs again.
            await _closures.TrySetStepAsync(closure.Id, "firmClientTenantIds", clientTenantsJson, ct);

            var json = JsonSerializer.Serialize(ended.Distinct().ToList(), Json);
            await _closures.TrySetStepAsync(closure.Id, "endedRelationshipIds", json, ct);
            _uow.Commit();
        }
        catch { _uow.Rollback(); throw; }
    }

    private async Task<bool> EndOneAsync(AccountingRelationship relationship, DateTimeOffset now, CancellationToken ct)
    {
        // Statuses other than Pending and Active are left alone. Their sponsorships are not
        // touched and they are not reported as ended.
        var changed = relationship.Status switch
        {
            AccountingRelationshipStatus.Pending =>
                await _relationships.TryTransitionFromPendingAsync(relationship.Id, AccountingRelationshipStatus.Rejected, ct),
            AccountingRelationshipStatus.Active =>
                await _relationships.TryRevokeActiveAsync(relationship.Id, relationship.ClientTenantId, ct),
            _ => false,
        };

        // The sponsorship ends only for a relationship this call changed, at the same instant as
        // every other one in this closure.
        if (changed)
            await _sponsorships.EndOpenForRelationshipAsync(relationship.Id, now, ct);

        return changed;
    }

    /// <summary>
    /// A tenant counts as a firm when EnsureRegisteredAsync completes. Any failure except
    /// cancellation, or a missing guard, makes it a non-firm, so the notice is still sent.
    /// </summary>
    private async Task<bool> IsFirmAsync(string tenantId, CancellationToken ct)
    {
        if (_firms is null) return false;
        try
        {
            await _firms.EnsureRegisteredAsync(tenantId, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
    }

    /// <summary>
    /// The value is stored as JSON. true becomes true and a string becomes a quoted string, for
    /// example "scheduled".
    /// </summary>
    private async Task SetStepAsync<T>(Guid closureId, string key, T value, CancellationToken ct)
    {
        _uow.Begin();
        try
        {
            await _closures.TrySetStepAsync(closureId, key, JsonSerializer.Serialize(value, Json), ct);
            _uow.Commit();
        }
        catch { _uow.Rollback(); throw; }
    }

    private async Task RequireOwnerAsync(string tenantId, string actorUserId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(tenantId, actorUserId, ct);
        // superowner has the same rights as owner here.
        if (role is not (TenantUserRole.owner or TenantUserRole.superowner))
            throw new UnauthorizedAccessException("Only an owner of the entity can close or reactivate its account.");
    }
}
