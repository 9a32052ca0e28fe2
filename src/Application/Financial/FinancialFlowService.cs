/*
 * Turns three kinds of money movement (transfers, credit card payments and capital injections)
 * into two-entry transaction requests and hands each one to the injected writer. Each public
 * method first runs the shared ValidateRequest check. It then builds a
 * CreateFinancialTransactionRequest whose header copies tenant, time, currency and source fields
 * from the request, and whose two entries carry the same absolute amount with opposite signs, so
 * they sum to zero. The three methods differ only in direction, nature, default description, which
 * account gets the negative entry, and the entry labels. The writer's task is returned directly
 * without being awaited.
 */
using PririVel.Abstractions.Application;
using PririVel.Domain.Financial;

namespace PririVel.Application.Financial;

/// <summary>
/// Shared input for the three flows, and the only fields ValidateRequest reads. Currency starts as
/// "EUR" when it is not set, but an explicitly blank value is rejected.
/// </summary>
public abstract class FinancialFlowRequestBase
{
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Left at default(DateTime), this counts as missing and the request is rejected.
    /// </summary>
    public DateTime OccurredAtUtc { get; set; }
    /// <summary>
    /// Must be strictly positive; the sign of each entry is chosen by the service, not taken from
    /// here.
    /// </summary>
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "EUR";
    public string? Description { get; set; }
    public string? SourceType { get; set; }
    public string? SourceId { get; set; }
}

/// <summary>
/// Each side can be given by Id, by ExternalRef or by both; the pair is copied onto its entry
/// unchanged and is not checked here.
/// </summary>
public sealed class RecordTransferRequest : FinancialFlowRequestBase
{
    public Guid? FromAccountId { get; set; }
    public string? FromAccountExternalRef { get; set; }
    public Guid? ToAccountId { get; set; }
    public string? ToAccountExternalRef { get; set; }
}

public sealed class RecordCreditCardPaymentRequest : FinancialFlowRequestBase
{
    public Guid? FundingAccountId { get; set; }
    public string? FundingAccountExternalRef { get; set; }
    public Guid? CreditCardAccountId { get; set; }
    public string? CreditCardAccountExternalRef { get; set; }
}

public sealed class RecordCapitalInjectionRequest : FinancialFlowRequestBase
{
    public Guid? DestinationAccountId { get; set; }
    public string? DestinationAccountExternalRef { get; set; }
    public Guid? EquityAccountId { get; set; }
    public string? EquityAccountExternalRef { get; set; }
}

public sealed class FinancialFlowService : IFinancialFlowService
{
    /// <summary>
    /// Sole dependency: every recorded flow ends in one CreateAsync call, and its result or fault
    /// reaches the caller through the returned task.
    /// </summary>
    private readonly IFinancialTransactionWriteService _writer;

    public FinancialFlowService(IFinancialTransactionWriteService writer)
    {
        _writer = writer;
    }

    public Task<CreateFinancialTransactionResult> RecordTransferAsync(
        RecordTransferRequest request,
        CancellationToken ct)
    {
        // The method is not async, so a validation failure throws at the call itself rather than
        // faulting the returned task.
        ValidateRequest(request);

        // Marked neutral with nature transfer; the header description falls back to "Internal
        // transfer" when the request's is blank and is trimmed otherwise. Example: Amount 250
        // yields -250 on the From side and +250 on the To side.
        var tx = new CreateFinancialTransactionRequest
        {
            TenantId = request.TenantId.Trim(),
            OccurredAtUtc = request.OccurredAtUtc,
            Direction = TransactionDirection.neutral,
            Nature = TransactionNature.transfer,
            Currency = request.Currency,
            Description = string.IsNullOrWhiteSpace(request.Description) ? "Internal transfer" : request.Description.Trim(),
            SourceType = request.SourceType,
            SourceId = request.SourceId,
            Entries =
            [
                new()
                {
                    // The From side always gets the negative entry; Math.Abs fixes the sign here
                    // regardless of the input's sign.
                    FinancialAccountId = request.FromAccountId,
                    FinancialAccountExternalRef = request.FromAccountExternalRef,
                    Amount = -Math.Abs(request.Amount),
                    Currency = request.Currency,
                    Description = "transfer out"
                },
                new()
                {
                    FinancialAccountId = request.ToAccountId,
                    FinancialAccountExternalRef = request.ToAccountExternalRef,
                    Amount = Math.Abs(request.Amount),
                    Currency = request.Currency,
                    Description = "transfer in"
                }
            ]
        };

        return _writer.CreateAsync(tx, ct);
    }

    public Task<CreateFinancialTransactionResult> RecordCreditCardPaymentAsync(
        RecordCreditCardPaymentRequest request,
        CancellationToken ct)
    {
        ValidateRequest(request);

        // Recorded as an outflow: the funding account gets the negative entry and the card account
        // the matching positive one, e.g. Amount 80 gives -80 and +80.
        var tx = new CreateFinancialTransactionRequest
        {
            TenantId = request.TenantId.Trim(),
            OccurredAtUtc = request.OccurredAtUtc,
            Direction = TransactionDirection.outflow,
            Nature = TransactionNature.credit_card_payment,
            Currency = request.Currency,
            Description = string.IsNullOrWhiteSpace(request.Description) ? "Credit card payment" : request.Description.Trim(),
            SourceType = request.SourceType,
            SourceId = request.SourceId,
            Entries =
            [
                new()
                {
                    FinancialAccountId = request.FundingAccountId,
                    FinancialAccountExternalRef = request.FundingAccountExternalRef,
                    Amount = -Math.Abs(request.Amount),
                    Currency = request.Currency,
                    Description = "card payment funding"
                },
                new()
                {
                    FinancialAccountId = request.CreditCardAccountId,
                    FinancialAccountExternalRef = request.CreditCardAccountExternalRef,
                    Amount = Math.Abs(request.Amount),
                    Currency = request.Currency,
                    Description = "card liability settlement"
                }
            ]
        };

        return _writer.CreateAsync(tx, ct);
    }

    public Task<CreateFinancialTransactionResult> RecordCapitalInjectionAsync(
        RecordCapitalInjectionRequest request,
        CancellationToken ct)
    {
        ValidateRequest(request);

        // An inflow whose signs are the reverse of the other two flows: the destination entry is
        // positive and the equity entry negative, e.g. Amount 1000 gives +1000 and -1000.
        var tx = new CreateFinancialTransactionRequest
        {
            TenantId = request.TenantId.Trim(),
            OccurredAtUtc = request.OccurredAtUtc,
            Direction = TransactionDirection.inflow,
            Nature = TransactionNature.capital_injection,
            Currency = request.Currency,
            Description = string.IsNullOrWhiteSpace(request.Description) ? "Capital injection" : request.Description.Trim(),
            SourceType = request.SourceType,
            SourceId = request.SourceId,
            Entries =
            [
                new()
                {
                    FinancialAccountId = request.DestinationAccountId,
                    FinancialAccountExternalRef = request.DestinationAccountExternalRef,
                    Amount = Math.Abs(request.Amount),
                    Currency = request.Currency,
                    Description = "capital in"
                },
                new()
                {
                    FinancialAccountId = request.EquityAccountId,
                    FinancialAccountExternalRef = request.EquityAccountExternalRef,
                    Amount = -Math.Abs(request.Amount),
                    Currency = request.Currency,
                    Description = "equity counter-entry"
                }
            ]
        };

        return _writer.CreateAsync(tx, ct);
    }

    /// <summary>
    /// Checks only the header fields common to all flows, in this order: null request, tenant,
    /// time, amount, currency. The first failure throws. Account references are not inspected.
    /// </summary>
    private static void ValidateRequest(FinancialFlowRequestBase request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Rejecting null and whitespace here also guarantees that TenantId is non-null when the
        // builders call Trim() on it.
        if (string.IsNullOrWhiteSpace(request.TenantId))
            throw new InvalidOperationException("TenantId is required.");

        // default is DateTime.MinValue; any other value passes, whatever its Kind.
        if (request.OccurredAtUtc == default)
            throw new InvalidOperationException("OccurredAtUtc is required.");

        // Zero and negative amounts fail, so no entry is ever built with a zero amount.
        if (request.Amount <= 0m)
            throw new InvalidOperationException("Amount must be greater than zero.");

        if (string.IsNullOrWhiteSpace(request.Currency))
            throw new InvalidOperationException("Currency is required.");
    }
}
