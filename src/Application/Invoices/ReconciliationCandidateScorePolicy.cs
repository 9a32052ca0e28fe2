/*
 * Scores how well a candidate document matches a reconciliation subject by amount and date, and
 * decides whether it counts as the same document.
 */
namespace PririVel.Application.Invoices;

/// <summary>
/// Única fórmula de score e critério de aceitação de mesmo documento para vistas paralelas sobre a
/// mesma reconciliação.
/// </summary>
public static class ReconciliationCandidateScorePolicy
{
    private const decimal AmountTolerance = 0.01m;
    private const int ExactDateToleranceDays = 3;
    private const int ProximityMaxDays = 34;
    /// <summary>
    /// Equals 33, the largest date distance that still earns proximity points (34 - 33 = 1).
    /// </summary>
    internal const int CandidateSearchMaxDateDistanceDays = ProximityMaxDays - 1;

    public static ReconciliationCandidateScore Evaluate(
        DateTime subjectDate,
        decimal? subjectAmount,
        DateTime? candidateDate,
        decimal candidateAmount,
        bool isCurrentReconciliation = false)
    {
        var score = 0m;
        var reasons = new List<string>();
        // Only magnitudes are compared, so sign is ignored. A subject of 120.00 against a
        // candidate of -120.01 differs by 0.01 and matches.
        var amountMatch = subjectAmount.HasValue &&
                          Math.Abs(Math.Abs(candidateAmount) - Math.Abs(subjectAmount.Value)) <= AmountTolerance;
        var dateDifference = candidateDate.HasValue
            ? Math.Abs((candidateDate.Value.Date - subjectDate.Date).Days)
            : (int?)null;

        if (amountMatch)
        {
            score += 100m;
            reasons.Add("amount_match");
        }

        // A null candidate date earns no date points, because the lifted comparisons with null are
        // false.
        if (dateDifference == 0)
        {
            score += 60m;
            reasons.Add("date_match");
        }
        else if (dateDifference < ProximityMaxDays)
        {
            score += ProximityMaxDays - dateDifference.Value;
            reasons.Add("date_proximity");
        }

        if (isCurrentReconciliation)
        {
            score += 200m;
            reasons.Add("current_reconciliation");
        }

        // An exact match needs the amount match and a date distance of 3 days or less. A null date
        // becomes int.MaxValue, so it never counts as exact.
        return new ReconciliationCandidateScore
        {
            Score = score,
            IsExactMatch = amountMatch && (dateDifference ?? int.MaxValue) <= ExactDateToleranceDays,
            Reasons = reasons
        };
    }
}

/// <summary>Resultado de scoring com as razões que o compõem.</summary>
public sealed class ReconciliationCandidateScore
{
    public decimal Score { get; init; }
    public bool IsExactMatch { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
}
