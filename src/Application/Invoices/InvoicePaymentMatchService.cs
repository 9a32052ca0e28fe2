/*
 * Loads an invoice with its newest active bank allocation and any stored payment reference, then
 * searches bank lines for payment candidates around a due date, widening the search in steps when
 * nothing is found. Each candidate is scored by ReconciliationCandidateScorePolicy, the list is
 * sorted, and only the top entry is flagged as best. Status summarizes the outcome: an allocation
 * gives "ok", a manual reference gives "manual", and several candidates without either give
 * "warning". Null is returned when the invoice is not found for the tenant and user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Application;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Invoices;

/// <summary>
/// Evaluates payment matching for an invoice: active allocations plus payment-window banking candidates.
/// </summary>
public sealed class InvoicePaymentMatchService : IInvoicePaymentMatchService
{
    private readonly IInvoiceManagementRepository _invoices;
    private readonly IInvoiceLineRepository _lines;
    private readonly IBankMovementAllocationRepository _allocations;
    private readonly IInvoicePaymentReferenceRepository _paymentReferences;

    public InvoicePaymentMatchService(
        IInvoiceManagementRepository invoices,
        IInvoiceLineRepository lines,
        IBankMovementAllocationRepository allocations,
        IInvoicePaymentReferenceRepository paymentReferences)
    {
        _invoices = invoices;
        _lines = lines;
        _allocations = allocations;
        _paymentReferences = paymentReferences;
    }

    /// <summary>
    /// from and to are an optional manual search range. When neither is given, the range is derived
    /// from the invoice's due date.
    /// </summary>
    public async Task<InvoicePaymentMatchEvaluation?> EvaluateAsync(
        Guid invoiceId,
        string tenantId,
        string userId,
        DateTime? from,
        DateTime? to,
        CancellationToken ct)
    {
        var invoice = await _invoices.GetByIdAsync(invoiceId, tenantId, userId, ct);
        if (invoice == null)
            return null;

        // Both lookups are keyed on invoice.Id. When it has no value, the evaluation proceeds with
        // no allocation and no reference.
        var activeAllocation = invoice.Id.HasValue
            ? await GetPrimaryActiveAllocationByInvoiceAsync(tenantId, invoice.Id.Value, ct)
            : null;
        var paymentReference = invoice.Id.HasValue
            ? await _paymentReferences.GetByInvoiceAsync(tenantId, invoice.Id.Value, ct)
            : null;

        // The due date falls back to the issue date and then to the date part of DetectedUtc. If
        // all three are missing, the early return below is taken.
        DateTime? dueDate = invoice.PaymentDueDate
            ?? invoice.IssueDate
            ?? invoice.DetectedUtc?.Date;

        decimal? expectedAmount = invoice.TotalAmount ?? invoice.TotalDebits;

        // Allocation details are copied here so they appear in the result on both return paths,
        // even when no candidates are searched.
        var result = new PaymentMatchResultDto
        {
            Status = "none",
            MatchScope = "window",
            MatchedLineId = activeAllocation?.StatementLineId ?? activeAllocation?.DocumentLineId,
            PaymentReference = paymentReference?.PaymentReference,
            MatchOrigin = activeAllocation?.AllocationOrigin.ToString(),
            MatchCreatedByUserId = activeAllocation?.CreatedByUserId,
            MatchCreatedUtc = activeAllocation?.CreatedUtc
        };

        // Without any date no search window can be built, so candidates are skipped entirely.
        if (dueDate is null)
        {
            result.Status = activeAllocation != null ? "ok" : "manual";
            result.MatchScope = "none";
            return new InvoicePaymentMatchEvaluation
            {
                Result = result,
                HasActiveAllocation = activeAllocation != null,
                HasManualPaymentReference = !string.IsNullOrWhiteSpace(paymentReference?.PaymentReference)
            };
        }

        var hasManualRange = from.HasValue || to.HasValue;
        DateTime searchFrom;
        DateTime searchTo;

        if (hasManualRange)
        {
            // If only one bound is given, it is used for both ends, so from = 3 Mar with no to
            // searches the single day 3 Mar. Times are truncated to the date.
            searchFrom = (from ?? to!.Value).Date;
            searchTo = (to ?? from!.Value).Date;
        }
        else
        {
            // The default window is ±2 days around the due date, so a due date of 10 Mar searches
            // 8 Mar to 12 Mar.
            searchFrom = dueDate.Value.AddDays(-2);
            searchTo = dueDate.Value.AddDays(2);
        }

        // The amount-filtered query only runs for a positive expected amount. A null, zero or
        // negative amount leaves the list empty and falls through to the unfiltered query below.
        List<PaymentMatchCandidate> candidates = expectedAmount.HasValue && expectedAmount.Value > 0
            ? (await _lines.ListPaymentCandidatesAsync(tenantId, userId, invoiceId, expectedAmount.Value, searchFrom, searchTo, ct)).ToList()
            : new List<PaymentMatchCandidate>();

        string matchScope = hasManualRange ? "manual_range" : "window";

        // The second pass only applies to the default window. A manual range is never widened.
        if (candidates.Count == 0 && !hasManualRange && expectedAmount.HasValue && expectedAmount.Value > 0)
        {
            // Ventana ampliada (p. ej. ±33 días) con la misma política de importe; no se amplía el criterio de importe.
            searchFrom = dueDate.Value.AddDays(-ReconciliationCandidateScorePolicy.CandidateSearchMaxDateDistanceDays);
            searchTo = dueDate.Value.AddDays(ReconciliationCandidateScorePolicy.CandidateSearchMaxDateDistanceDays);
            candidates = (await _lines.ListPaymentCandidatesAsync(tenantId, userId, invoiceId, expectedAmount.Value, searchFrom, searchTo, ct)).ToList();
            matchScope = "proximity_window";
        }

        // The last resort is ListAllPaymentCandidatesAsync with 0 when no amount is known. It
        // keeps a manual range as given and otherwise uses the wide proximity window.
        if (candidates.Count == 0)
        {
            // Si no hay coincidencias por regla exacta, inclúyelas como candidatos sugeridos.
            // El frontend puede mostrarlos, revisarlos y confirmar uno si el importe/fecha son correctos.
            (searchFrom, searchTo) = hasManualRange
                ? (searchFrom, searchTo)
                : (dueDate.Value.AddDays(-ReconciliationCandidateScorePolicy.CandidateSearchMaxDateDistanceDays), dueDate.Value.AddDays(ReconciliationCandidateScorePolicy.CandidateSearchMaxDateDistanceDays));
            matchScope = hasManualRange ? "manual_range" : "proximity_window";
            candidates = (await _lines.ListAllPaymentCandidatesAsync(tenantId, userId, invoiceId, expectedAmount ?? 0m, searchFrom, searchTo, ct)).ToList();
        }

        if (activeAllocation != null)
        {
            // The currently allocated line is put first when the searches did not return it, so
            // the existing match is always scored and listed.
            var storedId = activeAllocation.StatementLineId ?? activeAllocation.DocumentLineId;
            if (storedId.HasValue)
            {
                var stored = await _lines.GetPaymentCandidateAsync(tenantId, userId, storedId.Value, ct);
                if (stored != null && candidates.All(x => x.Id != stored.Id))
                    candidates.Insert(0, stored);
            }
        }

        foreach (var candidate in candidates)
        {
            // Scoring measures distance from the due date, not from the search range, using
            // AmountDate when present and otherwise MovDate. The last argument marks the allocated
            // line.
            var candidateScore = ReconciliationCandidateScorePolicy.Evaluate(
                dueDate.Value,
                expectedAmount,
                candidate.AmountDate ?? candidate.MovDate,
                candidate.Amount,
                activeAllocation is not null && (activeAllocation.StatementLineId ?? activeAllocation.DocumentLineId) == candidate.Id);

            candidate.Score = candidateScore.Score;
            candidate.Reasons = candidateScore.Reasons.ToList();
            candidate.IsExactMatch = candidateScore.IsExactMatch;
        }

        // Ties in score are broken by the most recent date.
        candidates = candidates
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.AmountDate ?? x.MovDate)
            .ToList();

        // After sorting, only index 0 is flagged as best. An empty list flags nothing.
        for (var i = 0; i < candidates.Count; i++)
            candidates[i].IsBestCandidate = i == 0;

        // "warning" needs more than one candidate with no allocation and no non-blank reference. A
        // single candidate or none gives "manual".
        result.Status = activeAllocation != null
            ? "ok"
            : !string.IsNullOrWhiteSpace(paymentReference?.PaymentReference)
                ? "manual"
                : candidates.Count > 1 ? "warning" : "manual";
        result.MatchScope = matchScope;
        result.Candidates = candidates;
        return new InvoicePaymentMatchEvaluation
        {
            Result = result,
            HasActiveAllocation = activeAllocation != null,
            HasManualPaymentReference = !string.IsNullOrWhiteSpace(paymentReference?.PaymentReference)
        };
    }

    /// <summary>
    /// Returns the active allocation with the latest CreatedUtc, or null when the invoice has none.
    /// </summary>
    private async Task<BankMovementInvoiceAllocation?> GetPrimaryActiveAllocationByInvoiceAsync(
        string tenantId,
        Guid invoiceFileId,
        CancellationToken ct)
    {
        var allocations = await _allocations.ListActiveByInvoiceAsync(tenantId, invoiceFileId, ct);
        return allocations
            .OrderByDescending(a => a.CreatedUtc)
            .FirstOrDefault();
    }
}
