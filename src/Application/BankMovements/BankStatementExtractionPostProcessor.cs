/*
 * Cleans raw extracted bank statement lines into post-processed lines. Lines without a movement
 * date or total are dropped, and the rest are normalised in input order. For each kept line, the
 * movement type and the sign of the amount are aligned, the operation type is resolved, and the
 * counterparty is resolved from that operation type and the signed amount. The line is then
 * flagged uncertain when either resolution is weak. The result reports input, output and dropped
 * counts next to the lines.
 */
using PririVel.Abstractions.Application;
using PririVel.Domain.BankMovements;
using PririVel.Domain.Invoices;

namespace PririVel.Application.BankMovements;

public sealed class BankStatementExtractionPostProcessor : IBankStatementExtractionPostProcessor
{
    private readonly IBankStatementOperationTypeResolver _operationTypeResolver;
    private readonly IBankStatementCounterpartyResolver _counterpartyResolver;

    public BankStatementExtractionPostProcessor(
        IBankStatementOperationTypeResolver operationTypeResolver,
        IBankStatementCounterpartyResolver counterpartyResolver)
    {
        _operationTypeResolver = operationTypeResolver;
        _counterpartyResolver = counterpartyResolver;
    }

    public async Task<BankStatementExtractionPostProcessorResult> ProcessAsync(
        string tenantId,
        IReadOnlyList<InvoiceLine> lines,
        CancellationToken ct)
    {
        var output = new List<BankStatementExtractionPostProcessedLine>();
        // Every input line either lands in output or increments this counter, so InputLines always
        // equals OutputLines plus DroppedLines.
        var dropped = 0;

        foreach (var line in lines)
        {
            ct.ThrowIfCancellationRequested();
            // A line without both a date and a total cannot be placed or signed, so it is counted
            // and skipped rather than failing the whole batch.
            if (line.MovDate is null || line.LineTotal is null)
            {
                dropped++;
                continue;
            }

            var normalizedDescription = BankStatementDescriptionNormalizer.NormalizeForDisplay(line.Description);
            var normalizedOrigin = BankStatementDescriptionNormalizer.NormalizeForDisplay(line.Origin);
            var movType = NormalizeMovType(line.MovType);
            // A debito line always becomes negative and a credito line positive, whatever sign the
            // statement printed; e.g. debito with -12.50 or 12.50 gives -12.50, credito with -12.50
            // gives 12.50, and an unrecognised type keeps the printed sign.
            var amount = NormalizeSignedAmount(movType, line.LineTotal.Value);
            // The operation type is resolved before the counterparty because the counterparty
            // resolver takes it, together with the already sign-corrected amount, as input.
            var operationType = _operationTypeResolver.ResolveOperationType(line.Description, line.Origin, movType);
            var counterparty = await _counterpartyResolver.ResolveAsync(
                tenantId,
                line.Description,
                line.Origin,
                operationType,
                movType,
                amount,
                ct);
            var isUncertain = IsUncertain(counterparty, operationType);

            // Origin prefers the resolver's display name, then its canonical name, then the
            // normalised printed origin. When the statement gave no usable movement type, the
            // amount kept its printed sign, and MovType is inferred from that sign.
            output.Add(new BankStatementExtractionPostProcessedLine
            {
                LineNo = line.LineNo,
                RawDescription = line.Description,
                Description = normalizedDescription,
                RawOrigin = line.Origin,
                Origin = counterparty.CounterpartyDisplay ?? counterparty.CounterpartyCanonical ?? normalizedOrigin,
                MovType = movType ?? InferMovType(amount),
                MovDate = line.MovDate?.Date,
                AmountDate = line.AmountDate?.Date,
                Amount = amount,
                AccountBalance = line.AccountBalance,
                RawJson = line.RawJson,
                OperationType = operationType,
                Counterparty = counterparty,
                IsUncertain = isUncertain,
                UncertaintyReason = BuildUncertaintyReason(counterparty, operationType),
            });
        }

        return new BankStatementExtractionPostProcessorResult
        {
            InputLines = lines.Count,
            OutputLines = output.Count,
            DroppedLines = dropped,
            Lines = output,
        };
    }

    /// <summary>
    /// Any value other than credito or debito, after trimming and ignoring case, becomes null. For
    /// example, " DEBITO " gives "debito" and "transfer" gives null, which leaves the printed sign
    /// untouched downstream.
    /// </summary>
    private static string? NormalizeMovType(string? movType)
    {
        if (string.IsNullOrWhiteSpace(movType))
        {
            return null;
        }

        var normalized = movType.Trim().ToLowerInvariant();
        return normalized is "credito" or "debito"
            ? normalized
            : null;
    }

    /// <summary>
    /// Zero counts as credito, so a 0.00 line with no movement type is labelled credito.
    /// </summary>
    private static string InferMovType(decimal amount)
    {
        return amount >= 0m ? "credito" : "debito";
    }

    private static decimal NormalizeSignedAmount(string? movType, decimal amount)
    {
        if (movType is null)
        {
            return amount;
        }

        return string.Equals(movType, "debito", StringComparison.OrdinalIgnoreCase)
            ? -Math.Abs(amount)
            : Math.Abs(amount);
    }

    /// <summary>
    /// A line is uncertain under any of four conditions: an unknown operation type, a counterparty
    /// confidence below 0.75, an unknown resolution source, or a blank canonical counterparty. A
    /// confidence of exactly 0.75 passes.
    /// </summary>
    private static bool IsUncertain(
        BankStatementCounterpartyResolution counterparty,
        string operationType)
    {
        if (string.Equals(operationType, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (counterparty.Confidence < 0.75m)
        {
            return true;
        }

        if (string.Equals(counterparty.ResolutionSource, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(counterparty.CounterpartyCanonical);
    }

    /// <summary>
    /// Checks the same four conditions as IsUncertain, so a reason is returned exactly when the
    /// line is uncertain. When several conditions hold, only the first match in this order is
    /// reported. For example, a blank counterparty with confidence 0.5 yields missing_counterparty,
    /// not low_counterparty_confidence.
    /// </summary>
    private static string? BuildUncertaintyReason(
        BankStatementCounterpartyResolution counterparty,
        string operationType)
    {
        if (string.Equals(operationType, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return "unknown_operation_type";
        }

        if (string.IsNullOrWhiteSpace(counterparty.CounterpartyCanonical))
        {
            return "missing_counterparty";
        }

        if (counterparty.Confidence < 0.75m)
        {
            return "low_counterparty_confidence";
        }

        if (string.Equals(counterparty.ResolutionSource, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return "unknown_counterparty_resolution";
        }

        return null;
    }
}

/// <summary>
/// Counts reported next to the processed lines. Lines defaults to an empty array, so an empty
/// result is never null.
/// </summary>
public sealed class BankStatementExtractionPostProcessorResult
{
    public int InputLines { get; set; }
    public int OutputLines { get; set; }
    public int DroppedLines { get; set; }
    public IReadOnlyList<BankStatementExtractionPostProcessedLine> Lines { get; set; }
        = Array.Empty<BankStatementExtractionPostProcessedLine>();
}

public sealed class BankStatementExtractionPostProcessedLine
{
    public int LineNo { get; set; }
    public string? RawDescription { get; set; }
    public string? Description { get; set; }
    public string? RawOrigin { get; set; }
    public string? Origin { get; set; }
    public string? MovType { get; set; }
    public DateTime? MovDate { get; set; }
    public DateTime? AmountDate { get; set; }
    /// <summary>
    /// Nullable here, but ProcessAsync always fills it, since lines without a total are dropped
    /// before they get this far.
    /// </summary>
    public decimal? Amount { get; set; }
    public decimal? AccountBalance { get; set; }
    public string? RawJson { get; set; }
    public string? OperationType { get; set; }
    public BankStatementCounterpartyResolution? Counterparty { get; set; }
    public bool IsUncertain { get; set; }
    public string? UncertaintyReason { get; set; }
}
