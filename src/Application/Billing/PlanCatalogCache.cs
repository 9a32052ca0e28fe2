using PririVel.Domain.Billing;

namespace PririVel.Application.Billing;

/// <summary>
/// A timed copy of the accounting plan catalogue, kept on a host to serve the
/// entitlement projector, the ingestion admission and the subscription commands.
///
/// The catalogue is low-rate configuration that a person edits, so a change
/// reaches any host within one refresh interval, without a cross-process signal.
/// </summary>
public sealed class PlanCatalogCache
{
    /// <summary>
    /// Stored as ticks so reads and writes go through Interlocked; 0 means expired.
    /// </summary>
    private long _validUntilTicks;

    /// <summary>
    /// How long a loaded snapshot counts as fresh.
    /// </summary>
    public TimeSpan Interval { get; }

    /// <summary>
    /// Volatile so readers on other threads see a new snapshot once it is swapped.
    /// </summary>
    private volatile PlanCatalogSnapshot _snapshot = PlanCatalogSnapshot.Empty;
    private volatile DirectPlanSnapshot _direct = DirectPlanSnapshot.Empty;

    /// <summary>
    /// Serialises the periodic refresh against the start-up one,
    /// so two passes can never interleave their writes.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>
    /// With no interval given, snapshots stay fresh for 30 seconds.
    /// </summary>
    public PlanCatalogCache(TimeSpan? interval = null) =>
        Interval = interval ?? TimeSpan.FromSeconds(30);

    /// <summary>
    /// The latest snapshot, or <see cref="PlanCatalogSnapshot.Empty"/> before the
    /// first load. Readers take it once per unit of work and use it throughout.
    /// </summary>
    public PlanCatalogSnapshot Snapshot => _snapshot;

    /// <summary>The Entrepreneur Direct offering - a different product, so its
    /// own snapshot (<see cref="DirectPlanSnapshot"/>).</summary>
    public DirectPlanSnapshot Direct => _direct;

    /// <summary>
    /// Before any load, or after Invalidate, this is false.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => now.UtcTicks < Interlocked.Read(ref _validUntilTicks);

    public void Replace(PlanCatalogSnapshot snapshot, DirectPlanSnapshot direct, DateTimeOffset now)
    {
        // Each field is swapped on its own; a reader that takes Snapshot and Direct separately may
        // see one old and one new.
        _snapshot = snapshot;
        _direct = direct;
        // The validity is moved forward after the snapshots are swapped, so a fresh check never
        // vouches for the older ones.
        Interlocked.Exchange(ref _validUntilTicks, (now + Interval).UtcTicks);
    }

    /// <summary>
    /// Treat the snapshot already held as fresh until the next interval.
    ///
    /// Used instead of <see cref="Replace"/> when a refresh failed, so a database
    /// that is briefly unreachable does not turn every subsequent request into a
    /// load of its own.
    /// </summary>
    public void KeepStale(DateTimeOffset now) =>
        Interlocked.Exchange(ref _validUntilTicks, (now + Interval).UtcTicks);

    /// <summary>
    /// Only forces IsFresh to false; the held snapshots stay readable.
    /// </summary>
    public void Invalidate() => Interlocked.Exchange(ref _validUntilTicks, 0L);
}
