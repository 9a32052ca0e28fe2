/*
 * Classifies a bank movement by comparing its absolute amount with the sum of its allocations and
 * their e-Fatura flags. Classify then attaches a priority from Priority and a suggested action
 * from Action.
 */
using PririVel.Domain.Reconciliation;

namespace PririVel.Application.Reconciliation;

public sealed class MonthlyReconciliationSummaryPolicy
{
    /// <summary>
    /// Absolute tolerance of one cent. Gaps or excesses at or below it count as balanced.
    /// </summary>
    public const decimal AllocationTolerance = 0.01m;

    public MonthlyReconciliationMovement Classify(MonthlyReconciliationMovement movement)
    {
        // Allocation signs are ignored, so allocations of -60 and -40 on a -100 movement give 100.
        var allocatedAmount = movement.Allocations.Sum(x => Math.Abs(x.AllocatedAmount));
        // Measures the gap in either direction, so allocations of 120 on a movement of 100 also
        // give 20.
        var remainingAmount = Math.Abs(Math.Abs(movement.Amount) - allocatedAmount);
        var hasAllocations = movement.Allocations.Count > 0;
        var hasValidEFatura = hasAllocations && movement.Allocations.All(x =>
            x.HasActiveEFaturaMatch || x.HasValidEFaturaExemption);

        // No allocations, or allocations summing to at most 0.01, mean no document. A full
        // allocation then checks e-Fatura, and an exemption on any allocation gives
        // JustifiedByExemption rather than Complete.
        var status = !hasAllocations
            ? MonthlyReconciliationStatus.MovementWithoutDocument
            : remainingAmount > AllocationTolerance
                ? allocatedAmount <= AllocationTolerance
                    ? MonthlyReconciliationStatus.MovementWithoutDocument
                    : MonthlyReconciliationStatus.PartiallyAllocated
            : !hasValidEFatura
                ? MonthlyReconciliationStatus.DocumentWithoutEFatura
            : movement.Allocations.Any(x => x.HasValidEFaturaExemption)
                ? MonthlyReconciliationStatus.JustifiedByExemption
                : MonthlyReconciliationStatus.Complete;

        // Over-allocation first lands in PartiallyAllocated because remaining is a distance. This
        // override turns it into AmountDifference, so 120 allocated on 100 gives 20 > 0.01.
        if (hasAllocations && allocatedAmount - Math.Abs(movement.Amount) > AllocationTolerance)
            status = MonthlyReconciliationStatus.AmountDifference;

        // Returns a new movement and leaves the input unchanged, although it reuses the same
        // Allocations reference.
        return new MonthlyReconciliationMovement
        {
            FinancialTransactionId = movement.FinancialTransactionId,
            StatementLineId = movement.StatementLineId,
            OccurredAtUtc = movement.OccurredAtUtc,
            Direction = movement.Direction,
            Amount = movement.Amount,
            Currency = movement.Currency,
            AccountName = movement.AccountName,
            SourceFileName = movement.SourceFileName,
            Allocations = movement.Allocations,
            AllocatedAmount = allocatedAmount,
            RemainingAmount = remainingAmount,
            Status = status,
            Priority = Priority(status, Math.Abs(movement.Amount)),
            SuggestedAction = Action(status)
        };
    }

    /// <summary>
    /// The cap keeps each status in its own band, since 9,000 + 999 stays below 10,000. The cast
    /// truncates, so 1,500.75 without a document gives 9,999, and as AmountDifference it gives
    /// 11,500.
    /// </summary>
    public static int Priority(MonthlyReconciliationStatus status, decimal amount) => status switch
    {
        MonthlyReconciliationStatus.AmountDifference => 10_000 + (int)Math.Min(amount, 9_999m),
        MonthlyReconciliationStatus.MovementWithoutDocument => 9_000 + (int)Math.Min(amount, 999m),
        MonthlyReconciliationStatus.PartiallyAllocated => 8_000 + (int)Math.Min(amount, 999m),
        MonthlyReconciliationStatus.DocumentWithoutEFatura => 7_000 + (int)Math.Min(amount, 999m),
        MonthlyReconciliationStatus.NeedsReview => 6_000,
        _ => 0
    };

    /// <summary>
    /// Complete, JustifiedByExemption and other unlisted statuses get the default text.
    /// </summary>
    public static string Action(MonthlyReconciliationStatus status) => status switch
    {
        MonthlyReconciliationStatus.MovementWithoutDocument => "Confirmar se existe documento ou se o movimento deve ser classificado como não aplicável.",
        MonthlyReconciliationStatus.PartiallyAllocated => "Rever a alocação disponível e confirmar a diferença ainda não alocada.",
        MonthlyReconciliationStatus.AmountDifference => "Conferir os valores do movimento, do documento e das alocações antes de qualquer conclusão.",
        MonthlyReconciliationStatus.DocumentWithoutEFatura => "Confirmar ou justificar a correspondência e-Fatura do documento associado.",
        MonthlyReconciliationStatus.DocumentWithoutMovementInPeriod => "Verificar se existe movimento bancário noutro período, conta ou fonte importada.",
        _ => "Manter a evidência disponível para a conferência contabilística."
    };
}
