/*
 * Builds assistant correlations from match results that other policies have already computed.
 * EFaturaToDocument reads the reason codes of an e-fatura-vs-document score, and
 * DocumentToMovement reads those of a bank movement candidate. Each returns null when there is no
 * anchor or signal; otherwise it returns a correlation with reasons, a strength and a canonical
 * match status. Finalize is then run on the correlations of one subject: it ranks them, may drop
 * Weak ones, re-derives the status and next step, and caps the result at three. Order ranks any
 * mixed list for display.
 */
using PririVel.Application.EFatura;
using PririVel.Domain.Assistant;
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;

namespace PririVel.Application.Assistant;

/// <summary>
/// Constroi correlações do Assistente a partir do ranking existente,
/// sem nunca "adivinhar": sem ancoragem ou sinal, não há correlação.
///
/// Duas famílias de correlação são usadas:
/// (a) registo e-fatura vs documento (AT ↔ operador);
/// (b) documento vs movimentação (operador ↔ extracto).
///
/// Limpeza final: só são mantidas no máximo TRÊS correlações por
/// sujeito — as mais fortes (Exact > Strong > Conflict > Possible > Weak);
/// Weak é descartada quando existe alternativa Exact, Strong ou Possible.
/// </summary>
public static class AssistantCorrelationPolicy
{
    /// <summary>
    /// Applied by Finalize as the final Take, after statuses have been recomputed over the whole
    /// filtered list.
    /// </summary>
    public const int MaxPerSubject = 3;
    /// <summary>
    /// Used as the e-fatura side's currency and as the fallback when a document has a blank
    /// currency. DocumentToMovement also compares a candidate's currency against it to detect a
    /// currency conflict.
    /// </summary>
    public const string LedgerCurrency = "EUR";
    /// <summary>
    /// Inclusive bound: issue dates 3 days apart still count as within tolerance, 4 days apart do
    /// not.
    /// </summary>
    private const int DateToleranceDays = 3;
    private static readonly decimal AmountTolerance = 0.01m;

    /// <summary>(a) e-fatura vs documento.</summary>
    public static AssistantCorrelation? EFaturaToDocument(
        EFaturaImportRow record, InvoiceFile document)
    {
        // The flags below depend on these exact reason strings from the score policy; a code that
        // differs by any character leaves its flag false.
        var baseScore = EFaturaDocumentMatchScorePolicy.Score(record, document);
        var atcudSame = baseScore.Reasons.Contains("atcud_exact");
        var nifDocSame = baseScore.Reasons.Contains("issuer_nif_exact");
        var numSame = baseScore.Reasons.Contains("document_number_exact");
        var amountSame = baseScore.Reasons.Contains("amount_exact");

        // An amount or date agreement on its own never produces a correlation.
        var hasStrongAnchor = atcudSame || nifDocSame || numSame;
        if (!hasStrongAnchor)
        {
            return null; // sem ancoragem forte, não há suposição.
        }

        // Every correlation that is returned starts with this reason.
        var reasons = new List<AssistantCorrelationReason> { AssistantCorrelationReason.ExistingCanonicalCandidate };
        if (atcudSame)
        {
            reasons.Add(AssistantCorrelationReason.SameAtcud);
        }
        if (numSame)
        {
            reasons.Add(AssistantCorrelationReason.SameDocumentNumber);
        }
        if (nifDocSame)
        {
            reasons.Add(AssistantCorrelationReason.SameSupplierNif);
        }
        if (amountSame)
        {
            reasons.Add(AssistantCorrelationReason.SameAmount);
        }
        // Compares day numbers, e.g. a record on the 10th and a document on the 13th differ by 3,
        // so this is true. A null date on either side makes it false.
        var dateSame = record.IssueDate is DateOnly issued
                       && document.IssueDate is DateTime documentDate
                       && Math.Abs(issued.DayNumber - DateOnly.FromDateTime(documentDate).DayNumber) <= DateToleranceDays;
        if (dateSame)
        {
            reasons.Add(AssistantCorrelationReason.DateWithinTolerance);
        }

        var hasIssuerNif = !string.IsNullOrWhiteSpace(record.IssuerNif) && !string.IsNullOrWhiteSpace(document.SupplierNif);
        var hasAtcud = !string.IsNullOrWhiteSpace(record.Atcud) && !string.IsNullOrWhiteSpace(document.Atcud);
        // Counts as a conflict only when both amounts exist and the score did not report them as
        // exact. A missing amount is not a conflict.
        var amountConflict = record.TotalAmount is not null
                             && document.TotalAmount is not null
                             && !amountSame;
        // A supplier conflict needs an ATCUD or number anchor, both NIFs non-blank, and no exact
        // NIF match.
        var hasConflict = (atcudSame || numSame) && hasIssuerNif && !nifDocSame;
        if (hasConflict)
        {
            reasons.Add(AssistantCorrelationReason.ConflictingSupplier);
        }
        if ((atcudSame || numSame) && amountConflict)
        {
            reasons.Add(AssistantCorrelationReason.ConflictingAmount);
            hasConflict = true;
        }
        // Flags an ATCUD conflict when NIF and number agree and both ATCUDs are present but
        // differ.
        if (!atcudSame && hasAtcud && nifDocSame && numSame)
        {
            reasons.Add(AssistantCorrelationReason.ConflictingAtcud);
            hasConflict = true;
        }

        // Conflict overrides everything, so an exact ATCUD with differing amounts yields Conflict,
        // not Exact. Possible needs NIF, amount and date together; a NIF-only anchor ends as Weak.
        var strength = hasConflict
            ? AssistantCorrelationStrength.Conflict
            : atcudSame
                ? AssistantCorrelationStrength.Exact
                : nifDocSame && numSame
                    ? AssistantCorrelationStrength.Strong
                    : nifDocSame && amountSame && dateSame
                        ? AssistantCorrelationStrength.Possible
                        : AssistantCorrelationStrength.Weak;

        // Both record.Id and document.Id must be set, since .Value is read without a check.
        var leftSide = new AssistantCorrelationSide(
            AssistantCorrelationSideKind.EFaturaRecord,
            SourceId: record.Id!.Value.ToString("D"),
            Label: Label(record.IssuerName, record.DocumentNumberNormalized),
            Date: record.IssueDate,
            Amount: record.TotalAmount,
            Currency: LedgerCurrency);
        var rightSide = new AssistantCorrelationSide(
            AssistantCorrelationSideKind.Document,
            SourceId: document.Id!.Value.ToString("D"),
            Label: Label(document.SupplierName, document.InvoiceNumber),
            Date: document.IssueDate is DateTime d ? DateOnly.FromDateTime(d) : null,
            Amount: document.TotalAmount,
            Currency: string.IsNullOrWhiteSpace(document.Currency) ? LedgerCurrency : document.Currency);

        // Auto-match eligibility from the score is kept only for Exact or Strong; every other
        // strength is sent to review.
        var autoEligible = baseScore.IsAutoMatchEligible
                           && strength is AssistantCorrelationStrength.Exact or AssistantCorrelationStrength.Strong;
        return new AssistantCorrelation(
            AssistantCorrelationType.EFaturaRecordToDocument,
            Left: leftSide,
            Right: rightSide,
            Strength: strength,
            Reasons: reasons,
            CanonicalMatchStatus: autoEligible
                ? AssistantCanonicalMatchStatus.AutoMatchEligible
                : AssistantCanonicalMatchStatus.RequiresReview);
    }

    /// <summary>(b) documento ↔ movimentação do extracto.</summary>
    public static AssistantCorrelation? DocumentToMovement(
        AssistantCorrelationSide movement, BankMovementMatchCandidate candidate)
    {
        var amountMatch = candidate.Reasons.Contains("amount_match");
        var dateMatch = candidate.Reasons.Contains("date_match");
        var dateProximity = candidate.Reasons.Contains("date_proximity");
        var supplierMatch = candidate.Reasons.Contains("supplier_nif_match");
        // Reference, classification and semantic signals are matched by prefix, so any suffix
        // after the colon counts.
        var referenceSignal = candidate.Reasons.Any(r => r.StartsWith("reference:", StringComparison.Ordinal));
        var classificationSignal = candidate.Reasons.Any(r => r.StartsWith("classification:", StringComparison.Ordinal));
        var semanticSignal = candidate.Reasons.Any(r => r.StartsWith("semantic:", StringComparison.Ordinal));

        // Nada do que correlacionar → sem sugestão.
        if (!amountMatch && !referenceSignal && !classificationSignal && !semanticSignal)
        {
            return null;
        }

        var reasons = new List<AssistantCorrelationReason> { AssistantCorrelationReason.ExistingCanonicalCandidate };
        if (amountMatch)
        {
            reasons.Add(AssistantCorrelationReason.SameAmount);
        }
        // Auto-eligible candidates are reported as within tolerance. Otherwise an exact or nearby
        // date is only reported as nearby.
        if (candidate.IsAutoMatchEligible)
        {
            reasons.Add(AssistantCorrelationReason.DateWithinTolerance);
        }
        else if (dateMatch || dateProximity)
        {
            reasons.Add(AssistantCorrelationReason.DateNearby);
        }
        if (supplierMatch)
        {
            reasons.Add(AssistantCorrelationReason.SameSupplierNif);
        }
        if (referenceSignal)
        {
            reasons.Add(AssistantCorrelationReason.SharedReference);
        }
        if (classificationSignal)
        {
            reasons.Add(AssistantCorrelationReason.SharedClassification);
        }
        if (semanticSignal)
        {
            reasons.Add(AssistantCorrelationReason.SemanticSimilarity);
        }

        var conflict = false;
        if (candidate.SupplierNifConflict)
        {
            reasons.Add(AssistantCorrelationReason.ConflictingSupplier);
            conflict = true;
        }
        // Checked only when amounts match. A null or non-EUR candidate currency fails this
        // case-insensitive comparison and marks a conflict.
        if (amountMatch
            && !string.Equals(candidate.Currency, LedgerCurrency, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add(AssistantCorrelationReason.ConflictingCurrency);
            conflict = true;
        }

        // Exact needs amount, auto eligibility, supplier and reference; Strong needs either of the
        // last two. For example, amount + eligible + reference gives Strong, and amount alone
        // gives Possible.
        var strength = conflict
            ? AssistantCorrelationStrength.Conflict
            : amountMatch && candidate.IsAutoMatchEligible && supplierMatch && referenceSignal
                ? AssistantCorrelationStrength.Exact
                : amountMatch && candidate.IsAutoMatchEligible && (supplierMatch || referenceSignal)
                    ? AssistantCorrelationStrength.Strong
                    : amountMatch
                        ? AssistantCorrelationStrength.Possible
                        : AssistantCorrelationStrength.Weak;

        // The document date prefers the reconciliation reference date and falls back to the issue
        // date.
        var documentSide = new AssistantCorrelationSide(
            AssistantCorrelationSideKind.Document,
            SourceId: candidate.InvoiceFileId.ToString("D"),
            Label: Label(candidate.SupplierName, candidate.InvoiceNumber),
            Date: candidate.ReconciliationReferenceDate is DateTime m
                ? DateOnly.FromDateTime(m)
                : (candidate.IssueDate is DateTime d ? DateOnly.FromDateTime(d) : null),
            Amount: candidate.Amount,
            Currency: candidate.Currency);
        // The supplied movement side is used unchanged as Right.
        return new AssistantCorrelation(
            AssistantCorrelationType.DocumentToBankMovement,
            Left: documentSide,
            Right: movement,
            Strength: strength,
            Reasons: reasons,
            CanonicalMatchStatus: candidate.IsAutoMatchEligible
                && strength is AssistantCorrelationStrength.Exact or AssistantCorrelationStrength.Strong
                ? AssistantCanonicalMatchStatus.AutoMatchEligible
                : AssistantCanonicalMatchStatus.RequiresReview);
    }

    /// <summary>
    /// Limpeza final aplicada por sujeito.
    /// </summary>
    public static IReadOnlyList<AssistantCorrelation> Finalize(
        IEnumerable<AssistantCorrelation> forOneSubject)
    {
        // Ranks by strength, then by ordinal source IDs, so the output does not depend on input
        // order.
        var sorted = forOneSubject
            .OrderBy(Rank)
            .ThenBy(c => c.Left.SourceId, StringComparer.Ordinal)
            .ThenBy(c => c.Right.SourceId, StringComparer.Ordinal)
            .ToList();
        if (sorted.Count == 0)
        {
            return Array.Empty<AssistantCorrelation>();
        }

        var filtered = sorted.ToList();
        // Weak items are removed only when a non-Weak, non-Conflict alternative exists. A list
        // holding only Conflict and Weak keeps its Weak items.
        if (filtered.Any(c => c.Strength is AssistantCorrelationStrength.Exact or AssistantCorrelationStrength.Strong or AssistantCorrelationStrength.Possible))
        {
            filtered.RemoveAll(c => c.Strength == AssistantCorrelationStrength.Weak);
        }

        // True only when exactly one Exact or Strong item exists. With two Strong items, both get
        // MultipleCandidates and RequiresReview.
        var singleEquivalent = filtered.Where(c => c.Strength is AssistantCorrelationStrength.Exact or AssistantCorrelationStrength.Strong).ToList().Count == 1;
        var final = new List<AssistantCorrelation>(filtered.Count);
        foreach (var item in filtered)
        {
            var status = item.CanonicalMatchStatus;
            var reasons = item.Reasons;
            if (item.Strength is AssistantCorrelationStrength.Exact or AssistantCorrelationStrength.Strong)
            {
                if (!singleEquivalent)
                {
                    reasons = reasons.Concat(new[] { AssistantCorrelationReason.MultipleCandidates }).ToArray();
                    status = AssistantCanonicalMatchStatus.RequiresReview;
                }
                else if (status != AssistantCanonicalMatchStatus.AutoMatchEligible)
                {
                    status = AssistantCanonicalMatchStatus.NoCanonicalMatch;
                }
            }
            else if (item.Strength == AssistantCorrelationStrength.Conflict)
            {
                status = AssistantCanonicalMatchStatus.RequiresReview;
            }
            else
            {
                // Possible and Weak always end as NoCanonicalMatch, replacing the RequiresReview
                // set by the builders.
                status = AssistantCanonicalMatchStatus.NoCanonicalMatch;
            }
            // The with-expression yields a copy carrying the new reasons, status and next step.
            // The extra reason was added by building a new array, so the input's reason list is
            // left as it was.
            final.Add(item with
            {
                Reasons = reasons,
                CanonicalMatchStatus = status,
                SuggestedNextStep = NextStep(item.Strength, status),
            });
        }

        // The ambiguity check above counted every surviving item, including those this cap then
        // cuts off.
        return final.Take(MaxPerSubject).ToList();
    }

    public static IReadOnlyList<AssistantCorrelation> Order(
        IEnumerable<AssistantCorrelation> correlations, int max)
    {
        // Ranks by strength, then newest Left date first, with missing dates last because they
        // sort as MinValue. A max of zero or less returns an empty list.
        return correlations
            .OrderBy(Rank)
            .ThenByDescending(c => c.Left.Date ?? DateOnly.MinValue)
            .ThenBy(c => c.Left.SourceId, StringComparer.Ordinal)
            .ThenBy(c => c.Right.SourceId, StringComparer.Ordinal)
            .Take(Math.Max(0, max))
            .ToList();
    }

    /// <summary>
    /// Chooses the next step from the strength alone: confirm for Exact/Strong, review for
    /// Conflict, manual check otherwise.
    /// </summary>
    private static AssistantSuggestedNextStep NextStep(
        AssistantCorrelationStrength strength, AssistantCanonicalMatchStatus status) =>
        strength switch
        {
            AssistantCorrelationStrength.Exact or AssistantCorrelationStrength.Strong
                => AssistantSuggestedNextStep.ConfirmInReconciliation,
            AssistantCorrelationStrength.Conflict => AssistantSuggestedNextStep.ReviewConflict,
            _ => AssistantSuggestedNextStep.VerifyManually,
        };

    private static int Rank(AssistantCorrelation c) => Rank(c.Strength);

    /// <summary>
    /// A lower rank sorts first. Weak and any strength not listed share rank 4.
    /// </summary>
    private static int Rank(AssistantCorrelationStrength strength) =>
        strength switch
        {
            AssistantCorrelationStrength.Exact => 0,
            AssistantCorrelationStrength.Strong => 1,
            AssistantCorrelationStrength.Conflict => 2,
            AssistantCorrelationStrength.Possible => 3,
            _ => 4,
        };

    /// <summary>
    /// Trims both parts: (" Supplier ", "FT 1") becomes "Supplier · FT 1". If only one part is
    /// non-blank, that part is returned, and if neither is, "Registo".
    /// </summary>
    private static string Label(string? supplier, string? number)
    {
        var s = string.IsNullOrWhiteSpace(supplier) ? null : supplier.Trim();
        var n = string.IsNullOrWhiteSpace(number) ? null : number.Trim();
        return s is null || n is null
            ? s ?? n ?? "Registo"
            : s + " · " + n;
    }
}
