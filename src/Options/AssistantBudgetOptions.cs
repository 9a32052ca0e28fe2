namespace PririVel.Options;

/// <summary>
/// Bounds of one assistant turn, bound from "Assistant:Budgets": the question length, the reads a
/// plan may run, and the size of each read (document evidence, correlations, history periods and
/// action targets).
/// </summary>
public sealed class AssistantBudgetOptions
{
    public int MaxInputCharacters { get; set; } = 500;
    public int MaxReadToolCalls { get; set; } = 4;
    public int MaxRetrievedEvidence { get; set; } = 10;
    public int MaxCandidateDocuments { get; set; } = 200;
    public int MaxCorrelationSubjects { get; set; } = 50;
    public int MaxCorrelations { get; set; } = 20;
    public int MaxCorrelationCandidates { get; set; } = 200;
    public int MaxCorrelationScan { get; set; } = 500;
    public int HistoryDefaultPeriods { get; set; } = 3;
    public int MaxHistoryPeriods { get; set; } = 6;
    public int MaxActionTargets { get; set; } = 20;

    /// <summary>Throws when a bound is below one or a default exceeds its maximum.</summary>
    public void Validate()
    {
        if (MaxInputCharacters < 1 || MaxReadToolCalls < 1 || MaxRetrievedEvidence < 1
            || MaxCandidateDocuments < 1 || MaxCorrelationSubjects < 1 || MaxCorrelations < 1
            || MaxCorrelationCandidates < 1 || MaxCorrelationScan < 1 || HistoryDefaultPeriods < 1
            || MaxHistoryPeriods < 1 || MaxActionTargets < 1)
        {
            throw new InvalidOperationException("Assistant:Budgets values must be at least 1.");
        }

        if (HistoryDefaultPeriods > MaxHistoryPeriods)
        {
            throw new InvalidOperationException("Assistant:Budgets:HistoryDefaultPeriods must not exceed MaxHistoryPeriods.");
        }
    }
}
