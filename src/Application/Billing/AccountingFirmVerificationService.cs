/*
 * Lets an owner or administrator of an accounting tenant read the firm's current verification and
 * submit a claimed member number. Both public methods check the actor's role through the tenant
 * repository before touching the verification repository. The request path wraps the repository
 * write in a unit of work, which is committed on success and rolled back on any exception before
 * that exception is rethrown. Repository results are flattened into a view record, and a missing
 * verification appears as status "None".
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Billing;

public sealed record AccountingFirmVerificationView(
    string Status,
    string? ClaimedMemberNumber,
    DateTimeOffset? DecidedUtc);

public class AccountingFirmVerificationService(
    ITenantRepository tenants,
    IAccountingFirmVerificationRepository verifications,
    IUnitOfWork uow)
{
    /// <summary>
    /// The limit applies to the trimmed length, so a value with 40 characters plus surrounding
    /// spaces passes and 41 trimmed characters fail.
    /// </summary>
    public const int MaxMemberNumberLength = 40;

    private readonly ITenantRepository _tenants = tenants;
    private readonly IAccountingFirmVerificationRepository _verifications = verifications;
    private readonly IUnitOfWork _uow = uow;

    public virtual async Task<AccountingFirmVerificationView> GetAsync(
        string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);
        return ToView(await _verifications.GetCurrentAsync(accountingTenantId, ct));
    }

    // Submits (or re-submits) the firm's claimed member number.
    public virtual async Task<AccountingFirmVerificationView> RequestAsync(
        string actorUserId, string accountingTenantId,
        string? claimedMemberNumber, CancellationToken ct)
    {
        await RequireAdministratorAsync(actorUserId, accountingTenantId, ct);

        // A null number skips this check and is passed to the repository unchanged. A non-null
        // value is measured trimmed but forwarded untrimmed. The check runs before Begin, so a
        // rejected number never opens a unit of work.
        if (claimedMemberNumber is not null && claimedMemberNumber.Trim().Length > MaxMemberNumberLength)
            throw new ArgumentException("O número de membro é demasiado longo.");

        _uow.Begin();
        try
        {
            var result = await _verifications.EnsureRequestedAsync(
                accountingTenantId, actorUserId, claimedMemberNumber, ct);
            _uow.Commit();
            return ToView(result);
        }
        catch
        {
            // The rollback also runs on cancellation or validation errors raised by the
            // repository, and the bare throw keeps the original stack trace.
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>
    /// A null verification maps to "None" with no number or decision time. Otherwise the status
    /// enum's name becomes the text.
    /// </summary>
    internal static AccountingFirmVerificationView ToView(AccountingFirmVerification? v)
        => v is null
            ? new AccountingFirmVerificationView("None", null, null)
            : new AccountingFirmVerificationView(
                v.Status.ToString(), v.ClaimedMemberNumber, v.DecidedUtc);

    private async Task RequireAdministratorAsync(string actorUserId, string accountingTenantId, CancellationToken ct)
    {
        var role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        // Any role other than owner or admin fails this pattern and throws, so reads are
        // restricted as tightly as writes.
        if (role is not (TenantUserRole.owner or TenantUserRole.admin))
            throw new UnauthorizedAccessException(
                "Only an accounting tenant owner or administrator can manage the firm verification.");
    }
}
