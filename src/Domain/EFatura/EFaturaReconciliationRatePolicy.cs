/*
 * Computes the reconciliation rate as the percentage of chains that are complete or partial.
 */
namespace PririVel.Domain.EFatura;

public static class EFaturaReconciliationRatePolicy
{
    public static decimal CalculatePercent(int completeCount, int partialCount, int incompleteCount)
    {
        var total = completeCount + partialCount + incompleteCount;
        // With no chains the rate is 0 rather than a division by zero; e.g. counts 3, 1 and 4 give
        // 4 / 8 * 100 = 50.00, rounded to two decimals with Math.Round's default midpoint-to-even
        // rule.
        return total == 0
            ? 0m
            : Math.Round((completeCount + partialCount) / (decimal)total * 100m, 2);
    }
}
