/*
 * Reads and saves the details a user supplies during onboarding. GetExistingAsync prefills from
 * the user and profile, returning nulls for whichever is missing. CompleteAsync normalises the
 * NIF, then writes the name, the profile and, if one is given, a BCrypt password hash inside one
 * unit of work.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Common.Text;
using PririVel.Domain.Identity;

namespace PririVel.Application.Identity;

public sealed class OnboardingService
{
    private readonly IUnitOfWork _uow;
    private readonly IUserRepository _users;

    public OnboardingService(IUnitOfWork uow, IUserRepository users)
    {
        _uow = uow;
        _users = users;
    }

    public async Task<(string? Name, string? Nif, string? Phone)> GetExistingAsync(string userId, CancellationToken ct)
    {
        var user = await _users.GetByIdAsync(userId, ct);
        var profile = await _users.GetProfileAsync(userId, ct);
        return (user?.Name, profile?.Nif, profile?.Phone);
    }

    public async Task CompleteAsync(string userId, string name, string nif, string phone, string password, CancellationToken ct)
    {
        // Normalisation runs before any transaction starts, so if it throws there is nothing to
        // roll back.
        var normalizedNif = PortugueseNifTypeValidator.NormalizePersonSingularNif(nif);
        // Joins a caller's open transaction when there is one, and begins, commits or rolls back
        // only when it started the transaction itself.
        var ownsTransaction = _uow.Transaction is null;
        if (ownsTransaction) await _uow.BeginAsync(ct);
        try
        {
            await _users.UpdateNameAsync(userId, name.Trim(), ct);
            await _users.UpsertProfileAsync(new UserProfile
            {
                UserId = userId,
                Nif = normalizedNif,
                Phone = phone,
            }, ct);
            // A blank password leaves any existing credential untouched.
            if (!string.IsNullOrWhiteSpace(password))
            {
                var hash = BCrypt.Net.BCrypt.HashPassword(password);
                await _users.UpsertCredentialAsync(userId, hash, ct);
            }
            if (ownsTransaction) await _uow.CommitAsync(ct);
        }
        catch
        {
            // The exception is rethrown after the rollback, so the caller still sees the failure.
            if (ownsTransaction) await _uow.RollbackAsync(ct);
            throw;
        }
    }
}
