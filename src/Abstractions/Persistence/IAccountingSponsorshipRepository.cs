using PririVel.Domain.Tenancy;

namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Apoyo temporal e inmediato (migracion 0069): segundo plano independiente del
/// mandato permanente. Concede un cupo OPERATIVO EXTRA para alta masiva/consultas grandes;
/// jamas alza la SALUD del cliente (el asistente de regularizacion sigue bloqueado para el
/// patrocinador). Inmediato a partir de Pendiente marcado activo y tiempo agotado: sin
/// aceptacion del cliente. El cliente puede RECHAZAR (P0): si queda
/// pending_client_acknowledgement tras la expiracion, la ventana de los gastos ingresa de veras
/// en la primera lectura de estado (la UI jamas marca nada). El tenant siempre sale del
/// JWT/contexto.
/// </summary>
public interface IAccountingSponsorshipRepository
{
    /// <summary>
    /// Creation writes the initial requested or pending state; approval, expiry and withdrawal then
    /// go only through the atomic Try methods below.
    /// </summary>
    Task CreateAsync(AccountingSponsorship sponsorship, CancellationToken ct);

    /// <summary>
    /// Returns null for a sponsorship owned by another client tenant, so callers cannot tell that
    /// case apart from a missing id.
    /// </summary>
    Task<AccountingSponsorship?> GetByIdForClientAsync(string sponsorshipId, string clientTenantId,
        CancellationToken ct);

    /// <summary>
    /// Solicitudes dirigidas a un usuario concreto de la firma (payer_user_id = user) y su propio
    /// borrador personal en un unico plano. La BD contiene la matriz del rol del payer.
    /// </summary>
    Task<IReadOnlyList<AccountingSponsorship>> ListRequestedForApproverAsync(string userId, CancellationToken ct);

    /// <summary>
    /// Segundo plano condicionado: activo + ventana containing(now, 24 horas) (watershed de
    /// expiracion aplicado), para el gate de aportacion MANDATO+apoyo.
    /// </summary>
    Task<IReadOnlyList<AccountingSponsorship>> ListPotentiallyEffectiveForClientAsync(
        string clientTenantId, DateTimeOffset now, CancellationToken ct);

    /// <summary>
    /// Transicion atomica desde pending_payer_approval. El estado inmediato escribe la ventana
    /// (el rango de 24 horas en la BD) DENTRO del UPDATE, en el instante de la BD: una segunda
    /// aprobacion (idempotente o no) no desplaza la ventana ya concedida, y la decision nunca
    /// parte de una comparacion ciega con now().
    /// </summary>
    Task<bool> TryApproveAsync(string sponsorshipId, string approvedByUserId,
        AccountingSponsorshipStatus status, DateTimeOffset? scheduledForUtc, CancellationToken ct);

    /// <summary>
    /// Returns false when no row changed, for example because the sponsorship was already ended;
    /// callers treat that as a lost race, not an error.
    /// </summary>
    Task<bool> TryEndAsync(string sponsorshipId, DateTimeOffset endedUtc, CancellationToken ct);

    /// <summary>
    /// P0: el CLIENTE rechaza el apoyo inmediato pendiente de su
    /// confirmacion. Gate atomico (status = pending_client_acknowledgement + expires_at cumplido),
    /// sin fusibles: el apoyo ya expiro y arranca la ventana de los gastos; el arranque
    /// del siguiente estado (tiempo agotado) no devuelve el apoyo. Withdrawn = sin huella.
    /// </summary>
    public Task<bool> TryRejectAsync(string sponsorshipId, string clientTenantId, string decidedByUserId,
        DateTimeOffset utc, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement TryRejectAsync.");

    /// <summary>
    /// P0: el apoyador ANULA su apoyo: requested o pending_payer_approval -> withdrawn
    /// (sin huella: no se publica en outbox). Gate coarse relacion Y payer_user_id =
    /// usuario Y mes = el del proposed_for (un apoyo requested de otro mes no es lo que se
    /// ve); 0 filas = 404. Un pending_client_acknowledgement (a partir de que el cliente
    /// recorta las capacidades de la relacion) y cualquier estado posterior ya no son
    /// anulables.
    /// </summary>
    public Task<bool> TryWithdrawForRelationshipAsync(string accountingRelationshipId,
        string accountingTenantId, string decidedByUserId, DateTimeOffset utc, CancellationToken ct)
        => throw new NotSupportedException($"{GetType().Name} does not implement TryWithdrawForRelationshipAsync.");

    /// <summary>
    /// Superlimite (0069): el cliente pisa el estado vencido, perezoso en el siguiente
    /// GET de firmas que lo lea. Suelo P0: la RECEPCION por el cliente de uno con expires_at atrasado
    /// (sin ninguna interaccion previa de aprobador/operador) materializa por el watershed
    /// ACTIVO (su ventana). Debil: mientras queda algun apoyo NO terminal cuya expires_at es
    /// anterior al cutoff de la recepcion. Con el status dentro del WHERE del UPDATE (status en
    /// FOR UPDATE): el stale se vuelve NO-OP. No animar: solo GET de ESTA firma
    /// Y ESTE cliente. No-escritores: la inmediata pendiente de APROBADOR;
    /// solicitada caducada;
    /// gracia post-cancelacion 200; los estados pendiente-de-cliente recasan en el siguiente GET.
    /// </summary>
    public Task ExpireStaleForClientAsync(string clientTenantId, DateTimeOffset cutoffUtc,
        DateTimeOffset utc, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement ExpireStaleForClientAsync.");

    /// <summary>
    /// Apoyos ABIERTOS del cliente para el gate Y capacidades:
    /// requested/pending_payer_approval/pending_client_acknowledgement (todavia
    /// NO effective; el apoyo pendiente de confirmacion se muestra tambien) con
    /// expires_at vigente y proposed_for del mes ACTUAL. El payer_user_id que viaja es el
    /// propietario del borrador visible; activated_by_user_id solo se usa en effective y no
    /// guarda un interlocutor. UI solo pintura; el consumo contable va por el pool global.
    /// effective sigue el watershed de expiracion (activo & now()<ventana), sin vigente inventado.
    /// </summary>
    public Task<IReadOnlyList<AccountingSponsorship>> ListOpenForClientAsync(string clientTenantId,
        DateTimeOffset nowUtc, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement ListOpenForClientAsync.");

    /// <summary>
    /// El UNICO apoyo effective de la relacion (0069, indice unico): activo & now() dentro de la
    /// ventana; null si no lo hay. Con el status dentro del WHERE del UPDATE (status
    /// en FOR UPDATE): otra escritura de la misma relacion no puede cruzar la ventana a mitad.
    /// </summary>
    public Task<AccountingSponsorship?> GetOpenForRelationshipAsync(string accountingRelationshipId,
        string accountingTenantId, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement GetOpenForRelationshipAsync.");

    /// <summary>
    /// Cupo mensual del apoyo (0069: el cap dejo de ser estructural): pendientes (solicitado/
    /// pendiente de aprobador/pendiente de cliente) y activados sin terminal (100 pisa, C).
    /// Cuenta lo POTENCIAL: el watershed de expiracion no lo materializa ninguna escritura
    /// (lo hace ExpireStaleForClientAsync), asi que 0 activos NO significa cupo libre.
    /// </summary>
    public Task<int> CountForRelationshipSinceAsync(string accountingRelationshipId,
        DateTimeOffset sinceUtc, CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement CountForRelationshipSinceAsync.");

    /// <summary>
    /// Cancela (effective/acknowledged → expired) los effective de la relacion, atomico con el
    /// outbox COALESCED (A4): mes efectivo = ((ended_at AT TIME ZONE utc_offset_minutes)::date
    /// date_trunc month)::date del effective > now(); el del final del gasto lo colapsa en
    /// StatementEnded (case depende de un gasto), asi que aqui del evento jamas depende la
    /// materializacion de una ventana. mes efectivo == now(): UPDATE + outbox GLOBAL. Re-evalua effective en el UPDATE (no se
    /// fía del plan); 0 filas = race perdida, no recablea.
    /// </summary>
    public Task EndOpenForRelationshipAsync(string accountingRelationshipId, DateTimeOffset endedUtc,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement EndOpenForRelationshipAsync.");
}
