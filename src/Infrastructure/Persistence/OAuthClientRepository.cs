/*
 * Reads and writes public.oauth_clients through Dapper, using the unit of work's connection and
 * transaction so both calls join any transaction begun there. GetAsync maps a row through the
 * private Row class into a record. UpsertCimdAsync serializes redirect URIs to JSON and writes one
 * row of kind cimd.
 */
namespace PririVel.Infrastructure.Persistence;

using System.Text.Json;
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.OAuth;

/// <summary>
/// Dapper repository for OAuth client metadata and CIMD cache rows.
/// </summary>
public sealed class OAuthClientRepository : IOAuthClientRepository
{
    private readonly IUnitOfWork _uow;

    /// <summary>Initializes a repository bound to a unit of work.</summary>
    /// <param name="uow">Unit of work.</param>
    public OAuthClientRepository(IUnitOfWork uow)
    {
        _uow = uow;
    }

    /// <summary>Resolves an OAuth client.</summary>
    /// <param name="clientId">Public client_id.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Client record, if present.</returns>
    public async Task<OAuthClientRecord?> GetAsync(string clientId, CancellationToken ct)
    {
        // The jsonb columns are cast to text so Dapper can bind them to Row's string properties,
        // and the aliases match Row's property names.
        const string SQL = @"select client_id as ClientId, kind as Kind, display_name as DisplayName, metadata_url as MetadataUrl,
       redirect_uris::text as RedirectUris, secret_hashes::text as SecretHashes, status as Status,
       metadata_fetched_utc as MetadataFetchedUtc, metadata_expires_utc as MetadataExpiresUtc
  from public.oauth_clients where client_id = @ClientId;";

        var row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(SQL, new { ClientId = clientId }, _uow.Transaction, cancellationToken: ct));

        return row?.ToRecord();
    }

    /// <summary>Upserts a CIMD cache row.</summary>
    /// <param name="client">Client cache record.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True when a row was written.</returns>
    public async Task<bool> UpsertCimdAsync(OAuthClientRecord client, CancellationToken ct)
    {
        // New rows always get kind cimd, an empty secret hash list and status active. On a
        // client_id clash, only a row already of kind cimd is updated, and its kind, secret hashes
        // and status are kept. A clash with any other kind writes nothing.
        const string SQL = @"insert into public.oauth_clients
    (client_id, kind, display_name, metadata_url, redirect_uris, secret_hashes, status, metadata_fetched_utc, metadata_expires_utc)
values
    (@ClientId, 'cimd', @DisplayName, @MetadataUrl, @RedirectUris::jsonb, '[]'::jsonb, 'active', @FetchedUtc, @ExpiresUtc)
on conflict (client_id) do update
   set display_name = excluded.display_name,
       metadata_url = excluded.metadata_url,
       redirect_uris = excluded.redirect_uris,
       metadata_fetched_utc = excluded.metadata_fetched_utc,
       metadata_expires_utc = excluded.metadata_expires_utc
 where public.oauth_clients.kind = 'cimd';";

        var count = await _uow.Connection.ExecuteAsync(new CommandDefinition(
            SQL,
            new
            {
                ClientId = client.ClientId,
                DisplayName = client.DisplayName,
                MetadataUrl = client.MetadataUrl,
                RedirectUris = JsonSerializer.Serialize(client.RedirectUris),
                FetchedUtc = client.MetadataFetchedUtc?.UtcDateTime,
                ExpiresUtc = client.MetadataExpiresUtc?.UtcDateTime,
            },
            _uow.Transaction,
            cancellationToken: ct));

        // Zero affected rows returns false, for example on a clash with a client of another kind.
        return count > 0;
    }

    /// <summary>
    /// Flat shape Dapper fills from the select aliases before conversion to the domain record.
    /// </summary>
    private sealed class Row
    {
        public string ClientId { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? MetadataUrl { get; set; }
        /// <summary>
        /// The JSON columns default to the text of an empty JSON array.
        /// </summary>
        public string RedirectUris { get; set; } = "[]";
        public string SecretHashes { get; set; } = "[]";
        public string Status { get; set; } = string.Empty;
        public DateTime? MetadataFetchedUtc { get; set; }
        public DateTime? MetadataExpiresUtc { get; set; }

        public OAuthClientRecord ToRecord()
        {
            return new OAuthClientRecord(
                this.ClientId,
                this.Kind,
                this.DisplayName,
                this.MetadataUrl,
                JsonSerializer.Deserialize<string[]>(this.RedirectUris) ?? [],
                JsonSerializer.Deserialize<string[]>(this.SecretHashes) ?? [],
                this.Status,
                OAuthSql.Utc(this.MetadataFetchedUtc),
                OAuthSql.Utc(this.MetadataExpiresUtc));
        }
    }
}
