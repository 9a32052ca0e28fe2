/*
 * Read model of one grant with its client, resource, namespace, scopes, creation time and optional
 * last use.
 */
namespace PririVel.Domain.OAuth;

public sealed record OAuthGrantSummary(
    Guid GrantId,
    string ClientId,
    string? ClientDisplayName,
    string Resource,
    string Namespace,
    IReadOnlyList<string> Scopes,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? LastUsedUtc);
