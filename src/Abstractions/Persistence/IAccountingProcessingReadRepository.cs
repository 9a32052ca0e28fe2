namespace PririVel.Abstractions.Persistence;

/// <summary>Lectura acotada para la UI del despacho: pool disponible y cupo mensual de un cliente.</summary>
public interface IAccountingProcessingReadRepository
{
    /// <summary>
    /// Shows credits the firm can still spend at this instant; consumption is kept per working
    /// tenant and event subject, not in this snapshot.
    /// </summary>
    Task<AccountingProcessingPoolReadModel> GetPoolAsync(string accountingTenantId, CancellationToken ct);

    /// <summary>
    /// Keyed by relationship and UTC month (yyyy-MM); a relationship with no consumption in that
    /// month should show zero consumed against its limit.
    /// </summary>
    Task<AccountingClientAllowanceReadModel> GetAllowanceAsync(string accountingRelationshipId,
        string yearMonth, CancellationToken ct);

    /// <summary>
    /// Cupo y consumo mensual de todos los clientes apoyados por una firma. La firma no ve datos fiscales:
    /// esta query solo expone el límite del apoyo y las ingestas contables descontadas en el mes actual.
    /// </summary>
    public Task<IReadOnlyList<AccountingRelationshipAllowanceUsage>> ListAllowanceUsageForFirmAsync(
        string accountingTenantId,
        string yearMonth,
        CancellationToken ct) =>
        throw new NotSupportedException($"{GetType().Name} does not implement ListAllowanceUsageForFirmAsync.");
}

/// <summary>
/// Foto del pool que paga el despacho en ESTE instante por variante login escopado al tenant
/// de trabajo (decision A): los creditos compartidos valen lo mismo para cualquier miembro del
/// despacho. Los consumos no estan aqui: son N-por-X-para-Y, asi que van acotados por el par
/// (tenant de trabajo Y, sujeto del evento). Es la superficie que el gate y la interceptacion de
/// reproceso del despacho consultan (auditoria 0060), en la misma escala MAYUSCULAS que los
/// consumos.
/// </summary>
public sealed record AccountingProcessingPoolReadModel(
    int RemainingIngestionCredits,
    int RemainingReprocessCredits)
{
    /// <summary>
    /// Ingestas del grant version &gt; 1 vigentes en ESTE instante (coarse <c>now()</c>): el
    /// caducable. Discriminador de gracia para el merge: solo este grado puede pasar de 1 a &lt; 1.
    /// </summary>
    public int ExpiringIngestionCredits { get; init; }

    /// <summary>Primera caducidad vigente del caducable; null si no hay caducable vigente.</summary>
    public DateTime? NextExpiryUtc { get; init; }
}

/// <summary>
/// Foto del cupo mensual de UN cliente en ESTE instante (pivote YearMonth = mes UTC del now de
/// la escritura): el cupo vivo (UNA linea NO caducada por mes, de lo contrario no sabriamos
/// qué grants estan caducados a cada now()) y el consumo del (relacion Y, mes). El va-y-vuelta
/// del grant (decision C) es estructural del modelo (<c>consumed</c> es derivado, no un
/// contador que el revert tenga que desdecir). Pareja de <see cref="AccountingProcessingPoolReadModel"/>.
/// </summary>
public sealed record AccountingClientAllowanceReadModel(
    int IngestionCreditLimit,
    int ConsumedIngestionCredits);

/// <summary>
/// Foto de una relacion y su consumo de ingestas en el mes actual para la vista de gestion de firma.
/// El limite incluye gracias vigentes: siguen siendo cupo ya concedido de esa relacion.
/// </summary>
public sealed record AccountingRelationshipAllowanceUsage(
    string AccountingRelationshipId,
    int IngestionCreditLimit,
    int ConsumedIngestionCredits);
