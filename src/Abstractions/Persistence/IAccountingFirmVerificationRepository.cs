using PririVel.Domain.Platform;

namespace PririVel.Abstractions.Persistence;

public interface IAccountingFirmVerificationRepository
{
    /// <summary>
    /// Returns the current verification, or null if none was ever requested.
    /// </summary>
    Task<AccountingFirmVerification?> GetCurrentAsync(string accountingTenantId, CancellationToken ct);
    Task<bool> IsVerifiedAsync(string accountingTenantId, CancellationToken ct);

    /// <summary>
    /// Self-service: submete o pedido de verificação (estado requested). No-op
    /// se já existir uma verificação aberta (persistida UMA vez — decisão 7).
    /// </summary>
    Task<AccountingFirmVerification> EnsureRequestedAsync(
        string accountingTenantId, string requestedByUserId, string claimedMemberNumber, CancellationToken ct);

    /// <summary>
    /// The Try methods return false when the transition is not allowed from the current state.
    /// </summary>
    Task<bool> TryVerifyAsync(string accountingTenantId, string decidedByUserId, string memberNumber, string evidenceNote, CancellationToken ct);

    Task<bool> TryRejectAsync(string accountingTenantId, string decidedByUserId, string reason, CancellationToken ct);

    Task<bool> TryRevokeAsync(string accountingTenantId, string decidedByUserId, string reason, CancellationToken ct);
}
