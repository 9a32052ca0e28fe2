namespace PririVel.Domain.Platform;

/// <summary>Thrown when a caller is not allowed to use platform operations.</summary>
public sealed class PlatformAccessDeniedException : Exception
{
    /// <summary>
    /// Fixed message.
    /// </summary>
    public PlatformAccessDeniedException() : base("Platform access denied.") { }
}
