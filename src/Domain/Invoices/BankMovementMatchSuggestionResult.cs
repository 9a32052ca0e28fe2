/*
 * Suggestion outcome for one movement line: the candidate list, the best candidate, and whether an
 * auto match exists and for which invoice file.
 */
using System;
using System.Collections.Generic;

namespace PririVel.Domain.Invoices;

public sealed class BankMovementMatchSuggestionResult
{
    public Guid MovementLineId { get; set; }
    public bool HasEligibleAutoMatch { get; set; }
    public Guid? AutoMatchInvoiceFileId { get; set; }
    public BankMovementMatchCandidate? BestCandidate { get; set; }
    public IReadOnlyList<BankMovementMatchCandidate> Candidates { get; set; } = Array.Empty<BankMovementMatchCandidate>();
}
