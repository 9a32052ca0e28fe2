/*
 * Reads platform-wide user listings and single-user details from the "user" table. SearchAsync and
 * GetAsync share the Select text, which adds a per-user tenant count, a platform admin role from a
 * left join (null when the user has none) and a window total, and both map rows through Map.
 * GetAsync then loads the user's tenant memberships in a second query.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Infrastructure.Persistence;

public sealed class PlatformUserReadRepository : IPlatformUserReadRepository
{
    private readonly IUnitOfWork _uow;
    public PlatformUserReadRepository(IUnitOfWork uow) { _uow = uow; }

    /// <summary>
    /// count(*) over() is evaluated after the where clause but before offset and limit, so every
    /// row carries the full match count and one round trip yields both page and total.
    /// </summary>
    private const string Select = """
select u.id Id, u.email Email, u.name Name, (u.email_confirmed_utc is not null) EmailConfirmed, u.disabled_utc DisabledUtc, u.created_utc CreatedUtc,
       (select count(*) from tenant_users tu where tu.user_id = u.id)::int TenantCount, pa.role PlatformRole, count(*) over() Total
from "user" u left join platform_admins pa on pa.user_id = u.id
""";

    public async Task<(IReadOnlyList<PlatformUserSummary> Items, int Total)> SearchAsync(PlatformUserQuery query, CancellationToken ct)
    {
        // Search matches email or name by case-insensitive substring, with coalesce so a null
        // column cannot void the or, or matches the id exactly. Newest-first order with id as
        // tie-breaker keeps pages stable.
        var rows = (await _uow.Connection.QueryAsync<Row>(new CommandDefinition(
            Select + "\n" + """
where (@Search::text is null or strpos(lower(coalesce(u.email, '')), lower(@Search)) > 0 or strpos(lower(coalesce(u.name, '')), lower(@Search)) > 0 or u.id = @Search)
  and (@Disabled::boolean is null or (u.disabled_utc is not null) = @Disabled)
order by u.created_utc desc, u.id
offset @Skip limit @Take;
""",
            new { Search = PlatformFirmReadRepository.Blank(query.Search), query.Disabled, query.Skip, query.Take }, _uow.Transaction, cancellationToken: ct))).ToList();
        // Total comes from the first row, so an empty page reports 0: with 45 matches and Skip 50,
        // Items is empty and Total is 0.
        return (rows.Select(Map).ToList(), rows.Count == 0 ? 0 : rows[0].Total);
    }

    public async Task<PlatformUserDetail?> GetAsync(string userId, CancellationToken ct)
    {
        var row = (await _uow.Connection.QueryAsync<Row>(new CommandDefinition(Select + "\n where u.id = @Id;", new { Id = userId }, _uow.Transaction, cancellationToken: ct))).FirstOrDefault();
        if (row is null) return null;
        // Memberships come back ordered by tenant name, and tu.role is cast to text so it binds to
        // the string tuple element.
        var memberships = (await _uow.Connection.QueryAsync<(string TenantId, string TenantName, string Role)>(new CommandDefinition(
            """
select t.id TenantId, t.name TenantName, tu.role::text Role
from tenant_users tu join tenant t on t.id = tu.tenant_id where tu.user_id = @Id order by t.name;
""",
            new { Id = userId }, _uow.Transaction, cancellationToken: ct))).Select(m => new PlatformUserMembership(m.TenantId, m.TenantName, m.Role)).ToList();
        return new PlatformUserDetail(Map(row), memberships);
    }

    private static PlatformUserSummary Map(Row r) =>
        new(r.Id, r.Email, r.Name, r.EmailConfirmed, r.DisabledUtc, r.CreatedUtc, r.TenantCount, r.PlatformRole);

    private sealed class Row
    {
        public string Id { get; init; } = "";
        public string? Email { get; init; }
        public string? Name { get; init; }
        public bool EmailConfirmed { get; init; }
        public DateTimeOffset? DisabledUtc { get; init; }
        public DateTimeOffset CreatedUtc { get; init; }
        public int TenantCount { get; init; }
        public string? PlatformRole { get; init; }
        public int Total { get; init; }
    }
}
