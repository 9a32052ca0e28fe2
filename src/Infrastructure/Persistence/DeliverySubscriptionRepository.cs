/*
 * Stores and loads per-company endpoint subscriptions in delivery.subscription with Dapper, using
 * the unit of work's connection and transaction. Every read, update and delete filters on
 * company_id as well as any other key, so a row belonging to another company is neither returned
 * nor changed. Reads fill the private row type through the column aliases, and Map then turns the
 * raw auth_type text into the AuthType enum. Writes do the reverse: they store "bearer" for
 * AuthType.Bearer and null for any other value, and take timestamps from the clock rather than
 * from the passed object.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Delivery;

namespace PririVel.Infrastructure.Persistence;

public sealed class DeliverySubscriptionRepository : IDeliverySubscriptionRepository
{
    /// <summary>
    /// Supplies both the connection and the current transaction. Both are read at each call, so
    /// every command runs inside whatever transaction the unit of work holds at that moment.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public DeliverySubscriptionRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>
    /// Returns only active subscriptions for one company and event name, in no guaranteed order. An
    /// unknown company or event gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<DeliverySubscription>> ListActiveByCompanyAndEventAsync(Guid companyId, string eventName, CancellationToken ct)
    {
        const string sql =
@"SELECT
    id,
    company_id AS CompanyId,
    event_name AS EventName,
    endpoint_url AS EndpointUrl,
    auth_type AS AuthTypeRaw,
    auth_value AS AuthValue,
    is_active AS IsActive,
    created_at AS CreatedAt,
    updated_at AS UpdatedAt
FROM delivery.subscription
WHERE company_id = @CompanyId
  AND event_name = @EventName
  AND is_active = true;";

        // auth_type is read into AuthTypeRaw as text so that Map can normalise it. The id column
        // needs no alias because Dapper matches column names to properties without regard to case.
        var rows = await _uow.Connection.QueryAsync<DeliverySubscriptionRow>(new CommandDefinition(
            sql,
            new
            {
                CompanyId = companyId,
                EventName = eventName
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Returns every subscription of the company, active or not, newest created first.
    /// </summary>
    public async Task<IReadOnlyList<DeliverySubscription>> ListByCompanyAsync(Guid companyId, CancellationToken ct)
    {
        const string sql =
@"SELECT
    id,
    company_id AS CompanyId,
    event_name AS EventName,
    endpoint_url AS EndpointUrl,
    auth_type AS AuthTypeRaw,
    auth_value AS AuthValue,
    is_active AS IsActive,
    created_at AS CreatedAt,
    updated_at AS UpdatedAt
FROM delivery.subscription
WHERE company_id = @CompanyId
ORDER BY created_at DESC;";

        var rows = await _uow.Connection.QueryAsync<DeliverySubscriptionRow>(new CommandDefinition(
            sql,
            new { CompanyId = companyId },
            transaction: _uow.Transaction,
            cancellationToken: ct));
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Yields null both when the id does not exist and when it exists under another company.
    /// </summary>
    public async Task<DeliverySubscription?> GetByIdAsync(Guid id, Guid companyId, CancellationToken ct)
    {
        const string sql =
@"SELECT
    id,
    company_id AS CompanyId,
    event_name AS EventName,
    endpoint_url AS EndpointUrl,
    auth_type AS AuthTypeRaw,
    auth_value AS AuthValue,
    is_active AS IsActive,
    created_at AS CreatedAt,
    updated_at AS UpdatedAt
FROM delivery.subscription
WHERE id = @Id AND company_id = @CompanyId;";

        var row = await _uow.Connection.QueryFirstOrDefaultAsync<DeliverySubscriptionRow?>(new CommandDefinition(
            sql,
            new { Id = id, CompanyId = companyId },
            transaction: _uow.Transaction,
            cancellationToken: ct));
        return row == null ? null : Map(row);
    }

    /// <summary>
    /// The stored created_at and updated_at come from the clock, not from the subscription object,
    /// so timestamps the caller set on it are ignored.
    /// </summary>
    public Task CreateAsync(DeliverySubscription subscription, CancellationToken ct)
    {
        const string sql =
@"INSERT INTO delivery.subscription (id, company_id, event_name, endpoint_url, auth_type, auth_value, is_active, created_at, updated_at)
VALUES (@Id, @CompanyId, @EventName, @EndpointUrl, @AuthType, @AuthValue, @IsActive, @CreatedAt, @UpdatedAt);";

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                Id = subscription.Id,
                CompanyId = subscription.CompanyId,
                EventName = subscription.EventName,
                EndpointUrl = subscription.EndpointUrl,
                AuthType = subscription.AuthType == AuthType.Bearer ? "bearer" : null,
                AuthValue = subscription.AuthValue,
                IsActive = subscription.IsActive,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Overwrites event, endpoint, auth and active flag but leaves id, company_id and created_at as
    /// they are. The changed-row count is not passed back, so an id under another company changes
    /// nothing and gives no signal.
    /// </summary>
    public Task UpdateAsync(DeliverySubscription subscription, CancellationToken ct)
    {
        const string sql =
@"UPDATE delivery.subscription
SET event_name  = @EventName,
    endpoint_url = @EndpointUrl,
    auth_type   = @AuthType,
    auth_value  = @AuthValue,
    is_active   = @IsActive,
    updated_at  = @UpdatedAt
WHERE id = @Id AND company_id = @CompanyId;";

        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                Id = subscription.Id,
                CompanyId = subscription.CompanyId,
                EventName = subscription.EventName,
                EndpointUrl = subscription.EndpointUrl,
                AuthType = subscription.AuthType == AuthType.Bearer ? "bearer" : null,
                AuthValue = subscription.AuthValue,
                IsActive = subscription.IsActive,
                UpdatedAt = DateTimeOffset.UtcNow
            },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Deletes only within the given company; as with updates, a mismatch deletes nothing and the
    /// caller is not told.
    /// </summary>
    public Task DeleteAsync(Guid id, Guid companyId, CancellationToken ct)
    {
        const string sql = @"DELETE FROM delivery.subscription WHERE id = @Id AND company_id = @CompanyId;";
        return _uow.Connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { Id = id, CompanyId = companyId },
            transaction: _uow.Transaction,
            cancellationToken: ct));
    }

    /// <summary>
    /// Flat shape that Dapper fills by matching the SQL aliases to these property names.
    /// AuthTypeRaw keeps the stored text until it is parsed.
    /// </summary>
    private sealed class DeliverySubscriptionRow
    {
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public string EventName { get; set; } = string.Empty;
        public string EndpointUrl { get; set; } = string.Empty;
        public string? AuthTypeRaw { get; set; }
        public string? AuthValue { get; set; }
        public bool IsActive { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
    }

    private static DeliverySubscription Map(DeliverySubscriptionRow row)
    {
        var authType = ParseAuthType(row.AuthTypeRaw);
        return new DeliverySubscription
        {
            Id = row.Id,
            CompanyId = row.CompanyId,
            EventName = row.EventName,
            EndpointUrl = row.EndpointUrl,
            AuthType = authType,
            AuthValue = row.AuthValue,
            IsActive = row.IsActive,
            CreatedAt = row.CreatedAt,
            UpdatedAt = row.UpdatedAt
        };
    }

    /// <summary>
    /// Trims and lowercases before comparing, so " Bearer " maps to Bearer. Null, blank or any
    /// other text, such as "basic", maps to None.
    /// </summary>
    private static AuthType ParseAuthType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return AuthType.None;
        return raw.Trim().ToLowerInvariant() == "bearer" ? AuthType.Bearer : AuthType.None;
    }
}
