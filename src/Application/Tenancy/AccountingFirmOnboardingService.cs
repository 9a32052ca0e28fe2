using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Common.Text;
using PririVel.Domain.Identity;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Create the accounting firm of an account that belongs to none, under an
/// account lock plus the platform's single NIF invariant, and seed the firm's
/// monthly free allowance in the same transaction.
/// </summary>
public sealed class AccountingFirmOnboardingService
{
    /// <summary>
    /// Upper bound shared by the firm name and the user name; the minimum of 2 is inline.
    /// </summary>
    private const int MaxNameLength = 120;

    private readonly IUnitOfWork _uow;
    private readonly IUserRepository _users;
    private readonly ITenantRepository _tenants;
    private readonly IAccountingFirmRepository _firms;
    private readonly AccountingFirmEntitlementService _entitlement;

    public AccountingFirmOnboardingService(
        IUnitOfWork uow,
        IUserRepository users,
        ITenantRepository tenants,
        IAccountingFirmRepository firms,
        AccountingFirmEntitlementService entitlement)
    {
        _uow = uow;
        _users = users;
        _tenants = tenants;
        _firms = firms;
        _entitlement = entitlement;
    }

    public Task<IReadOnlyList<AccountingFirmMembership>> ListFirmsAsync(string userId, CancellationToken ct)
        => _firms.ListForMemberAsync(userId, ct);

    public async Task<AccountingFirmOnboardingResult> CreateFirstFirmAsync(
        string userId,
        AccountingFirmOnboardingRequest request,
        DateTime utcNow,
        CancellationToken ct)
    {
        // Input is validated before the transaction starts, so bad input never takes the account
        // lock.
        var firmName = (request.FirmName ?? string.Empty).Trim();
        if (firmName.Length is < 2 or > MaxNameLength)
        {
            throw Invalid("The firm name must have between 2 and 120 characters.");
        }

        // A blank value is accepted when the account already has a name.
        var userName = string.IsNullOrWhiteSpace(request.UserName) ? null : request.UserName.Trim();
        if (userName is { Length: < 2 or > MaxNameLength })
        {
            throw Invalid("The user name must have between 2 and 120 characters.");
        }

        // Normalized outside the transaction as well; the normalized form is the one stored and
        // compared.
        var nif = NormalizeNif(request.Nif, request.EntityType);

        _uow.Begin();
        try
        {
            // Serializes the whole account: two requests that both observe
            // "no firm" cannot then create two firms.
            await _firms.LockUserOnboardingAsync(userId, ct);

            // Disabled or unconfirmed accounts are rejected only after the lock, so the check sees
            // a serialized state.
            AppUser? user = await _users.GetByIdAsync(userId, ct);
            if (user is null || user.DisabledUtc.HasValue || user.EmailConfirmedUtc is null)
            {
                throw new AccountingOnboardingException(
                    AccountingOnboardingErrorCode.AccountNotEligible,
                    "The account cannot create an accounting firm.");
            }

            // Idempotent retry: the call succeeds again only if the account's existing firm is the
            // one it created and its NIF matches. A membership in any other firm is refused.
            IReadOnlyList<AccountingFirmMembership> existing = await _firms.ListForMemberAsync(userId, ct);
            if (existing.Count > 0)
            {
                // Recognized as the same request if the caller retries:
                // the firm is the account's creator record with the same NIF.
                var created = await _firms.GetCreatedByUserAsync(userId, ct);
                AccountingFirmMembership? mine = created is null
                    ? null
                    : existing.FirstOrDefault(m => m.TenantId == created.TenantId);
                if (mine is not null && string.Equals(mine.Nif, nif, StringComparison.Ordinal))
                {
                    // Nothing was written, but the rollback still closes the transaction that
                    // Begin opened.
                    _uow.Rollback();
                    // On a replay ProfileCompleted is reported false even if the first call set
                    // the name.
                    return new AccountingFirmOnboardingResult(mine.TenantId, Created: false, ProfileCompleted: false);
                }

                throw new AccountingOnboardingException(
                    AccountingOnboardingErrorCode.AlreadyHasFirm,
                    "The user already belongs to an accounting firm.");
            }

            var profileCompleted = false;
            // An existing account name is never overwritten; the supplied user name is used only
            // to fill a blank one.
            if (string.IsNullOrWhiteSpace(user.Name))
            {
                if (userName is null)
                {
                    throw Invalid("The user name is required to complete the profile.");
                }

                await _users.UpdateNameAsync(userId, userName, ct);
                profileCompleted = true;
            }

            // The single cross-creation invariant: the same EXISTS probe as
            // client onboarding.
            if (await _tenants.ExistsByNifAsync(nif, excludeTenantId: null, ct))
            {
                throw Unavailable();
            }

            var tenant = new Tenant
            {
                Id = Guid.NewGuid().ToString(),
                Name = firmName,
                EntityType = request.EntityType,
                Nif = nif,
            };

            await _tenants.CreateAsync(tenant, ct);
            // Owner writes the membership directly, without the invitation path.
            await _tenants.AddUserAsync(tenant.Id, userId, TenantUserRole.owner, ct);
            await _firms.CreateAsync(
                new AccountingFirmProfile(tenant.Id, userId, Origin: "onboarding", CreatedUtc: DateTimeOffset.UtcNow),
                ct);

            // Same transaction as the firm: the account is never observable as
            // firm-owning without its safety allowance.
            await _entitlement.EnsureMonthlyFreeCapacityAsync(tenant.Id, utcNow, ct);

            _uow.Commit();
            return new AccountingFirmOnboardingResult(tenant.Id, Created: true, ProfileCompleted: profileCompleted);
        }
        catch (TenantNifConflictException)
        {
            // Same storage APIs as the client flow; the concurrency edge is
            // mapped to exactly the same typed code, never to a 500.
            _uow.Rollback();
            throw Unavailable();
        }
        catch
        {
            // Any other failure undoes the name update and every insert before rethrowing.
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Company NIFs go through the company-like rules and self-employed NIFs through the
    /// singular-person rules; any other entity type is rejected.
    /// </summary>
    private static string NormalizeNif(string nif, TenantEntityType entityType)
    {
        var normalized = NifNormalizer.Normalize(nif ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw Invalid("A valid NIF is required.");
        }

        try
        {
            // The same kind rules as the client onboarding; the selected entity
            // type selects the kind.
            return entityType switch
            {
                TenantEntityType.Company => PortugueseNifTypeValidator.NormalizeCompanyLikeNif(normalized),
                TenantEntityType.SelfEmployed => PortugueseNifTypeValidator.NormalizePersonSingularNif(normalized),
                _ => throw Invalid("Unsupported entity type."),
            };
        }
        catch (InvalidOperationException)
        {
            throw Invalid("A valid NIF is required.");
        }
    }

    private static AccountingOnboardingException Invalid(string message)
        => new(AccountingOnboardingErrorCode.InvalidFirmData, message);

    private static AccountingOnboardingException Unavailable()
        => new(
            AccountingOnboardingErrorCode.NifUnavailable,
            "The NIF cannot be used for a new accounting firm.");
}
