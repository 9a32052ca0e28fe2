using PririVel.Domain.Drive;

namespace PririVel.Abstractions.Google;

/// <summary>
/// Gateway único de relocação do Drive por candidata (re-fetch por fileId +
/// revalidação de gating/ownership + motor único + telemetria). Tudo o que
/// relocaliza o Drive passa por aqui.
/// </summary>
public interface IDriveMirrorRelocationGateway
{
    /// <summary>
    /// Every relocation goes through this single entry point, which re-fetches by file id and
    /// rechecks gating and ownership first.
    /// </summary>
    Task<DriveRelocationResult> RelocateAsync(DriveMirrorRelocationCandidate candidate, CancellationToken ct);
}
