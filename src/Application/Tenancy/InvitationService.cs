/*
 * Creates tenant invitations, e-mails their accept links, shows invites to the invited person and
 * turns accepted ones into tenant memberships. InviteAsync normalizes the address, builds a
 * pending invite with a random token, replaces earlier pending invites to that address inside a
 * transaction, then sends the e-mail. AcceptInviteAsync and GetInvitePreviewAsync both go through
 * ResolveInviteForCallerAsync, which checks the token's state and ties it to the signed-in
 * account's e-mail. Acceptance then checks capacity and firm seats, marks the invite accepted,
 * consumes overage credits and adds the membership in one transaction. Each optional dependency
 * that is null skips its step.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Billing;
using PririVel.Domain.Identity;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Configuration;

namespace PririVel.Application.Tenancy;

public sealed class InvitationService
{
    private readonly ITenantInviteRepository _inviteRepo;
    private readonly ITenantUserRepository _tenantUserRepo;
    private readonly IUserRepository _userRepo;
    /// <summary>
    /// The nullable fields are optional constructor arguments; when one is null, the capacity,
    /// tenant-name, transaction, credit or firm-seat step that uses it is skipped.
    /// </summary>
    private readonly TenantCapacityPolicy? _capacityPolicy;
    private readonly IConfiguration _configuration;
    private readonly IEmailSender _emailSender;
    private readonly ITenantRepository? _tenantRepo;
    private readonly IUnitOfWork? _uow;
    private readonly UserCapacityCreditsService? _userCapacityCredits;
    private readonly AccountingFirmEntitlementService? _firmEntitlement;
    /// <summary>
    /// Shared by every token-level failure, so an unknown, expired, used, revoked or role-less
    /// token all give the same message.
    /// </summary>
    private const string InvalidInviteMessage = "Invalid or expired invite";

    public InvitationService(
        ITenantInviteRepository inviteRepo,
        ITenantUserRepository tenantUserRepo,
        IUserRepository userRepo,
        IEmailSender emailSender,
        IConfiguration configuration,
        TenantCapacityPolicy? capacityPolicy = null,
        ITenantRepository? tenantRepo = null,
        IUnitOfWork? uow = null,
        UserCapacityCreditsService? userCapacityCredits = null,
        AccountingFirmEntitlementService? firmEntitlement = null)
    {
        _firmEntitlement = firmEntitlement;
        _tenantRepo = tenantRepo;
        _uow = uow;
        _userCapacityCredits = userCapacityCredits;
        _inviteRepo = inviteRepo;
        _tenantUserRepo = tenantUserRepo;
        _userRepo = userRepo;
        _capacityPolicy = capacityPolicy;
        _emailSender = emailSender;
        _configuration = configuration;
    }

    public async Task InviteAsync(
        string tenantId,
        string email,
        TenantUserRole role,
        TimeSpan? expiresIn = null,
        string? baseUrl = null,
        CancellationToken ct = default)
    {
        // NormalizeEmail turns null into an empty string, so null, empty and whitespace-only
        // addresses all fail this check.
        var normalizedEmail = NormalizeEmail(email);
        if (string.IsNullOrWhiteSpace(normalizedEmail))
        {
            throw new ArgumentException("Email is required.", nameof(email));
        }

        // The expiry defaults to one hour from creation; an invite made at 10:00 UTC with no
        // expiresIn expires at 11:00 UTC.
        var invite = new TenantInvite
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            Email = normalizedEmail,
            Role = role,
            Token = GenerateSecureToken(),
            Status = TenantInviteStatus.pending,
            ExpiresAtUtc = DateTimeOffset.UtcNow.Add(expiresIn ?? TimeSpan.FromHours(1))
        };

        // A newer invite to the same e-mail supersedes any still-pending one, so a single address
        // never accumulates dormant access tokens.
        await InTransactionAsync(async () =>
        {
            await _inviteRepo.RevokePendingByTenantAndEmailAsync(tenantId, normalizedEmail, ct);
            await _inviteRepo.CreateAsync(invite, ct);
        }, ct);

        // Delivery stays outside the transaction: a slow SMTP call must never keep it open.
        await SendInviteEmailAsync(invite, baseUrl, ct);
    }

    /// <summary>
    /// This overload always throws, whatever token it is given.
    /// </summary>
    [Obsolete("A token alone can no longer accept an invite. Use AcceptInviteAsync(token, authenticatedUserId, ct).")]
    public Task AcceptInviteAsync(string token, CancellationToken ct = default)
    {
        throw new InvalidOperationException("An authenticated identity is required to accept an invite.");
    }

    public async Task AcceptInviteAsync(string token, string authenticatedUserId, CancellationToken ct = default)
    {
        // Resolution runs before the transaction, so a bad token, wrong account, disabled account
        // or unconfirmed e-mail throws before anything is written.
        var (invite, user) = await ResolveInviteForCallerAsync(token, authenticatedUserId, ct);

        await InTransactionAsync(async () =>
        {
            // Only a genuinely new member claims a seat. Accepting while already a member keeps
            // the existing role.
            var existingRole = await _tenantUserRepo.GetUserRoleAsync(user.Id, invite.TenantId, ct);
            // The capacity snapshot exists only for a new member; it is null for an existing
            // member or when no capacity policy is configured.
            var capacity = existingRole is null
                ? await EnsureCapacityAllowsAcceptanceAsync(invite.TenantId, user.Id, ct)
                : null;

            if (existingRole is null && _firmEntitlement is not null)
            {
                await _firmEntitlement.EnsureClientUserSeatAvailableAsync(invite.TenantId, ct);
            }

            // The capacity and seat checks above run before this step, so failing them leaves the
            // invite pending. A false result throws the generic invalid-invite message.
            if (!await _inviteRepo.TryMarkAcceptedAsync(invite.Id, ct))
            {
                throw new InvalidOperationException(InvalidInviteMessage);
            }

            // Already a member: accepting succeeds and must not change the existing role or
            // consume capacity credits.
            if (existingRole is not null)
            {
                return;
            }

            // Credits are consumed before the membership row is added; if consumption throws, a
            // transaction this service opened is rolled back, which also undoes the accepted mark.
            await ConsumeOverageCreditsAsync(invite, user.Id, capacity, ct);
            await _tenantUserRepo.AddAsync(invite.TenantId, user.Id, invite.Role, ct);
        }, ct);
    }

    /// <summary>
    /// Read-only, authenticated resolution of an invite for the accept page. Deliberately binds the
    /// caller's e-mail (never just the token) and refuses expired/accepted/revoked invites, so the
    /// token cannot be used to enumerate arbitrary e-mail addresses and so tenant/role metadata is
    /// never disclosed to an identity that does not match the invited one.
    /// </summary>
    public async Task<InvitePreview?> GetInvitePreviewAsync(
        string token,
        string authenticatedUserId,
        CancellationToken ct = default)
    {
        (TenantInvite invite, AppUser user) resolved;
        // A mismatched identity is not caught and reaches the caller. Every other
        // InvalidOperationException from resolution, including disabled or unconfirmed accounts,
        // becomes a null preview.
        try
        {
            resolved = await ResolveInviteForCallerAsync(token, authenticatedUserId, ct);
        }
        catch (InvalidOperationException ex) when (ex is not InviteIdentityMismatchException)
        {
            return null;
        }

        // With no tenant repository, or no tenant found, the preview carries an empty tenant name.
        var tenant = _tenantRepo is null
            ? null
            : await _tenantRepo.GetByIdAsync(resolved.invite.TenantId, ct);
        return new InvitePreview(tenant?.Name ?? string.Empty, resolved.invite.Role, resolved.invite.ExpiresAtUtc);
    }

    public Task RevokeInviteAsync(Guid inviteId, CancellationToken ct = default)
    {
        return _inviteRepo.RevokeAsync(inviteId, ct);
    }

    public Task ExtendInviteAsync(Guid inviteId, TimeSpan? extension = null, CancellationToken ct = default)
    {
        // The new expiry is counted from now, not added to the old one; extending at 14:00 UTC
        // with no extension gives 15:00 UTC.
        var expiresAtUtc = DateTime.UtcNow.Add(extension ?? TimeSpan.FromHours(1));
        return _inviteRepo.ExtendPendingAsync(inviteId, expiresAtUtc, ct);
    }

    public Task<IReadOnlyList<TenantInvite>> ListPendingAsync(string tenantId, CancellationToken ct = default)
    {
        return _inviteRepo.ListPendingByTenantAsync(tenantId, ct);
    }

    public Task<IReadOnlyList<TenantInvite>> ListByTenantAsync(string tenantId, CancellationToken ct = default)
    {
        return _inviteRepo.ListByTenantAsync(tenantId, ct);
    }

    [Obsolete("Sending an invite never grants access. Use InviteNewUserAsync; membership is created by AcceptInviteAsync.")]
    public Task AddExistingUserAsync(
        string tenantId,
        string email,
        TenantUserRole role,
        CancellationToken ct = default)
    {
        // Forwards with no phone and no base URL, so the configured App:BaseUrl is used.
        return InviteNewUserAsync(tenantId, email, null, role, null, ct);
    }

    public async Task InviteNewUserAsync(
        string tenantId,
        string email,
        string? phone,
        TenantUserRole role,
        string? baseUrl = null,
        CancellationToken ct = default)
    {
        var normalizedEmail = NormalizeEmail(email);

        var existing = await _userRepo.GetByEmailAsync(normalizedEmail, ct);
        // An address that already belongs to a member of this tenant is rejected before any user
        // or invite is written.
        if (existing != null && await _tenantUserRepo.GetUserRoleAsync(existing.Id, tenantId, ct) != null)
        {
            throw new InvalidOperationException("User is already a member of this company.");
        }

        // This uses the count-only capacity check; acceptance checks capacity again with the
        // accepting user's id.
        await EnsureUserCapacityAllowsAdditionAsync(tenantId, ct);

        // Only an unknown address gets a new user, with no name; a profile is stored only when the
        // phone is not blank.
        if (existing == null)
        {
            var newUser = new AppUser
            {
                Id = Guid.NewGuid().ToString(),
                Email = normalizedEmail,
                Name = null
            };

            await _userRepo.CreateAsync(newUser, ct);

            if (!string.IsNullOrWhiteSpace(phone))
            {
                await _userRepo.UpsertProfileAsync(new UserProfile
                {
                    UserId = newUser.Id,
                    Phone = phone
                }, ct);
            }
        }

        // Invites made this way always expire one hour after creation.
        await InviteAsync(tenantId, normalizedEmail, role, TimeSpan.FromHours(1), baseUrl, ct);
    }

    private async Task<(TenantInvite invite, AppUser user)> ResolveInviteForCallerAsync(
        string token, string authenticatedUserId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(authenticatedUserId))
        {
            throw new InvalidOperationException(InvalidInviteMessage);
        }

        var invite = await _inviteRepo.GetByTokenAsync(token, ct);
        // A role of none counts as invalid. The comparison is strict, so an invite whose expiry
        // equals the current instant still passes.
        if (invite == null || invite.Status != TenantInviteStatus.pending
            || invite.ExpiresAtUtc < DateTimeOffset.UtcNow || invite.Role == TenantUserRole.none)
        {
            throw new InvalidOperationException(InvalidInviteMessage);
        }

        var user = await _userRepo.GetByIdAsync(authenticatedUserId, ct);
        // Identity binding: only the invited recipient may accept. Reported as an identity problem,
        // not "invalid token", so the caller can surface an actionable remediation.
        if (user == null || !string.Equals(NormalizeEmail(user.Email), NormalizeEmail(invite.Email), StringComparison.Ordinal))
        {
            throw new InviteIdentityMismatchException();
        }

        // These checks come after the identity match, so their specific messages only ever reach
        // the invited account.
        if (user.DisabledUtc.HasValue)
        {
            throw new InvalidOperationException("User account is disabled.");
        }

        if (!user.EmailConfirmedUtc.HasValue)
        {
            throw new InvalidOperationException("User email is not confirmed.");
        }

        return (invite, user);
    }

    /// <summary>
    /// When there is no unit of work, or a transaction is already open, the work runs inside the
    /// caller's scope and the outer owner commits. Otherwise it begins a transaction, commits on
    /// success, and rolls back and rethrows on any exception.
    /// </summary>
    private async Task InTransactionAsync(Func<Task> work, CancellationToken ct)
    {
        if (_uow is null || _uow.Transaction is not null)
        {
            await work();
            return;
        }

        await _uow.BeginAsync(ct);
        try
        {
            await work();
            await _uow.CommitAsync(ct);
        }
        catch
        {
            await _uow.RollbackAsync(ct);
            throw;
        }
    }

    // Acceptance is one atomic transaction (invite consumption + membership + capacity credits),
    // so capacity is checked inside it and the snapshot is returned for overage consumption.
    private async Task<CapacityCheckResult?> EnsureCapacityAllowsAcceptanceAsync(
        string tenantId, string userId, CancellationToken ct)
    {
        if (_capacityPolicy is null)
        {
            return null;
        }

        // Asks whether one more user may be added, passing the accepting user's id.
        var result = await _capacityPolicy.CanAddUsersAsync(tenantId, userId, 1, ct);
        if (result.Status == QuotaEvaluationStatus.HardLimitExceeded)
        {
            throw new InvalidOperationException(
                "User hard limit reached for this plan. Please upgrade to add more users.");
        }

        return result;
    }

    private async Task ConsumeOverageCreditsAsync(
        TenantInvite invite, string userId, CapacityCheckResult? capacity, CancellationToken ct)
    {
        if (capacity is null || _userCapacityCredits is null)
        {
            return;
        }

        // Overage is one past the hard limit: CurrentCount 10 and HardLimit 10 give max(0, 11 −
        // 10) = 1 credit; CurrentCount 7 and HardLimit 10 give max(0, −2) = 0, so nothing is
        // consumed.
        var newAllocation = Math.Max(0, capacity.CurrentCount + 1 - capacity.HardLimit);
        if (newAllocation <= 0)
        {
            return;
        }

        // The reference is "invite:" followed by the invite id in the N format, 32 hex digits
        // without hyphens.
        var debit = await _userCapacityCredits.TryConsumeAsync(
            invite.TenantId, userId, newAllocation, "user_capacity_overage",
            $"invite:{invite.Id:N}", ct);
        if (!debit.Success)
        {
            // Roll back the tentatively accepted invite: no membership, no credit consumed.
            throw new InvalidOperationException(
                "Insufficient user-capacity credits to add more users.");
        }
    }

    private static string GenerateSecureToken()
    {
        // 384-bit (64-char base64url) CSPRNG token
        var bytes = RandomNumberGenerator.GetBytes(48);
        // Forty-eight bytes encode to exactly 64 base64 characters with no padding; the swaps make
        // the token URL-safe, so it can go into the query string without escaping.
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .Replace("=", string.Empty);
    }

    private async Task SendInviteEmailAsync(TenantInvite invite, string? baseUrlOverride, CancellationToken ct)
    {
        // A non-null override wins over configuration. This runs after the invite is stored, so a
        // missing setting throws while the invite stays pending.
        var baseUrl = baseUrlOverride
                      ?? _configuration["App:BaseUrl"]
                      ?? throw new InvalidOperationException("Missing App:BaseUrl");

        var acceptLink = $"{baseUrl}/invites/accept?token={invite.Token}";
        var subject = "Invitation to access Fiscal Records";
        // The expiry date uses the UTC offset stored on the invite and the MM/dd/yyyy format.
        var body = $"""
                <p>You have been invited to access a company on Fiscal Records.</p>
                <p>Sign in with this email address and confirm the invitation. Access is only activated after you accept it; if you were not expecting this invitation, simply ignore this message.</p>
                <p>
                    <a href="{acceptLink}">Accept invitation</a>
                </p>
                <p>This invitation expires on {invite.ExpiresAtUtc:MM/dd/yyyy}.</p>
            """;

        await _emailSender.SendAsync(invite.Email, subject, body, ct);
    }

    private async Task EnsureUserCapacityAllowsAdditionAsync(string tenantId, CancellationToken ct)
    {
        if (_capacityPolicy is null)
        {
            return;
        }

        // Unlike the acceptance check, this overload passes no user id, only a count of one.
        var result = await _capacityPolicy.CanAddUsersAsync(tenantId, 1, ct);
        if (result.Status == QuotaEvaluationStatus.HardLimitExceeded)
        {
            throw new InvalidOperationException("User hard limit reached for this plan. Please upgrade to add more users.");
        }
    }

    /// <summary>
    /// Used on both sides of every e-mail comparison and before every lookup or store, so stored
    /// and compared addresses share one form.
    /// </summary>
    private static string NormalizeEmail(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();
}

/// <summary>What an invitation says, shown to the invited person before they accept it.</summary>
public sealed record InvitePreview(
    string TenantName,
    TenantUserRole ProposedRole,
    DateTimeOffset ExpiresAtUtc);
