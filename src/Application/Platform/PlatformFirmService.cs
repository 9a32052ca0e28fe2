/*
 * Administrative actions on accounting firms: listing and viewing them, granting processing
 * credits to a firm's pool, and verifying, rejecting or revoking its verification. Every public
 * method checks the caller's platform role, with Support for reads and Administrator for changes.
 * Reads append an audit event before fetching. Changes confirm the firm exists, then run the
 * change and its audit event inside one unit of work, rolling back both if either fails.
 * DecideAsync holds that shared path for the three verification decisions.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

public class PlatformFirmService
{
	public const int MaxMemberNumberLength = 40;
	public const int MaxNoteLength = 1000;
	/// <summary>
	/// Upper bound for each credit type in one grant; PlatformConfigurationService also exposes it.
	/// </summary>
	public const int MaxPoolGrantPerCall = 10000;
	private readonly PlatformAccessService _access;
	private readonly PlatformAuditService _audit;
	private readonly IPlatformFirmReadRepository _firms;
	private readonly IAccountingFirmVerificationRepository _verifications;
	private readonly IAccountingProcessingAdministrationRepository _pool;
	private readonly IUnitOfWork _uow;


	public PlatformFirmService(
		PlatformAccessService access,
		PlatformAuditService audit,
		IPlatformFirmReadRepository firms,
		IAccountingFirmVerificationRepository verifications,
		IAccountingProcessingAdministrationRepository pool,
		IUnitOfWork uow)
	{
		_access = access;
		_audit = audit;
		_firms = firms;
		_verifications = verifications;
		_pool = pool;
		_uow = uow;
	}

	/// <summary>Concede créditos ao pool da firma. Nunca remove créditos de ninguém.
	/// Operação manual e registada.</summary>
	public virtual async Task GrantPoolCreditsAsync(
		string actorUserId, string accountingTenantId,
		int ingestionCredits, int reprocessCredits, string reason, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
		Require(reason, MaxNoteLength, "O motivo é obrigatório.");

		// Each amount must lie in 0..10000. For example, (5000, 0) passes, (-1, 0) and (10001, 0)
		// fail here, and (0, 0) fails the next check.
		if (ingestionCredits < 0 || reprocessCredits < 0
			|| ingestionCredits > MaxPoolGrantPerCall || reprocessCredits > MaxPoolGrantPerCall)
		{
			throw new ArgumentException($"Cada quantidade tem de estar entre 0 e {MaxPoolGrantPerCall}.");
		}

		if (ingestionCredits == 0 && reprocessCredits == 0)
		{
			throw new ArgumentException("Indique pelo menos uma quantidade positiva.");
		}

		// Existence is checked before the unit of work begins, so an unknown tenant throws
		// KeyNotFoundException without opening a transaction.
		if (await _firms.GetAsync(accountingTenantId, ct) == null)
		{
			throw new KeyNotFoundException("A firma não existe.");
		}

		// The credit and its audit event commit together; if either throws, Rollback undoes both
		// and the exception is rethrown.
		_uow.Begin();
		try
		{
			await _pool.CreditPoolAsync(accountingTenantId, ingestionCredits, reprocessCredits, ct);
			await _audit.RecordAsync(actorUserId, "platform.firm.pool_credited", "tenant", accountingTenantId,
				new { IngestionCredits = ingestionCredits, ReprocessCredits = reprocessCredits, Reason = reason.Trim() }, ct);
			_uow.Commit();
		}
		catch
		{
			_uow.Rollback();
			throw;
		}
	}


	public virtual async Task<PlatformPage<PlatformFirmSummary>> ListAsync(string actorUserId, PlatformFirmQuery query, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		var (skip, take) = PlatformPaging.Clamp(query.Skip, query.Take);
		// Logs only the paging and whether any filter was set, not the search text or status
		// values.
		await _audit.RecordAsync(actorUserId, "platform.firms.list", null, null,
			new { Skip = skip, Take = take, HasSearch = query.Search != null || query.VerificationStatus != null || query.SubscriptionStatus != null }, ct);
		// The repository gets the clamped values, not the caller's raw Skip and Take.
		var (items, total) = await _firms.ListAsync(query with { Skip = skip, Take = take }, ct);
		return new PlatformPage<PlatformFirmSummary>(items, total, skip, take);
	}


	public virtual async Task<PlatformFirmDetail> GetAsync(string actorUserId, string accountingTenantId, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		// The view is recorded before the lookup, so a request for an unknown tenant is still
		// audited.
		await _audit.RecordAsync(actorUserId, "platform.firm.view", "tenant", accountingTenantId, null, ct);
		return await _firms.GetAsync(accountingTenantId, ct);
	}


	public virtual Task VerifyAsync(string actorUserId, string accountingTenantId, string memberNumber, string evidenceNote, CancellationToken ct)
	{
		// Inputs are validated before DecideAsync checks the role.
		Require(memberNumber, MaxMemberNumberLength, "O número de membro é obrigatório.");
		Require(evidenceNote, MaxNoteLength, "A nota de evidência é obrigatória.");
		// If TryVerifyAsync returns false, DecideAsync throws InvalidOperationException with the
		// already-verified message.
		return DecideAsync(actorUserId, accountingTenantId, "platform.firm.verified",
			new { MemberNumber = memberNumber.Trim() },
			() => _verifications.TryVerifyAsync(accountingTenantId, actorUserId, memberNumber, evidenceNote, ct),
			"A firma já está verificada.",
			ct);
	}


	public virtual Task RejectAsync(string actorUserId, string accountingTenantId, string reason, CancellationToken ct)
	{
		Require(reason, MaxNoteLength, "O motivo é obrigatório.");
		return DecideAsync(actorUserId, accountingTenantId, "platform.firm.rejected",
			new { Reason = reason.Trim() },
			() => _verifications.TryRejectAsync(accountingTenantId, actorUserId, reason, ct),
			"Não existe um pedido de verificação pendente.",
			ct);
	}


	public virtual Task RevokeAsync(string actorUserId, string accountingTenantId, string reason, CancellationToken ct)
	{
		Require(reason, MaxNoteLength, "O motivo é obrigatório.");
		return DecideAsync(actorUserId, accountingTenantId, "platform.firm.revoked",
			new { Reason = reason.Trim() },
			() => _verifications.TryRevokeAsync(accountingTenantId, actorUserId, reason, ct),
			"A firma não está verificada.",
			ct);
	}

	// aplica a decisão e regista no mesmo bloco atómico

	private async Task DecideAsync(string actorUserId, string accountingTenantId, string action, object metadata,
		Func<Task<bool>> decide, string conflictMessage, CancellationToken ct)
	{
		// The role check comes first, then tenant existence, both outside the unit of work.
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
		if (await _firms.GetAsync(accountingTenantId, ct) == null)
		{
			throw new KeyNotFoundException("A firma não existe.");
		}

		_uow.Begin();
		try
		{
			// A false result throws conflictMessage as InvalidOperationException, which the catch
			// rolls back, so no audit event is written.
			if (!await decide())
			{
				throw new InvalidOperationException(conflictMessage);
			}

			await _audit.RecordAsync(actorUserId, action, "tenant", accountingTenantId, metadata, ct);
			_uow.Commit();
		}
		catch
		{
			_uow.Rollback();
			throw;
		}
	}


	private static void Require(string value, int max, string message)
	{
		// Whitespace-only input fails; length is measured after trimming, so 40 characters padded
		// with spaces still passes for member numbers.
		if (string.IsNullOrWhiteSpace(value) || value.Trim().Length > max)
		{
			throw new ArgumentException(message);
		}
	}

}
