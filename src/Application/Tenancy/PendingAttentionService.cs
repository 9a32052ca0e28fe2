/*
 * Reports how many items await a user's attention in a tenant and records when the user last
 * viewed them. Both operations use the injectable clock.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

public sealed class PendingAttentionService
{
    private readonly IPendingAttentionRepository _repository;
    private readonly Func<DateTimeOffset> _utcNow;

    public PendingAttentionService(
        IPendingAttentionRepository repository,
        Func<DateTimeOffset>? utcNow = null)
    {
        _repository = repository;
        // Defaults to the system UTC clock; tests can pass a fixed time.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<PendingAttentionState> GetStateAsync(
        string tenantId,
        string userId,
        CancellationToken ct)
    {
        var count = await _repository.CountActiveAsync(tenantId, userId, ct);
        // The last-viewed time is only fetched when the count is positive. With no items, the
        // second query is skipped and the policy receives null.
        var lastViewed = count is > 0
            ? await _repository.GetLastViewedUtcAsync(tenantId, userId, ct)
            : null;
        return PendingAttentionPolicy.Evaluate(count, lastViewed, _utcNow());
    }

    public Task<bool> RecordViewedAsync(string tenantId, string userId, CancellationToken ct)
        => _repository.RecordViewedAsync(tenantId, userId, _utcNow(), ct);
}
