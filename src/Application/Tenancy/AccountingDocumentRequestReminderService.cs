using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using PririVel.Domain.Tenancy;
using Microsoft.Extensions.Logging;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Emails a client's owners, admins and managers that their accountant is waiting on a document, at
/// most once per request per cooldown window.
/// </summary>
public sealed class AccountingDocumentRequestReminderService
{
    /// <summary>
    /// Anti-spam window: at most one reminder per request per this period,
    /// enforced atomically in storage (hidden constant, never a user option).
    /// </summary>
    public static readonly TimeSpan ReminderCooldown = TimeSpan.FromHours(24);

    private readonly IAccountingRelationshipRepository _relationships;
    private readonly IEFaturaDocumentRequestRepository _requests;
    private readonly ITenantRepository _tenants;
    private readonly ITenantUserRepository _tenantUsers;
    private readonly IEmailSender _emailSender;
    private readonly Func<DateTimeOffset> _utcNowProvider;
    private readonly ILogger<AccountingDocumentRequestReminderService>? _logger;

    public AccountingDocumentRequestReminderService(
        IAccountingRelationshipRepository relationships,
        IEFaturaDocumentRequestRepository requests,
        ITenantRepository tenants,
        ITenantUserRepository tenantUsers,
        IEmailSender emailSender,
        Func<DateTimeOffset>? utcNowProvider = null,
        ILogger<AccountingDocumentRequestReminderService>? logger = null)
    {
        _relationships = relationships;
        _requests = requests;
        _tenants = tenants;
        _tenantUsers = tenantUsers;
        _emailSender = emailSender;
        // Injectable clock, so tests can control the cooldown window.
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
        _logger = logger;
    }

    public async Task<ReminderOutcome> SendAsync(
        string accountingTenantId,
        string clientTenantId,
        Guid requestId,
        string actorUserId,
        string? baseUrl,
        CancellationToken ct)
    {
        // Unauthorized becomes an exception; a missing or closed request becomes
        // InvalidOperationException through the default arm.
        CoreOutcome outcome = await SendCoreAsync(
            accountingTenantId, clientTenantId, requestId, actorUserId, baseUrl, ct);
        return outcome switch
        {
            CoreOutcome.Sent => ReminderOutcome.Sent,
            CoreOutcome.Skipped => ReminderOutcome.Skipped,
            CoreOutcome.NoRecipient => ReminderOutcome.NoRecipient,
            CoreOutcome.Unauthorized => throw new UnauthorizedAccessException(
                "Actor is not authorized for this client relationship."),
            _ => throw new InvalidOperationException(
                "Document request not found or no longer open."),
        };
    }

    /// <summary>
    /// Batch. Each distinct item runs the SAME single-item core that
    /// `SendAsync` uses (authorization → atomic claim → deliver →
    /// release-on-failure), authorized per item against the caller's
    /// `accountingTenantId`. Returns one result per distinct item; a per-item
    /// throw is caught and turned into a `failed` result so the loop never
    /// aborts.
    /// </summary>
    public async Task<IReadOnlyList<AccountingBatchItemResult>> SendBatchAsync(
        string accountingTenantId,
        string actorUserId,
        IReadOnlyList<(string ClientTenantId, Guid RequestId)> items,
        string? baseUrl,
        CancellationToken ct)
    {
        // Validation runs before any item is processed, so a bad batch sends no mail at all.
        if (items is null || items.Count == 0)
        {
            throw new ArgumentException("At least one item is required.", nameof(items));
        }

        if (items.Count > AccountingBatchLimits.MaxReminderItems)
        {
            throw new ArgumentException(
                "A reminder batch accepts at most 10 items.",
                nameof(items));
        }

        // A blank client id or Guid.Empty anywhere rejects the whole batch.
        if (items.Any(static item =>
                string.IsNullOrWhiteSpace(item.ClientTenantId) || item.RequestId == Guid.Empty))
        {
            throw new ArgumentException("Batch items must not be empty.", nameof(items));
        }

        var results = new List<AccountingBatchItemResult>(items.Count);
        // Exact duplicate pairs run once. Items that differ only in client-id whitespace are still
        // kept apart, because the trim happens after Distinct.
        foreach (var (rawClientTenantId, requestId) in items.Distinct())
        {
            var clientTenantId = rawClientTenantId.Trim();
            // Results are keyed by request id, so callers match each result to its item through
            // it.
            var itemId = requestId.ToString();
            try
            {
                // Inside the loop + per item, never hoisted above it: this
                // hits the read model, and an authorization revoked mid-batch
                // must stop every later item exactly as the single endpoint's
                // per-call check does.
                CoreOutcome outcome = await SendCoreAsync(
                    accountingTenantId, clientTenantId, requestId, actorUserId, baseUrl, ct);
                results.Add(outcome switch
                {
                    CoreOutcome.Sent => new AccountingBatchItemResult(
                        itemId,
                        AccountingBatchItemStatus.Succeeded),
                    CoreOutcome.Skipped => new AccountingBatchItemResult(
                        itemId,
                        AccountingBatchItemStatus.Skipped,
                        "recently_reminded"),
                    CoreOutcome.NoRecipient => new AccountingBatchItemResult(
                        itemId,
                        AccountingBatchItemStatus.Skipped,
                        "no_recipient"),
                    // Same absence-vs-ownership uniformity as every other
                    // batch subsystem.
                    _ => new AccountingBatchItemResult(
                        itemId,
                        AccountingBatchItemStatus.Failed,
                        "not_available"),
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A throw from one item becomes a failed result and the loop goes on; cancellation
                // still stops the whole batch.
                _logger?.LogError(
                    ex,
                    "Batch reminder item {RequestId} failed.",
                    requestId);
                results.Add(new AccountingBatchItemResult(
                    itemId,
                    AccountingBatchItemStatus.Failed,
                    "unexpected_error"));
            }
        }

        return results;
    }

    /// <summary>
    /// Drops sub-microsecond ticks. For example, 638000000000000007 ticks becomes
    /// 638000000000000000, because TicksPerMicrosecond is 10.
    /// </summary>
    private static DateTimeOffset TruncateToMicroseconds(DateTimeOffset value)
        => new(value.Ticks - value.Ticks % TimeSpan.TicksPerMicrosecond, value.Offset);

    /// <summary>
    /// The single-item core shared by `SendAsync` and `SendBatchAsync` —
    /// authorization, the actually-open + cooldown gates, the atomic claim,
    /// the mail, and the release-on-failure path are the same logic, never
    /// two hand-maintained copies. `SendAsync` maps `Unauthorized` to
    /// `UnauthorizedAccessException`; `SendBatchAsync` reports it as
    /// `not_available`.
    /// </summary>
    private async Task<CoreOutcome> SendCoreAsync(
        string accountingTenantId,
        string clientTenantId,
        Guid requestId,
        string actorUserId,
        string? baseUrl,
        CancellationToken ct)
    {
        // The relationship must be active, carry DocumentsRead, and belong to the caller's own
        // accounting tenant; an active link held through another firm is refused.
        var relationship = await _relationships.FindActiveForActorAsync(
            actorUserId,
            clientTenantId,
            AccountingCapability.DocumentsRead,
            ct);
        if (relationship is null || relationship.AccountingTenantId != accountingTenantId)
        {
            return CoreOutcome.Unauthorized;
        }

        EFaturaDocumentRequest? request =
            await _requests.GetByIdAsync(clientTenantId, requestId, ct);
        // Without this gate an already-fulfilled/cancelled request would keep
        // the claim mechanism busy on every click and misreport completed
        // work as a cooldown ("Skipped") that can never clear.
        if (request is null || request.Status != EFaturaDocumentRequestStatus.open)
        {
            return CoreOutcome.RequestUnavailable;
        }

        // Truncate BEFORE the claim, not only on the local copy: the stored
        // stamp must be exactly the instant the cooldown is computed from,
        // otherwise the next call's "last reminder before now - 24 h" check
        // runs against the non-truncated claim instant and can miss the
        // tick the database's microsecond rounding introduced.
        DateTimeOffset now = TruncateToMicroseconds(_utcNowProvider());
        // The claim succeeds only when no reminder was stamped after now minus 24 h. It stamps now
        // in the same atomic step, so concurrent clicks send at most one mail.
        if (!await _requests.TryClaimReminderAsync(
                clientTenantId, requestId, now - ReminderCooldown, now, ct))
        {
            return CoreOutcome.Skipped;
        }

        // NoRecipient keeps the claim, so a tenant with no recipients is also held to the 24 h
        // window.
        try
        {
            return await DeliverAsync(clientTenantId, baseUrl, ct)
                ? CoreOutcome.Sent
                : CoreOutcome.NoRecipient;
        }
        catch
        {
            // The claimed slot is worth nothing if no mail actually went out;
            // release it so the accountant can retry now instead of waiting
            // out the 24 h window. Best-effort: a failed release must not
            // mask the original failure.
            try
            {
                // Passes the claim stamp and the earlier value so storage can restore the previous
                // stamp. CancellationToken.None lets the release run even when the failure was a
                // cancellation.
                await _requests.ReleaseReminderClaimAsync(
                    clientTenantId, requestId, now, request.LastReminderSentUtc,
                    CancellationToken.None);
            }
            catch (Exception releaseEx)
            {
                _logger?.LogWarning(
                    releaseEx,
                    "Could not release reminder claim for request {RequestId}.",
                    requestId);
            }

            // The original exception is rethrown after the release attempt.
            throw;
        }
    }

    /// <summary>Returns false when the client tenant has no mail recipient.</summary>
    private async Task<bool> DeliverAsync(
        string clientTenantId,
        string? baseUrl,
        CancellationToken ct)
    {
        IReadOnlyList<string> recipients = await ResolveRecipientsAsync(clientTenantId, ct);
        if (recipients.Count == 0)
        {
            return false;
        }

        // Falls back to the tenant id when the tenant is gone. The name is HTML-encoded before it
        // goes into the body.
        string clientName = System.Net.WebUtility.HtmlEncode(
            (await _tenants.GetByIdAsync(clientTenantId, ct))?.Name ?? clientTenantId);
        // A blank base URL gives a body with no link.
        string? normalizedBaseUrl = string.IsNullOrWhiteSpace(baseUrl)
            ? null
            : baseUrl.TrimEnd('/');
        // Deep link to the e-Fatura page (the recipients are the client's own
        // users, not the accountant).
        string? link = normalizedBaseUrl is null ? null : normalizedBaseUrl + "/efatura";

        const string subject = "Documento pendente em Fiscal Records";
        string body = link is null
            ? $"<p>Olá,</p>\n<p>A sua contabilidade está a aguardar o envio de um documento fiscal em falta para <strong>{clientName}</strong>.</p>\n<p>Aceda à área e-Fatura em Fiscal Records para consultar o pedido.</p>"
            : $"<p>Olá,</p>\n<p>A sua contabilidade está a aguardar o envio de um documento fiscal em falta para <strong>{clientName}</strong>.</p>\n<p><a href=\"{link}\">Ver pedido em Fiscal Records</a></p>";

        // A mid-loop failure throws, which releases the claim even though some recipients were
        // already mailed.
        foreach (string recipient in recipients)
        {
            await _emailSender.SendAsync(recipient, subject, body, ct);
        }

        return true;
    }

    /// <summary>Same recipient rule as the e-Fatura reminders: owner, admin or manager with email.</summary>
    private async Task<IReadOnlyList<string>> ResolveRecipientsAsync(
        string clientTenantId,
        CancellationToken ct)
    {
        IReadOnlyList<(TenantUser Member, string Email, string DisplayName)> members =
            await _tenantUsers.ListByTenantWithUserAsync(clientTenantId, ct);

        // Same filter as the access-request notification: owner, admin or manager roles, non-blank
        // email, case-insensitive dedup.
        return members
            .Where(member => member.Member.Role is TenantUserRole.owner or TenantUserRole.admin or TenantUserRole.manager)
            .Select(member => member.Email)
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Single-item core outcome shared by <see cref="SendAsync"/> and
    /// <see cref="SendBatchAsync"/>. <see cref="CoreOutcome.Unauthorized"/>
    /// lets <see cref="SendAsync"/> keep its
    /// <see cref="UnauthorizedAccessException"/> contract; the batch path
    /// reports it like any other unavailable item.
    /// </summary>
    private enum CoreOutcome
    {
        Sent,
        Skipped,
        NoRecipient,
        Unauthorized,
        RequestUnavailable,
    }

    public enum ReminderOutcome
    {
        Sent,
        Skipped,
        NoRecipient,
    }
}
