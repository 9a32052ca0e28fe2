using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PririVel.Domain.Assistant;
using PririVel.Options;

namespace PririVel.Application.Assistant;

/// <summary>
/// What an action token binds: the action, who may confirm it (actor and firm), the client, the
/// exact targets signed at proposal time, and when it was issued and expires.
/// </summary>
public sealed record AssistantActionTokenPayload(
    string ActionId,
    AssistantActionType Type,
    string Actor,
    string Firm,
    string Client,
    IReadOnlyList<string> Targets,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// Signs and verifies assistant action tokens: the payload as base64url JSON, a dot, and its
/// HMAC-SHA256 under <see cref="AssistantActionOptions.SigningKey"/>. Without a key the service is
/// not configured and issues nothing.
/// </summary>
public sealed class AssistantActionTokenService
{
    private readonly byte[]? _key;
    private readonly Func<DateTimeOffset> _utcNow;

    public AssistantActionTokenService(AssistantActionOptions options, Func<DateTimeOffset>? utcNow = null)
    {
        options.Validate();
        _key = string.IsNullOrEmpty(options.SigningKey) ? null : Encoding.UTF8.GetBytes(options.SigningKey);
        TimeToLive = TimeSpan.FromMinutes(options.TokenLifetimeMinutes);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsConfigured => _key is not null;

    public TimeSpan TimeToLive { get; }

    public string Issue(AssistantActionTokenPayload payload)
    {
        var key = _key ?? throw new InvalidOperationException("Assistant actions are not configured (Assistant:Actions:SigningKey).");
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        return body + "." + Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(body)));
    }

    /// <summary>
    /// The payload comes back only once the signature checks out: with Valid, or with Expired when
    /// its expiry has passed.
    /// </summary>
    public (AssistantActionTokenStatus Status, AssistantActionTokenPayload? Payload) Verify(string? token)
    {
        var parts = token?.Split('.') ?? [];
        if (_key is null || parts.Length != 2 || !Base64Url.IsValid(parts[0]) || !Base64Url.IsValid(parts[1]))
        {
            return (AssistantActionTokenStatus.Malformed, null);
        }

        var expected = HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(parts[0]));
        if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[1])))
        {
            return (AssistantActionTokenStatus.InvalidSignature, null);
        }

        AssistantActionTokenPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<AssistantActionTokenPayload>(Base64Url.DecodeFromChars(parts[0]));
        }
        catch (JsonException)
        {
            payload = null;
        }
        if (payload is null)
        {
            return (AssistantActionTokenStatus.Malformed, null);
        }

        return _utcNow() >= payload.ExpiresUtc
            ? (AssistantActionTokenStatus.Expired, payload)
            : (AssistantActionTokenStatus.Valid, payload);
    }
}
