/*
 * Stores hashed refresh tokens in user_refresh_tokens, grouped by family and user, and retires
 * them by rotation or revocation. Rotation marks the presented token rotated and inserts its
 * successor in one statement. The successor keeps the family, user, device label and absolute
 * expiry, while its ordinary expiry slides forward without passing that ceiling. Revocation stamps
 * revoked_utc on a family's or user's unrevoked rows, and purge deletes a user's dead rows. Times
 * are sent as UTC DateTime values and come back through Row as UTC DateTimeOffsets.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Identity;

namespace PririVel.Infrastructure.Persistence;

public sealed class RefreshTokenRepository : IRefreshTokenRepository
{
    // Row shape returned by the rotation query, aliased to the Row properties below.
    private const string Columns = """
        id as Id, family_id as FamilyId, user_id as UserId, token_hash as TokenHash, device_label as DeviceLabel,
        created_utc as CreatedUtc, expires_utc as ExpiresUtc, absolute_expires_utc as AbsoluteExpiresUtc,
        rotated_utc as RotatedUtc, revoked_utc as RevokedUtc
        """;

    /// <summary>
    /// Supplies the connection and transaction; every statement joins the caller's transaction.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public RefreshTokenRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Rotated and revoked times are left null, so a freshly inserted token starts live.
    /// UtcDateTime normalises offsets first: a CreatedUtc of 10:00+02:00 is stored as 08:00.
    /// </summary>
    public Task InsertAsync(RefreshTokenRecord record, CancellationToken ct)
    {
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                insert into user_refresh_tokens
                    (id, family_id, user_id, token_hash, device_label, created_utc, expires_utc, absolute_expires_utc)
                values
                    (@Id, @FamilyId, @UserId, @TokenHash, @DeviceLabel, @CreatedUtc, @ExpiresUtc, @AbsoluteExpiresUtc);
                """,
                new
                {
                    record.Id,
                    record.FamilyId,
                    record.UserId,
                    record.TokenHash,
                    record.DeviceLabel,
                    CreatedUtc = record.CreatedUtc.UtcDateTime,
                    ExpiresUtc = record.ExpiresUtc.UtcDateTime,
                    AbsoluteExpiresUtc = record.AbsoluteExpiresUtc.UtcDateTime
                },
                _uow.Transaction,
                cancellationToken: ct));
    }

    // The CTE retires the matched row AND inserts its successor atomically, so two
    // concurrent refreshes of the same cookie still cannot both mint: exactly one sees
    // the predicate match. The query hands back the newly inserted successor record.
    public async Task<RefreshTokenRecord?> RotateAsync(
        string tokenHash,
        Guid successorId,
        string successorHash,
        DateTimeOffset nowUtc,
        TimeSpan slidingWindow,
        CancellationToken ct)
    {
        // The update only matches a token that is unrotated, unrevoked and before both expiries;
        // otherwise live is empty, nothing is inserted, and the query returns no row. least() caps
        // the sliding expiry. At 12:00 with a 30-day window, an absolute expiry 10 days away
        // becomes the successor's expiry, while one 60 days away leaves it at now plus 30 days.
        // Because absolute_expires_utc is copied, rotation never extends the family's ceiling.
        Row? row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition("""
                with live as (
                    update user_refresh_tokens
                       set rotated_utc = @Now
                     where token_hash = @TokenHash
                       and rotated_utc is null
                       and revoked_utc is null
                       and expires_utc > @Now
                       and absolute_expires_utc > @Now
                    returning family_id, user_id, device_label, absolute_expires_utc
                )
                insert into user_refresh_tokens
                    (id, family_id, user_id, token_hash, device_label, created_utc, expires_utc, absolute_expires_utc)
                select @SuccessorId, family_id, user_id, @SuccessorHash, device_label, @Now,
                       least(@Now + make_interval(secs => @SlidingSeconds), absolute_expires_utc), absolute_expires_utc
                  from live
                returning {Columns};
                """.Replace("{Columns}", Columns, StringComparison.Ordinal),
                new
                {
                    TokenHash = tokenHash,
                    SuccessorId = successorId,
                    SuccessorHash = successorHash,
                    Now = nowUtc.UtcDateTime,
                    SlidingSeconds = slidingWindow.TotalSeconds
                },
                _uow.Transaction,
                cancellationToken: ct));

        // Null means the hash was unknown or no longer live when rotation was attempted.
        return row?.ToRecord();
    }

    public async Task<RefreshTokenRecord?> FindAsync(string tokenHash, CancellationToken ct)
    {
        // Unlike rotation, this lookup ignores state and returns rotated, revoked or expired rows
        // as they are. QuerySingleOrDefaultAsync throws if more than one row shares the hash.
        Row? row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition("""
                select id as Id, family_id as FamilyId, user_id as UserId, token_hash as TokenHash, device_label as DeviceLabel,
                created_utc as CreatedUtc, expires_utc as ExpiresUtc, absolute_expires_utc as AbsoluteExpiresUtc,
                rotated_utc as RotatedUtc, revoked_utc as RevokedUtc from user_refresh_tokens where token_hash = @TokenHash;
                """,
                new { TokenHash = tokenHash },
                _uow.Transaction,
                cancellationToken: ct));

        return row?.ToRecord();
    }

    /// <summary>
    /// The revoked_utc is null filter keeps earlier revocation times unchanged and makes the count
    /// cover only newly revoked rows. An unknown or already fully revoked family returns 0.
    /// </summary>
    public Task<int> RevokeFamilyAsync(Guid familyId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                update user_refresh_tokens set revoked_utc = @Now where family_id = @FamilyId and revoked_utc is null;
                """,
                new { FamilyId = familyId, Now = nowUtc.UtcDateTime },
                _uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Revokes across every family of the user; the returned count likewise covers only rows
    /// revoked by this call.
    /// </summary>
    public Task<int> RevokeAllForUserAsync(string userId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                update user_refresh_tokens set revoked_utc = @Now where user_id = @UserId and revoked_utc is null;
                """,
                new { UserId = userId, Now = nowUtc.UtcDateTime },
                _uow.Transaction,
                cancellationToken: ct));
    }

    // Deletes the user's rows past their absolute ceiling, and retired rows rotated
    // before the retention window.
    public Task PurgeAsync(string userId, DateTimeOffset nowUtc, TimeSpan rotatedRetention, CancellationToken ct)
    {
        // Example: at 12:00 on day 10 with a 7-day retention, RotatedBefore is 12:00 on day 3, and
        // rotated rows older than that go. Revoked rows that were never rotated stay until their
        // absolute expiry passes. Other users' rows are never touched.
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                delete from user_refresh_tokens
                 where user_id = @UserId
                   and (absolute_expires_utc < @Now or (rotated_utc is not null and rotated_utc < @RotatedBefore));
                """,
                new
                {
                    UserId = userId,
                    Now = nowUtc.UtcDateTime,
                    RotatedBefore = (nowUtc - rotatedRetention).UtcDateTime
                },
                _uow.Transaction,
                cancellationToken: ct));
    }

    /// <summary>
    /// Dapper materialises query results into this type by matching the aliased column names to its
    /// properties. ToRecord then converts it into the domain record.
    /// </summary>
    private sealed class Row
    {
        public Guid Id { get; set; }

        public Guid FamilyId { get; set; }

        public string UserId { get; set; } = string.Empty;

        public string TokenHash { get; set; } = string.Empty;

        public string? DeviceLabel { get; set; }

        public DateTime CreatedUtc { get; set; }

        public DateTime ExpiresUtc { get; set; }

        public DateTime AbsoluteExpiresUtc { get; set; }

        public DateTime? RotatedUtc { get; set; }

        public DateTime? RevokedUtc { get; set; }

        public RefreshTokenRecord ToRecord()
        {
            // Nullable rotated and revoked times stay null; only present values are converted.
            return new RefreshTokenRecord(
                Id,
                FamilyId,
                UserId,
                TokenHash,
                DeviceLabel,
                Utc(CreatedUtc),
                Utc(ExpiresUtc),
                Utc(AbsoluteExpiresUtc),
                RotatedUtc is { } rotatedUtc ? Utc(rotatedUtc) : null,
                RevokedUtc is { } revokedUtc ? Utc(revokedUtc) : null);
        }

        /// <summary>
        /// SpecifyKind relabels the value without shifting the clock time, so a returned 08:00
        /// becomes 08:00+00:00. This holds whatever Kind it arrived with.
        /// </summary>
        private static DateTimeOffset Utc(DateTime value)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
        }
    }
}
