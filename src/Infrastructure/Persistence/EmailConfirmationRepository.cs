/*
 * Keeps one-time email confirmation tokens in user_email_confirmations, storing only a SHA-256
 * hash of each token. A token is checked by hashing it the same way and matching an unconsumed row
 * whose expiry is later than the database's now(). A caller finds a row with GetValidAsync and
 * passes its Id to MarkConsumedAsync. InvalidateAllAsync closes every pending token for a user at
 * once. All commands run on the shared unit of work's connection and transaction.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;

using Dapper;

using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;

namespace PririVel.Infrastructure.Persistence;

public sealed class EmailConfirmationRepository : IEmailConfirmationRepository
{
    private readonly IUnitOfWork _uow;

    public EmailConfirmationRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    public Task CreateAsync(
        string userId,
        string token,
        DateTimeOffset expiresAtUtc,
        CancellationToken ct)
    {
        // created_utc comes from the database clock, the same clock GetValidAsync compares against
        // and uses for ordering.
        const string sql = """
            insert into user_email_confirmations
                (id, user_id, token_hash, expires_at_utc, created_utc)
            values
                (@Id, @UserId, @TokenHash, @ExpiresAtUtc, now());
            """;

        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                TokenHash = HashToken(token),
                ExpiresAtUtc = expiresAtUtc.UtcDateTime
            }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the newest matching row, or null when the token is unknown, already consumed or past
    /// expiry by the database clock.
    /// </summary>
    public Task<EmailConfirmation?> GetValidAsync(
        string token,
        CancellationToken ct)
    {
        const string sql = """
            select
                id as Id,
                user_id as UserId,
                token_hash as TokenHash,
                expires_at_utc as ExpiresAtUtc,
                created_utc as CreatedUtc,
                consumed_at_utc as ConsumedAtUtc
            from user_email_confirmations
            where token_hash = @TokenHash
              and consumed_at_utc is null
              and expires_at_utc > now()
            order by created_utc desc
            limit 1;
            """;

        return _uow.Connection.QuerySingleOrDefaultAsync<EmailConfirmation>(
            new CommandDefinition(sql, new
            {
                TokenHash = HashToken(token)
            }, _uow.Transaction, cancellationToken: ct));
    }

    public Task MarkConsumedAsync(
        Guid id,
        CancellationToken ct)
    {
        // The row is updated by id whether or not it was already consumed, so calling this again
        // moves the timestamp to the later now().
        const string sql = """
            update user_email_confirmations
            set consumed_at_utc = now()
            where id = @Id;
            """;

        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { Id = id }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Marks every still-pending token of the user as consumed, so GetValidAsync no longer returns
    /// any of them; rows already consumed keep their original timestamps.
    /// </summary>
    public Task InvalidateAllAsync(
        string userId,
        CancellationToken ct)
    {
        const string sql = """
            update user_email_confirmations
            set consumed_at_utc = now()
            where user_id = @UserId
              and consumed_at_utc is null;
            """;

        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and writes them as uppercase hex, 64 characters, so the same token
    /// always produces the same stored value.
    /// </summary>
    private static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
