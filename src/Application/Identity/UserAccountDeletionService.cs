/*
 * Previews and carries out deletion of a user account. Both paths first require an existing user
 * whose email is not marked deleted, then pass the user's memberships and platform-administrator
 * flag to UserAccountDeletionPolicy.Evaluate. DeleteAsync also requires a re-authentication token
 * accepted by the verifier. It then evaluates the policy again inside a unit of work before
 * erasing, and rolls back on any exception.
 */
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;

namespace PririVel.Application.Identity;

public sealed class UserAccountDeletionService
{
    private readonly IUnitOfWork _uow;
    private readonly IUserAccountDeletionRepository _repository;
    private readonly IUserRepository _users;
    private readonly IClosureReauthenticationVerifier _reauthentication;
    private readonly Func<DateTimeOffset> _utcNow;

    public UserAccountDeletionService(
        IUnitOfWork uow,
        IUserAccountDeletionRepository repository,
        IUserRepository users,
        IClosureReauthenticationVerifier reauthentication,
        Func<DateTimeOffset>? utcNow = null)
    {
        _uow = uow;
        _repository = repository;
        _users = users;
        _reauthentication = reauthentication;
        // The clock can be injected; by default it is the system UTC time.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<UserAccountDeletionPreview> GetPreviewAsync(string userId, CancellationToken ct)
    {
        await RequireLiveUserAsync(userId, ct);
        var memberships = await _repository.ListMembershipsAsync(userId, ct);
        var platformAdministrator = await _repository.IsPlatformAdministratorAsync(userId, ct);
        return UserAccountDeletionPolicy.Evaluate(memberships, platformAdministrator);
    }

    public async Task DeleteAsync(string userId, string? reauthToken, CancellationToken ct)
    {
        await RequireLiveUserAsync(userId, ct);

        // Re-authentication is checked before Begin, so a rejected or missing token never opens a
        // transaction.
        if (string.IsNullOrWhiteSpace(reauthToken)
            || !await _reauthentication.VerifyAndConsumeAsync(userId, reauthToken, ct))
            throw new UnauthorizedAccessException("Re-authentication is required to delete an account.");

        _uow.Begin();
        try
        {
            // The policy is evaluated again inside the transaction rather than trusting an earlier
            // preview, so membership changes since the preview are taken into account.
            var memberships = await _repository.ListMembershipsAsync(userId, ct);
            var platformAdministrator = await _repository.IsPlatformAdministratorAsync(userId, ct);
            var preview = UserAccountDeletionPolicy.Evaluate(memberships, platformAdministrator);
            if (!preview.CanDelete)
                throw new UserAccountDeletionBlockedException(preview);

            var erased = await _repository.EraseAsync(userId, _utcNow(), ct);
            // A null result from EraseAsync is treated as a missing account and rolled back.
            if (erased is null)
                throw new KeyNotFoundException("The account does not exist.");

            _uow.Commit();
        }
        catch
        {
            // Every failure is rolled back and rethrown unchanged, so callers still receive the
            // blocked exception together with its preview.
            _uow.Rollback();
            throw;
        }
    }

    private async Task<AppUser> RequireLiveUserAsync(string userId, CancellationToken ct)
    {
        var user = string.IsNullOrWhiteSpace(userId)
            ? null
            : await _users.GetByIdAsync(userId, ct);
        // An account marked deleted through its email is reported exactly like one that does not
        // exist.
        if (user is null || DeletedUserConvention.IsDeleted(user.Email))
            throw new KeyNotFoundException("The account does not exist.");

        return user;
    }
}
