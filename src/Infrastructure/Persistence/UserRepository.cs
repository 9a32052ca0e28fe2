/*
 * Serves the "user" table and also reads and writes user_credentials and user_profiles, on the
 * unit of work's connection and transaction. Emails pass through NormalizeEmail, which trims and
 * lowercases them, before they are inserted or searched for. GetByEmailAsync compares against
 * lower(email), so lookups match regardless of case. CreateFromGoogleAsync chains GetByEmailAsync
 * and CreateAsync into a get-or-create: it returns an existing user unchanged, or inserts a new
 * user whose email is marked confirmed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;

namespace PririVel.Infrastructure.Persistence;

public sealed class UserRepository : IUserRepository
{
    private readonly IUnitOfWork _uow;
    public UserRepository(IUnitOfWork uow) { _uow = uow; }

    /// <summary>
    /// Gets a user by email address (case-insensitive).
    /// </summary>
    public Task<AppUser?> GetByEmailAsync(string email, CancellationToken ct)
    {
        const string sql = @"select
    id as Id,
    email as Email,
    name as Name,
    picture_url as PictureUrl,
    created_utc as CreatedUtc,
    updated_utc as UpdatedUtc,
    email_confirmed_utc as EmailConfirmedUtc,
    disabled_utc as DisabledUtc
from ""user""
where lower(email) = @Email;";

        var cmd = new CommandDefinition(sql, new { Email = NormalizeEmail(email) }, transaction: _uow.Transaction, cancellationToken: ct);
        // QuerySingleOrDefault returns null when no row matches and throws if more than one row
        // does.
        return _uow.Connection.QuerySingleOrDefaultAsync<AppUser?>(cmd);
    }

    /// <summary>
    /// Gets a user by ID.
    /// </summary>
    public Task<AppUser?> GetByIdAsync(string id, CancellationToken ct)
    {
        const string sql = @"select
    id as Id,
    email as Email,
    name as Name,
    picture_url as PictureUrl,
    created_utc as CreatedUtc,
    updated_utc as UpdatedUtc,
    email_confirmed_utc as EmailConfirmedUtc,
    disabled_utc as DisabledUtc
from ""user""
where id = @Id;";

        var cmd = new CommandDefinition(sql, new { Id = id }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.QuerySingleOrDefaultAsync<AppUser?>(cmd);
    }

    /// <summary>
    /// Creates a new user.
    /// </summary>
    public Task CreateAsync(AppUser user, CancellationToken ct)
    {
        // created_utc and updated_utc are not in the column list, so the CreatedUtc and UpdatedUtc
        // values copied below are not written.
        const string sql = @"insert into ""user"" (id, email, email_confirmed_utc, disabled_utc, name, picture_url)
values (@Id, @Email, @EmailConfirmedUtc, @DisabledUtc, @Name, @PictureUrl);";

        // A copy is built so that the caller's AppUser keeps its original Email; only Email
        // differs from the input.
        var normalizedUser = new AppUser
        {
            Id = user.Id,
            Email = NormalizeEmail(user.Email),
            EmailConfirmedUtc = user.EmailConfirmedUtc,
            DisabledUtc = user.DisabledUtc,
            Name = user.Name,
            PictureUrl = user.PictureUrl,
            CreatedUtc = user.CreatedUtc,
            UpdatedUtc = user.UpdatedUtc
        };

        var cmd = new CommandDefinition(sql, normalizedUser, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Upserts user credential (password hash).
    /// </summary>
    public Task UpsertCredentialAsync(string userId, string passwordHash, CancellationToken ct)
    {
        // Unlike UserCredentialRepository.UpsertAsync, this does not set password_updated_utc on
        // insert or update.
        const string sql = @"insert into user_credentials (user_id, password_hash)
values (@UserId, @PasswordHash)
on conflict (user_id)
do update set password_hash = excluded.password_hash;";

        var cmd = new CommandDefinition(sql, new { UserId = userId, PasswordHash = passwordHash }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Marks a user's email as confirmed.
    /// </summary>
    public Task MarkEmailConfirmedAsync(string userId, CancellationToken ct)
    {
        // coalesce keeps the first confirmation time, so repeat calls only bump updated_utc. An
        // unknown id updates zero rows without error.
        const string sql = @"update ""user""
set email_confirmed_utc = coalesce(email_confirmed_utc, now()),
    updated_utc = now()
where id = @UserId;";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Sets disabled state for a user.
    /// </summary>
    public async Task<bool> SetDisabledUtcAsync(string userId, DateTimeOffset? disabledUtc, CancellationToken ct)
    {
        const string sql = @"update ""user""
set disabled_utc = @DisabledUtc,
    updated_utc = @UpdatedUtc
where id = @UserId;";

        // updated_utc here comes from the application clock (DateTimeOffset.UtcNow), not the
        // database's now(). Passing a null disabledUtc clears the disabled state.
        var cmd = new CommandDefinition(
            sql,
            new
            {
                UserId = userId,
                DisabledUtc = disabledUtc,
                UpdatedUtc = DateTimeOffset.UtcNow,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        var rows = await _uow.Connection.ExecuteAsync(cmd);
        // False means no user row has that id.
        return rows > 0;
    }

    /// <summary>
    /// Gets user credential by user ID.
    /// </summary>
    public Task<UserCredential?> GetCredentialAsync(string userId, CancellationToken ct)
    {
        const string sql = @"select
    user_id as UserId,
    password_hash as PasswordHash,
    password_updated_utc as PasswordUpdatedUtc,
    created_utc as CreatedUtc
from user_credentials
where user_id = @UserId;";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.QuerySingleOrDefaultAsync<UserCredential?>(cmd);
    }

    /// <summary>
    /// Upserts user profile with NIF, phone, and country code.
    /// </summary>
    public Task UpsertProfileAsync(UserProfile profile, CancellationToken ct)
    {
        // A null CountryCode becomes 'PT' in the proposed row. Because excluded refers to that
        // proposed row, the conflict update also writes 'PT' instead of null. As in
        // UserProfileRepository, a null hide_failed_documents keeps the stored value.
        const string sql = @"insert into user_profiles (user_id, nif, phone, country_code, hide_failed_documents)
values (@UserId, @Nif, @Phone, coalesce(@CountryCode, 'PT'), @HideFailedDocuments)
on conflict (user_id)
do update set
    nif = excluded.nif,
    phone = excluded.phone,
    country_code = excluded.country_code,
    hide_failed_documents = coalesce(excluded.hide_failed_documents, user_profiles.hide_failed_documents),
    updated_utc = now();";

        var cmd = new CommandDefinition(sql, profile, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Gets user profile by user ID.
    /// </summary>
    public Task<UserProfile?> GetProfileAsync(string userId, CancellationToken ct)
    {
        const string sql = @"select
    user_id as UserId,
    nif as Nif,
    phone as Phone,
    country_code as CountryCode,
    hide_failed_documents as HideFailedDocuments,
    created_utc as CreatedUtc,
    updated_utc as UpdatedUtc
from user_profiles
where user_id = @UserId;";

        var cmd = new CommandDefinition(sql, new { UserId = userId }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.QuerySingleOrDefaultAsync<UserProfile?>(cmd);
    }

    /// <summary>
    /// Updates the user's display name.
    /// </summary>
    public Task UpdateNameAsync(string userId, string name, CancellationToken ct)
    {
        const string sql = @"update ""user""
set name = @Name,
    updated_utc = now()
where id = @UserId;";

        var cmd = new CommandDefinition(sql, new { UserId = userId, Name = name }, transaction: _uow.Transaction, cancellationToken: ct);
        return _uow.Connection.ExecuteAsync(cmd);
    }

    /// <summary>
    /// Searches users by email (case-insensitive substring match).
    /// </summary>
    public async Task<IReadOnlyList<(string Id, string Email, string? Name)>> SearchByEmailAsync(
        string query,
        int limit,
        CancellationToken ct
    )
    {
        // ilike matches without regard to case. Results come sorted by email and are capped at
        // @Limit rows.
        const string sql = @"select id, email, name
from ""user""
where email ilike @Pattern
order by email
limit @Limit;";

        // For example, the query "ana" becomes "%ana%". Any % or _ inside query also act as ilike
        // wildcards, and an empty query gives "%%", which matches every email.
        var pattern = $"%{query}%";
        var cmd = new CommandDefinition(
            sql,
            new { Pattern = pattern, Limit = limit },
            transaction: _uow.Transaction,
            cancellationToken: ct
        );

        // Dapper maps the columns to the tuple by position: id, email, name.
        var results = await _uow.Connection.QueryAsync<(string Id, string Email, string? Name)>(cmd);
        return results.ToList();
    }

    /// <summary>
    /// Creates or gets a user from Google OAuth login.
    /// Google users have email_confirmed_utc set automatically since Google verifies emails.
    /// </summary>
    public async Task<AppUser> CreateFromGoogleAsync(string email, string name, string pictureUrl, CancellationToken ct)
    {
        // When a user already has this email, it is returned as stored. Its name and picture are
        // not refreshed from Google, and its confirmation time is not touched.
        var existing = await GetByEmailAsync(email, ct);
        if (existing is not null)
        {
            return existing;
        }

        // The new id is a random GUID string, and EmailConfirmedUtc is set to now. CreatedUtc and
        // UpdatedUtc are left unset on the returned object rather than read back from the
        // database.
        var user = new AppUser
        {
            Id = Guid.NewGuid().ToString(),
            Email = NormalizeEmail(email),
            EmailConfirmedUtc = DateTimeOffset.UtcNow,
            DisabledUtc = null,
            Name = name,
            PictureUrl = pictureUrl
        };

        // CreateAsync normalizes the email again; this changes nothing because the email is
        // already trimmed and lowercased.
        await CreateAsync(user, ct);
        return user;
    }

    /// <summary>
    /// A null email becomes an empty string, so callers get "" instead of a NullReferenceException.
    /// </summary>
    private static string NormalizeEmail(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();
}
