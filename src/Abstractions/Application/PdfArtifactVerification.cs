namespace PririVel.Abstractions.Application;

/// <summary>
/// Discriminated result of independent PDF artifact verification.
/// IsValid indicates whether the artifact passes all structural and safety checks.
/// Reason contains a human-readable explanation when IsValid is false.
/// </summary>
public sealed record PdfArtifactVerification(
    bool IsValid,
    string? Reason = null)
{
    /// <summary>
    /// Shared single instance for success; records compare by value, so equality checks against it
    /// still work.
    /// </summary>
    public static readonly PdfArtifactVerification Valid = new(IsValid: true);

    /// <summary>
    /// Use for every failure so Reason is set whenever IsValid is false.
    /// </summary>
    public static PdfArtifactVerification Invalid(string reason) =>
        new(IsValid: false, Reason: reason);
}
