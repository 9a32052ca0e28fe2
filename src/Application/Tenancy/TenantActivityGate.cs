using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Short-lived, bounded cache of <see cref="TenantClosureState"/> for the per-request activity
/// gate. Closure is rare, so a 20-second TTL bounds both the read cost added to every
/// authenticated request and the time until a newly deleted tenant is recognized as closed.
/// </summary>
public sealed class TenantClosureStateCache
{
    /// <summary>How long a tenant's closure state is reused before the lifecycle store is re-read.</summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(20);

    private readonly Func<DateTimeOffset> _utcNow;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (TenantClosureState State, DateTimeOffset ExpiresUtc)>
        _entries = new(StringComparer.Ordinal);

    public TenantClosureStateCache(Func<DateTimeOffset>? utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public bool TryGet(string tenantId, out TenantClosureState state)
    {
        // Expired entries are not removed here; they are simply ignored until Set overwrites them
        // or Invalidate removes them.
        if (_entries.TryGetValue(tenantId, out var entry) && entry.ExpiresUtc > _utcNow())
        {
            state = entry.State;
            return true;
        }

        // On a miss the out value defaults to Active, so callers must check the return value
        // rather than trust the state.
        state = TenantClosureState.Active;
        return false;
    }

    public void Set(string tenantId, TenantClosureState state)
        => _entries[tenantId] = (state, _utcNow() + Ttl);

    public void Invalidate(string tenantId) => _entries.TryRemove(tenantId, out _);
}

/// <summary>
/// Enforces the per-request activity gate. Zero cost for users without a tenant context;
/// for every other request the closure state is read through the process-local short TTL
/// cache, so steady-state traffic does not query the lifecycle store on every request.
/// </summary>
public sealed class TenantActivityGate
{
    private readonly ITenantClosureRepository _closures;
    private readonly TenantClosureStateCache _cache;

    public TenantActivityGate(ITenantClosureRepository closures, TenantClosureStateCache cache)
    {
        _closures = closures;
        _cache = cache;
    }

    public async Task<TenantClosureState> GetStateAsync(string? tenantId, CancellationToken ct)
    {
        // Requests without a tenant context are treated as active without touching the cache or
        // the store.
        if (string.IsNullOrWhiteSpace(tenantId))
        {
            return TenantClosureState.Active;
        }

        if (_cache.TryGet(tenantId, out var cached))
        {
            return cached;
        }

        var state = await _closures.GetStateAsync(tenantId, ct);
        // Every state is cached, including closed ones, so a reopened tenant can read as closed
        // for up to the TTL unless the entry is invalidated.
        _cache.Set(tenantId, state);
        return state;
    }

    public async Task<bool> IsActiveAsync(string? tenantId, CancellationToken ct)
        => await GetStateAsync(tenantId, ct) == TenantClosureState.Active;
}
