using PririVel.Abstractions.Persistence;
using PririVel.Domain.Metering;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Metering;

/// <summary>
/// Tracks how often and over which channel a user is active.
///
/// Metering must never change the authentication or authorization outcome: it returns
/// "recorded" as a boolean only. Storage failures are logged and swallowed by this layer.
/// </summary>
public class UserUsageService
{
    /// <summary>Time since the previous activity above which a new login counts as a new
    /// session.</summary>
    public static readonly TimeSpan SessionGap = TimeSpan.FromMinutes(30);

    private readonly IUserUsageRepository _repository;
    private readonly ILogger<UserUsageService> _logger;
    private readonly Func<DateTimeOffset> _utcNow;

    public UserUsageService(IUserUsageRepository repository, ILogger<UserUsageService>? logger = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _repository = repository;
        // Logger may be null; every use goes through a null-conditional call.
        _logger = logger!;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public virtual Task<bool> RecordLoginAsync(string userId, string? channel, CancellationToken ct)
        => TouchAsync(userId, channel, isLogin: true, area: null, ct);

    public virtual Task<bool> RecordActivityAsync(string userId, string? channel, string? area, CancellationToken ct)
        => TouchAsync(userId, channel, isLogin: false, area, ct);

    private async Task<bool> TouchAsync(string userId, string? channel, bool isLogin, string? area, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId)) return false;

        try
        {
            // A missing or unrecognised channel is stored as "api".
            await _repository.TouchAsync(userId, UsageChannels.Normalize(channel) ?? "api", _utcNow(), isLogin,
                UsageAreas.Normalize(area), SessionGap, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception type is logged, not its message.
            _logger?.LogWarning("Usage metering failed ({ExceptionType}).", ex.GetType().Name);
            return false;
        }
    }

    // Time-based, in-process throttle so the purge runs at most once per interval.
    public const int RetentionDays = 90;
    private const int PurgeBatch = 2000;
    private const int PurgeMaxBatchesPerRun = 5;
    private static readonly TimeSpan PurgeEvery = TimeSpan.FromHours(1);
    /// <summary>
    /// Static, so the throttle is shared by every instance in the process.
    /// </summary>
    private static long _lastPurgeTicks;

    /// <summary>
    /// Purges usage older than <see cref="RetentionDays"/>.
    ///
    /// Runs at most every <see cref="PurgeEvery"/> and at most <see cref="PurgeMaxBatchesPerRun"/>
    /// batches per run, so its cost per run is bounded.
    /// </summary>
    public virtual async Task<int> PurgeIfDueAsync(CancellationToken ct)
    {
        var now = _utcNow();
        var last = Interlocked.Read(in _lastPurgeTicks);
        // The compare-exchange lets only one concurrent caller claim a due run; losers return 0.
        // The timestamp is claimed before purging, so a failed run still waits a full interval.
        if (now.UtcTicks - last < PurgeEvery.Ticks
            || Interlocked.CompareExchange(ref _lastPurgeTicks, now.UtcTicks, last) != last)
            return 0;

        var folded = 0;
        try
        {
            for (int i = 0; i < PurgeMaxBatchesPerRun; i++)
            {
                // Up to 5 batches of 2000, so at most 10000 rows per run; a short batch means
                // nothing is left.
                var n = await _repository.PurgeAsync(now.AddDays(-RetentionDays), PurgeBatch, ct);
                folded += n;
                if (n < PurgeBatch) break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning("Usage purge failed ({ExceptionType}).", ex.GetType().Name);
        }
        // On failure, returns the rows purged before the error.
        return folded;
    }

    internal static void ResetPurgeThrottleForTests() => Interlocked.Exchange(ref _lastPurgeTicks, 0L);
}
