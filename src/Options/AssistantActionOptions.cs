namespace PririVel.Options;

/// <summary>
/// Assistant actions, bound from "Assistant:Actions". SigningKey signs the action token of a
/// proposal (HMAC-SHA256); without one, actions are not configured and nothing is proposed.
/// TokenLifetimeMinutes is how long a proposal can be confirmed.
/// </summary>
public sealed class AssistantActionOptions
{
    public const int MinSigningKeyLength = 32;

    public string? SigningKey { get; set; }
    public int TokenLifetimeMinutes { get; set; } = 10;

    /// <summary>Throws when a key is set but shorter than 32 characters, or the lifetime is outside 1 to 60 minutes.</summary>
    public void Validate()
    {
        if (!string.IsNullOrEmpty(SigningKey) && SigningKey.Length < MinSigningKeyLength)
        {
            throw new InvalidOperationException("Assistant:Actions:SigningKey must be at least 32 characters.");
        }

        if (TokenLifetimeMinutes is < 1 or > 60)
        {
            throw new InvalidOperationException("Assistant:Actions:TokenLifetimeMinutes must be between 1 and 60.");
        }
    }
}
