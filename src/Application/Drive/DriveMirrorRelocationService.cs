using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PririVel.Abstractions.Google;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Drive;

namespace PririVel.Application.Drive;

/// <summary>
/// Moves mirrored uploads whose issue date now points at another month folder, and records the
/// new year and month on the mirror.
/// </summary>
public sealed class DriveMirrorRelocationService
{
    private readonly IDriveMirrorRelocationRepository _repository;
    private readonly IDriveMirrorRelocationGateway _gateway;
    private readonly DriveMirrorRelocationBackoff _backoff;
    private readonly DriveMirrorRelocationOptions _options;
    private readonly ILogger<DriveMirrorRelocationService>? _logger;

    public DriveMirrorRelocationService(
        IDriveMirrorRelocationRepository repository,
        IDriveMirrorRelocationGateway gateway,
        DriveMirrorRelocationBackoff backoff,
        IOptions<DriveMirrorRelocationOptions> options,
        ILogger<DriveMirrorRelocationService>? logger = null)
    {
        _repository = repository;
        _gateway = gateway;
        _backoff = backoff;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Runs one sweep and returns how many mirrors it recorded as relocated. Another instance
    /// holding the sweep lock makes this a no-op that returns 0. A file already in the right folder
    /// is still recorded, so the mirror stops being listed. A file missing or trashed in Drive, or
    /// any error, puts the mirror on backoff; cancellation stops the sweep.
    /// </summary>
    public async Task<int> SweepAsync(CancellationToken ct)
    {
        await using var sweep = await _repository.TryAcquireSweepAsync(ct);
        if (sweep is null)
            return 0;

        var candidates = await _repository.ListMisfiledAsync(
            Math.Max(1, _options.BatchSize), _backoff.Excluded(DateTimeOffset.UtcNow), ct);
        var relocated = 0;
        foreach (var candidate in candidates)
        {
            try
            {
                var result = await _gateway.RelocateAsync(candidate, ct);
                if (result.Status is DriveRelocationStatus.FileNotFound or DriveRelocationStatus.FileTrashed)
                {
                    _backoff.RecordFailure(candidate.MirrorId, DateTimeOffset.UtcNow);
                    continue;
                }

                _backoff.RecordSuccess(candidate.MirrorId);
                if (await _repository.MarkRelocatedAsync(
                        candidate.MirrorId,
                        candidate.CurrentYear,
                        candidate.CurrentMonth,
                        candidate.TargetYear,
                        candidate.TargetMonth,
                        result.DestinationFolderId,
                        ct))
                    relocated++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Drive mirror relocation failed. MirrorId={MirrorId}", candidate.MirrorId);
                _backoff.RecordFailure(candidate.MirrorId, DateTimeOffset.UtcNow);
            }
        }

        return relocated;
    }
}
