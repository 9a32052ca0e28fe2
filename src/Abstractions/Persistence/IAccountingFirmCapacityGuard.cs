namespace PririVel.Abstractions.Persistence;

/// <summary>
/// Gate SERVER-SIDE aplicado onde a entrada acontece (decisão 8) —
/// padrão <c>EnsurePrepaidAllowanceAsync</c>. A UI é só cortesia.
/// </summary>
public interface IAccountingFirmCapacityGuard
{
    /// <summary>Garante a linha de capacidade (round-robin + cap aplicados). Idempotente.</summary>
    Task EnsureRegisteredAsync(string accountingTenantId, CancellationToken ct);

    /// <summary>
    /// Backstop de entitlement: bloqueia a ativação de um cliente além do cap
    /// do plano (<c>client_limit + acceptance_limit</c>). A contagem usa os
    /// veredictos persistidos do motor canónico.
    /// </summary>
    Task EnsureCanActivateClientAsync(string accountingTenantId, CancellationToken ct);
}
