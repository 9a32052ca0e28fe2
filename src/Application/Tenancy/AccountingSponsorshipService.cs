using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Domain.Tenancy;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Paid sponsorship flow. An accounting firm proposes to sponsor a client, and
/// the client's administrator approves, rejects or later ends that sponsorship.
/// The firm can withdraw a proposal that is still open.
/// </summary>
public sealed class AccountingSponsorshipService
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantRepository _tenants;
    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IAccountingSponsorshipRepository _sponsorships;
    private readonly DirectSubscriptionNonRenewalService _nonRenewal;
    private readonly AccountingFirmEntitlementService? _entitlement;
    private readonly AccountingClientNotificationService? _notifications;

    public AccountingSponsorshipService(
        IUnitOfWork uow,
        ITenantRepository tenants,
        IAccountingRelationshipRepository relationships,
        IAccountingSponsorshipRepository sponsorships,
        DirectSubscriptionNonRenewalService nonRenewal,
        AccountingFirmEntitlementService? entitlement = null,
        AccountingClientNotificationService? notifications = null)
    {
        _uow = uow;
        _tenants = tenants;
        _relationships = relationships;
        _sponsorships = sponsorships;
        _nonRenewal = nonRenewal;
        _entitlement = entitlement;
        _notifications = notifications;
    }

    /// <summary>
    /// The accounting tenant's administrator proposes its sponsorship of an
    /// ACTIVE relationship. Stale proposals of the client are expired first. One
    /// open proposal per client (enforced by a unique index, so a concurrent
    /// second one becomes a conflict rather than a second row). The client is
    /// notified unless it was already proposed to within the last day.
    /// </summary>
    public async Task<AccountingSponsorship> RequestAsync(
        string relationshipId, string accountingTenantId, string actorUserId,
        CancellationToken ct)
    {
        TenantUserRole? role = await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct);
        if (role is not TenantUserRole.owner and not TenantUserRole.admin and not TenantUserRole.manager)
            throw new UnauthorizedAccessException(
                "Only an accounting tenant administrator can request sponsorship.");

        AccountingRelationship? relationship =
            await _relationships.GetByIdAsync(relationshipId, ct);
        if (relationship == null
            || relationship.AccountingTenantId != accountingTenantId
            || relationship.Status != AccountingRelationshipStatus.Active)
            throw new InvalidOperationException("Active accounting relationship not found.");

        AccountingSponsorship sponsorship = new()
        {
            Id = Guid.NewGuid().ToString(),
            AccountingRelationshipId = relationship.Id,
            AccountingTenantId = accountingTenantId,
            ClientTenantId = relationship.ClientTenantId,
            Status = AccountingSponsorshipStatus.Requested,
            RequestedByUserId = actorUserId,
            RequestedUtc = DateTimeOffset.UtcNow,
        };

        bool committed = false;
        _uow.Begin();
        try
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Proposals older than the validity window are expired before the insert, so a stale
            // open proposal does not hold the one-open-per-client slot and turn this request into
            // a conflict.
            await _sponsorships.ExpireStaleForClientAsync(
                relationship.ClientTenantId, now - AccountingSponsorshipPolicy.ProposalValidity, now, ct);
            // The unique index on open proposals per client can reject this insert; that violation
            // is caught below and reported as AccountingSponsorshipConflictException instead of a
            // raw database error.
            await _sponsorships.CreateAsync(sponsorship, ct);
            // Commit comes before the notification, so a failed notification never undoes a
            // proposal that was already stored; a throw after Commit reaches the general catch,
            // which returns the stored proposal instead of calling Rollback.
            _uow.Commit();
            committed = true;

            if (_notifications != null)
            {
                // A client that was already proposed to within the last day is
                // not notified again.
                bool notify = false;
                try
                {
                    int recent = await _sponsorships.CountForRelationshipSinceAsync(
                        relationship.Id, now - TimeSpan.FromHours(24), ct);
                    // The count includes the proposal just created, so a value of 1 means no other
                    // proposal was made for this relationship in the last 24 hours; 2 or more
                    // suppresses the notice.
                    notify = recent <= 1;
                }
                catch (NotSupportedException)
                {
                    // A repository that cannot count recent proposals falls back to always
                    // notifying.
                    notify = true;
                }

                if (notify)
                    await _notifications.NotifySponsorshipProposedAsync(
                        relationship.ClientTenantId, accountingTenantId, ct);
            }

            return sponsorship;
        }
        catch (Npgsql.PostgresException pe)
            when (pe.SqlState == Npgsql.PostgresErrorCodes.UniqueViolation &&
                  string.Equals(pe.ConstraintName,
                      "ux_accounting_sponsorships_one_open_per_client", StringComparison.Ordinal))
        {
            _uow.Rollback();
            throw new AccountingSponsorshipConflictException();
        }
        catch
        {
            if (committed)
                return sponsorship;
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>Open proposals awaiting the given user's approval.</summary>
    public Task<IReadOnlyList<AccountingSponsorship>> ListRequestedForApproverAsync(
        string userId, CancellationToken ct)
        => _sponsorships.ListRequestedForApproverAsync(userId, ct);

    /// <summary>
    /// The client's administrator approves: the accounting subscription is paid
    /// and its boundary is scheduled. The conditional write makes a second
    /// approval an error rather than a second subscription.
    /// </summary>
    public async Task<AccountingSponsorshipStatus> ApproveAsync(
        string sponsorshipId, string clientTenantId, string actorUserId, CancellationToken ct)
    {
        // Owner, Admin and Manager are the only roles allowed here; a null role (not a member)
        // also fails the pattern and is rejected.
        if (await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct)
                is not TenantUserRole.owner and not TenantUserRole.admin and not TenantUserRole.manager)
            throw new UnauthorizedAccessException(
                "Only a client tenant administrator can approve sponsorship.");

        AccountingSponsorship sponsorship = await _sponsorships.GetByIdForClientAsync(sponsorshipId, clientTenantId, ct)
            ?? throw new InvalidOperationException("Sponsorship not found.");
        AccountingRelationship? relationship =
            await _relationships.GetByIdForClientAsync(sponsorship.AccountingRelationshipId, clientTenantId, ct);
        // These reads are outside the transaction, so they only give an early error; the
        // conditional write in TryApproveAsync is what finally decides whether approval still
        // applies.
        if (sponsorship.Status != AccountingSponsorshipStatus.Requested
            || relationship == null
            || relationship.Status != AccountingRelationshipStatus.Active)
            throw new InvalidOperationException("Sponsorship is not eligible for approval.");

        // Checked before scheduling the non-renewal so a firm whose user pool cannot fit the
        // client fails before the client's direct subscription is touched.
        if (_entitlement is not null)
            await _entitlement.EnsureSponsorshipFitsUserPoolAsync(
                sponsorship.AccountingTenantId, clientTenantId, ct);

        // Approval schedules the end of the client's direct subscription; the
        // sponsorship is active at once or waits for that boundary.
        DirectSubscriptionNonRenewalResult result =
            await _nonRenewal.ScheduleAsync(clientTenantId, ct);

        // Without a direct subscription there is no boundary to wait for; any other result,
        // including one with no period end, leaves the sponsorship waiting for the boundary.
        AccountingSponsorshipStatus status = result.Status
            == DirectSubscriptionNonRenewalStatus.NoActiveSubscription
            ? AccountingSponsorshipStatus.Active
            : AccountingSponsorshipStatus.Scheduled;
        // The period end is stamped as UTC before conversion; without this an Unspecified or Local
        // DateTime would take the server's local offset. Null means no boundary is stored.
        DateTimeOffset? boundary = result.CurrentPeriodEndUtc.HasValue
            ? new DateTimeOffset(DateTime.SpecifyKind(result.CurrentPeriodEndUtc.Value, DateTimeKind.Utc))
            : null;

        _uow.Begin();
        try
        {
            // Checked again inside the transaction because the pool may have filled between the
            // first check and this write.
            if (_entitlement is not null)
                await _entitlement.EnsureSponsorshipFitsUserPoolAsync(
                    sponsorship.AccountingTenantId, clientTenantId, ct);

            // False means another request approved, rejected, withdrew or ended the proposal
            // first; throwing here rolls back and prevents a second approval.
            if (!await _sponsorships.TryApproveAsync(sponsorshipId, actorUserId, status, boundary, ct))
                throw new InvalidOperationException("Sponsorship is no longer pending approval.");
            _uow.Commit();
            return status;
        }
        catch
        {
            _uow.Rollback();
            // Unless another approval of the proposal holds, the end of the direct subscription
            // that this approval scheduled is taken back, so the client keeps the service it pays for.
            if (result.Status == DirectSubscriptionNonRenewalStatus.Scheduled
                && (await _sponsorships.GetByIdForClientAsync(sponsorshipId, clientTenantId, ct))?.Status
                    is not (AccountingSponsorshipStatus.Scheduled or AccountingSponsorshipStatus.Active))
                await _nonRenewal.ResumeAsync(clientTenantId, ct);
            throw;
        }
    }

    /// <summary>
    /// Ends the sponsorship on behalf of a client tenant administrator.
    /// </summary>
    public async Task EndAsync(
        string sponsorshipId, string clientTenantId, string actorUserId, CancellationToken ct)
    {
        if (await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct)
                is not TenantUserRole.owner and not TenantUserRole.admin and not TenantUserRole.manager)
            throw new UnauthorizedAccessException(
                "Only a client tenant administrator can end sponsorship.");

        // Confirms the sponsorship belongs to this client, since TryEndAsync takes only the id and
        // would otherwise let one client end another's sponsorship.
        _ = await _sponsorships.GetByIdForClientAsync(sponsorshipId, clientTenantId, ct)
            ?? throw new InvalidOperationException("Sponsorship not found.");

        _uow.Begin();
        try
        {
            // False covers a sponsorship that is already ended as well as any other state the
            // conditional update will not end.
            if (!await _sponsorships.TryEndAsync(sponsorshipId, DateTimeOffset.UtcNow, ct))
                throw new InvalidOperationException("Sponsorship is already ended.");
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>Rejects a proposal that is still pending a decision.</summary>
    public async Task RejectAsync(
        string sponsorshipId, string clientTenantId, string actorUserId, CancellationToken ct)
    {
        if (await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct)
                is not TenantUserRole.owner and not TenantUserRole.admin and not TenantUserRole.manager)
            throw new UnauthorizedAccessException(
                "Only a client tenant administrator can reject sponsorship.");

        // The ownership check is repeated for a clear "not found" message; TryRejectAsync also
        // receives the client id.
        _ = await _sponsorships.GetByIdForClientAsync(sponsorshipId, clientTenantId, ct)
            ?? throw new InvalidOperationException("Sponsorship not found.");

        _uow.Begin();
        try
        {
            if (!await _sponsorships.TryRejectAsync(
                    sponsorshipId, clientTenantId, actorUserId, DateTimeOffset.UtcNow, ct))
                throw new InvalidOperationException(
                    "Sponsorship is no longer pending a decision.");
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The accounting firm withdraws its open proposal for one of its
    /// relationships. Fails when there is no open proposal to withdraw.
    /// </summary>
    public async Task WithdrawAsync(
        string relationshipId, string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        if (await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct)
                is not TenantUserRole.owner and not TenantUserRole.admin and not TenantUserRole.manager)
            throw new UnauthorizedAccessException(
                "Only an accounting tenant administrator can withdraw a sponsorship proposal.");

        AccountingRelationship? relationship =
            await _relationships.GetByIdAsync(relationshipId, ct);
        // Unlike RequestAsync, the relationship need not be active, so a proposal can still be
        // withdrawn after the relationship stops being active.
        if (relationship == null || relationship.AccountingTenantId != accountingTenantId)
            throw new InvalidOperationException("Accounting relationship not found.");

        _uow.Begin();
        try
        {
            // The withdrawal is keyed by relationship, not by proposal id, relying on there being
            // at most one open proposal for it.
            if (!await _sponsorships.TryWithdrawForRelationshipAsync(
                    relationshipId, accountingTenantId, actorUserId, DateTimeOffset.UtcNow, ct))
                throw new InvalidOperationException(
                    "There is no open proposal to withdraw.");
            _uow.Commit();
        }
        catch
        {
            _uow.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The caller's current open proposal for one relationship, if any.
    /// Authorized exactly like <see cref="WithdrawAsync"/>: an administrator of
    /// the accounting tenant, and the relationship must belong to it.
    /// </summary>
    public async Task<AccountingSponsorship?> GetOpenForFirmAsync(
        string relationshipId, string accountingTenantId, string actorUserId, CancellationToken ct)
    {
        if (await _tenants.GetUserRoleAsync(accountingTenantId, actorUserId, ct)
                is not TenantUserRole.owner and not TenantUserRole.admin and not TenantUserRole.manager)
            throw new UnauthorizedAccessException(
                "Only an accounting tenant administrator can read its sponsorship proposals.");

        AccountingRelationship? relationship =
            await _relationships.GetByIdAsync(relationshipId, ct);
        // Any relationship of the firm is accepted, active or not; a null result means no open
        // proposal, not an error.
        if (relationship == null || relationship.AccountingTenantId != accountingTenantId)
            throw new InvalidOperationException("Accounting relationship not found.");

        return await _sponsorships.GetOpenForRelationshipAsync(relationshipId, accountingTenantId, ct);
    }

    /// <summary>
    /// Lists active accounting-firm links for one client tenant administrator.
    /// </summary>
    public async Task<IReadOnlyList<AccountingFirmLink>> ListFirmLinksAsync(
        string clientTenantId, string actorUserId, CancellationToken ct)
    {
        if (await _tenants.GetUserRoleAsync(clientTenantId, actorUserId, ct)
                is not TenantUserRole.owner and not TenantUserRole.admin and not TenantUserRole.manager)
            throw new UnauthorizedAccessException(
                "Only a client tenant administrator can see its accounting firms.");

        IReadOnlyList<AccountingRelationship> relationships =
            await _relationships.ListActiveForClientAsync(clientTenantId, ct);
        // Open proposals are read once for the client and matched in memory, instead of one query
        // per relationship.
        IReadOnlyList<AccountingSponsorship> open =
            await _sponsorships.ListOpenForClientAsync(clientTenantId, DateTimeOffset.UtcNow, ct);

        var links = new List<AccountingFirmLink>();
        foreach (AccountingRelationship relationship in relationships)
        {
            // One tenant lookup per relationship; a firm tenant that is not found still produces a
            // link, with an empty name.
            Tenant? firm = await _tenants.GetByIdAsync(relationship.AccountingTenantId, ct);
            // The first matching open proposal is taken; with the one-open-per-client rule there
            // is at most one.
            AccountingSponsorship? proposal = open.FirstOrDefault(
                item => item.AccountingRelationshipId == relationship.Id);
            links.Add(new AccountingFirmLink(
                relationship.Id, relationship.AccountingTenantId, firm?.Name ?? string.Empty, proposal));
        }

        return links;
    }
}

/// <summary>
/// One accounting firm as the client sees it: the active relationship, the
/// firm's name, and the open proposal, if there is one. A null
/// <see cref="Sponsorship"/> means there is no open proposal.
/// </summary>
public sealed record AccountingFirmLink(
    string RelationshipId,
    string FirmTenantId,
    string FirmName,
    AccountingSponsorship? Sponsorship);
