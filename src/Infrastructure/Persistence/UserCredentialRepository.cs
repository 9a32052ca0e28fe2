/*
 * Reads and writes password hashes in public.user_credentials through Dapper, running each query
 * on the shared unit of work's connection and transaction so these calls join whatever transaction
 * the caller has open. ValidatePasswordAsync loads the row through GetByUserIdAsync and checks the
 * plain password with BCrypt, while HasPasswordAsync answers the same question in SQL without
 * loading the hash.
 */
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using BCrypt.Net;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;

namespace PririVel.Infrastructure.Persistence;

public sealed class UserCredentialRepository : IUserCredentialRepository
{
    private readonly IUnitOfWork _uow;

    public UserCredentialRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task<UserCredential?> GetByUserIdAsync(string userId, CancellationToken ct)
    {
        var sql = @"select
    user_id as UserId,
    password_hash as PasswordHash,
    password_updated_utc as PasswordUpdatedUtc,
    created_utc as CreatedUtc
from public.user_credentials
where user_id = @UserId;";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.QuerySingleOrDefaultAsync<UserCredential?>(cmd);
    }

    public Task UpsertAsync(string userId, string passwordHash, CancellationToken ct)
    {
        // Both the insert and the conflict-update paths stamp password_updated_utc with the
        // database clock; created_utc is not written here.
        var sql = @"insert into public.user_credentials
    (user_id, password_hash, password_updated_utc)
values
    (@UserId, @PasswordHash, now())
on conflict (user_id)
do update set
    password_hash = excluded.password_hash,
    password_updated_utc = now();";

        var cmd = new CommandDefinition(sql, new { UserId = userId, PasswordHash = passwordHash }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Checks if the user has a password hash set in user_credentials.
    /// </summary>
    public Task<bool> HasPasswordAsync(string userId, CancellationToken ct)
    {
        var sql = @"select exists (
    select 1
    from public.user_credentials
    where user_id = @UserId
      and password_hash is not null
);";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteScalarAsync<bool>(cmd);
    }

    /// <summary>
    /// Validates a plain text password against the stored hash.
    /// </summary>
    public async Task<bool> ValidatePasswordAsync(string userId, string plainPassword, CancellationToken ct)
    {
        var credential = await GetByUserIdAsync(userId, ct);
        
        // A missing row and a row whose hash is null both give false, and BCrypt is never called
        // with a null hash.
        if (credential?.PasswordHash == null)
        {
            return false;
        }

        // BCrypt reads the salt and cost stored inside the hash, rehashes plainPassword with them
        // and compares the results.
        return BCrypt.Net.BCrypt.Verify(plainPassword, credential.PasswordHash);
    }
}
