/*
 * Records the outcome of a registration risk check: whether signup is allowed, the reason, the
 * normalized email and domain, and a message for the user.
 */
namespace PririVel.Domain.Security;

public sealed record RegistrationRiskDecision(
    bool Allowed,
    RegistrationRiskReason Reason,
    string NormalizedEmail,
    string NormalizedDomain,
    string UserMessage)
{
    /// <summary>
    /// An allowed decision always gets an empty user message.
    /// </summary>
    public static RegistrationRiskDecision Allow(string normalizedEmail, string normalizedDomain, RegistrationRiskReason reason)
        => new(true, reason, normalizedEmail, normalizedDomain, string.Empty);

    public static RegistrationRiskDecision Block(
        RegistrationRiskReason reason,
        string userMessage,
        string normalizedEmail = "",
        string normalizedDomain = "")
        => new(false, reason, normalizedEmail, normalizedDomain, userMessage);
}
