/*
 * Stores password reset tokens as SHA-256 hex hashes and turns them into single-use claims, using
 * the unit of work's connection and transaction. CreateAsync inserts a hashed row. ClaimValidAsync
 * marks the newest live matching row consumed and returns it, all in one statement.
 * InvalidateAllAsync consumes every open row of a user.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;

namespace PririVel.Infrastructure.Persistence;

public sealed class PasswordResetRepository(IUnitOfWork uow) : IPasswordResetRepository
{
    public Task CreateAsync(string userId, string token, DateTimeOffset expiresAtUtc, CancellationToken ct)
    {
        const string sql = """
            insert into user_password_resets
                (id, user_id, token_hash, expires_at_utc, created_utc)
            values
                (@Id, @UserId, @TokenHash, @ExpiresAtUtc, now());
            """;

        var parameters = new
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            TokenHash = HashToken(token),
            ExpiresAtUtc = expiresAtUtc.UtcDateTime
        };

        var command = new CommandDefinition(sql, parameters, uow.Transaction, cancellationToken: ct);
        return uow.Connection.ExecuteAsync(command);
    }
    
    /// <summary>
    /// Picks the newest unconsumed, unexpired row for the hash, locks it and marks it consumed in
    /// one statement. Skip locked makes a concurrent claim of the same row return null instead of
    /// waiting. Expiry is judged by the database's now(), not by the caller's clock.
    /// </summary>
    public Task<PasswordReset?> ClaimValidAsync(string token, CancellationToken ct)
    {
        const string sql = """
            with candidate as (
                select id
                from user_password_resets
                where token_hash = @TokenHash
                  and consumed_at_utc is null
                  and expires_at_utc > now()
                order by created_utc desc
                limit 1
                for update skip locked
            )
            update user_password_resets reset
            set consumed_at_utc = now()
            from candidate
            where reset.id = candidate.id
            returning
                reset.id as Id,
                reset.user_id as UserId,
                reset.token_hash as TokenHash,
                reset.expires_at_utc as ExpiresAtUtc,
                reset.created_utc as CreatedUtc,
                reset.consumed_at_utc as ConsumedAtUtc;
            """;

        var parameters = new { TokenHash = HashToken(token) };
        var command = new CommandDefinition(sql, parameters, uow.Transaction, cancellationToken: ct);

        return uow.Connection.QuerySingleOrDefaultAsync<PasswordReset>(command);
    }
    
    /// <summary>
    /// Marks every unconsumed row of the user consumed, expired ones included, so none of that
    /// user's earlier tokens can be claimed afterwards.
    /// </summary>
    public Task InvalidateAllAsync(string userId, CancellationToken ct)
    {
        const string sql = """
            update user_password_resets
            set consumed_at_utc = now()
            where user_id = @UserId
              and consumed_at_utc is null;
            """;

        var parameters = new { UserId = userId };
        var command = new CommandDefinition(sql, parameters, uow.Transaction, cancellationToken: ct);

        return uow.Connection.ExecuteAsync(command);
    }

    /// <summary>
    /// Deterministic: the same token always maps to the same 64-character uppercase hex string,
    /// which is what lookups compare against.
    /// </summary>
    private static string HashToken(string token)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes);
    }
}
