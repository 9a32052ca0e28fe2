/*
 * Platform user administration: searching and viewing users for Support and above, and disabling
 * or re-enabling accounts for Administrators. Reads append an audit event before querying.
 * SetDisabledAsync validates the reason and refuses self-changes and platform admin accounts.
 * Then, in one unit of work, it sets or clears the disabled timestamp, revokes the user's OAuth
 * grants when disabling and a grant repository was supplied, and records the audit event.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Platform;

namespace PririVel.Application.Platform;

public class PlatformUserService
{
	public const int MaxReasonLength = 1000;
	private readonly PlatformAccessService _access;
	private readonly PlatformAuditService _audit;
	private readonly IPlatformUserReadRepository _users;
	private readonly IUserRepository _userWrites;
	private readonly IUnitOfWork _uow;
	private readonly Func<DateTimeOffset> _utcNow;
	/// <summary>
	/// Optional; when absent, disabling an account skips grant revocation.
	/// </summary>
	private readonly IOAuthGrantRepository? _oauthGrants;


	public PlatformUserService(
		PlatformAccessService access,
		PlatformAuditService audit,
		IPlatformUserReadRepository users,
		IUserRepository userWrites,
		IUnitOfWork uow,
		Func<DateTimeOffset>? utcNow = null,
		IOAuthGrantRepository? oauthGrants = null)
	{
		_access = access;
		_audit = audit;
		_users = users;
		_userWrites = userWrites;
		_uow = uow;
		_utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
		_oauthGrants = oauthGrants;
	}


	public virtual async Task<PlatformPage<PlatformUserSummary>> SearchAsync(string actorUserId, PlatformUserQuery query, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		var (skip, take) = PlatformPaging.Clamp(query.Skip, query.Take);
		await _audit.RecordAsync(actorUserId, "platform.users.search", null, null,
			new { Skip = skip, Take = take, HasSearch = query.Search != null }, ct);
		var (items, total) = await _users.SearchAsync(query with { Skip = skip, Take = take }, ct);
		return new PlatformPage<PlatformUserSummary>(items, total, skip, take);
	}

	/// <summary>Quem é apoio vê. Cada leitura deixa registo.</summary>
	public virtual async Task<PlatformUserDetail?> GetAsync(string actorUserId, string userId, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Support, ct);
		await _audit.RecordAsync(actorUserId, "platform.user.view", "user", userId, null, ct);
		// May return null for an unknown user; the view event is already recorded by then.
		return await _users.GetAsync(userId, ct);
	}


	public virtual async Task SetDisabledAsync(string actorUserId, string targetUserId, bool disabled, string reason, CancellationToken ct)
	{
		await _access.RequireAsync(actorUserId, PlatformAdminRole.Administrator, ct);
		// A reason that is whitespace-only or over 1000 characters after trimming is rejected.
		if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaxReasonLength)
		{
			throw new ArgumentException("O motivo é obrigatório.");
		}

		// impedir a própria conta de ser trancada
		if (string.Equals(actorUserId, targetUserId, StringComparison.Ordinal))
		{
			// The comparison is ordinal, so ids that differ only in case count as different users.
			throw new InvalidOperationException("Não pode alterar o próprio acesso.");
		}

		var user = await _users.GetAsync(targetUserId, ct) ?? throw new KeyNotFoundException("O utilizador não existe.");
		// contas de administração da plataforma não são alteradas por aqui
		if (user.Summary.PlatformRole != null)
		{
			// Any non-null platform role blocks the change, whatever its rank.
			throw new InvalidOperationException("Contas de administração da plataforma não são alteradas aqui.");
		}

		_uow.Begin();
		try
		{
			// Disabling stores the current time; enabling stores null to clear it.
			await _userWrites.SetDisabledUtcAsync(targetUserId, disabled ? _utcNow() : null, ct);
			// trancar tem de fechar o que já está aberto
			if (disabled && _oauthGrants != null)
			{
				// Runs inside the same unit of work, so a failing revocation rolls back the
				// disabled timestamp too.
				await _oauthGrants.RevokeAllForUserAsync(targetUserId, "user_disabled", _utcNow(), ct);
			}

			await _audit.RecordAsync(actorUserId, disabled ? "platform.user.disabled" : "platform.user.enabled",
				"user", targetUserId, new { Reason = reason.Trim() }, ct);
			_uow.Commit();
		}
		catch
		{
			_uow.Rollback();
			throw;
		}
	}

}
