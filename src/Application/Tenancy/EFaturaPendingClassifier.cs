using PririVel.Application.EFatura;

namespace PririVel.Application.Tenancy;

/// <summary>
/// Pure per-supplier classifier. Given the typed signals for an emitter,
/// returns its <see cref="EFaturaPendingState"/>.
///
/// Precedence:
///   1. Matched   — at least one linked e-Fatura invoice exists (`hasActiveMatch`).
///   2. Requested — a request for this emitter is open and unmatched.
///   3. Exempt    — emitter NIF is in the active exemption set.
///   4. Missing   — none of the above.
/// </summary>
internal static class EFaturaPendingClassifier
{
    public static EFaturaPendingState Classify(
        bool hasActiveMatch,
        bool hasOpenRequest,
        string? issuerNif,
        IReadOnlySet<string> exemptNifs)
    {
        // The order of these checks sets the precedence, so a supplier that is both matched and
        // exempt reports Matched.
        if (hasActiveMatch) return EFaturaPendingState.Matched;
        if (hasOpenRequest) return EFaturaPendingState.Requested;
        // A blank NIF can never be exempt. The NIF is normalized before the lookup, so the
        // exemption set must hold normalized values.
        if (!string.IsNullOrWhiteSpace(issuerNif)
            && exemptNifs.Contains(EFaturaNifNormalizer.Normalize(issuerNif)))
        {
            return EFaturaPendingState.Exempt;
        }
        return EFaturaPendingState.Missing;
    }
}
