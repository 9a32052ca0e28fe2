using System;

namespace PririVel.Domain.Billing;

/// <summary>
/// Resultado da verificação de quota para envio de extratos bancários.
/// </summary>
public sealed record BankStatementUploadQuotaResult(
    string PlanKey,
    string PlanLabel,
    QuotaEvaluationStatus Status,
    int CurrentDailyImports,
    int DailyImportLimit,
    int MaxLinesPerImport,
    bool Bypassed,
    string Reason,
    DateTimeOffset ResetAtUtc)
{
    /// <summary>
    /// Clamped at zero so an over-limit count never reports negative imports left; for example 12
    /// used of 10 gives 0.
    /// </summary>
    public int RemainingDailyImports => Math.Max(0, DailyImportLimit - CurrentDailyImports);
}
