/*
 * Keeps one row per Stripe checkout session in billing_checkout_fulfillments, so that a session is
 * fulfilled at most once. TryRegisterReceivedAsync inserts a 'received' row. If the session id
 * already exists, it reads back the stored row and reports that this call did not create it. A
 * handler can then lock the row with GetForUpdateAsync and settle it with MarkFulfilledAsync or
 * MarkReviewRequiredAsync. Both of those succeed only while the row is still 'received', so a
 * second settlement returns false. Every command runs on the unit of work's connection and
 * transaction.
 */
using Dapper;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Billing;

namespace PririVel.Infrastructure.Persistence;

public sealed class BillingCheckoutFulfillmentRepository : IBillingCheckoutFulfillmentRepository
{
    /// <summary>
    /// Each command passes this unit of work's Transaction, so these writes commit or roll back
    /// together with the caller's other work.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public BillingCheckoutFulfillmentRepository(IUnitOfWork uow) { _uow = uow; }

    /// <summary>
    /// The flag in the result is true only when this call inserted the row. A duplicate session id
    /// hits "on conflict do nothing", which returns no row, so a retried event gets the existing
    /// fulfillment with false.
    /// </summary>
    public async Task<BillingCheckoutFulfillmentRegistration?> TryRegisterReceivedAsync(string stripeSessionId, string operation, string? stripeEventId, string tenantId, string packageId, string targetType, string targetUserId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(@"insert into billing_checkout_fulfillments
    (stripe_session_id, operation, stripe_event_id, tenant_id, package_id, target_type, target_user_id, status, received_utc, updated_utc)
values
    (@StripeSessionId, @Operation, @StripeEventId, @TenantId, @PackageId, @TargetType, @TargetUserId, 'received', now(), now())
on conflict (stripe_session_id) do nothing
returning stripe_session_id StripeSessionId, status Status, reason_code ReasonCode;",
            new { StripeSessionId = stripeSessionId, Operation = operation, StripeEventId = stripeEventId, TenantId = tenantId, PackageId = packageId, TargetType = targetType, TargetUserId = targetUserId }, _uow.Transaction, cancellationToken: ct));
        if (row is not null) return new(ToDomain(row), true);

        // Conflict path: the existing row is read back without a lock. If that read finds nothing,
        // this throws rather than returning null.
        return new(await GetAsync(stripeSessionId, ct) ?? throw new InvalidOperationException("Checkout fulfillment disappeared after its idempotency conflict."), false);
    }

    /// <summary>
    /// FOR UPDATE holds the row lock until the surrounding transaction ends, so concurrent handlers
    /// for one session run one after another. Without an open _uow.Transaction, the lock would end
    /// with the statement.
    /// </summary>
    public async Task<BillingCheckoutFulfillment?> GetForUpdateAsync(string stripeSessionId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(@"select stripe_session_id StripeSessionId, status Status, reason_code ReasonCode
from billing_checkout_fulfillments
where stripe_session_id = @StripeSessionId
for update;", new { StripeSessionId = stripeSessionId }, _uow.Transaction, cancellationToken: ct));
        return row is null ? null : ToDomain(row);
    }

    public Task<bool> MarkFulfilledAsync(string stripeSessionId, CancellationToken ct) =>
        UpdateDispositionAsync(stripeSessionId, BillingCheckoutFulfillmentStatus.fulfilled, null, ct);

    public Task<bool> MarkReviewRequiredAsync(string stripeSessionId, string reasonCode, CancellationToken ct) =>
        UpdateDispositionAsync(stripeSessionId, BillingCheckoutFulfillmentStatus.review_required, reasonCode, ct);

    /// <summary>
    /// Unlocked read used only after an insert conflict.
    /// </summary>
    private async Task<BillingCheckoutFulfillment?> GetAsync(string stripeSessionId, CancellationToken ct)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(@"select stripe_session_id StripeSessionId, status Status, reason_code ReasonCode
from billing_checkout_fulfillments where stripe_session_id = @StripeSessionId;",
            new { StripeSessionId = stripeSessionId }, _uow.Transaction, cancellationToken: ct));
        return row is null ? null : ToDomain(row);
    }

    /// <summary>
    /// The "status = 'received'" guard makes each settlement happen once. The result is true only
    /// when exactly one row changed. It is false when the session is unknown or was already
    /// fulfilled or sent to review. The fulfilled statement does not use reasonCode.
    /// </summary>
    private async Task<bool> UpdateDispositionAsync(string stripeSessionId, BillingCheckoutFulfillmentStatus status, string? reasonCode, CancellationToken ct)
    {
        var sql = status == BillingCheckoutFulfillmentStatus.fulfilled
            ? "update billing_checkout_fulfillments set status = 'fulfilled', fulfilled_utc = now(), updated_utc = now() where stripe_session_id = @StripeSessionId and status = 'received';"
            : "update billing_checkout_fulfillments set status = 'review_required', reason_code = @ReasonCode, review_required_utc = now(), updated_utc = now() where stripe_session_id = @StripeSessionId and status = 'received';";
        return await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { StripeSessionId = stripeSessionId, ReasonCode = reasonCode }, _uow.Transaction, cancellationToken: ct)) == 1;
    }

    /// <summary>
    /// The status text is parsed ignoring case. Text that names no BillingCheckoutFulfillmentStatus
    /// member makes Enum.Parse throw.
    /// </summary>
    private static BillingCheckoutFulfillment ToDomain(Row row) => new(
        row.StripeSessionId,
        Enum.Parse<BillingCheckoutFulfillmentStatus>(row.Status, true),
        row.ReasonCode);

    /// <summary>
    /// The column aliases in the SQL above match these property names, which is how Dapper fills
    /// this type.
    /// </summary>
    private sealed class Row
    {
        public string StripeSessionId { get; init; } = "";
        public string Status { get; init; } = "";
        public string? ReasonCode { get; init; }
    }
}
