/*
 * Manages companies (tenants) for a user: listing them, creating them, showing and editing their
 * settings, sending invites, changing member roles and removing members. Every protected operation
 * first reads the caller's role in the tenant as a string from the tenant-user repository and
 * checks it against the names of TenantUserRole values. CreateAsync is the only method that uses
 * the unit of work: it checks that the NIF is not taken, inserts the tenant, adds the creator as
 * owner and optionally consumes a creation credit, all in one transaction. New members never join
 * directly; InviteOrAddAsync checks capacity through TenantCapacityPolicy and then hands off to
 * InvitationService.
 */
using PririVel.Abstractions.Persistence;
using PririVel.Common.Text;
using PririVel.Domain.Billing;
using PririVel.Domain.Tenancy;
using PririVel.Application.Billing;

namespace PririVel.Application.Tenancy;

/// <summary>List tenants for user, create, get detail for management view, update (for admin/owner), invite user.</summary>
public sealed class TenantService
{
	private readonly IUnitOfWork _uow;
	private readonly ITenantRepository _tenants;
	private readonly ITenantUserRepository _tenantUsers;
	private readonly InvitationService _invites;
	private readonly ITenantInviteRepository _inviteRepo;
	private readonly IUserRepository _users;
	private readonly TenantCapacityPolicy _capacity;
	/// <summary>
	/// Optional; it is stored here but not read by any method in this class.
	/// </summary>
	private readonly UserCapacityCreditsService? _userCapacityCredits;
	/// <summary>
	/// Optional; when null, CreateAsync creates tenants without consuming or checking any creation
	/// credit.
	/// </summary>
	private readonly TenantCreationCreditsService? _tenantCreationCredits;

	/// <summary>Message shown after creating an invite. Service layer controls wording; user may accept or decline.</summary>
	public const string InviteSentMessage = "Invite sent. Access to the company will only be activated after the recipient accepts the invite.";

	/// <summary>
	/// The two credit services default to null, so callers that wire no billing get creation
	/// without credit limits.
	/// </summary>
	public TenantService(
		IUnitOfWork uow,
		ITenantRepository tenants,
		ITenantUserRepository tenantUsers,
		InvitationService invites,
		ITenantInviteRepository inviteRepo,
		IUserRepository users,
		TenantCapacityPolicy capacity,
		UserCapacityCreditsService? userCapacityCredits = null,
		TenantCreationCreditsService? tenantCreationCredits = null)
	{
		_uow = uow;
		_tenants = tenants;
		_tenantUsers = tenantUsers;
		_invites = invites;
		_inviteRepo = inviteRepo;
		_users = users;
		_capacity = capacity;
		_userCapacityCredits = userCapacityCredits;
		_tenantCreationCredits = tenantCreationCredits;
	}

	public async Task<IEnumerable<TenantDto>> ListForUserAsync(string userId, CancellationToken ct)
	{
		var tenants = await _tenants.ListForUserAsync(userId, ct);
		// The Select is not materialized, so the mapping to TenantDto runs again each time the
		// caller enumerates the result.
		return tenants.Select(t => new TenantDto { Id = t.Id, Name = t.Name, EntityType = t.EntityType, CreationCreditExpiresUtc = t.CreationCreditExpiresUtc });
	}

	/// <summary>List tenants for the Companies screen with current user's role (Owner/Admin/User).</summary>
	public async Task<IReadOnlyList<TenantMembershipDto>> ListForUserWithRoleAsync(string userId, CancellationToken ct)
	{
		// Unlike ListForUserAsync, the projection is materialized with ToList, so the result is a
		// fixed snapshot.
		var list = await _tenants.ListForUserWithRoleAsync(userId, ct);
		return list.Select(m => new TenantMembershipDto
		{
			Id = m.Tenant.Id,
			Name = m.Tenant.Name,
			EntityType = m.Tenant.EntityType,
			Nif = m.Tenant.Nif,
			Role = m.Role
		}).ToList();
	}

	/// <summary>Get a tenant by ID (current user must have membership; caller ensures permission to view).</summary>
	public Task<Tenant?> GetByIdAsync(string tenantId, CancellationToken ct) => _tenants.GetByIdAsync(tenantId, ct);

	/// <summary>Get the current user's role in the tenant (for any member). Used for view/update permission checks.</summary>
	public Task<TenantUserRole?> GetUserRoleAsync(string tenantId, string userId, CancellationToken ct) =>
		_tenants.GetUserRoleAsync(tenantId, userId, ct);

	/// <summary>True if a tenant with the given NIF exists (NIF unique at tenant level). Normalized for comparison.</summary>
	public Task<bool> IsNifInUseAsync(string nif, string? excludeTenantId, CancellationToken ct)
	{
		// A blank NIF counts as not in use and skips the repository query entirely.
		if (string.IsNullOrWhiteSpace(nif)) return Task.FromResult(false);
		// The lookup uses the normalized form; excludeTenantId lets an edit screen ignore the
		// tenant's own NIF.
		var normalized = NifNormalizer.Normalize(nif);
		return _tenants.ExistsByNifAsync(normalized, excludeTenantId, ct);
	}

	/// <summary>
	/// The NIF is validated before the transaction opens, so a missing self-employed NIF or an
	/// unknown entity type throws without touching the unit of work.
	/// </summary>
	public async Task<string> CreateAsync(string userId, string currentTenantId, string name, string? nif, TenantEntityType entityType, CancellationToken ct)
	{
		string? normalizedNif = entityType switch
		{
			TenantEntityType.Company => NormalizeAndValidateCompanyNif(nif),
			TenantEntityType.SelfEmployed => NormalizeAndValidateSelfEmployedNif(nif),
			_ => throw new ArgumentOutOfRangeException(nameof(entityType), entityType, null)
		};

		// Everything from here to Commit forms one transaction, so the NIF check, tenant row,
		// owner membership and credit consumption succeed or fail together.
		_uow.Begin();
		try
		{
			// Company NIFs are optional and may be null here; only a present NIF is checked for
			// uniqueness.
			if (!string.IsNullOrWhiteSpace(normalizedNif))
			{
				if (await _tenants.ExistsByNifAsync(normalizedNif, null, ct))
				{
					_uow.Rollback();
					throw new InvalidOperationException("NIF already exists.");
				}
			}
			// The id is a fresh GUID string; it is the value returned to the caller on success.
			var tenant = new Tenant { Id = Guid.NewGuid().ToString(), Name = name, EntityType = entityType, Nif = normalizedNif };
			await _tenants.CreateAsync(tenant, ct);
			// The creating user becomes owner of the new tenant in the same transaction, so a
			// tenant never exists without an owner.
			await _tenants.AddUserAsync(tenant.Id, userId, TenantUserRole.owner, ct);
			if (_tenantCreationCredits is not null)
			{
				// The credit is charged against the tenant the user is currently working in, not
				// the new one; a null currentTenantId is passed as an empty string. On failure the
				// new tenant and membership are rolled back.
				var consume = await _tenantCreationCredits.TryConsumeForCreatedTenantAsync(currentTenantId ?? string.Empty, userId, tenant.Id, ct);
				if (!consume.Success)
				{
					_uow.Rollback();
					throw new InvalidOperationException("Insufficient tenant-creation credits to add more companies.");
				}
			}
			// Commit happens only after every step above has succeeded.
			_uow.Commit();
			return tenant.Id;
		}
		catch
		{
			// Any exception, including the InvalidOperationExceptions thrown above, rolls back and
			// is rethrown unchanged.
			_uow.Rollback();
			throw;
		}
	}

	/// <summary>Get tenant detail and users/invites for management view. Returns null if current user is not owner/admin for that tenant.</summary>
	public async Task<TenantDetailView?> GetDetailAsync(string tenantId, string userId, CancellationToken ct)
	{
		// The tenant-user repository takes (userId, tenantId) and returns the role as a string.
		// The == checks are exact, case-sensitive matches against the enum names "superowner",
		// "owner" and "admin", whereas the role methods further down compare ignoring case.
		var role = await _tenantUsers.GetUserRoleAsync(userId, tenantId, ct);
		if (role == null || (role != TenantUserRole.superowner.ToString() && role != TenantUserRole.owner.ToString() && role != TenantUserRole.admin.ToString()))
			return null;

		var tenant = await _tenants.GetByIdAsync(tenantId, ct);
		// A missing tenant also yields null, so callers cannot tell "not authorized" from "not
		// found".
		if (tenant == null) return null;

		var users = await _tenantUsers.ListByTenantWithUserAsync(tenantId, ct);
		// This lists all invites, including accepted or expired ones, unlike GetUsersViewAsync,
		// which lists only pending invites.
		var invites = await _invites.ListByTenantAsync(tenantId, ct);

		// CountryCode falls back to "PT" when unset, and null creation dates become
		// default(DateTime). CanEdit is always true because only superowners, owners and admins
		// get this far.
		return new TenantDetailView
		{
			Id = tenant.Id,
			Name = tenant.Name,
			Nif = tenant.Nif,
			CompanyName = tenant.CompanyName,
			BusinessName = tenant.BusinessName,
			Address = tenant.Address,
			PostalCode = tenant.PostalCode,
			City = tenant.City,
			CountryCode = tenant.CountryCode ?? "PT",
			SoftwareCertificationNumber = tenant.SoftwareCertificationNumber,
			SoftwareId = tenant.SoftwareId,
			SoftwareVersion = tenant.SoftwareVersion,
			Users = users.Select(u => new TenantUserItem
			{
				UserId = u.User.UserId,
				Email = u.Email ?? string.Empty,
				Name = u.Name,
				Role = u.User.Role,
				CreatedUtc = u.User.CreatedUtc?.UtcDateTime ?? default
			}).ToList(),
			Invites = invites.Select(i => new TenantInviteItem
			{
				Id = i.Id,
				Email = i.Email,
				Role = i.Role,
				Status = i.Status,
				ExpiresAtUtc = i.ExpiresAtUtc.UtcDateTime,
				CreatedUtc = i.CreatedUtc?.UtcDateTime ?? default,
				AcceptedUtc = i.AcceptedUtc?.UtcDateTime
			}).ToList(),
			CanEdit = true
		};
	}

	/// <summary>Update tenant. Only owner or admin can update.</summary>
	public async Task<bool> UpdateAsync(string tenantId, string userId, string name, string? nif,
		string? companyName, string? businessName, string? address, string? postalCode, string? city,
		string? countryCode, string? softwareCertificationNumber, string? softwareId, string? softwareVersion, CancellationToken ct)
	{
		// Returns false for a non-admin caller, a missing tenant or a NIF clash alike. NIF
		// validation can still throw, for example for a blank self-employed NIF.
		var role = await _tenantUsers.GetUserRoleAsync(userId, tenantId, ct);
		if (role == null || (role != TenantUserRole.superowner.ToString() && role != TenantUserRole.owner.ToString() && role != TenantUserRole.admin.ToString()))
			return false;

		var tenant = await _tenants.GetByIdAsync(tenantId, ct);
		if (tenant == null) return false;

		// Entity types other than Company and SelfEmployed fall back to company NIF rules here,
		// whereas CreateAsync throws for them.
		var normalizedNif = tenant.EntityType switch
		{
			TenantEntityType.Company => NormalizeAndValidateCompanyNif(nif),
			TenantEntityType.SelfEmployed => NormalizeAndValidateSelfEmployedNif(nif),
			_ => NormalizeAndValidateCompanyNif(nif)
		};

		// Business rules: self-employed cannot change company name or business name.
		var companyNameToPersist = tenant.EntityType == TenantEntityType.SelfEmployed ? tenant.CompanyName : companyName;
		var businessNameToPersist = tenant.EntityType == TenantEntityType.SelfEmployed ? tenant.BusinessName : businessName;

		// Self-employed cannot change software certification fields.
		var softwareCertificationNumberToPersist = tenant.EntityType == TenantEntityType.SelfEmployed ? tenant.SoftwareCertificationNumber : softwareCertificationNumber;
		var softwareIdToPersist = tenant.EntityType == TenantEntityType.SelfEmployed ? tenant.SoftwareId : softwareId;
		var softwareVersionToPersist = tenant.EntityType == TenantEntityType.SelfEmployed ? tenant.SoftwareVersion : softwareVersion;

		// A blank NIF after normalization skips the uniqueness check and is stored as null.
		if (!string.IsNullOrWhiteSpace(normalizedNif))
		{
			// Passing tenantId excludes this tenant, so saving an unchanged NIF is not reported as
			// a duplicate.
			if (await _tenants.ExistsByNifAsync(normalizedNif, tenantId, ct))
				return false;
		}

		// Written directly through the repository, without the unit of work; name, address, postal
		// code, city and country code are passed through exactly as received.
		await _tenants.UpdateAsync(
			tenantId,
			name,
			normalizedNif,
			companyNameToPersist,
			businessNameToPersist,
			address,
			postalCode,
			city,
			countryCode,
			softwareCertificationNumberToPersist,
			softwareIdToPersist,
			softwareVersionToPersist,
			ct);
		return true;
	}

	/// <summary>
	/// Invite a user to the tenant by email. An invite is always created; nobody is added until the invite is accepted.
	/// Returns (success, directlyAdded, message); directlyAdded is always false.
	/// </summary>
	public async Task<(bool Success, bool DirectlyAdded, string? Message)> InviteOrAddAsync(string tenantId, string userId, string email, string? phone, TenantUserRole role, CancellationToken ct, string? baseUrl = null)
	{
		// Only superowner, owner or admin may invite, matched case-sensitively as in
		// GetDetailAsync.
		var currentRole = await _tenantUsers.GetUserRoleAsync(userId, tenantId, ct);
		if (currentRole == null || (currentRole != TenantUserRole.superowner.ToString() && currentRole != TenantUserRole.owner.ToString() && currentRole != TenantUserRole.admin.ToString()))
			return (false, false, "Not authorized.");

		// Only a superowner can assign the Owner role to another user.
		if (role == TenantUserRole.owner && !string.Equals(currentRole, TenantUserRole.superowner.ToString(), StringComparison.OrdinalIgnoreCase))
			return (false, false, "You do not have permission to assign this role.");
		// Nobody can assign the Superowner role.
		if (role == TenantUserRole.superowner)
			return (false, false, "You do not have permission to assign this role.");

		// The duplicate-member check only applies when an account already exists for the email;
		// unknown emails go straight to the capacity check.
		var user = await _users.GetByEmailAsync(email, ct);
		if (user != null)
		{
			var existingRole = await _tenantUsers.GetUserRoleAsync(user.Id, tenantId, ct);
			if (existingRole != null)
				return (false, false, "User is already a member of this company.");
		}

		// countToAdd 1 asks whether one more user fits. A hard-limit result blocks the invite,
		// while a soft-limit result still sends it with a warning message.
		var capacity = await _capacity.CanAddUsersAsync(tenantId, userId, countToAdd: 1, ct);
		if (capacity.Status == QuotaEvaluationStatus.HardLimitExceeded)
			return (false, false, "User hard limit reached for this plan. Please upgrade to add more users.");
		// Always create invite; no one is added until they accept (same for new user and existing user).
		await _invites.InviteNewUserAsync(tenantId, email, phone, role, baseUrl, ct);
		var message = capacity.Status == QuotaEvaluationStatus.SoftLimitExceeded
			? "Invite sent. Access to the company will only be activated after the recipient accepts the invite. User count is beyond the soft limit; overage may apply once accepted."
			: InviteSentMessage;
		// DirectlyAdded is always false because membership only begins when the invite is
		// accepted.
		return (true, false, message);
	}

	/// <summary>Get data for Company users page (list members, pending invites, capacity, current user role).</summary>
	public async Task<TenantUsersView?> GetUsersViewAsync(string tenantId, string currentUserId, CancellationToken ct)
	{
		// Any member, whatever their role, may view this page; non-members get null.
		var currentRole = await _tenantUsers.GetUserRoleAsync(currentUserId, tenantId, ct);
		if (currentRole == null)
			return null;

		// The tenant may be missing, in which case the view shows the tenant id as its name.
		var tenant = await _tenants.GetByIdAsync(tenantId, ct);
		// countToAdd 0 reads the current count and limits without asking for room. The displayed
		// status is recomputed from those numbers with EvaluateCurrent rather than taken from this
		// add evaluation.
		var capacity = await _capacity.CanAddUsersAsync(tenantId, currentUserId, countToAdd: 0, ct);
		var users = await _tenantUsers.ListByTenantWithUserAsync(tenantId, ct);
		// Only pending invites are shown here.
		var invites = await _invites.ListPendingAsync(tenantId, ct);

		return new TenantUsersView
		{
			TenantId = tenantId,
			TenantName = tenant?.Name ?? tenantId,
			CurrentUserRole = currentRole,
			CapacityStatus = QuotaEvaluationRules.EvaluateCurrent(capacity.CurrentCount, capacity.SoftLimit, capacity.HardLimit),
			CapacitySoft = capacity.SoftLimit,
			CapacityHard = capacity.HardLimit,
			CurrentCount = capacity.CurrentCount,
			Users = users.Select(u => new TenantUserItem
			{
				UserId = u.User.UserId,
				Email = u.Email ?? string.Empty,
				Name = u.Name,
				Role = u.User.Role,
				CreatedUtc = u.User.CreatedUtc?.UtcDateTime ?? default
			}).ToList(),
			PendingInvites = invites.Select(i => new TenantInviteItem
			{
				Id = i.Id,
				Email = i.Email,
				Role = i.Role,
				Status = i.Status,
				ExpiresAtUtc = i.ExpiresAtUtc.UtcDateTime,
				CreatedUtc = i.CreatedUtc?.UtcDateTime ?? default,
				AcceptedUtc = i.AcceptedUtc?.UtcDateTime
			}).ToList()
		};
	}

	/// <summary>Update a member's role. Only a superowner can assign the Owner role; nobody can assign Superowner.</summary>
	public async Task<(bool Success, string? Message)> UpdateUserRoleAsync(string tenantId, string currentUserId, string targetUserId, TenantUserRole newRole, CancellationToken ct)
	{
		var currentRole = await _tenantUsers.GetUserRoleAsync(currentUserId, tenantId, ct);
		if (currentRole == null)
			return (false, "Not authorized.");

		// Role checks in this method ignore case, so a stored "Owner" matches
		// TenantUserRole.owner.
		var isSuperowner = string.Equals(currentRole, TenantUserRole.superowner.ToString(), StringComparison.OrdinalIgnoreCase);
		var isOwner = string.Equals(currentRole, TenantUserRole.owner.ToString(), StringComparison.OrdinalIgnoreCase);
		if (!isOwner && !isSuperowner && !string.Equals(currentRole, TenantUserRole.admin.ToString(), StringComparison.OrdinalIgnoreCase))
			return (false, "Only owner or admin can change roles.");

		// Owners and admins may assign admin or user; only a superowner may assign owner.
		if (newRole == TenantUserRole.owner && !isSuperowner)
			return (false, "You do not have permission to assign this role.");
		if (newRole == TenantUserRole.superowner)
			return (false, "You do not have permission to assign this role.");

		// The target must already be a member; otherwise the generic failure message is returned.
		var targetRole = await _tenantUsers.GetUserRoleAsync(targetUserId, tenantId, ct);
		if (targetRole == null)
			return (false, "Could not update role.");
		// Admins cannot change the role of an owner or superowner; owners and superowners can.
		if ((string.Equals(targetRole, TenantUserRole.owner.ToString(), StringComparison.OrdinalIgnoreCase) ||
		     string.Equals(targetRole, TenantUserRole.superowner.ToString(), StringComparison.OrdinalIgnoreCase)) &&
		    !isOwner && !isSuperowner)
			return (false, "You do not have permission to change this user's role.");
		// Demoting an owner requires at least one other owner. For example, with an owner count of
		// 1 the change is refused, and with 2 it proceeds. Superowners are not counted.
		if (string.Equals(targetRole, TenantUserRole.owner.ToString(), StringComparison.OrdinalIgnoreCase) && newRole != TenantUserRole.owner)
		{
			var ownerCount = await _tenantUsers.CountByTenantAndRoleAsync(tenantId, TenantUserRole.owner, ct);
			if (ownerCount <= 1)
				return (false, "Cannot change the role of the last owner. Assign another owner first.");
		}

		// A false result from the repository is reported with the same generic message as a
		// missing target.
		var ok = await _tenantUsers.UpdateRoleAsync(tenantId, targetUserId, newRole, ct);
		return ok ? (true, "Role updated.") : (false, "Could not update role.");
	}

	/// <summary>Remove a user from the tenant. Only owner or superowner can remove; cannot remove the last owner.</summary>
	public async Task<(bool Success, string? Message)> RemoveUserAsync(string tenantId, string currentUserId, string targetUserId, CancellationToken ct)
	{
		// Only owner or superowner passes this check; a null role for a non-member fails it
		// because string.Equals with null returns false.
		var currentRole = await _tenantUsers.GetUserRoleAsync(currentUserId, tenantId, ct);
		if (!string.Equals(currentRole, TenantUserRole.owner.ToString(), StringComparison.OrdinalIgnoreCase) &&
		    !string.Equals(currentRole, TenantUserRole.superowner.ToString(), StringComparison.OrdinalIgnoreCase))
			return (false, "Only owner or admin can remove users.");

		// Targets that are not owners skip the owner-count check and go straight to removal.
		var targetRole = await _tenantUsers.GetUserRoleAsync(targetUserId, tenantId, ct);
		if (string.Equals(targetRole, TenantUserRole.owner.ToString(), StringComparison.OrdinalIgnoreCase))
		{
			// Removing an owner, including removing oneself, is allowed only while at least one
			// other owner remains; superowners are not counted.
			var ownerCount = await _tenantUsers.CountByTenantAndRoleAsync(tenantId, TenantUserRole.owner, ct);
			if (ownerCount <= 1)
				return (false, "Cannot remove the last owner. Assign another owner first.");
		}

		await _tenantUsers.RemoveAsync(tenantId, targetUserId, ct);
		return (true, "User removed from company.");
	}

	/// <summary>Extend an invite's expiry by 1 hour. Allowed for user with permission to invite (owner/admin/superowner) on the tenant.</summary>
	public async Task<bool> ExtendInviteAsync(string tenantId, string userId, Guid inviteId, CancellationToken ct)
	{
		// Same caller gate as InviteOrAddAsync: superowner, owner or admin, matched
		// case-sensitively.
		var role = await _tenantUsers.GetUserRoleAsync(userId, tenantId, ct);
		if (role == null || (role != TenantUserRole.superowner.ToString() && role != TenantUserRole.owner.ToString() && role != TenantUserRole.admin.ToString()))
			return false;

		var invite = await _inviteRepo.GetByIdAsync(inviteId, ct);
		// The invite must belong to this tenant and still be pending, so a caller cannot extend
		// another tenant's invite or revive one that has been accepted.
		if (invite == null || invite.TenantId != tenantId || invite.Status != TenantInviteStatus.pending)
			return false;

		// The one-hour extension is applied by InvitationService; true means the call was made,
		// not a confirmed new expiry.
		await _invites.ExtendInviteAsync(inviteId, TimeSpan.FromHours(1), ct);
		return true;
	}

	/// <summary>
	/// A company NIF is optional: blank input, or input that is blank after normalization, becomes
	/// null. Any other value goes through the company-type check.
	/// </summary>
	private static string? NormalizeAndValidateCompanyNif(string? nif)
	{
		if (string.IsNullOrWhiteSpace(nif)) return null;
		var normalized = NifNormalizer.Normalize(nif);
		if (string.IsNullOrWhiteSpace(normalized)) return null;
		return PortugueseNifTypeValidator.NormalizeCompanyLikeNif(normalized);
	}

	/// <summary>
	/// A self-employed NIF is required: blank input before or after normalization throws
	/// InvalidOperationException. Any other value goes through the individual-person check.
	/// </summary>
	private static string NormalizeAndValidateSelfEmployedNif(string? nif)
	{
		if (string.IsNullOrWhiteSpace(nif))
			throw new InvalidOperationException("NIF is required for self-employed.");
		var normalized = NifNormalizer.Normalize(nif);
		if (string.IsNullOrWhiteSpace(normalized))
			throw new InvalidOperationException("NIF is required for self-employed.");
		return PortugueseNifTypeValidator.NormalizePersonSingularNif(normalized);
	}
}
