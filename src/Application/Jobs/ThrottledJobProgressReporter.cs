using PririVel.Abstractions.Jobs;
using PririVel.Domain.Jobs;

namespace PririVel.Application.Jobs;

/// <summary>
/// Default <see cref="IJobProgressReporter"/>: writes progress on every
/// milestone (<c>completed == total</c>), on the first report, and at most once per
/// minimum interval in between. Progress is monotonic: a lower
/// <c>completed</c> than already reported is ignored. Sink failures propagate.
/// <see cref="FlushAsync"/> persists the latest unwritten report.
/// </summary>
/// <remarks>
/// When the sink returns <c>false</c> the lease is considered lost: the reporter latches that,
/// throws <see cref="JobLeaseLostException"/> on that write and on every later report, and
/// later flushes write nothing.
/// </remarks>
public sealed class ThrottledJobProgressReporter : IJobProgressReporter
{
    private readonly Func<int, int, CancellationToken, Task<bool>> _sink;
    private readonly TimeSpan _minInterval;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// -1 means nothing reported yet, so a first report of 0 still counts as progress and
    /// FlushAsync can tell "never reported" apart.
    /// </summary>
    private int _lastCompleted = -1;
    private int _lastTotal;
    private long _lastWriteTimestamp;
    /// <summary>
    /// Tracks what the sink actually accepted; -1 marks that no write has succeeded yet, which
    /// forces the next report to write.
    /// </summary>
    private int _writtenCompleted = -1;
    private int _writtenTotal = -1;
    private bool _leaseLost;

    public ThrottledJobProgressReporter(
        Func<int, int, CancellationToken, Task<bool>> sink,
        TimeSpan minInterval,
        TimeProvider? time = null)
    {
        _sink = sink;
        _minInterval = minInterval;
        _time = time ?? TimeProvider.System;
    }

    public async Task ReportAsync(int completed, int total, CancellationToken cancellationToken)
    {
        // Validated before taking the gate so bad arguments never consume the semaphore or alter
        // state.
        if (completed < 0 || total < 0 || completed > total)
        {
            throw new ArgumentOutOfRangeException(nameof(completed), "Progress must satisfy 0 <= completed <= total.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Once latched, every later report throws even if the sink would now succeed; the
            // owner must stop the job.
            if (_leaseLost)
            {
                throw new JobLeaseLostException();
            }

            // Equal completed values pass through, so a changed total with the same completed is
            // still recorded.
            if (completed < _lastCompleted)
            {
                return;
            }

            _lastCompleted = completed;
            _lastTotal = total;

            // Keyed on the last successful write, so if the first write throws from the sink, the
            // next report is treated as first again.
            var isFirst = _writtenCompleted < 0;
            var isMilestone = completed == total;
            // With _lastWriteTimestamp at 0 before any write, elapsed is huge, but isFirst already
            // covers that case.
            var elapsed = _time.GetElapsedTime(_lastWriteTimestamp);

            // Example with a 5s interval: reports at 0s, 2s, 4s, 6s write at 0s and 6s; a report
            // of 100/100 at 3s writes immediately.
            if (isFirst || isMilestone || elapsed >= _minInterval)
            {
                await WriteAsync(cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Persists the latest checkpoint if it differs from the last successful write.
    /// Does nothing once the lease is known to be lost; throws <see cref="JobLeaseLostException"/>
    /// when the write finds ownership no longer valid.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Nothing reported means nothing to flush; a lost lease makes flush silent rather than
            // throwing.
            if (_leaseLost || _lastCompleted < 0)
            {
                return;
            }

            if (_lastCompleted != _writtenCompleted || _lastTotal != _writtenTotal)
            {
                await WriteAsync(cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteAsync(CancellationToken ct)
    {
        // Stamped before awaiting the sink so a slow or failing write still throttles the
        // following reports.
        _lastWriteTimestamp = _time.GetTimestamp();
        var ok = await _sink(_lastCompleted, _lastTotal, ct);
        if (!ok)
        {
            _leaseLost = true;
            throw new JobLeaseLostException();
        }

        // Updated only after the sink returns true, so a failed or exceptional write leaves the
        // report pending for FlushAsync.
        _writtenCompleted = _lastCompleted;
        _writtenTotal = _lastTotal;
    }
}
