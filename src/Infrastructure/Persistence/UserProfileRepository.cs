/*
 * Stores per-user onboarding data in public.user_profiles, one row per user_id, using the unit of
 * work's connection and transaction. UpsertAsync writes the full profile, while
 * MarkWelcomeEmailSentAsync can create a bare row by itself, so either call may be the first write
 * for a user. Onboarding and welcome-email status are computed as SQL existence checks, so a user
 * with no row reads as false.
 */
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;

namespace PririVel.Infrastructure.Persistence;

public sealed class UserProfileRepository : IUserProfileRepository
{
    private readonly IUnitOfWork _uow;

    public UserProfileRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Gets a user profile by user ID.
    /// </summary>
    public Task<UserProfile?> GetByUserIdAsync(string userId, CancellationToken ct)
    {
        var sql = @"select
    user_id as UserId,
    nif as Nif,
    phone as Phone,
    country_code as CountryCode,
    hide_failed_documents as HideFailedDocuments,
    created_utc as CreatedUtc,
    updated_utc as UpdatedUtc
from public.user_profiles
where user_id = @UserId;";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.QuerySingleOrDefaultAsync<UserProfile?>(cmd);
    }

    /// <summary>
    /// Creates or updates a user profile with onboarding data.
    /// </summary>
    public Task UpsertAsync(UserProfile profile, CancellationToken ct)
    {
        // On conflict, nif, phone and country_code are overwritten even when the incoming values
        // are null, but hide_failed_documents keeps its stored value when the incoming one is
        // null. For example, a stored true with an incoming null stays true. The insert path
        // leaves updated_utc unset.
        var sql = @"insert into public.user_profiles
    (user_id, nif, phone, country_code, hide_failed_documents)
values
    (@UserId, @Nif, @Phone, @CountryCode, @HideFailedDocuments)
on conflict (user_id)
do update set
    nif = excluded.nif,
    phone = excluded.phone,
    country_code = excluded.country_code,
    hide_failed_documents = coalesce(excluded.hide_failed_documents, public.user_profiles.hide_failed_documents),
    updated_utc = now();";

        // The profile object is the parameter source, so Dapper binds @UserId, @Nif, @Phone,
        // @CountryCode and @HideFailedDocuments to its properties of the same names.
        var cmd = new CommandDefinition(sql, profile, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Checks if a user has completed onboarding (has both NIF and country_code set).
    /// </summary>
    public Task<bool> IsOnboardingCompleteAsync(string userId, CancellationToken ct)
    {
        // Both nif and country_code must be non-null; phone does not count toward completion.
        var sql = @"select exists (
    select 1
    from public.user_profiles
    where user_id = @UserId
      and nif is not null
      and country_code is not null
);";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteScalarAsync<bool>(cmd);
    }

    /// <summary>
    /// Checks if a user has received a welcome email.
    /// </summary>
    public Task<bool> HasWelcomeEmailSentAsync(string userId, CancellationToken ct)
    {
        var sql = @"select exists (
    select 1
    from public.user_profiles
    where user_id = @UserId
      and welcome_email_sent_utc is not null
);";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteScalarAsync<bool>(cmd);
    }

    /// <summary>
    /// Marks that a user has received a welcome email.
    /// </summary>
    public Task MarkWelcomeEmailSentAsync(string userId, CancellationToken ct)
    {
        // With no row, this inserts one with country_code 'PT' and the current time. With a row,
        // coalesce keeps the first send time, so repeat calls leave welcome_email_sent_utc
        // unchanged but still bump updated_utc. A later UpsertAsync replaces this country_code
        // with whatever the profile carries.
        var sql = @"insert into public.user_profiles (user_id, country_code, welcome_email_sent_utc)
values (@UserId, 'PT', now())
on conflict (user_id)
do update set
    welcome_email_sent_utc = coalesce(user_profiles.welcome_email_sent_utc, now()),
    updated_utc = now();";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }
}
