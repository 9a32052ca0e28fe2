/*
 * Looks up a user's platform admin role. The join on "user" returns nothing for disabled users, so
 * they get null, as do users without a platform_admins row.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Infrastructure.Persistence;

public sealed class PlatformAdminRepository : IPlatformAdminRepository
{
    private readonly IUnitOfWork _uow;
    public PlatformAdminRepository(IUnitOfWork uow) { _uow = uow; }

    public async Task<PlatformAdminRole?> GetActiveRoleAsync(string userId, CancellationToken ct)
    {
        const string sql = """
            select pa.role from platform_admins pa
            join "user" u on u.id = pa.user_id
            where pa.user_id = @UserId and u.disabled_utc is null;
            """;
        var role = await _uow.Connection.ExecuteScalarAsync<string?>(
            new CommandDefinition(sql, new { UserId = userId }, _uow.Transaction, cancellationToken: ct));
        // Matching is exact and case-sensitive, so any other stored text, such as 'Administrator',
        // also yields null.
        return role switch
        {
            "administrator" => PlatformAdminRole.Administrator,
            "support" => PlatformAdminRole.Support,
            _ => null,
        };
    }
}
