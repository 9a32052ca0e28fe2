namespace PririVel.Application.Drive;

/// <summary>
/// One sweep relocates at most BatchSize mirrors. A mirror that could not be relocated waits
/// BackoffBaseSeconds before its next try, doubling on each further failure up to
/// BackoffMaxSeconds.
/// </summary>
public sealed class DriveMirrorRelocationOptions
{
    public int BatchSize { get; set; } = 50;
    public int BackoffBaseSeconds { get; set; } = 300;
    public int BackoffMaxSeconds { get; set; } = 86400;
}
