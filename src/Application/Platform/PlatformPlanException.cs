/*
 * Exception that carries a platform plan error code and the separate messages. The base Message
 * joins the messages with spaces, while Code and Messages stay available to callers.
 */
namespace PririVel.Application.Platform;

public sealed class PlatformPlanException : Exception
{
    public PlatformPlanErrorCode Code { get; }
    public IReadOnlyList<string> Messages { get; }

    public PlatformPlanException(PlatformPlanErrorCode code, params string[] messages)
        : base(string.Join(" ", messages))
    {
        Code = code;
        Messages = messages;
    }

    public PlatformPlanException(PlatformPlanErrorCode code, IReadOnlyList<string> messages)
        : base(string.Join(" ", messages))
    {
        Code = code;
        Messages = messages;
    }
}
