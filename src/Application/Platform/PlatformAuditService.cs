/*
 * Writes and reads the platform audit trail. RecordAsync builds an event with a fresh id and a
 * timestamp from the injectable clock, and stores the metadata as JSON. ListAsync is limited to
 * administrators and returns a clamped page filtered by action and actor.
 */
using System.Text.Json;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

public class PlatformAuditService
{
	private readonly IPlatformAuditRepository _audit;
	private readonly PlatformAccessService _access;
	private readonly Func<DateTimeOffset> _utcNow;


	public PlatformAuditService(IPlatformAuditRepository audit, PlatformAccessService access, Func<DateTimeOffset>? utcNow = null)
	{
		_audit = audit;
		_access = access;
		// A supplied clock replaces DateTimeOffset.UtcNow for event timestamps.
		_utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
	}

	/// <summary>
	/// This method does no access check; the services shown call RequireAsync before recording.
	/// </summary>
	public virtual Task RecordAsync(string actorUserId, string action, string? targetType, string? targetId, object? metadata, CancellationToken ct)
		=> _audit.AppendAsync(new PlatformAuditEvent(
			Guid.NewGuid(),
			actorUserId,
			action,
			targetType,
			targetId,
			_utcNow(),
			metadata == null ? null : JsonSerializer.Serialize(metadata)), ct);


	public virtual async Task<PlatformPage<PlatformAuditEvent>> ListAsync(
		string actorUserId, string? action, string? filterActorUserId, int skip, int take, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
		(skip, take) = PlatformPaging.Clamp(skip, take);
		// Blank filters are passed as null, and non-blank ones are trimmed.
		var (items, total) = await _audit.ListAsync(
			string.IsNullOrWhiteSpace(action) ? null : action.Trim(),
			string.IsNullOrWhiteSpace(filterActorUserId) ? null : filterActorUserId.Trim(),
			skip,
			take,
			ct);
		return new PlatformPage<PlatformAuditEvent>(items, total, skip, take);
	}

}
