using System.Collections.Concurrent;
using Microsoft.Extensions.Options;

namespace PririVel.Application.Drive;

/// <summary>
/// Remembers, for the life of the process, the mirrors whose relocation failed, so later sweeps
/// leave them out until their wait is over instead of failing on them every time.
/// </summary>
public sealed class DriveMirrorRelocationBackoff
{
    private readonly ConcurrentDictionary<Guid, (int Failures, DateTimeOffset RetryAfterUtc)> _failed = new();
    private readonly DriveMirrorRelocationOptions _options;

    public DriveMirrorRelocationBackoff(IOptions<DriveMirrorRelocationOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// With base 300 and max 86400, the first failure waits 5 minutes, the third 20 minutes, and
    /// the tenth is capped at one day. The wait is never under one second.
    /// </summary>
    public TimeSpan DelayFor(int failures)
    {
        var exponent = Math.Clamp(failures - 1, 0, 30);
        var seconds = Math.Min(_options.BackoffMaxSeconds, _options.BackoffBaseSeconds * Math.Pow(2, exponent));
        return TimeSpan.FromSeconds(Math.Max(1, seconds));
    }

    /// <summary>Mirrors still waiting at nowUtc.</summary>
    public IReadOnlyCollection<Guid> Excluded(DateTimeOffset nowUtc)
        => _failed.Where(e => e.Value.RetryAfterUtc > nowUtc).Select(e => e.Key).ToArray();

    public void RecordFailure(Guid mirrorId, DateTimeOffset nowUtc)
        => _failed.AddOrUpdate(
            mirrorId,
            _ => (1, nowUtc + DelayFor(1)),
            (_, previous) => (previous.Failures + 1, nowUtc + DelayFor(previous.Failures + 1)));

    public void RecordSuccess(Guid mirrorId) => _failed.TryRemove(mirrorId, out _);
}
